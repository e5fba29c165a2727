namespace RENLAVO.Backup.Core;

/// <summary>
/// User-reviewed preparation step recorded before a suggestion is promoted to an executable action.
/// </summary>
public sealed record MaintenanceSuggestionPreparation
{
    /// <summary>
    /// Gets or sets the evidence-suggestion identifier associated with the preparation.
    /// </summary>
    public string SuggestionId { get; set; } = "";

    /// <summary>
    /// Gets or sets the recommendation family being prepared for execution.
    /// </summary>
    public MaintenanceSuggestionType Type { get; set; }

    /// <summary>
    /// Gets or sets when the preparation was recorded in storage as UTC.
    /// </summary>
    public DateTimeOffset PreparedUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Gets or sets the evidence observation time that was reviewed.
    /// </summary>
    public DateTimeOffset SourceObservedUtc { get; set; }

    /// <summary>
    /// Gets or sets the operator-facing title of the recommendation at preparation time.
    /// </summary>
    public string Title { get; set; } = "";

    /// <summary>
    /// Gets or sets the operator-facing detail of the recommendation at preparation time.
    /// </summary>
    public string Detail { get; set; } = "";

    /// <summary>
    /// Gets or sets the event-log provenance URI reviewed during preparation.
    /// </summary>
    public string SourceUri { get; set; } = "";

    /// <summary>
    /// Gets or sets whether promotion must occur within an administration-owned maintenance window.
    /// </summary>
    public bool RequiresMaintenanceWindow { get; set; } = true;
}
