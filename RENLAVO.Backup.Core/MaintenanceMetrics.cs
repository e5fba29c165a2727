/*
 * Builds read-only display projections from saved application state: per-job throughput metrics
 * from recorded run timings, and one application health summary from maintenance records. Project
 * keeps each job's usable timings, treats the last one in stored order as the latest run, and
 * decides whether that run's success is proven for the job's repository. It then compares the
 * run's rate with the newest earlier run of the same shape. Application counts recent failed
 * upkeep actions, adds the outcome found by LatestAdministratorSetup, and picks one color and
 * message by a fixed priority.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RENLAVO.Backup.Core;
/// <summary>Projects only the saved app's own operating evidence; create no measurements or history.</summary>
public static class MaintenanceMetrics
{
/// <summary>
/// Returns the run's active time as the sum of its phase seconds. It returns null when the run
/// explicitly failed, when counts are negative, when phases are missing, or when any phase is
/// non-finite or negative; an unknown Succeeded value still passes.
/// </summary>
private static double? Seconds(JobTiming timing)
{
if (timing.Succeeded == false || timing.Bytes < 0 || timing.Files < 0 || timing.PhaseSeconds == null || timing.PhaseSeconds.Values.Any(v => !double.IsFinite(v) || v < 0)) return null;
var total = timing.PhaseSeconds.Values.Sum();
// The total must be at least one tick, which is 1e-7 s. For example, phases of 5e-8 s and 0 s sum
// below a tick and are rejected.
if (!double.IsFinite(total) || total < TimeSpan.FromTicks(1).TotalSeconds || total >= TimeSpan.MaxValue.TotalSeconds) return null;
// Accept exactly the durations represented by TimeSpan once. Converting back
// would turn an extreme valid provider double into TimeSpan.MaxValue, which
// cannot be represented exactly as double.
try { TimeSpan.FromSeconds(total); } catch (OverflowException) { return null; } catch (ArgumentException) { return null; }
return total;
}

/// <summary>
/// Checks that current is within 20% of previous, using a base of at least 1. With previous 1000, a
/// current of 1150 differs by 150, which is within 200 and counts as similar; 1250 does not. With
/// previous 0, only a current of 0 matches. The subtraction is done in double.
/// </summary>
private static bool SimilarSize(long current, long previous)
{
	return Math.Abs((double)current - previous) <= Math.Max(1, (double)previous) * .20;
}

public static IReadOnlyList<MaintenanceJobMetrics> Project(AppState state)
{
return state.Jobs.Select(job =>
{
// Keeps timings that Seconds accepts and that are either untagged or tagged with this job's
// repository.
var timings = job.Timings.Where(t =>
	Seconds(t) is not null &&
	(t.RepositoryId.Length == 0 || t.RepositoryId == job.RepositoryId)).ToArray();
// A job with no usable timing projects only its Id, so HasRecordedRun stays false.
if (timings.Length == 0) return new MaintenanceJobMetrics { JobId = job.Id };
var last = timings[^1];
// Cannot be null, because every kept timing passed Seconds.
var sec = Seconds(last)!.Value;
// Legacy and provider records may have success with unknown provenance.
// Never promote or display them as the latest successful backup.
var proven = last.Succeeded == true &&
	last.CompletedUtc is not null &&
	last.RepositoryId.Length > 0 &&
	last.RepositoryId == job.RepositoryId;
// The run counts as current only if it is proven, matches the job's LastSuccess time, and matches
// the job's snapshot when it records one.
var current = proven &&
	last.CompletedUtc == job.LastSuccess &&
	(last.SnapshotId.Length == 0 || last.SnapshotId == job.LastSnapshotId);
// A run that processed 600,000,000 bytes in 300 s gives 2,000,000 bytes per second. Zero bytes
// leaves the rate undefined.
var rate = last.Bytes <= 0 ? (double?)null : last.Bytes / sec;
if (rate is { } rateValue && !double.IsFinite(rateValue)) rate = null;
// Compare only prior runs of the same operating shape; size tolerance avoids
// overstating minor day-to-day changes as a rate regression.
var previous = timings.Take(timings.Length - 1).LastOrDefault(t =>
	t.Scope == last.Scope &&
	t.FullCheck == last.FullCheck &&
	t.FullSourceScan == last.FullSourceScan &&
	SimilarSize(last.Bytes, t.Bytes) &&
	SimilarSize(last.Files, t.Files) &&
	t.Bytes > 0 &&
	(proven ? t.Succeeded == true && t.CompletedUtc is not null && t.RepositoryId == job.RepositoryId : t.Succeeded is null && t.CompletedUtc is null));
// Again never null in practice, because the candidate came from the filtered timings.
var previousSeconds = previous is null ? null : Seconds(previous);
var previousRate = previous is null || previousSeconds is null ? (double?)null : previous.Bytes / previousSeconds.Value;
if (previousRate is { } prior && !double.IsFinite(prior)) previousRate = null;
// A rate of 2.0 against a prior 2.5 gives (0.8 − 1) × 100 = −20, which maps to Slower. Any
// absolute change under 5 maps to Similar.
var change = rate is not null && previousRate is { } legacy && legacy > 0 ? (rate.Value / legacy - 1) * 100 : (double?)null;
if (change is { } changed && !double.IsFinite(changed)) change = null;
return new MaintenanceJobMetrics
{
	JobId = job.Id,
	HasRecordedRun = true,
	// Zero-byte runs are still recorded operating facts; the user interface
	// uses this flag to withhold only the undefined byte throughput.
	HasRecordedData = last.Bytes > 0,
	IsLatestSuccessfulBackup = current,
	Successful = proven ? true : null,
	CompletedUtc = proven ? last.CompletedUtc : null,
	Duration = TimeSpan.FromSeconds(sec),
	ProcessedBytes = last.Bytes,
	ProcessedFiles = last.Files,
	ProcessedBytesPerSecond = rate,
	PreviousDuration = previousSeconds is { } p ? TimeSpan.FromSeconds(p) : null,
	PreviousProcessedBytesPerSecond = previousRate,
	RateChangePercent = change,
	Trend = change is null ? MaintenanceMetricTrend.Unknown : Math.Abs(change.Value) < 5 ? MaintenanceMetricTrend.Similar : change > 0 ? MaintenanceMetricTrend.Faster : MaintenanceMetricTrend.Slower,
	Status = current ? "Latest successful backup" : proven ? "Recorded successful backup" : "Recorded run",
	Detail = proven ? job.IsCloud ? "Logical bytes processed per active run time; this is not measured cloud upload bandwidth." : "Logical bytes processed per active run time; this is not a physical drive benchmark." : "Historical timing has no recorded completion provenance and is not linked to the latest successful backup."
};
}).ToArray();
}

public static MaintenanceAppHealth Application(AppState state, string version, string? availableUpdateVersion = null, DateTimeOffset? observedUtc = null)
{
// observedUtc fixes the reference instant for the seven-day failure window.
var now = observedUtc ?? DateTimeOffset.UtcNow;
var startup = state.Maintenance.Findings.FirstOrDefault(f => f.Id == "startup:registration");
// For app-wide requests of the three upkeep kinds that have finished, only the newest request per
// kind counts. It is ordered by completion or creation time, then by Sequence. It adds one when it
// failed within seven days, so at most three failures come from this step.
var failures = state.Maintenance.Requests.Where(r => r.JobId.Length == 0 && (r.State == MaintenanceRequestState.Succeeded || r.State == MaintenanceRequestState.Failed) && r.Kind is MaintenanceActionKind.RepairStartup or MaintenanceActionKind.CleanExpiredState or MaintenanceActionKind.RepairSavedStatus).GroupBy(r => r.Kind).Select(g => g.OrderByDescending(r => r.CompletedUtc ?? r.CreatedUtc).ThenByDescending(r => r.Sequence).First()).Count(r => r.State == MaintenanceRequestState.Failed && (r.CompletedUtc ?? r.CreatedUtc) >= now.AddDays(-7));
var adminSetup = LatestAdministratorSetup(state, version);
// An outcome of Installed, AlreadyReady or Ready does not block.
var setupBlocked = adminSetup?.Outcome is "Unavailable" or "PreviouslyAttempted" or "Declined" or "Failed";
if (setupBlocked) failures++;
var pending = state.Maintenance.Requests.Count(r => r.State is MaintenanceRequestState.Queued);
var automaticChecksEnabled = state.Maintenance.Policy.AutomaticChecksEnabled;
// False when either version is missing or unparseable, or when the offered version is not newer.
var updateAvailable = Version.TryParse(version, out var installed) && Version.TryParse(availableUpdateVersion, out var available) && available > installed;
var color = MaintenanceHealthColor.Green;
string status;
string detail;
// Checks run in priority order: paused upkeep, blocked setup, recent failures, available update,
// incomplete assessment (gray), startup issue. Green remains only when none applies.
if (!automaticChecksEnabled) { color = MaintenanceHealthColor.Amber; status = "Automatic upkeep paused"; detail = "Saved preferences pause RENLAVO Backup's own automatic maintenance."; }
else if (setupBlocked) { color = MaintenanceHealthColor.Amber; status = "Administrator setup needs attention"; detail = "The latest recorded administrator setup did not confirm readiness. Basic backup maintenance continues; update installation permissions are unchanged."; }
else if (failures > 0) { color = MaintenanceHealthColor.Amber; status = "Application upkeep needs attention"; detail = "A recent RENLAVO Backup startup, cleanup or saved-status action failed. System suggestion and backup-job failures are counted separately."; }
else if (updateAvailable) { color = MaintenanceHealthColor.Amber; status = "RENLAVO Backup update available"; detail = "The existing application updater reports a newer version. This projection performs no update request or download."; }
else if (startup is null || startup.Status == "Unknown" || state.Maintenance.LastAssessmentUtc is null) { color = MaintenanceHealthColor.Gray; status = "Application assessment incomplete"; detail = "Saved application startup or maintenance coverage is not yet confirmed."; }
else if (startup.SuggestedAction == MaintenanceActionKind.RepairStartup || startup.Severity != MaintenanceSeverity.Info)
{
	color = MaintenanceHealthColor.Amber;
	status = "Startup preferences need attention";
	detail = "The saved startup assessment has an issue or requires a supported repair.";
}
else { status = "Application upkeep recorded"; detail = "Automatic upkeep is enabled and saved own-maintenance facts have no current recorded issue within this scope."; }
return new MaintenanceAppHealth { Color = color, Status = status, Detail = detail, Version = version, AvailableUpdateVersion = updateAvailable ? availableUpdateVersion : null, LastAssessmentUtc = state.Maintenance.LastAssessmentUtc, LastDiagnosticsUtc = state.Maintenance.Diagnostics?.CollectedUtc, PendingWork = pending, FailureCount = failures, AutomaticUpkeepEnabled = automaticChecksEnabled };
}

/// <summary>
/// Finds the newest first-launch setup entry whose version, taken from the title, is not newer than
/// the running app. Candidates are ordered by version, then time, then journal position. A later
/// Ready infrastructure entry overrides that entry.
/// </summary>
private static MaintenanceJournalEntry? LatestAdministratorSetup(AppState state, string version)
{
	var projected = new List<(MaintenanceJournalEntry entry, Version? observed, int index)>();
	// If the application version does not parse, no setup entry qualifies.
	if (Version.TryParse(version, out var applicationVersion))
		for (var i = 0; i < state.Maintenance.Journal.Count; i++)
		{
			var entry = state.Maintenance.Journal[i];
			if (entry.JobId.Length > 0 ||
				entry.Source != "RENLAVO Backup first-launch administrator setup" ||
				!entry.Title.StartsWith("Administrator infrastructure setup ", StringComparison.Ordinal) ||
				entry.Outcome is not ("Unavailable" or "PreviouslyAttempted" or "Declined" or "Failed" or "Installed" or "AlreadyReady")) continue;
			// A title ending in "2.3" yields version 2.3. Entries recorded for a version newer
			// than the installed one are ignored.
			if (!Version.TryParse(entry.Title["Administrator infrastructure setup ".Length..], out var observedVersion) || observedVersion > applicationVersion) continue;
			projected.Add((entry, observedVersion, i));
		}
	var latest = projected
		.OrderBy(c => c.observed)
		.ThenBy(c => c.entry.TimeUtc)
		.ThenBy(c => c.index)
		.Select(c => c.entry)
		.LastOrDefault();
	// When no setup entry was found, any Ready entry qualifies regardless of time.
	var ready = state.Maintenance.Journal.Select((entry, index) => (entry, index))
		.Where(c => c.entry.JobId.Length == 0 &&
			c.entry.Source == "Administrator maintenance component" &&
			c.entry.Title == "Automatic update infrastructure prepared" &&
			c.entry.Outcome == "Ready" &&
			(latest is null || c.entry.TimeUtc >= latest.TimeUtc))
		.OrderBy(c => c.entry.TimeUtc)
		.ThenBy(c => c.index)
		.Select(c => c.entry)
		.LastOrDefault();
	// Returning the Ready entry clears setupBlocked in Application, because its outcome is not one
	// of the blocking values.
	return ready ?? latest;
}
}
