/*
 * The user-facing Names map to case-insensitive bracket patterns stored among the excludes. The
 * filter counts as enabled only when all three patterns are present, and WithEnabled removes them
 * and appends them again at the end.
 */
namespace RENLAVO.Backup.Core;

public static class TemporaryFileFilter
{
    public static IReadOnlyList<string> Names { get; } = Array.AsReadOnly(["*.tmp", "*.temp", "~$*"]);
    private static readonly string[] Patterns = ["*.[tT][mM][pP]", "*.[tT][eE][mM][pP]", "~[$]*"];
    public static bool IsEnabled(IEnumerable<string> excludes) => Patterns.All(excludes.Contains);
    public static string[] WithEnabled(IEnumerable<string> excludes, bool enabled) =>
        [.. excludes.Where(e => !Patterns.Contains(e)), .. enabled ? Patterns : []];
}
