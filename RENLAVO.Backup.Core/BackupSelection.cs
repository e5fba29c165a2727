/*
 * Reads a snapshot's scope from its tags and chooses which snapshot versions a retention policy
 * expires.
 */
namespace RENLAVO.Backup.Core;

public static class BackupSelection
{
    public const string ScopeTagPrefix = "dd-scope:";

    /// <summary>The scope a snapshot was taken with ("all", "primary" or "large"), read from its tags.</summary>
    public static string SnapshotScope(IEnumerable<string> tags) =>
        tags.Where(t => t.StartsWith(ScopeTagPrefix, StringComparison.Ordinal)).Select(t => t[ScopeTagPrefix.Length..])
            .FirstOrDefault(scope => scope is "primary" or "large") ?? "all";
}

public static class VersionRetention
{
    public static IReadOnlyList<Snapshot> Expired(
        IEnumerable<Snapshot> versions,
        RetentionPolicy policy,
        DateTimeOffset now)
    {
        policy.Validate();
        // Versions are sorted newest first, with ties broken by Id, and the newest always
        // survives; others expire beyond the KeepLast newest or when older than KeepDays, so with
        // KeepLast 3, of A to D only D expires.
        return policy.Enabled
            ? [.. versions.OrderByDescending(s => s.Time)
                .ThenByDescending(s => s.Id, StringComparer.Ordinal)
                .ToArray()
                .Skip(1)
                .Where((s, i) => i + 1 >= policy.KeepLast ||
                    (policy.KeepDays > 0 && s.Time < now.AddDays(-policy.KeepDays)))]
            : [];
    }
}
