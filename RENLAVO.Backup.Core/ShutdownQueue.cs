namespace RENLAVO.Backup.Core;

public sealed record ShutdownQueueStatus(int Total, int Remaining, int Failed, int Cancelled);

public sealed class ShutdownQueue
{
    public static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(1);
    public const int MaximumAttempts = 3;

    /// <summary>
    /// Outcome stays null while the job is pending; any non-null value is final.
    /// </summary>
    private sealed class Entry
    {
        public int Attempts;
        public BackupAttemptOutcome? Outcome;
        public Entry(bool manual) => Manual = manual;
        public bool Manual { get; }
    }

    /// <summary>
    /// Keyed by job id; duplicate ids in the constructor's input make ToDictionary throw.
    /// </summary>
    private readonly Dictionary<string, Entry> entries;

    /// <summary>
    /// Snapshots the given jobs, remembering which ones were requested manually.
    /// </summary>
    public ShutdownQueue(IEnumerable<BackupJob> jobs) =>
        entries = jobs.ToDictionary(j => j.Id, j => new Entry(j.RunRequested));

    /// <summary>
    /// The active backup plus the jobs with sources that need storing now and whose cloud connection, if any, is enabled.
    /// </summary>
    public static BackupJob[] CurrentJobs(AppState state, string? activeBackupId, DateTimeOffset now) =>
        state.Jobs.Where(j => j.Id == activeBackupId || (j.Sources.Count > 0
            && j.NeedsStorageNow(now, state.Settings.Paused)
            && (!j.IsCloud || state.CloudConnections.Any(c => c.Id == j.CloudConnectionId && c.Enabled))))
            .ToArray();

    public ShutdownQueueStatus Status => new(entries.Count,
        entries.Values.Count(e => e.Outcome is null),
        entries.Values.Count(e => e.Outcome == BackupAttemptOutcome.Failed),
        entries.Values.Count(e => e.Outcome == BackupAttemptOutcome.Cancelled));

    public bool ContainsPending(string id) => entries.TryGetValue(id, out var e) && e.Outcome is null;

    public bool IsManual(string id) => entries.TryGetValue(id, out var e) && e.Manual;

    /// <summary>
    /// Cancels pending jobs that can no longer run (removed, paused, disabled, or with a disabled cloud connection).
    /// </summary>
    public void Reconcile(AppState state, string? activeId)
    {
        // The active job is never cancelled here. Setting Outcome changes the Entry object, not
        // the dictionary, so the enumeration stays valid.
        foreach (var (id, _) in entries.Where(p => p.Value.Outcome is null && p.Key != activeId))
        {
            var job = state.Jobs.FirstOrDefault(j => j.Id == id);
            // A disabled job still runs when it was requested manually.
            if (job is null || job.Paused || (!job.Enabled && !entries[id].Manual)
                || (job.IsCloud && !state.CloudConnections.Any(c => c.Id == job.CloudConnectionId && c.Enabled)))
            {
                entries[id].Outcome = BackupAttemptOutcome.Cancelled;
            }
        }
    }

    /// <summary>
    /// Records an attempt result; returns true when the job stays queued for another attempt.
    /// </summary>
    public bool CompleteAttempt(string id, BackupAttemptOutcome outcome)
    {
        // Deferred changes nothing: no attempt is counted, the entry stays pending, and false is
        // returned.
        if (!entries.TryGetValue(id, out var entry) || entry.Outcome is not null
            || outcome == BackupAttemptOutcome.Deferred)
            return false;

        entry.Attempts++;
        // Only failures retry. With MaximumAttempts at 3, the first two failures return true and
        // the third sets Failed; any other outcome is final at once.
        if (outcome != BackupAttemptOutcome.Failed || entry.Attempts >= MaximumAttempts) entry.Outcome = outcome;
        return entry.Outcome is null;
    }
}
