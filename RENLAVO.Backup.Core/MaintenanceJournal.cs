/*
 * Keeps a bounded journal of maintenance changes inside the saved maintenance state. Every write
 * goes through Add, which skips an entry identical to the newest comparable one, truncates long
 * fields, and drops the oldest rows to respect both a count cap and a serialized-size cap. Capture
 * compares a before and an after state: it first refreshes integrity incidents on the after state,
 * then logs request transitions, policy and approval changes, and new or newly resolved incidents.
 * RefreshHealth logs a job only when its projected color or status changes. RefreshIntegrity turns
 * integrity-failure activity and saved findings into incidents, resolving superseded ones both
 * before and after.
 */
using System.Text.Json;

namespace RENLAVO.Backup.Core;

/// <summary>
/// Small observer. Normal autonomous polling records at most one row per material change;
/// identical repeated observations are deliberately suppressed.
/// </summary>
internal static class MaintenanceJournal
{
    /// <summary>
    /// Count cap. Oldest rows go first because new rows are always appended at the end.
    /// </summary>
    internal const int MaximumEntries = 500;

    /// <summary>
    /// Every journal write funnels through here, so deduplication and both size caps apply to each
    /// caller.
    /// </summary>
    internal static void Add(
        MaintenanceState state,
        MaintenanceJournalKind kind,
        string outcome,
        string title,
        string detail,
        string scope,
        string source = "RENLAVO Backup",
        DateTimeOffset? sourceObservedUtc = null,
        string jobId = "",
        string requestId = "",
        string suggestionId = "")
    {
        // Rows are appended in order, so LastOrDefault finds the newest comparable row. A
        // non-empty requestId matches by request alone; otherwise the kind, job and suggestion
        // must all match.
        var last = state.Journal.LastOrDefault(entry => requestId.Length > 0
            ? entry.RequestId == requestId
            : entry.Kind == kind && entry.JobId == jobId && entry.SuggestionId == suggestionId);
        // An identical repeat is dropped. For Deferred rows the observation time is ignored, so a
        // request re-deferred later for the same reason is not logged again.
        if (last != null && last.Kind == kind && last.Outcome == outcome && last.Title == title
            && last.Detail == detail && last.Scope == scope
            && (kind == MaintenanceJournalKind.Deferred || last.SourceObservedUtc == sourceObservedUtc))
            return;
        state.Journal.Add(new MaintenanceJournalEntry
        {
            Kind = kind,
            Outcome = outcome,
            Title = Limit(title, 256),
            Detail = Limit(detail, 2048),
            Scope = Limit(scope, 1024),
            Source = Limit(source, 2048),
            SourceObservedUtc = sourceObservedUtc,
            JobId = jobId,
            RequestId = requestId,
            SuggestionId = suggestionId
        });
        if (state.Journal.Count > MaximumEntries)
            state.Journal.RemoveRange(0, state.Journal.Count - MaximumEntries);
        // The serialized JSON must stay within 262,144 bytes. Each pass drops the oldest
        // sixteenth, or at least one row. With 500 rows, for example, 31 go per pass. The Count >
        // 1 guard always leaves the newest row, even when it alone is too large.
        while (state.Journal.Count > 1
               && JsonSerializer.SerializeToUtf8Bytes(state.Journal, StateStore.JsonOptions).Length
               > 256 * 1024)
            state.Journal.RemoveRange(0, Math.Max(1, state.Journal.Count / 16));
    }

    /// <summary>
    /// Cuts to at most the given number of UTF-16 characters; shorter text is returned whole.
    /// </summary>
    private static string Limit(string text, int maximum) => text[..Math.Min(text.Length, maximum)];

    /// <summary>
    /// Unlisted action kinds fall back to the generic "Maintenance" title.
    /// </summary>
    internal static string ActionTitle(MaintenanceActionKind kind) => kind switch
    {
        MaintenanceActionKind.Assess => "Saved status refresh",
        MaintenanceActionKind.CheckRepository => "Repository check",
        MaintenanceActionKind.FullVerification => "Full verification",
        MaintenanceActionKind.TestRestore => "Recovery drill",
        MaintenanceActionKind.CleanTemporaryFiles => "Owned temporary cleanup",
        MaintenanceActionKind.RepairStartup => "Startup repair",
        MaintenanceActionKind.DiscoverWindowsUpdates => "Windows update catalogue review",
        MaintenanceActionKind.DiscoverVendorUpdates => "Official vendor update review",
        MaintenanceActionKind.DiscoverApplicationUpdates => "Installed application update review",
        _ => "Maintenance"
    };

    /// <summary>
    /// Capture one material transition. It deliberately reads saved state only, so a later
    /// report can explain what changed without probing the machine again.
    /// </summary>
    internal static void Capture(AppState before, AppState after)
    {
        var old = before.Maintenance;
        var current = after.Maintenance;
        // This mutates the after state before diffing. Incidents it derives are absent from the
        // before state, so the incident loop below journals them as new.
        RefreshIntegrity(after);
        // ToDictionary throws on duplicate keys, so request ids in the before state must be
        // unique.
        var previous = old.Requests.ToDictionary(r => r.Id);
        foreach (var request in current.Requests)
        {
            previous.TryGetValue(request.Id, out var prior);
            // A request not seen before is Queue. A changed state maps to its matching kind, and
            // Running back to Queued maps to Deferred. An unchanged Queued request with a new,
            // non-empty waiting reason is also Deferred. Anything else logs nothing.
            MaintenanceJournalKind? kind = prior == null ? MaintenanceJournalKind.Queue
                : request.State != prior.State ? request.State switch
                {
                    MaintenanceRequestState.Running => MaintenanceJournalKind.Started,
                    MaintenanceRequestState.Succeeded => MaintenanceJournalKind.Completed,
                    MaintenanceRequestState.Failed => MaintenanceJournalKind.Failed,
                    MaintenanceRequestState.Cancelled => MaintenanceJournalKind.Cancelled,
                    MaintenanceRequestState.Queued => MaintenanceJournalKind.Deferred,
                    _ => null
                }
                : request.State == MaintenanceRequestState.Queued && request.WaitingReason.Length > 0
                  && request.WaitingReason != prior.WaitingReason ? MaintenanceJournalKind.Deferred : null;
            if (kind is null)
                continue;
            // A Running request pushed back to Queued with a retry time set, and an attempt count
            // above zero that did not change, is journaled as Failed with outcome "Retry
            // deferred", not as a plain deferral.
            var retrying = kind == MaintenanceJournalKind.Deferred
                           && prior?.State == MaintenanceRequestState.Running
                           && request.RetryAfter is not null && request.Attempts > 0
                           && request.Attempts == prior.Attempts;
            if (retrying)
                kind = MaintenanceJournalKind.Failed;
            // A matching evidence record supplies the scope text; otherwise a fixed
            // maintenance-only scope is used. The row time prefers completion, then start, then
            // creation.
            var evidence = current.Evidence.FirstOrDefault(e => e.Id == request.EvidenceId);
            Add(current, kind.Value,
                retrying ? "Retry deferred" : request.State.ToString(),
                ActionTitle(request.Kind),
                kind == MaintenanceJournalKind.Deferred ? request.WaitingReason : request.Detail,
                evidence?.Scope ?? "Maintenance work only. A successful backup is recorded separately.",
                "Maintenance scheduler",
                request.CompletedUtc ?? request.StartedUtc ?? request.CreatedUtc,
                request.JobId, request.Id);
        }

        if (old.Policy != current.Policy)
            Add(current, MaintenanceJournalKind.Settings, "Changed", "Automation policy saved",
                "The saved maintenance automation preferences changed.",
                "This RENLAVO Backup profile only.", "User preferences");
        // A missing approval reads as false, so adding an explicit false entry for a type logs
        // nothing.
        foreach (var type in Enum.GetValues<MaintenanceSuggestionType>())
            if (old.Suggestions.Approvals.GetValueOrDefault(type)
                != current.Suggestions.Approvals.GetValueOrDefault(type))
                Add(current, MaintenanceJournalKind.Settings,
                    current.Suggestions.Approvals.GetValueOrDefault(type) ? "Approved" : "Revoked",
                    "System suggestion type approval changed", SuggestionTitle(type),
                    "Approval permits a saved review plan. Installation, firmware flashing and restart require a separate maintenance window.",
                    "User preferences");
        // Logs incidents that are new or whose resolution time changed. Incidents removed from the
        // after state are not journaled.
        foreach (var incident in current.IntegrityIncidents)
        {
            var prior = old.IntegrityIncidents.FirstOrDefault(i => i.Id == incident.Id);
            if (prior is not null && prior.ResolvedUtc == incident.ResolvedUtc)
                continue;
            Add(current, MaintenanceJournalKind.Integrity,
                incident.ResolvedUtc is null ? "Unresolved" : "Resolved",
                "Saved integrity incident",
                incident.ResolvedUtc is null ? incident.Detail : incident.Resolution,
                "Historical integrity evidence is retained. A newer completed full verification can supersede its current backup warning without diagnosing the original cause.",
                incident.Source,
                incident.ResolvedUtc ?? incident.ObservedUtc, incident.JobId);
        }
    }

    /// <summary>
    /// Unlisted suggestion types fall back to "System suggestions".
    /// </summary>
    private static string SuggestionTitle(MaintenanceSuggestionType type) => type switch
    {
        MaintenanceSuggestionType.WindowsSoftwareUpdate => "Windows software updates",
        MaintenanceSuggestionType.WindowsDriverUpdate => "Windows driver updates",
        MaintenanceSuggestionType.WindowsFirmwareUpdate => "Windows firmware updates",
        MaintenanceSuggestionType.BiosFirmware => "BIOS firmware",
        MaintenanceSuggestionType.StorageFirmware => "Storage firmware",
        MaintenanceSuggestionType.PendingRestart => "Pending restart",
        _ => "System suggestions"
    };

    /// <summary>
    /// Record only a material change in a job's saved outcome.
    /// </summary>
    internal static bool RefreshHealth(AppState state)
    {
        // The fingerprint stores only color and status, so a change in detail text alone is not
        // logged. RecordedHealth holds the last fingerprint per job, which means the first run
        // logs every job once. The row time is the last success, or the last verification when no
        // success is recorded. The method returns whether anything was logged.
        var changed = false;
        foreach (var health in MaintenanceHealth.Project(state))
        {
            var fingerprint = $"{health.Color}|{health.Status}";
            if (state.Maintenance.RecordedHealth.GetValueOrDefault(health.JobId) == fingerprint)
                continue;
            changed = true;
            state.Maintenance.RecordedHealth[health.JobId] = fingerprint;
            Add(state.Maintenance, MaintenanceJournalKind.Health, health.Color.ToString(), health.Status,
                health.Detail, health.Scope, "Saved backup job results", health.LastSuccessUtc ?? health.LastVerifiedUtc,
                health.JobId);
        }
        return changed;
    }

    /// <summary>
    /// The first ResolveSuperseded call lets the coverage checks below see current resolutions. The
    /// last call resolves incidents added here that a newer full backup already covers. That call
    /// sits left of || so it always runs.
    /// </summary>
    internal static bool RefreshIntegrity(AppState state)
    {
        var changed = MaintenanceIntegrity.ResolveSuperseded(state);
        // A failure opens a new incident only when the job has no open incident and no resolution
        // covering that time. One open incident per job therefore absorbs later failures.
        foreach (var activity in state.Activity.Where(a => MaintenanceFacts.IsIntegrityFailure(a.Message)))
            if (!state.Maintenance.IntegrityIncidents.Any(i =>
                    i.JobId == activity.JobId && (i.ResolvedUtc is null
                                                  || MaintenanceIntegrity.ResolutionCovers(i, activity.Time))))
            {
                state.Maintenance.IntegrityIncidents.Add(new MaintenanceIntegrityIncident
                {
                    JobId = activity.JobId,
                    ObservedUtc = activity.Time,
                    Detail = IntegrityExcerpt(activity.Message),
                    Source = "RENLAVO Backup activity · " + activity.Operation
                });
                changed = true;
            }
        // Unlike the health projection, findings with an empty job id are not skipped here.
        foreach (var finding in state.Maintenance.Findings.Where(f => f.Id == "integrity:unresolved"))
            if (!state.Maintenance.IntegrityIncidents.Any(i => i.JobId == finding.JobId))
            {
                state.Maintenance.IntegrityIncidents.Add(new MaintenanceIntegrityIncident
                {
                    JobId = finding.JobId,
                    ObservedUtc = finding.ObservedUtc,
                    Detail = finding.Detail,
                    Source = "Saved maintenance finding"
                });
                changed = true;
            }
        return MaintenanceIntegrity.ResolveSuperseded(state) || changed;
    }

    private static string IntegrityExcerpt(string message)
    {
        // Messages can contain credentials. Keep only a bounded, redacted
        // diagnostic excerpt in durable maintenance evidence.
        var text = string.Concat(message.Select(c => char.IsControl(c) && c is not '\t' and not '\n' and not '\r' ? ' ' : c));
        // Keeps the key and separator and masks the value. For example, "password=abc" becomes
        // "password=[redacted]", and "Authorization: Bearer xyz" becomes "Authorization:
        // [redacted]" because the optional leading word is part of the match.
        text = System.Text.RegularExpressions.Regex.Replace(text,
            @"(?i)(RESTIC_PASSWORD|RCLONE_CONFIG_PASS|access_token|refresh_token|authorization|password|token)([\""' ]*[:=]\s*)(\""[^\""]*\""|(?:[A-Za-z]+ +)?[^,\s;]+)",
            "$1$2[redacted]");
        // Only URLs carrying user info or a query are rewritten. They are reduced to scheme, host,
        // port and path, and "?[redacted]" is appended when a query was present.
        text = System.Text.RegularExpressions.Regex.Replace(text, @"https?://[^\s\""<>]+", match =>
            Uri.TryCreate(match.Value, UriKind.Absolute, out var uri) && (uri.Query.Length > 0 || uri.UserInfo.Length > 0)
                ? uri.GetComponents(UriComponents.SchemeAndServer | UriComponents.Path, UriFormat.UriEscaped)
                  + (uri.Query.Length > 0 ? "?[redacted]" : "") : match.Value);
        // Longer text is cut to 1,488 characters plus the 12-character " [truncated]", which
        // totals exactly 1,500.
        return text.Length <= 1500 ? text : text[..1488] + " [truncated]";
    }
}
