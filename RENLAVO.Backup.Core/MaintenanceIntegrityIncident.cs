namespace RENLAVO.Backup.Core;

/// <summary>
/// Persistent record of a completed manifest whose recorded artifact evidence was absent or unreadable.
/// </summary>
public sealed record MaintenanceIntegrityIncident
{
    /// <summary>
    /// Gets or sets the stable incident identifier.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Gets or sets the backup job whose manifest failed verification.
    /// </summary>
    public string JobId { get; set; } = "";

    /// <summary>
    /// Gets or sets when verification first observed the problem as UTC.
    /// </summary>
    public DateTimeOffset ObservedUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Gets or sets the concise integrity finding for operator display.
    /// </summary>
    public string Detail { get; set; } = "";

    /// <summary>
    /// Gets or sets the trigger or subsystem that first recorded the problem.
    /// </summary>
    public string Source { get; set; } = "RENLAVO Backup activity";

    /// <summary>
    /// Gets or sets when the incident was resolved as UTC.
    /// </summary>
    public DateTimeOffset? ResolvedUtc { get; set; }

    /// <summary>
    /// Gets or sets the operator action or observation that resolved the incident.
    /// </summary>
    public string Resolution { get; set; } = "";
}
