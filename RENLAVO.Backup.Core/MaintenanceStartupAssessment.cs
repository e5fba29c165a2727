namespace RENLAVO.Backup.Core;

/// <summary>
/// Immutable result of a backup-local startup repair assessment.
/// </summary>
public sealed record MaintenanceStartupAssessment(bool RepairAvailable, string Message)
{
    public bool Verified { get; init; }

    /// <summary>
    /// Verified defaults to false and Status to "Unknown" unless initialised.
    /// </summary>
    public string Status { get; init; } = "Unknown";
}
