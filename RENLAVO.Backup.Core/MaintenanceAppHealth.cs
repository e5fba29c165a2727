namespace RENLAVO.Backup.Core;

/// <summary>
/// A coarse non-data summary for the selected maintenance card. It deliberately
/// contains no filenames, hardware identifiers or backup contents.
/// </summary>
public sealed record MaintenanceAppHealth
{
    public MaintenanceHealthColor Color { get; init; }
    /// <summary>
    /// These defaults describe the state before any saved assessment exists.
    /// </summary>
    public string Status { get; init; } = "Application state unknown";
    public string Detail { get; init; } =
        "No saved application assessment is available.";
    public string Scope { get; init; } =
        "RENLAVO Backup preferences, saved own-maintenance results and recorded administrator setup outcomes only. Backup-job integrity and PC hardware warnings are shown separately.";
    /// <summary>
    /// Defaults to empty rather than null, so a missing version can be shown without a null check.
    /// </summary>
    public string Version { get; init; } = "";
    public string? AvailableUpdateVersion { get; init; }
    public DateTimeOffset? LastAssessmentUtc { get; init; }
    public DateTimeOffset? LastDiagnosticsUtc { get; init; }
    public int PendingWork { get; init; }
    public int FailureCount { get; init; }
    public bool AutomaticUpkeepEnabled { get; init; }
}
