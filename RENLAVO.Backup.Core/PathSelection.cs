/*
 * Settings records for chosen backup sources and snapshot retention; only the retention record
 * checks its own values.
 */
namespace RENLAVO.Backup.Core;

public sealed record BoundPath
{
    /// <summary>
    /// All four fields default to empty strings and are not checked here.
    /// </summary>
    public string OriginalPath { get; set; } = "";
    public string VolumeId { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public string DriveLabel { get; set; } = "";
}

public sealed record RetentionPolicy
{
    public string Mode { get; set; } = "legacy";
    public int KeepLast { get; set; } = 30;
    public int KeepDays { get; set; } = 30;
    public int KeepWeekly { get; set; } = 12;
    public int KeepMonthly { get; set; } = 12;
    public bool Enabled { get; set; }

    /// <summary>
    /// Mode must match one of four lowercase names exactly, and KeepLast must be at least 1 while
    /// the other periods may be 0; Enabled is not checked.
    /// </summary>
    public void Validate()
    {
        if (Mode is not ("legacy" or "bounded" or "files" or "automatic") ||
            KeepLast is < 1 or > 100_000 || KeepDays is < 0 or > 36_500 ||
            KeepWeekly is < 0 or > 5_200 || KeepMonthly is < 0 or > 1_200)
            throw new ArgumentException("Retention must keep at least one snapshot and use valid, nonnegative periods.");
    }
}

public sealed record PendingSourceSelection
{
    /// <summary>
    /// Both lists start empty rather than null.
    /// </summary>
    public List<BoundPath> Sources { get; set; } = [];
    public List<string> Excludes { get; set; } = [];
}
