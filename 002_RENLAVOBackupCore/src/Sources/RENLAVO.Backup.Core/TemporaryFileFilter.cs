namespace RENLAVO.Backup.Core;

public static class TemporaryFileFilter
{
    public static IReadOnlyList<string> Names { get; } = Array.AsReadOnly(["*.tmp", "*.temp", "~$*"]);
    private static readonly string[] Patterns = ["*.[tT][mM][pP]", "*.[tT][eE][mM][pP]", "~[$]*"];
}
