namespace RENLAVO.Backup.Core;

/// <summary>Collects one folder's entries from restic ls lines and rejects a listing that does not fit together.</summary>
internal sealed class SnapshotListingState
{
    private readonly Dictionary<string, SnapshotFile> entries = new(StringComparer.Ordinal);
    private string folder = "/";

    /// <summary>
    /// "/a/b" gives "/a"; "/a" gives "/", since the cut never goes below one character.
    /// </summary>
    private static string Parent(string path) => path[..Math.Max(1, path.LastIndexOf('/'))];

    /// <summary>Takes one listed line; false when the listing is unusable.</summary>
    public bool Process(string type, string name, string? path)
    {
        // A line without a path is accepted only with an empty or "dir" type and adds nothing.
        if (path is null) return type is "" or "dir";
        if (type.Length == 0 || path.Length < 2 || path[0] != '/' || path[(path.LastIndexOf('/') + 1)..] != name) return false;
        // A repeated path makes the listing unusable.
        return entries.TryAdd(path, new SnapshotFile(path, type, 0));
    }

    public bool IsCompleteFor(string listed)
    {
        // Separate filters by this folder, so call this first.
        folder = listed;
        return listed == "/" || entries.ContainsKey(listed) || entries.Keys.Any(path => Parent(path) == listed);
    }

    /// <summary>The folder's direct children, folders first.</summary>
    public List<SnapshotFile> Separate(bool root) => [.. entries.Values
        .Where(entry => entry.Path != folder && Parent(entry.Path) == (root ? "/" : folder))
        .OrderBy(entry => entry.Type != "dir").ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)];
}
