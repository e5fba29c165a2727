/*
 * Records that carry job settings and destination options into the app's presentation code.
 */
using RENLAVO.Backup.Core;

namespace RENLAVO.Backup.App;

public sealed record JobDraft(string Name, string[] Sources, string Destination, string? Password, int IntervalMinutes,
    RetentionPolicy Retention, bool UseVss, string[] Excludes, string? CloudConnectionId,
    long MaximumFileBytes, long MaximumSnapshotBytes, BackupSchedule Schedule, bool RunImmediately,
    long MaximumStorageBytes, bool SendRecoveryKeyToViber = false,
    string StorageBudgetMode = "fixed", SecondaryFrequency? SecondaryFrequency = null)
{
    /// <summary>
    /// A record's generated ToString would print every property, the password included. This fixed
    /// text avoids that.
    /// </summary>
    public override string ToString() => "Backup job draft";
}
public sealed record DestinationChoice(string Id, string Name)
{
    /// <summary>
    /// An empty Id stands for local or external storage and shows a translated label instead of
    /// Name.
    /// </summary>
    public string Label => Id.Length == 0 ? L.T("Local / external drive") : Name;
}
