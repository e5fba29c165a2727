namespace RENLAVO.Backup.Core;

public static class VersionRetention
{
    public static IReadOnlyList<Snapshot> Expired(
        IEnumerable<Snapshot> versions,
        RetentionPolicy policy,
        DateTimeOffset now)
    {
        policy.Validate();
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
