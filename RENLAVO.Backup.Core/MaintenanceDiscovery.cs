/*
 * Handles scheduling and bookkeeping of update discovery for three domains: Windows, vendor and
 * application. Their next-attempt times, failure counts and last reviews sit side by side in one
 * MaintenanceSuggestionState. BeginAttempt schedules the next attempt 15 minutes out,
 * FailedAttempt widens that to a backoff of days, and RecoverInterruptedCadence pulls an
 * interrupted run's schedule back to that 15-minute mark. MergePartial folds an incomplete review
 * into the previous one. Prepare turns approved suggestions whose source SafeSource accepts into
 * stored review preparations, and each one is recorded in the maintenance journal.
 */
namespace RENLAVO.Backup.Core;

internal static class MaintenanceDiscovery
{
    /// <summary>
    /// Cancels every queued or running Windows discovery request in place, all with one shared
    /// completion time, and writes a single journal entry for the batch. Returns false without
    /// touching the journal when nothing matched, so the result tells whether state changed.
    /// </summary>
    internal static bool RetireWindowsUpdateRequests(MaintenanceState maintenance)
    {
        var retire = maintenance.Requests.Where(r => r.Kind == MaintenanceActionKind.DiscoverWindowsUpdates &&
            r.State is MaintenanceRequestState.Queued or MaintenanceRequestState.Running).ToArray();
        if (retire.Length == 0) return false;
        var now = DateTimeOffset.UtcNow;
        foreach (var request in retire)
        {
            request.State = MaintenanceRequestState.Cancelled;
            request.CompletedUtc = now;
            request.RetryAfter = null;
            request.WaitingReason = "";
            request.Detail = "Windows Update-managed checks are handled by Windows and are excluded from RENLAVO Backup maintenance.";
        }
        MaintenanceJournal.Add(maintenance, MaintenanceJournalKind.Policy, "Superseded",
            "Windows Update checks removed",
            "Pending duplicate Windows Update checks were retired. Existing reports, approvals and completed history were preserved.",
            "Windows Update remains controlled by Windows. No Windows policy, service or update setting was changed.");
        return true;
    }

    /// <summary>
    /// Accepts the Windows Update settings link only as an exact string match and otherwise defers
    /// to MaintenanceSuggestionSources.IsTrustedSource. Both Prepare and PrepareApproved gate on
    /// this.
    /// </summary>
    internal static bool SafeSource(string source) =>
        source is "ms-settings:windowsupdate" || MaintenanceSuggestionSources.IsTrustedSource(source);

    internal static bool IsDiscovery(MaintenanceActionKind kind) =>
        kind is MaintenanceActionKind.DiscoverWindowsUpdates or MaintenanceActionKind.DiscoverVendorUpdates
            or MaintenanceActionKind.DiscoverApplicationUpdates;

    internal static DateTimeOffset? Next(MaintenanceSuggestionState state, bool windows) =>
        windows ? state.NextWindowsAttemptUtc : state.NextVendorAttemptUtc;

    /// <summary>
    /// Application discovery has its own slot. Windows discovery goes to the Windows slot, and
    /// every other kind, not only vendor discovery, falls through to the vendor slot.
    /// </summary>
    internal static DateTimeOffset? Next(MaintenanceSuggestionState state, MaintenanceActionKind kind) =>
        kind == MaintenanceActionKind.DiscoverApplicationUpdates ? state.NextApplicationAttemptUtc :
            Next(state, kind == MaintenanceActionKind.DiscoverWindowsUpdates);

    /// <summary>
    /// Stamps the attempt start and schedules the next attempt 15 minutes later.
    /// RecoverInterruptedCadence relies on this exact offset.
    /// </summary>
    internal static void BeginAttempt(MaintenanceSuggestionState state, MaintenanceActionKind kind, DateTimeOffset now)
    {
        if (kind == MaintenanceActionKind.DiscoverApplicationUpdates)
        {
            state.LastApplicationAttemptUtc = now;
            state.NextApplicationAttemptUtc = now.AddMinutes(15);
        }
        else BeginAttempt(state, kind == MaintenanceActionKind.DiscoverWindowsUpdates, now);
    }
    internal static void BeginAttempt(MaintenanceSuggestionState state, bool windows, DateTimeOffset now)
    {
        var retry = now.AddMinutes(15);
        if (windows) { state.LastWindowsAttemptUtc = now; state.NextWindowsAttemptUtc = retry; }
        else { state.LastVendorAttemptUtc = now; state.NextVendorAttemptUtc = retry; }
    }

    /// <summary>
    /// Raises the domain's failure count, capped at 20, and reschedules in days using min(7,
    /// 2^min(3, failures-1)). The first failure waits 1 day, then 2 and 4, and from the fourth
    /// failure on 8 is capped to 7.
    /// </summary>
    internal static void FailedAttempt(MaintenanceSuggestionState state, MaintenanceActionKind kind, DateTimeOffset now)
    {
        var review = kind == MaintenanceActionKind.DiscoverApplicationUpdates ? state.ApplicationLastAttempt :
            kind == MaintenanceActionKind.DiscoverWindowsUpdates ? state.WindowsLastAttempt : state.VendorLastAttempt;
        var attempt = kind == MaintenanceActionKind.DiscoverApplicationUpdates ? state.LastApplicationAttemptUtc :
            kind == MaintenanceActionKind.DiscoverWindowsUpdates ? state.LastWindowsAttemptUtc : state.LastVendorAttemptUtc;
        // The failure is ignored when the domain's last review completed and was collected at or
        // after the recorded attempt start. With no recorded start the failure always counts.
        if (review is { Completed: true } && attempt is { } attemptTime && review.CollectedUtc >= attemptTime) return;
        var failures = Math.Min(20, (kind == MaintenanceActionKind.DiscoverApplicationUpdates ? state.ApplicationFailures :
            kind == MaintenanceActionKind.DiscoverWindowsUpdates ? state.WindowsFailures : state.VendorFailures) + 1);
        var retry = now.AddDays(Math.Min(7, Math.Pow(2, Math.Min(3, failures - 1))));
        if (kind == MaintenanceActionKind.DiscoverApplicationUpdates)
        {
            state.ApplicationFailures = failures;
            state.NextApplicationAttemptUtc = retry;
        }
        else if (kind == MaintenanceActionKind.DiscoverWindowsUpdates)
        {
            state.WindowsFailures = failures;
            state.NextWindowsAttemptUtc = retry;
        }
        else
        {
            state.VendorFailures = failures;
            state.NextVendorAttemptUtc = retry;
        }
    }

    /// <summary>
    /// Targets discovery requests left queued with zero attempts, a start time and exactly this
    /// interruption text. If no review has been collected since the start and the next attempt lies
    /// past start plus 15 minutes, the schedule is pulled back to that mark, the failure count
    /// drops by one (not below zero) and RetryAfter is set to match. For example, a 10:00 start
    /// with the next attempt a day later becomes 10:15. Returns whether anything changed.
    /// </summary>
    internal static bool RecoverInterruptedCadence(MaintenanceState maintenance)
    {
        var changed = false;
        foreach (var request in maintenance.Requests.Where(r => IsDiscovery(r.Kind) &&
            r.State == MaintenanceRequestState.Queued && r.Attempts == 0 && r.StartedUtc is not null &&
            r.Detail == "Maintenance was interrupted and remains safely queued."))
        {
            var state = maintenance.Suggestions;
            var review = request.Kind == MaintenanceActionKind.DiscoverApplicationUpdates ?
                state.ApplicationLastAttempt : request.Kind == MaintenanceActionKind.DiscoverWindowsUpdates ?
                state.WindowsLastAttempt : state.VendorLastAttempt;
            // Any review collected at or after the start, completed or not, leaves this request
            // untouched.
            if (review is not null && review.CollectedUtc >= request.StartedUtc!.Value) continue;
            var expected = request.StartedUtc.Value.AddMinutes(15);
            var current = Next(state, request.Kind);
            // A later schedule is only pulled back; one at or before the mark is never moved.
            if (current is not null && current.Value > expected)
            {
                if (request.Kind == MaintenanceActionKind.DiscoverApplicationUpdates)
                {
                    state.NextApplicationAttemptUtc = expected;
                    state.ApplicationFailures = Math.Max(0, state.ApplicationFailures - 1);
                }
                else if (request.Kind == MaintenanceActionKind.DiscoverWindowsUpdates)
                {
                    state.NextWindowsAttemptUtc = expected;
                    state.WindowsFailures = Math.Max(0, state.WindowsFailures - 1);
                }
                else
                {
                    state.NextVendorAttemptUtc = expected;
                    state.VendorFailures = Math.Max(0, state.VendorFailures - 1);
                }
                request.RetryAfter = expected;
                changed = true;
            }
        }
        return changed;
    }

    internal static IEnumerable<MaintenanceSystemSuggestion> Current(MaintenanceSuggestionState state) =>
        MaintenanceSystemHealth.OwnedSuggestions(state);

    /// <summary>
    /// Keeps suggestions from products the current incomplete run did not reach. Windows items are
    /// keyed by type plus ReferenceId, or Id when ReferenceId is empty. Other items are keyed by
    /// type plus normalized vendor and product, so case and spacing differences still match. The
    /// result stays incomplete, is flagged Limited when earlier items were added, keeps the 128
    /// newest, and gets a note appended to Scope.
    /// </summary>
    internal static MaintenanceSuggestionDomainReport MergePartial(
        MaintenanceSuggestionDomainReport? previous,
        MaintenanceSuggestionDomainReport current,
        bool windows)
    {
        if (current.Completed || previous is null) return current;
        string Product(MaintenanceSuggestionProductReview p) =>
            $"{p.Type}|{Norm(p.Vendor)}|{Norm(p.Product)}";
        var reviewed = current.ReviewedProducts.Select(Product).ToHashSet();
        string Key(MaintenanceSystemSuggestion suggestion) => windows
            ? $"{suggestion.Type}|{(suggestion.ReferenceId.Length > 0 ? suggestion.ReferenceId : suggestion.Id)}"
            : $"{suggestion.Type}|{Norm(suggestion.Vendor)}|{Norm(suggestion.Product)}";
        // Duplicate keys within the current run collapse to the newest observation.
        var incoming = current.Suggestions.GroupBy(Key)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(s => s.ObservedUtc).First());
        // An older entry that named an available version replaces a fresh one for the same key
        // that lacks it, but only if the fresh one is unverified and reports the same installed
        // version.
        foreach (var old in previous.Suggestions)
            if (incoming.TryGetValue(Key(old), out var fresh) && old.AvailableVersion.Length > 0 &&
                fresh.AvailableVersion.Length == 0 && !fresh.ApplicabilityVerified &&
                fresh.InstalledVersion == old.InstalledVersion)
                incoming[Key(old)] = old;
        // Earlier items missing from this run are carried forward, except non-Windows products
        // that this run lists as reviewed.
        var items = incoming.Values.Concat(previous.Suggestions
            .Where(s => !incoming.ContainsKey(Key(s)) && (windows || !reviewed.Contains(Key(s)))))
            .OrderByDescending(s => s.ObservedUtc).Take(128).ToList();
        return current with
        {
            Completed = false,
            Limited = current.Limited || items.Count > current.Suggestions.Count,
            Suggestions = items,
            Scope = current.Scope +
                " Earlier observations for unrefreshed products retain their original evidence times; this is not a complete current review."
        };
    }

    /// <summary>
    /// Throws unless the type is approved and SafeSource accepts the link. An existing preparation
    /// for the same Id and link is returned unchanged, with no journal entry. Otherwise a new
    /// preparation, with the title cut to 256 characters, replaces the old one in place or is
    /// appended, and is journalled as Prepared or Refreshed.
    /// </summary>
    internal static MaintenanceSuggestionPreparation Prepare(MaintenanceState maintenance, MaintenanceSystemSuggestion suggestion)
    {
        if (!maintenance.Suggestions.Approvals.GetValueOrDefault(suggestion.Type))
            throw new InvalidOperationException("Approve this suggestion type before preparing its review plan.");
        if (!SafeSource(suggestion.SourceUri)) throw new InvalidDataException("The suggestion does not have a trusted official review source.");
        var existing = maintenance.Suggestions.Preparations.FirstOrDefault(p => p.SuggestionId == suggestion.Id);
        if (existing is not null && existing.SourceUri == suggestion.SourceUri) return existing;
        var preparation = new MaintenanceSuggestionPreparation
        {
            SuggestionId = suggestion.Id, Type = suggestion.Type,
            Title = suggestion.Title[..Math.Min(256, suggestion.Title.Length)],
            Detail = suggestion.ApplicabilityVerified
                ? "An official review link is prepared. Recheck applicability and plan a maintenance window before installation or restart."
                : "An official review link is prepared; exact applicability is unverified. Review the vendor guidance before any maintenance action.",
            SourceUri = suggestion.SourceUri, SourceObservedUtc = suggestion.ObservedUtc,
            RequiresMaintenanceWindow = suggestion.RequiresMaintenanceWindow
        };
        if (existing is null) maintenance.Suggestions.Preparations.Add(preparation);
        else maintenance.Suggestions.Preparations[maintenance.Suggestions.Preparations.IndexOf(existing)] = preparation;
        // Keeps at most 200 entries by dropping from the front of the list, so 203 entries lose
        // the first 3.
        if (maintenance.Suggestions.Preparations.Count > 200)
            maintenance.Suggestions.Preparations.RemoveRange(0, maintenance.Suggestions.Preparations.Count - 200);
        MaintenanceJournal.Add(maintenance, MaintenanceJournalKind.Preparation,
            existing is null ? "Prepared" : "Refreshed", existing is null ? "System suggestion review prepared" :
            "System suggestion review source refreshed", preparation.Detail,
            "Review link and maintenance-window planning only. No packages were downloaded, settings changed, updates installed or restart requested.",
            suggestion.SourceUri, suggestion.ObservedUtc, suggestionId: suggestion.Id);
        return preparation;
    }

    /// <summary>
    /// Applies the same two checks Prepare enforces, so those never throw here. Repeat calls return
    /// the stored preparations without new journal entries.
    /// </summary>
    internal static void PrepareApproved(MaintenanceState maintenance)
    {
        foreach (var suggestion in Current(maintenance.Suggestions).Where(s =>
            maintenance.Suggestions.Approvals.GetValueOrDefault(s.Type) && SafeSource(s.SourceUri)))
            Prepare(maintenance, suggestion);
    }

    /// <summary>
    /// Collapses each whitespace run to one space, drops leading and trailing whitespace and
    /// uppercases invariantly, so "  acme   corp " becomes "ACME CORP".
    /// </summary>
    internal static string Norm(string text) => string.Join(' ', text
        .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
}
