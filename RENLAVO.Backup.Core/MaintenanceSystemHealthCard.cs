namespace RENLAVO.Backup.Core;

/// <summary>
/// One item-level health presentation with its scope, timestamp and source link.
/// </summary>
public sealed record MaintenanceSystemHealthCard
{
    public string Code { get; init; } = "";
    public string Title { get; init; } = "";
    public MaintenanceHealthColor Color { get; init; }
    public string Status { get; init; } = "";
    public string Detail { get; init; } = "";
    public string Scope { get; init; } = "";
    /// <summary>
    /// Nullable, so a card may carry no observation time.
    /// </summary>
    public DateTimeOffset? ObservedUtc { get; init; }
    public string SourceUri { get; init; } = "";
    /// <summary>
    /// Defaults to an empty array rather than null when not set.
    /// </summary>
    public IReadOnlyList<MaintenanceSystemSuggestion> Suggestions { get; init; } =
        Array.Empty<MaintenanceSystemSuggestion>();
}
