/*
 * Immutable, init-only summary of one backup job's maintenance health: a colour, status and scope
 * texts, last success, verification and full check times, and repository and snapshot ids. Its
 * string members default to empty rather than null.
 */
namespace RENLAVO.Backup.Core;

public sealed record MaintenanceJobHealth
{
    public string JobId { get; init; } = "";
    public string Name { get; init; } = "";
    public MaintenanceHealthColor Color { get; init; }
    public string Status { get; init; } = "";
    public string Detail { get; init; } = "";
    public string Scope { get; init; } = "";
    public string OperationalStatus { get; init; } = "";
    public string OperationalDetail { get; init; } = "";
    public DateTimeOffset? LastSuccessUtc { get; init; }
    public DateTimeOffset? LastVerifiedUtc { get; init; }
    public DateTimeOffset? LastFullCheckUtc { get; init; }
    public string RepositoryId { get; init; } = "";
    public string SnapshotId { get; init; } = "";
}
