/*
 * Mutable records for backup maintenance: a policy of switches and intervals, findings tied to a
 * job by JobId, and queued requests whose Kind uses the same action enum as a finding's
 * SuggestedAction.
 */
namespace RENLAVO.Backup.Core;

/// <summary>
/// Enabled by default: automatic checks, safe cleanup, startup repair and idle-only heavy work; the
/// other switches start off.
/// </summary>
public sealed record MaintenancePolicy
{
    public bool AutomaticChecksEnabled { get; set; } = true;
    public bool AutomaticRepositoryChecks { get; set; }
    public bool AutomaticLocalFullVerification { get; set; }
    public bool AutomaticLocalRecoveryDrills { get; set; }
    public bool AutomaticSafeCleanup { get; set; } = true;
    public bool AutomaticStartupRepair { get; set; } = true;
    public bool AllowCloudFullVerification { get; set; }
    public bool RunHeavyWorkOnlyWhenIdle { get; set; } = true;
    public int AssessmentIntervalHours { get; set; } = 24;
    public int RepositoryCheckDays { get; set; } = 7;
    public int FullVerificationDays { get; set; } = 30;
}

public sealed record MaintenanceFinding
{
    public string Id { get; set; } = "";
    public string JobId { get; set; } = "";
    public MaintenanceSeverity Severity { get; set; }
    public string Status { get; set; } = "Unknown";
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Scope { get; set; } = "";
    public string NextStep { get; set; } = "";
    /// <summary>
    /// Null means the finding suggests no action.
    /// </summary>
    public MaintenanceActionKind? SuggestedAction { get; set; }
    public DateTimeOffset ObservedUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed record MaintenanceRequest
{
    /// <summary>
    /// Each new request gets a fresh 32-hex-digit GUID, as does OwnershipToken; a with-expression
    /// copy keeps both values.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string JobId { get; set; } = "";
    public MaintenanceActionKind Kind { get; set; }
    public string RepositoryId { get; set; } = "";
    /// <summary>
    /// Requests start Queued unless set otherwise.
    /// </summary>
    public MaintenanceRequestState State { get; set; } = MaintenanceRequestState.Queued;
    public bool Automatic { get; set; }
    public bool Paused { get; set; }
    public long Sequence { get; set; }
    public int Attempts { get; set; }
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? StartedUtc { get; set; }
    public DateTimeOffset? CompletedUtc { get; set; }
    public DateTimeOffset? RetryAfter { get; set; }
    public string Detail { get; set; } = "Waiting for maintenance.";
    public string WaitingReason { get; set; } = "";
    public string EvidenceId { get; set; } = "";
    public string OwnershipToken { get; set; } = Guid.NewGuid().ToString("N");
    public string SnapshotId { get; set; } = "";
    /// <summary>
    /// Starts empty rather than null; record equality compares this list by reference, not by
    /// contents.
    /// </summary>
    public List<string> SamplePaths { get; set; } = [];
}
