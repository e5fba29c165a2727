/*
 * Mutable records that hold maintenance data: a state object that gathers the policy, findings,
 * requests, evidence, journal, health values, incidents, suggestions and update queue, plus the
 * journal and evidence entries themselves. Every collection and nested object starts non-null, so
 * callers can add to them without null checks.
 */
namespace RENLAVO.Backup.Core;

/// <summary>
/// Record equality here compares the list and dictionary references, not their contents, so two
/// states whose separate lists hold equal entries are unequal.
/// </summary>
public sealed record MaintenanceState
{
    public MaintenancePolicy Policy { get; set; } = new();
    public List<MaintenanceFinding> Findings { get; set; } = [];
    public List<MaintenanceRequest> Requests { get; set; } = [];
    public List<MaintenanceEvidence> Evidence { get; set; } = [];
    /// <summary>
    /// Stays null until diagnostics are assigned, as does LastAssessmentUtc until an assessment
    /// time is set.
    /// </summary>
    public MaintenanceDiagnosticReport? Diagnostics { get; set; }
    public DateTimeOffset? LastAssessmentUtc { get; set; }
    public long NextSequence { get; set; }
    public List<MaintenanceJournalEntry> Journal { get; set; } = [];
    /// <summary>
    /// Uses the default string comparer, so keys are case-sensitive.
    /// </summary>
    public Dictionary<string, string> RecordedHealth { get; set; } = [];
    public List<MaintenanceIntegrityIncident> IntegrityIncidents { get; set; } = [];
    public MaintenanceSuggestionState Suggestions { get; set; } = new();
    public MaintenanceUpdateQueueState UpdateQueue { get; set; } = new();
}

/// <summary>
/// A compact, chronological record of maintenance activity.
/// </summary>
public sealed record MaintenanceJournalEntry
{
    /// <summary>
    /// Each new entry gets a fresh GUID written as 32 hex digits without hyphens, and TimeUtc
    /// defaults to the moment of construction.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset TimeUtc { get; set; } = DateTimeOffset.UtcNow;
    public MaintenanceJournalKind Kind { get; set; }
    public string Outcome { get; set; } = "";
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Scope { get; set; } = "";
    public string Source { get; set; } = "RENLAVO Backup";
    /// <summary>
    /// Unlike TimeUtc, this stays null unless a source time is supplied.
    /// </summary>
    public DateTimeOffset? SourceObservedUtc { get; set; }
    public string JobId { get; set; } = "";
    public string RequestId { get; set; } = "";
    public string SuggestionId { get; set; } = "";
}

/// <summary>
/// Evidence that a maintenance action completed.
/// </summary>
public sealed record MaintenanceEvidence
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public MaintenanceActionKind Kind { get; set; }
    public string JobId { get; set; } = "";
    public string RepositoryId { get; set; } = "";
    public string SnapshotId { get; set; } = "";
    /// <summary>
    /// Defaults to construction time, so it needs an explicit value when evidence is recorded after
    /// the action finished.
    /// </summary>
    public DateTimeOffset CompletedUtc { get; set; } = DateTimeOffset.UtcNow;
    public long FileCount { get; set; }
    public long Bytes { get; set; }
    public string Scope { get; set; } = "";
}
