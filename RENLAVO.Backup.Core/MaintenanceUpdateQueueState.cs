/*
 * Plain data records for a maintenance update queue. Each item records its progress through
 * timestamps, an attempt count, status text and details. A discovery report captures one domain's
 * results. The queue state groups per-domain settings, reports, schedules, failure counts and
 * revisions next to the list of items.
 */
using System.Text.Json.Serialization;

namespace RENLAVO.Backup.Core;

/// <summary>
/// Properties use set, so an item is updated in place. CreatedUtc takes the clock time when the
/// item is constructed. A new item starts with Status "Queued", zero Attempts and empty strings
/// rather than null.
/// </summary>
public sealed record MaintenanceUpdateItem
{
    public MaintenanceUpdateCandidate Candidate { get; set; } = new();
    public MaintenanceUpdatePhase Phase { get; set; }
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? StartedUtc { get; set; }
    public DateTimeOffset? CompletedUtc { get; set; }
    public DateTimeOffset? VerifiedUtc { get; set; }
    public DateTimeOffset? RetryAfterUtc { get; set; }
    public int Attempts { get; set; }
    public string TransactionId { get; set; } = "";
    public bool InstallerMayBeActive { get; set; }
    public string Status { get; set; } = "Queued";
    public string Detail { get; set; } = "";
    public string VerifiedInstalledVersion { get; set; } = "";
}

/// <summary>
/// Init-only properties fix a report once it is built. Its lists start empty rather than null.
/// </summary>
public sealed record MaintenanceUpdateDiscoveryReport
{
    public MaintenanceUpdateDomain Domain { get; init; }
    public bool Completed { get; init; }
    public bool Limited { get; init; }
    public DateTimeOffset CollectedUtc { get; init; } = DateTimeOffset.UtcNow;
    public string Scope { get; init; } = "";
    public List<MaintenanceUpdateCandidate> Candidates { get; init; } = new();
    public List<MaintenanceUpdateVerification> Verifications { get; init; } = new();
    public List<MaintenanceDiagnosticIssue> Issues { get; init; } = new();
}

/// <summary>
/// Each dictionary is keyed by domain, so a domain holds at most one report, one schedule time, one
/// failure count and one revision. Record equality compares these collections by reference, not by
/// their contents.
/// </summary>
public sealed record MaintenanceUpdateQueueState
{
    public Dictionary<MaintenanceUpdateDomain, bool> Automatic { get; set; } = new();
    public Dictionary<MaintenanceUpdateDomain, MaintenanceUpdateDiscoveryReport> Reports { get; set; } = new();
    public Dictionary<MaintenanceUpdateDomain, DateTimeOffset> NextDiscoveryUtc { get; set; } = new();
    public Dictionary<MaintenanceUpdateDomain, int> DiscoveryFailures { get; set; } = new();
    public Dictionary<MaintenanceUpdateDomain, int> AdapterRevisions { get; set; } = new();
    public List<MaintenanceUpdateItem> Items { get; set; } = new();
}
