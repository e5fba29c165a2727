using System.IO;

namespace RENLAVO.Backup.Security;

/// <summary>Holds a downloaded installer open for reading so it cannot change between verification and launch.</summary>
internal sealed class InstallerPathLease(string path) : IDisposable
{
    public string Path { get; } = System.IO.Path.GetFullPath(path);
    /// <summary>
    /// FileShare.Read lets others read the file but refuses writers while the lease stays open.
    /// </summary>
    public Stream Stream { get; } = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
    public void Dispose() => Stream.Dispose();
}
