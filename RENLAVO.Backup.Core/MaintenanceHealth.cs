/*
 * Turns each saved backup job into a health row with a traffic-light color and status, plus a
 * separate operational label, without changing the state it reads. It first collects the newest
 * error time per job. It then builds the set of jobs with open integrity problems from three
 * sources: active incidents, integrity-failure activity that no resolution or newer full backup
 * covers, and saved unresolved findings for which no incident exists yet. For each job, an ordered
 * chain of checks picks the first matching color. Operation then ranks the same job facts in its
 * own order for the operational status.
 */
namespace RENLAVO.Backup.Core;

/// <summary>Conservative health projection from saved RENLAVO Backup evidence. It never proves hardware health.</summary>
public static class MaintenanceHealth
{
    /// <summary>
    /// Returns one row per entry in state.Jobs, in that order. Passing observedUtc pins the clock
    /// so interval and due-date checks can be repeated exactly; null means the current UTC time.
    /// </summary>
    public static IReadOnlyList<MaintenanceJobHealth> Project(AppState state, DateTimeOffset? observedUtc = null)
    {
        DateTimeOffset now = observedUtc ?? DateTimeOffset.UtcNow;
        // Maps each job id to the time of its newest "Error" activity. Jobs with no such activity
        // have no key, which the recent-error branch relies on.
        var latestErrors = state.Activity.Where(a => a.Outcome == "Error").GroupBy(a => a.JobId)
            .ToDictionary(g => g.Key, g => g.Max(a => a.Time));
        var unresolved = state.Maintenance.IntegrityIncidents.Where(i => MaintenanceIntegrity.Active(state, i)).Select(i => i.JobId).ToHashSet();
        // Catches integrity failures recorded in activity that have not yet become incidents. Such
        // a failure marks the job red unless an incident's resolution for that job covers its
        // time, or the job's current full backup postdates it.
        foreach (var activity in state.Activity.Where(a => MaintenanceFacts.IsIntegrityFailure(a.Message)))
            if (!state.Maintenance.IntegrityIncidents.Any(i =>
                    i.JobId == activity.JobId && MaintenanceIntegrity.ResolutionCovers(i, activity.Time))
                && !MaintenanceIntegrity.CoveredByCurrentFullBackup(state.Jobs.FirstOrDefault(j => j.Id == activity.JobId), activity.Time))
                unresolved.Add(activity.JobId);
        // A finding counts only when the job has no incident at all, resolved or not. Once any
        // incident exists for that job, the incident checks above decide. Findings with an empty
        // job id are skipped.
        foreach (var finding in state.Maintenance.Findings.Where(f => f.Id == "integrity:unresolved" && f.JobId.Length > 0))
            if (!state.Maintenance.IntegrityIncidents.Any(i => i.JobId == finding.JobId)
                && !MaintenanceIntegrity.CoveredByCurrentFullBackup(
                    state.Jobs.FirstOrDefault(j => j.Id == finding.JobId), finding.ObservedUtc))
                unresolved.Add(finding.JobId);
        // The if/else chain is a strict priority, and the first match wins. For example, a paused
        // job with a checkpoint shows "Manually paused", and an integrity problem outranks every
        // amber and gray case.
        return state.Jobs.Select(job =>
        {
            MaintenanceHealthColor color;
            string status, detail;
            // A failed restore verification forces red even when no incident or failure activity
            // exists.
            if (unresolved.Contains(job.Id) || job.RestoreVerificationFailed)
            {
                color = MaintenanceHealthColor.Red; status = "Integrity needs attention";
                detail = "A recorded integrity failure is not yet covered by a newer completed backup with full verification.";
            }
            else if (job.PendingCreation is not null)
            {
                color = MaintenanceHealthColor.Amber; status = "Repository setup pending";
                detail = "This job is accepted, but its encrypted repository setup has not finished.";
            }
            else if (job.Paused || !job.Enabled)
            {
                color = MaintenanceHealthColor.Amber; status = job.Paused ? "Manually paused" : "Backup disabled";
                detail = "Automatic backup work is paused or disabled. Saved copies retain only their recorded verification scope.";
            }
            else if (state.Settings.Paused)
            {
                color = MaintenanceHealthColor.Amber; status = "Schedule paused";
                detail = "Automatic starts are paused. An already running backup can continue.";
            }
            else if (job.Checkpoint is not null)
            {
                color = MaintenanceHealthColor.Amber; status = "Backup incomplete or running";
                detail = "Saved progress is present. This operation is not yet a completed successful backup.";
            }
            else if (job.Status is "Error" or "Interrupted" or "Cancelled" or "Waiting for drive")
            {
                color = MaintenanceHealthColor.Amber; status = "Backup needs attention";
                detail = "The saved job result requires attention. Review its dashboard activity and saved details.";
            }
            else if (latestErrors.TryGetValue(job.Id, out var errorTime)
                     && (job.LastSuccess is null || errorTime > job.LastSuccess))
            {
                color = MaintenanceHealthColor.Amber; status = "Recent backup error";
                detail = "A retained backup error is newer than the last successful backup. Review the original activity record.";
            }
            else if (job.LastSuccess is null || job.LastVerified is null)
            {
                color = MaintenanceHealthColor.Gray; status = "Verification not yet known";
                detail = "A successful backup and its verification have not both been recorded. No healthy result is inferred.";
            }
            else if (job.LastFullCheck is null
                     || now - job.LastFullCheck > TimeSpan.FromDays(AutomaticResources.VerificationIntervalDays(state.Settings, job))
                     || (job.Schedule?.Mode != "Manual" && job.DueAt < now.AddDays(-1)))
            {
                color = MaintenanceHealthColor.Amber; status = "Recorded proof is due or partial";
                detail = "Saved full verification is missing or beyond its configured interval, or the scheduled backup is overdue. Backup jobs own the next verification.";
            }
            else
            {
                color = MaintenanceHealthColor.Green; status = "Verified within recorded scope";
                detail = "A successful backup and verification are recorded. This does not establish current hardware health or complete source coverage.";
            }
            // Worked out separately from the color, so a red or amber job can still report an
            // in-progress step such as "Backing up".
            var operational = Operation(state, job, now);
            return new MaintenanceJobHealth
            {
                JobId = job.Id,
                Name = job.Name,
                Color = color,
                Status = status,
                Detail = detail,
                OperationalStatus = operational.Status,
                OperationalDetail = operational.Detail,
                Scope = "Saved RENLAVO Backup facts only. Current source and destination availability, hardware health and application consistency were not probed.",
                LastSuccessUtc = job.LastSuccess,
                LastVerifiedUtc = job.LastVerified,
                LastFullCheckUtc = job.LastFullCheck,
                RepositoryId = job.RepositoryId,
                SnapshotId = job.LastSnapshotId
            };
        }).ToArray();
    }

    /// <summary>
    /// The first matching rule wins, in a different order from the color chain. Pause ranks above
    /// in-progress statuses, but in-progress ranks above a queued request and above disabled, so a
    /// disabled job mid-run still shows its step.
    /// </summary>
    private static (string Status, string Detail) Operation(AppState state, BackupJob job, DateTimeOffset now)
    {
        if (job.PendingCreation is not null)
            return ("Repository setup pending", "Encrypted repository setup has not finished.");
        if (job.Paused)
            return ("Manually paused", "This job is manually paused. Saved progress is retained.");
        if (job.Status is "Preparing" or "Verifying" or "Restoring" or "Preparing repository"
            or "Checking limits" or "Backing up" or "Maintaining")
            return (job.Status, "The saved job state records an operation in progress. Earlier successful backup evidence is shown separately.");
        if (job.RunRequested)
            return ("Queued", "A requested backup is waiting for its turn.");
        if (!job.Enabled)
            return ("Backup disabled", "Automatic starts are disabled for this job.");
        if (state.Settings.Paused)
            return ("Schedule paused", "Automatic starts are paused. An already running backup can continue.");
        if (job.Status == "Waiting for drive")
            return (job.Status, "The saved job state is waiting for its backup drive.");
        if (job.Status is "Waiting for idle" or "Waiting for power")
            return (job.Status, "The next backup is waiting for its scheduling conditions.");
        if (job.Status is "Error" or "Interrupted" or "Cancelled")
            return (job.Status, "The latest saved job result is incomplete. Earlier successful backup evidence is retained.");
        if (job.Checkpoint is not null)
            return ("Backup incomplete or running", "Saved backup progress is incomplete and can resume when this job is eligible.");
        // No one-day grace here, unlike the color check. A job due exactly now reads "Backup due"
        // here while its color stays unaffected until a day has passed.
        if (job.Schedule?.Mode != "Manual" && job.DueAt <= now)
            return ("Backup due", "The scheduled backup is due. Normal scheduling and resource rules still apply.");
        if (job.LastSuccess.HasValue)
            return ("Backup complete", "The latest successful backup is recorded. Historical incidents remain in the internal record.");
        return ("No completed backup", "This job has no completed successful backup recorded yet.");
    }
}
