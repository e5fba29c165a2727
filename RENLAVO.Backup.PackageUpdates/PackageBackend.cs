namespace RENLAVO.Backup.PackageUpdates;

// The WinGet API classes (Microsoft.Management.Deployment, here the stand-in in stubs/) and the worker's own files.
internal static class PackageBackend
{
    /// <summary>
    /// Trimmed so it compares equal to the program directory in ReadRequest even when BaseDirectory
    /// ends with a separator.
    /// </summary>
    internal static string DirectoryPath => Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
    internal static IEnumerable<string> Files => Directory.EnumerateFiles(DirectoryPath).Select(f => Path.GetFileName(f));
    internal static T Create<T>() where T : new() => new();
}
