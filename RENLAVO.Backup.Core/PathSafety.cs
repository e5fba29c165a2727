namespace RENLAVO.Backup.Core;

/// <summary>Path checks shared by job setup, restore and local state files.</summary>
public static class PathSafety
{
    /// <summary>
    /// Trailing separators are trimmed so "C:\a\" and "C:\a" compare equal. A drive root such as
    /// "C:\" keeps its separator.
    /// </summary>
    private static string Full(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>True when child is parent itself or lies below it.</summary>
    public static bool Contains(string parent, string child)
    {
        parent = Full(parent); child = Full(child);
        // The added separator stops "C:\ab" from counting as inside "C:\a". A root already ends in
        // one, so no second separator is added. Case is ignored.
        return child.Equals(parent, StringComparison.OrdinalIgnoreCase) || child.StartsWith(
            Path.EndsInDirectorySeparator(parent) ? parent : parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Refuses a path when it or any existing parent folder is a link or junction.</summary>
    public static void NoReparseAncestors(string path)
    {
        // Walks from the path itself up to the root. Parts that do not exist yet are skipped, so a
        // path still to be created passes.
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
            try
            {
                if (File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                    throw new IOException("A folder in this path is a link or junction: " + current);
            }
            catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
    }

    public static string ExistingDirectory(string path, string description)
    {
        var full = Path.GetFullPath(path);
        if (!Directory.Exists(full)) throw new DirectoryNotFoundException($"Choose an existing folder for the {description}.");
        NoReparseAncestors(full);
        return full;
    }

    public static void ValidateSource(string source)
    {
        if (!Path.IsPathFullyQualified(source)) throw new ArgumentException("Choose a full source path.");
        if (!File.Exists(source) && !Directory.Exists(source)) throw new DirectoryNotFoundException("The source is not available: " + source);
    }

    public static void ValidateLayout(IEnumerable<string> sources, string destination)
    {
        // Overlap is refused both ways: the repository may not sit inside a source, and may not
        // contain one.
        if (sources.Any(source => Contains(source, destination) || Contains(destination, source)))
            throw new ArgumentException("Source and backup repository must be separate, non-overlapping folders.");
    }

    public static void ValidateRestore(string target, string? repository, IEnumerable<string> sources)
    {
        // The repository is optional. When it is given, the target must neither contain it nor lie
        // inside it.
        if (repository is not null && (Contains(target, repository) || Contains(repository, target)) ||
            sources.Any(source => Contains(source, target) || Contains(target, source)))
            throw new ArgumentException("Choose a restore folder outside the backed-up folders and the backup storage.");
    }
}
