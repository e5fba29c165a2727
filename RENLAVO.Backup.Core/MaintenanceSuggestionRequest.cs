namespace RENLAVO.Backup.Core;

/// <summary>
/// Input contract for suggestion refresh.
/// </summary>
public sealed record MaintenanceSuggestionRequest
{
    /// <summary>
    /// All three scan flags below default to false unless set in the initializer.
    /// </summary>
    public MaintenanceDiagnosticReport Diagnostics { get; init; }
    public bool ScanWindowsUpdates { get; init; }
    public bool ScanVendorFeeds { get; init; }
    public bool ScanApplicationUpdates { get; init; }
}
