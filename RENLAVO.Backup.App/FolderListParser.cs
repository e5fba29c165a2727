/*
 * Turns pasted text into a list of existing, fully qualified folders plus per-line issues. Each
 * line is trimmed of spaces and surrounding quotes, and blank lines are skipped. A line that is
 * relative, missing or already listed becomes an issue carrying its 1-based line number instead of
 * a folder.
 */
using System.IO;

namespace RENLAVO.Backup.App;

internal sealed record FolderListIssue(int Line, string Path, string Message);
internal sealed record FolderListResult(IReadOnlyList<string> Folders, IReadOnlyList<FolderListIssue> Issues);

/// <summary>Reads pasted folder paths, one per line; quotes around a path are allowed.</summary>
internal static class FolderListParser
{
    internal static FolderListResult Parse(string text)
    {
        List<string> folders = [];
        List<FolderListIssue> issues = [];
        var lines = text.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            // Trim runs before and after removing quotes, so a line such as   "D:\Photos"   ending
            // in a carriage return still yields D:\Photos.
            var path = lines[i].Trim().Trim('"').Trim();
            if (path.Length == 0) continue;
            string? problem = !Path.IsPathFullyQualified(path) ? "Enter a full folder path, such as D:\\Photos."
                : !Directory.Exists(path) ? "The folder was not found."
                : folders.Contains(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)), StringComparer.OrdinalIgnoreCase) ? "The folder is listed twice."
                : null;
            if (problem is null) folders.Add(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)));
            else issues.Add(new FolderListIssue(i + 1, path, problem));
        }
        return new FolderListResult(folders, issues);
    }
}
