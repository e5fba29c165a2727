/*
 * Keeps a persisted, per-domain queue of update items and moves each item through its phases from
 * discovery reports and installed-version proofs. Reconcile validates a report, drops it if it is
 * older than the stored one for its domain, adds or refreshes items by candidate id, supersedes
 * older entries of the same product and adapter, applies the report's verifications, trims the
 * queue to its cap and schedules the next discovery. ApplyVerification decides between success,
 * not-applicable, restart, failure and reopening, and the InstallerMayBeActive flag stops an item
 * from being superseded or reset while a committed installer could still run. The read-only
 * helpers collapse items per product key to count pending work or pick the visible rows. The
 * Validate methods throw InvalidDataException for malformed persisted state, reports, candidates
 * or proofs.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RENLAVO.Backup.Core;

public static class MaintenanceUpdates
{
    /// <summary>
    /// Upper bound for each AdapterRevisions value, enforced only by Validate.
    /// </summary>
    public const int MaximumDiscoveryRevision = 1000000;
    /// <summary>
    /// Maximum number of rows Visible returns per domain.
    /// </summary>
    public const int VisibleLimit = 4;
    /// <summary>
    /// Caps the queue's item count and Applications report sizes, and also serves as the length
    /// limit for product keys, titles, vendors and version strings.
    /// </summary>
    public const int MaximumItems = 512;

    /// <summary>
    /// True only for silently installable items that are Queued or Failed, or Blocked only because
    /// an application must be closed, so this is the set GetAutomationAvailability counts as
    /// executable now.
    /// </summary>
    public static bool IsAutomaticInstallCandidate(MaintenanceUpdateItem item)
        => item.Candidate.CanInstallSilently
            && (item.Phase is MaintenanceUpdatePhase.Queued or MaintenanceUpdatePhase.Failed
                || (item.Phase == MaintenanceUpdatePhase.Blocked && item.Candidate.Resolution == MaintenanceUpdateResolution.CloseApplication));

    /// <summary>
    /// Wider than IsAutomaticInstallCandidate: it also keeps in-flight phases (Preparing,
    /// Committed, AwaitingVerification) and administrator-setup items whatever their silent flag,
    /// so Visible can keep showing work in progress. Terminal and AwaitingRestart items are always
    /// excluded.
    /// </summary>
    public static bool IsAutomaticWorkflowSupported(MaintenanceUpdateItem item)
    {
        if (Terminal(item.Phase) || item.Phase == MaintenanceUpdatePhase.AwaitingRestart) return false;
        if (item.Candidate.Capability == MaintenanceUpdateCapability.RequiresAdministrator
            && item.Candidate.Resolution == MaintenanceUpdateResolution.AdministratorSetup) return true;
        return item.Candidate.CanInstallSilently
            && (item.Phase is MaintenanceUpdatePhase.Queued or MaintenanceUpdatePhase.Preparing or MaintenanceUpdatePhase.Committed or MaintenanceUpdatePhase.AwaitingVerification or MaintenanceUpdatePhase.Failed
                || (item.Phase == MaintenanceUpdatePhase.Blocked && item.Candidate.Resolution == MaintenanceUpdateResolution.CloseApplication));
    }

    /// <summary>
    /// Counts only non-terminal items of the domain. The Applications domain adds one executable
    /// unit when the application's own update is available. Administrator-setup items still needing
    /// verification are left out of the privileged count, and an AwaitingRestart item makes
    /// NeedsVerification true, so it lands in needsAction rather than privileged.
    /// </summary>
    public static MaintenanceAutomationAvailability GetAutomationAvailability(
        MaintenanceUpdateQueueState queue, MaintenanceUpdateDomain domain, bool ownAppUpdateAvailable = false)
    {
        var items = queue.Items.Where(i => i.Candidate.Domain == domain && !Terminal(i.Phase)).ToArray();
        int executable = items.Count(IsAutomaticInstallCandidate) + (domain == MaintenanceUpdateDomain.Applications && ownAppUpdateAvailable ? 1 : 0);
        int privileged = items.Count(i => i.Candidate.Capability == MaintenanceUpdateCapability.RequiresAdministrator && i.Candidate.Resolution == MaintenanceUpdateResolution.AdministratorSetup && !NeedsVerification(i));
        int needsAction = items.Count(i => i.Candidate.Capability is MaintenanceUpdateCapability.Unsupported or MaintenanceUpdateCapability.Interactive || i.Phase == MaintenanceUpdatePhase.AwaitingRestart
            || (i.Phase == MaintenanceUpdatePhase.Blocked && i.Candidate.Resolution == MaintenanceUpdateResolution.VendorGuide));
        return new(executable, privileged, needsAction);
    }

    /// <summary>
    /// Unlike the needsAction count in GetAutomationAvailability, this also treats PluginRequired
    /// items as needing the user, along with Blocked items resolved by closing an application or by
    /// administrator setup.
    /// </summary>
    public static bool RequiresUserAction(MaintenanceUpdateItem item)
        => !Terminal(item.Phase)
            && (item.Phase == MaintenanceUpdatePhase.AwaitingRestart
                || item.Candidate.Capability is MaintenanceUpdateCapability.Unsupported or MaintenanceUpdateCapability.Interactive or MaintenanceUpdateCapability.PluginRequired
                || (item.Phase == MaintenanceUpdatePhase.Blocked && item.Candidate.Resolution is MaintenanceUpdateResolution.VendorGuide
                    or MaintenanceUpdateResolution.CloseApplication or MaintenanceUpdateResolution.AdministratorSetup));

    /// <summary>
    /// Collapses the domain's live items to one per product key, ignoring case, before counting.
    /// The representative is chosen by an active installer, then pending verification, then
    /// Preparing, then the newest observation; LINQ ordering is stable, so remaining ties keep
    /// queue order. Each representative is either pending automatic work or needing action, and
    /// privileged is a subset of the latter. Example: five products of which two need action and
    /// one of those needs administrator setup gives (3, 1, 2).
    /// </summary>
    public static MaintenanceAutomationAvailability GetPendingWork(
        MaintenanceUpdateQueueState queue, MaintenanceUpdateDomain domain)
    {
        var canonical = queue.Items.Where(i => i.Candidate.Domain == domain && !Terminal(i.Phase))
            .GroupBy(i => i.Candidate.ProductKey, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(i => i.InstallerMayBeActive).ThenByDescending(NeedsVerification)
                .ThenByDescending(i => i.Phase == MaintenanceUpdatePhase.Preparing).ThenByDescending(i => i.Candidate.ObservedUtc).First()).ToArray();
        int privileged = canonical.Count(i => RequiresUserAction(i) && i.Candidate.Resolution == MaintenanceUpdateResolution.AdministratorSetup);
        int requiresAction = canonical.Count(RequiresUserAction);
        return new(canonical.Length - requiresAction, privileged, requiresAction);
    }

    /// <summary>
    /// Turns earlier suggestions that have an available version and a source accepted by
    /// IsTrustedSource into Blocked queue items that wait for fresh inventory instead of being
    /// installed from saved data.
    /// </summary>
    public static void SeedLegacy(MaintenanceState maintenance)
    {
        // Keeps only ASCII letters and digits, upper-cased, so "Ab-1 x" becomes "AB1X" and
        // punctuation or case differences yield the same firmware key.
        static string Normalize(string value)
            => new(value.Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        foreach (var suggestion in MaintenanceSystemHealth.OwnedSuggestions(maintenance.Suggestions)
            .Where(s => s.AvailableVersion.Length > 0 && MaintenanceSuggestionSources.IsTrustedSource(s.SourceUri)))
        {
            MaintenanceUpdateDomain domain;
            string productKey, adapterId;
            if (suggestion.Type == MaintenanceSuggestionType.ApplicationUpdate)
            {
                // Only a fixed set of reference ids is mapped to a product key; any other
                // application suggestion leaves the key empty and is skipped below.
                var pinnedKeys = suggestion.ReferenceId.ToLowerInvariant();
                productKey = pinnedKeys == "git" ? "GIT.GIT" : pinnedKeys == "powershell" ? "MICROSOFT.POWERSHELL"
                    : pinnedKeys == "vscode" ? "MICROSOFT.VISUALSTUDIOCODE" : pinnedKeys == "firefox" ? "MOZILLA.FIREFOX" : "";
                if (productKey.Length == 0) continue;
                domain = MaintenanceUpdateDomain.Applications;
                adapterId = "winget-official-v1";
            }
            else if (suggestion.Type == MaintenanceSuggestionType.StorageFirmware)
            {
                domain = MaintenanceUpdateDomain.Firmware;
                // The firmware key is built from the normalized product name, so the same drive
                // reported with different spacing or case shares one key.
                productKey = "VENDORFIRMWARE:" + Normalize(suggestion.Product);
                adapterId = "windows-device-v1";
            }
            else continue;
            // The seeded candidate is Interactive with a VendorGuide resolution, so once Blocked
            // it counts as needing user action in both RequiresUserAction and
            // GetAutomationAvailability.
            var candidate = new MaintenanceUpdateCandidate
            {
                Domain = domain, ProductKey = productKey,
                Id = MaintenanceUpdateCandidate.Identity(domain, productKey, suggestion.AvailableVersion), AdapterId = adapterId,
                Title = suggestion.Product.Length > 0 ? suggestion.Product : suggestion.Title, Vendor = suggestion.Vendor,
                InstalledVersion = suggestion.InstalledVersion, TargetVersion = suggestion.AvailableVersion, SourceUri = suggestion.SourceUri,
                ObservedUtc = suggestion.ObservedUtc, Capability = MaintenanceUpdateCapability.Interactive,
                BlockedReason = "Fresh inventory is required before this saved update can be installed.",
                Resolution = MaintenanceUpdateResolution.VendorGuide, ResolutionLabel = "Review update guidance",
                ResolutionUri = suggestion.SourceUri, Detail = "This dated finding was preserved from the previous review. A new adapter must verify its current applicability before installation."
            };
            // The id comes from domain, product key and available version, so running this again
            // adds no duplicates, and an existing item with that id keeps its state untouched.
            if (maintenance.UpdateQueue.Items.All(i => i.Candidate.Id != candidate.Id))
                maintenance.UpdateQueue.Items.Add(new() { Candidate = candidate, CreatedUtc = suggestion.ObservedUtc,
                    Phase = MaintenanceUpdatePhase.Blocked, Status = "Fresh inventory required", Detail = candidate.BlockedReason });
        }
    }

    /// <summary>
    /// Terminal items are excluded from every count and from Visible, and they are the first ones
    /// Trim removes.
    /// </summary>
    public static bool Terminal(MaintenanceUpdatePhase phase)
        => phase is MaintenanceUpdatePhase.Succeeded or MaintenanceUpdatePhase.Superseded or MaintenanceUpdatePhase.NotApplicable;

    /// <summary>
    /// True while a committed installer may still run or its outcome is not yet confirmed; such
    /// items are never superseded or refreshed by Reconcile.
    /// </summary>
    public static bool NeedsVerification(MaintenanceUpdateItem item)
        => item.InstallerMayBeActive || item.Phase is MaintenanceUpdatePhase.Committed or MaintenanceUpdatePhase.AwaitingVerification or MaintenanceUpdatePhase.AwaitingRestart;

    /// <summary>
    /// Collapses per product key like GetPendingWork, with the oldest creation time as the final
    /// tie-break, then keeps only representatives with an automatic workflow. The filter runs after
    /// collapsing, so a product whose chosen item is unsupported is hidden even if another of its
    /// items would qualify. Rows are ordered by active installer, highest importance, oldest
    /// creation, title and id, and at most four are returned.
    /// </summary>
    public static IReadOnlyList<MaintenanceUpdateItem> Visible(MaintenanceUpdateQueueState state, MaintenanceUpdateDomain domain)
        => state.Items.Where(i => i.Candidate.Domain == domain && !Terminal(i.Phase))
            .GroupBy(i => i.Candidate.ProductKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(i => i.InstallerMayBeActive).ThenByDescending(NeedsVerification)
                .ThenByDescending(i => i.Phase == MaintenanceUpdatePhase.Preparing).ThenByDescending(i => i.Candidate.ObservedUtc)
                .ThenBy(i => i.CreatedUtc).First())
            .Where(IsAutomaticWorkflowSupported)
            .OrderByDescending(i => i.InstallerMayBeActive).ThenByDescending(i => i.Candidate.Importance)
            .ThenBy(i => i.CreatedUtc).ThenBy(i => i.Candidate.Title, StringComparer.OrdinalIgnoreCase).ThenBy(i => i.Candidate.Id, StringComparer.Ordinal)
            .Take(VisibleLimit).ToArray();

    /// <summary>
    /// A preparation may commit only if it is final, matches the candidate and adapter, and carries
    /// a 32-hex transaction id. Example with now 12:00: PreparedUtc must lie between 11:45 and
    /// 12:01, and ExpiresUtc after 12:00 but no later than 13:00. Every safety flag must be set, no
    /// blocked reason may remain, and evidence must be 1 to 4096 characters.
    /// </summary>
    public static bool CanCommit(MaintenanceUpdateCandidate candidate, MaintenanceUpdatePreparation plan, DateTimeOffset now)
        => !plan.Retryable && plan.CandidateId == candidate.Id && plan.AdapterId == candidate.AdapterId && Id(plan.TransactionId)
            && plan.PreparedUtc <= now.AddMinutes(1) && plan.PreparedUtc >= now.AddMinutes(-15)
            && plan.ExpiresUtc > now && plan.ExpiresUtc <= now.AddHours(1)
            && plan.SignatureVerified && plan.ApplicabilityVerified && plan.Silent && plan.NoForcedRestart
            && plan.NoApplicationTermination && plan.NoElevationPrompt && plan.DurableHandoff
            && plan.BlockedReason.Length == 0 && plan.Evidence.Length is > 0 and <= 4096;

    /// <summary>
    /// Merges a discovery report into the queue. The order matters: items are added or refreshed
    /// first, so verifications in the same report can find them, and trimming comes last so new
    /// offers can be dropped when the queue is full.
    /// </summary>
    public static void Reconcile(MaintenanceUpdateQueueState state, MaintenanceUpdateDiscoveryReport report, DateTimeOffset now)
    {
        // Throws before anything is changed, so an invalid report leaves the queue untouched.
        ValidateReport(report);
        // A report older than the stored one for its domain is ignored entirely; one with an equal
        // timestamp is still processed.
        if (state.Reports.TryGetValue(report.Domain, out var existingReport) && existingReport.CollectedUtc > report.CollectedUtc) return;
        // Collects newly created items so Trim can drop new offers before older queued work.
        var added = new List<MaintenanceUpdateItem>();
        foreach (var candidate in report.Candidates)
        {
            // SingleOrDefault would throw on duplicate ids; Validate rejects persisted duplicates.
            var item = state.Items.SingleOrDefault(i => i.Candidate.Id == candidate.Id);
            if (item == null)
            {
                // A new item starts Queued when it can install silently, otherwise
                // AutomationUnsupported with the candidate's blocked reason as detail.
                item = new()
                {
                    Candidate = candidate, CreatedUtc = report.CollectedUtc,
                    Phase = candidate.CanInstallSilently ? MaintenanceUpdatePhase.Queued : MaintenanceUpdatePhase.AutomationUnsupported,
                    Status = candidate.CanInstallSilently ? "Queued" : "Automatic update unavailable",
                    Detail = candidate.CanInstallSilently ? "" : candidate.BlockedReason
                };
                // The else branch refreshes an existing item only when the new observation is not
                // older and no installation is pending or preparing.
                state.Items.Add(item); added.Add(item);
            }
            else if (candidate.ObservedUtc >= item.Candidate.ObservedUtc && !NeedsVerification(item) && item.Phase != MaintenanceUpdatePhase.Preparing)
            {
                // The candidate is replaced even for terminal items, but their phase is kept; only
                // live items are re-evaluated below.
                bool terminal = Terminal(item.Phase); item.Candidate = candidate;
                if (!terminal && !NeedsVerification(item) && item.Phase != MaintenanceUpdatePhase.Preparing)
                {
                    // A candidate that can no longer install silently blocks the item even if it
                    // was Queued or Failed.
                    if (!candidate.CanInstallSilently)
                    {
                        item.Phase = MaintenanceUpdatePhase.Blocked; item.Status = "Automatic update unavailable";
                        item.Detail = candidate.BlockedReason;
                    }
                    else if (item.Phase is MaintenanceUpdatePhase.Blocked or MaintenanceUpdatePhase.AutomationUnsupported)
                    {
                        // Only Blocked and AutomationUnsupported items reopen; a Failed item keeps
                        // its phase and retry time.
                        item.Phase = MaintenanceUpdatePhase.Queued; item.Status = "Queued"; item.Detail = "";
                        // The retry delay is cleared only for an item that was never attempted and
                        // holds no transaction.
                        if (item.Attempts == 0 && item.TransactionId.Length == 0) item.RetryAfterUtc = null;
                    }
                }
            }
            // Supersede only a preparation of the same installer path. Winget and PSWindowsUpdate
            // can offer the same product as distinct direct-execution choices.
            foreach (var previous in state.Items.Where(i => i.Candidate.Id != candidate.Id
                && i.Candidate.Domain == candidate.Domain
                && i.Candidate.ProductKey.Equals(candidate.ProductKey, StringComparison.OrdinalIgnoreCase)
                && i.Candidate.AdapterId == candidate.AdapterId
                && i.Candidate.ObservedUtc <= candidate.ObservedUtc && !Terminal(i.Phase) && !NeedsVerification(i) && i.Phase != MaintenanceUpdatePhase.Preparing))
            {
                // Only live, idle entries of the same product and adapter that were observed no
                // later than this candidate are superseded; entries with a pending installer or
                // preparation are left alone.
                previous.Phase = MaintenanceUpdatePhase.Superseded; previous.Status = "Superseded by a newer source review";
                previous.CompletedUtc = report.CollectedUtc; previous.Detail = "The source now proposes a different target for this product. No installation success was recorded for the replaced entry.";
            }
        }
        // For Applications the current offers are passed on, so ApplyVerification may reopen any
        // terminal item this report offers again; other domains pass null.
        var offers = report.Domain == MaintenanceUpdateDomain.Applications
            ? report.Candidates.Select(c => c.Id).ToHashSet(StringComparer.Ordinal) : null;
        foreach (var verification in report.Verifications) ApplyVerification(state, verification, now, offers);
        // dropped counts the new offers that had to be removed after older terminal items were
        // freed.
        int dropped = Trim(state, added);
        // A trimmed report is marked incomplete and limited, and its issues are cut to 31 plus the
        // queue notice, which stays within the 32 issues ValidateReport allows.
        if (dropped > 0)
            report = report with { Completed = false, Limited = true,
                Issues = [.. report.Issues.Take(31), new("Update queue", "Limited", "The update queue is full. Additional offers will be checked again when space is available.")] };
        // The stored copy keeps the report's metadata without candidates or verifications, and its
        // CollectedUtc is what the staleness check above compares against.
        state.Reports[report.Domain] = report with { Candidates = [], Verifications = [] };
        if (report.Completed)
        {
            // A completed discovery resets the failure count and schedules the next run 24 hours
            // later; otherwise the back-off in DiscoveryFailed applies.
            state.DiscoveryFailures[report.Domain] = 0; state.NextDiscoveryUtc[report.Domain] = now.AddHours(24);
        }
        else DiscoveryFailed(state, report.Domain, now);
    }

    /// <summary>
    /// Without an offer set only a Succeeded item can be reopened, because the domain's fresh
    /// offers are unknown here.
    /// </summary>
    public static bool ApplyVerification(MaintenanceUpdateQueueState state, MaintenanceUpdateVerification proof, DateTimeOffset now)
        => ApplyVerification(state, proof, now, null);

    private static bool ApplyVerification(
        MaintenanceUpdateQueueState state, MaintenanceUpdateVerification proof, DateTimeOffset now,
        HashSet<string>? applicationOffers)
    {
        // Throws on a malformed proof before any lookup.
        ValidateVerification(proof);
        var item = state.Items.SingleOrDefault(i => i.Candidate.Id == proof.CandidateId);
        // Proofs that do not match the item's domain, product and target, lie more than 5 minutes
        // in the future, predate the candidate's observation or are older than the last
        // verification are rejected with no change.
        if (item == null || item.Candidate.Domain != proof.Domain || !item.Candidate.ProductKey.Equals(proof.ProductKey, StringComparison.OrdinalIgnoreCase)
            || item.Candidate.TargetVersion != proof.TargetVersion || proof.ObservedUtc > now.AddMinutes(5) || proof.ObservedUtc < item.Candidate.ObservedUtc
            || (item.VerifiedUtc != null && item.VerifiedUtc > proof.ObservedUtc)) return false;
        // A verified helper must match the committed transaction and start observation. An unstarted
        // or failed helper may be matched by candidate alone, but its completion time must still
        // postdate the active candidate. This protects preparation retries from older receipts.
        bool transactionBound = proof.TransactionVerified && Id(proof.TransactionId)
            && proof.TransactionId == item.TransactionId
            && item.StartedUtc != null && proof.ObservedUtc >= item.StartedUtc.Value;
        // Clearing the guard needs a transaction-bound proof with a finished helper state;
        // RestartRequired keeps the guard.
        if (transactionBound && proof.InstallerState is MaintenanceInstallerState.NotStarted or MaintenanceInstallerState.Failed or MaintenanceInstallerState.Succeeded
            or MaintenanceInstallerState.RollbackRequired or MaintenanceInstallerState.RollbackSucceeded)
            item.InstallerMayBeActive = false;
        if (transactionBound && proof.InstallerState == MaintenanceInstallerState.RestartRequired)
        {
            // A committed installer has completed, but the target applies only during activation.
            // Persist the safe restart state and preserve its guard; this is not a success result.
            item.Phase = MaintenanceUpdatePhase.AwaitingRestart; item.Status = "Restart required";
            // The proof's evidence is kept when present, otherwise a fixed explanation.
            item.Detail = proof.Evidence.Length > 0 ? proof.Evidence : "The committed installer finished. Activation requires a user-controlled restart and subsequent verification.";
            // Returns false because a pending restart is not a verified success.
            item.VerifiedUtc = proof.ObservedUtc; return false;
        }
        // Once an item awaits restart, only a transaction-bound Succeeded proof with complete
        // inventory and a satisfied target may change it.
        if (item.Phase == MaintenanceUpdatePhase.AwaitingRestart
            && (!transactionBound || proof.InstallerState != MaintenanceInstallerState.Succeeded
                || !proof.InventoryComplete || !proof.TargetSatisfied))
            return false;
        // Failure counts only when the helper proof is bound to the item's transaction.
        bool failed = transactionBound && proof.InstallerState is MaintenanceInstallerState.NotStarted or MaintenanceInstallerState.Failed;
        // Without complete inventory or evidence the installed version cannot be judged; only a
        // bound failure on an item still awaiting verification is recorded.
        if (!proof.InventoryComplete || proof.Evidence.Length == 0)
        {
            if (failed && NeedsVerification(item)) RecordFailedReceipt(item, proof, now);
            return false;
        }
        // Winget discovery itself decides that this exact revision is absent; therefore any such
        // proof, including the application's NotStarted helper state, may reopen a terminal item.
        if ((applicationOffers == null ? item.Phase == MaintenanceUpdatePhase.Succeeded : Terminal(item.Phase) && applicationOffers.Contains(item.Candidate.Id))
            && !item.InstallerMayBeActive && proof.ProductPresent && !proof.TargetSatisfied && proof.InstalledVersion.Length > 0
            && (item.CompletedUtc ?? item.VerifiedUtc) is { } terminalProof && proof.ObservedUtc > terminalProof)
        {
            // A non-superseded item drops its transaction and retry delay, and for Applications
            // also its attempt count and start time, so it restarts as fresh work. A superseded
            // item keeps its transaction and clears the delay only if it was never attempted.
            if (item.Phase != MaintenanceUpdatePhase.Superseded)
            {
                item.TransactionId = ""; item.RetryAfterUtc = null;
                if (applicationOffers != null) { item.Attempts = 0; item.StartedUtc = null; }
            }
            else if (item.Attempts == 0 && item.TransactionId.Length == 0) item.RetryAfterUtc = null;
            // The reopened phase follows the candidate's silent flag, just as a new item does in
            // Reconcile.
            item.Phase = item.Candidate.CanInstallSilently ? MaintenanceUpdatePhase.Queued : MaintenanceUpdatePhase.AutomationUnsupported;
            item.Status = item.Candidate.CanInstallSilently ? "Update available again" : "Automatic update unavailable";
            item.Detail = item.Candidate.CanInstallSilently
                ? "A fresh local inventory reports that the installed product is below the queued target again."
                : item.Candidate.BlockedReason;
            // Clearing CompletedUtc and moving VerifiedUtc forward means a later reopen needs a
            // still newer proof.
            item.CompletedUtc = null; item.VerifiedUtc = proof.ObservedUtc; item.VerifiedInstalledVersion = proof.InstalledVersion;
            return false;
        }
        // ValidateVerification already guarantees that a satisfied target implies complete
        // inventory, a present product and a version.
        if (proof.TargetSatisfied && proof.ProductPresent && proof.InstalledVersion.Length > 0)
        {
            if (item.InstallerMayBeActive) {
                // A newer product version can be visible while the committed installer is still
                // finalizing. Record the observation, but keep the installer guard and wait for the
                // helper's exact, fail-closed terminal result instead of reporting a false success.
                item.Phase = MaintenanceUpdatePhase.AwaitingVerification; item.Status = "Finishing committed installation";
                item.Detail = "The target version is visible, but the committed helper has not yet provided a verified terminal result.";
                item.VerifiedInstalledVersion = proof.InstalledVersion; item.VerifiedUtc = proof.ObservedUtc;
                return false;
            }
            // Success is recorded only when no installer guard remains; the returned true signals
            // a verified change.
            item.Phase = MaintenanceUpdatePhase.Succeeded; item.Status = "Updated and verified"; item.Detail = proof.Evidence;
            item.VerifiedInstalledVersion = proof.InstalledVersion; item.VerifiedUtc = proof.ObservedUtc; item.CompletedUtc = proof.ObservedUtc;
            item.RetryAfterUtc = null; return true;
        }
        // Absence counts as not applicable when no installer may run and the item was never
        // attempted, is already terminal, or a bound helper reports NotStarted.
        if (!proof.ProductPresent && !item.InstallerMayBeActive && (item.Attempts == 0 || Terminal(item.Phase) || transactionBound
            && proof.InstallerState == MaintenanceInstallerState.NotStarted))
        {
            // A completed maintenance attempt that uninstalled the product is an applied change,
            // not a failed attempt. Do not classify cancellation of an offer as success elsewhere.
            item.Phase = MaintenanceUpdatePhase.NotApplicable; item.Status = "Product no longer installed";
            // Returns true, like success, because the item reached a final verified state.
            item.Detail = proof.Evidence; item.VerifiedUtc = proof.ObservedUtc; item.CompletedUtc = proof.ObservedUtc; item.RetryAfterUtc = null; return true;
        }
        // Otherwise a bound failure becomes Failed, and an item with verification pending moves to
        // AwaitingVerification; any other item stays unchanged.
        if (failed) RecordFailedReceipt(item, proof, now);
        else if (transactionBound && proof.InstallerState == MaintenanceInstallerState.RestartRequired)
        { item.Phase = MaintenanceUpdatePhase.AwaitingRestart; item.Status = "Restart required"; item.Detail = proof.Evidence; item.VerifiedUtc = proof.ObservedUtc; }
        else if (NeedsVerification(item)) { item.Phase = MaintenanceUpdatePhase.AwaitingVerification; item.Status = "Waiting for installed-version verification"; item.Detail = proof.Evidence; item.VerifiedUtc = proof.ObservedUtc; }
        // False means no final success or absence was verified.
        return false;
    }

    /// <summary>
    /// Marks the item Failed and schedules a retry 24 hours later; the attempt count and
    /// transaction id are left unchanged.
    /// </summary>
    private static void RecordFailedReceipt(MaintenanceUpdateItem item, MaintenanceUpdateVerification proof, DateTimeOffset now)
    {
        item.Phase = MaintenanceUpdatePhase.Failed;
        item.Status = "Update did not complete";
        item.Detail = proof.Evidence.Length > 0 ? proof.Evidence
            : "The maintenance helper confirmed that the installer did not complete.";
        item.RetryAfterUtc = now.AddHours(24); item.VerifiedUtc = proof.ObservedUtc;
    }

    /// <summary>
    /// Exponential back-off capped at six failures and 24 hours. Example: failures 1 to 5 wait 1,
    /// 2, 4, 8 and 16 hours, and the sixth would wait 32 but is capped to 24. The cap of 6 matches
    /// the range Validate accepts.
    /// </summary>
    public static void DiscoveryFailed(MaintenanceUpdateQueueState state, MaintenanceUpdateDomain domain, DateTimeOffset now)
    {
        int failures = Math.Min(6, state.DiscoveryFailures.GetValueOrDefault(domain) + 1);
        state.DiscoveryFailures[domain] = failures;
        state.NextDiscoveryUtc[domain] = now.AddHours(Math.Min(24, 1 << (failures - 1)));
    }

    /// <summary>
    /// Normalizes phases left mid-flight by an earlier run; other phases are untouched.
    /// </summary>
    public static void RecoverInterrupted(MaintenanceUpdateQueueState state, DateTimeOffset now)
    {
        foreach (var item in state.Items)
        {
            // A preparation interrupted on a previous run is queued again after a short delay,
            // so the abandoned attempt cannot stay in preparation forever.
            if (item.Phase == MaintenanceUpdatePhase.Preparing)
            {
                // The item returns to Queued with a 15-minute delay; its transaction id is left
                // unchanged.
                item.Phase = MaintenanceUpdatePhase.Queued; item.Status = "Queued after interruption";
                item.RetryAfterUtc = now.AddMinutes(15);
            }
            else if (item.Phase == MaintenanceUpdatePhase.Committed)
            {
                // A stopped app does not prove that a committed installer failed. Keep its execution
                // guard active and resume verification instead of trying to stage twice.
                item.Phase = MaintenanceUpdatePhase.AwaitingVerification; item.Status = "Checking the committed installer";
                // The execution guard stays set, and clearing the retry delay lets verification
                // resume at once.
                item.RetryAfterUtc = null;
            }
        }
    }

    /// <summary>
    /// Removes enough items to get back under MaximumItems, taking the oldest terminal items first
    /// and then newly added offers.
    /// </summary>
    private static int Trim(MaintenanceUpdateQueueState state, List<MaintenanceUpdateItem> added)
    {
        // Example: 515 items give an overflow of 3.
        int overflow = Math.Max(0, state.Items.Count - MaximumItems); if (overflow == 0) return 0;
        // Terminal items are ordered by completion time, or creation time when never completed,
        // and items with an active installer are never chosen.
        var ids = state.Items.Where(i => Terminal(i.Phase) && !i.InstallerMayBeActive)
            .OrderBy(i => i.CompletedUtc ?? i.CreatedUtc).Take(overflow).Select(i => i.Candidate.Id).ToHashSet(StringComparer.Ordinal);
        // Never negative, because at most overflow terminal items were taken.
        int offerLimit = overflow - ids.Count;
        // Among new offers, unsupported ones go first (false sorts before true), then the lowest
        // importance, then the highest id. Example: overflow 3 with one terminal item removes two
        // new offers.
        if (offerLimit > 0) ids.UnionWith(added.Where(i => !ids.Contains(i.Candidate.Id))
            .OrderBy(IsAutomaticWorkflowSupported).ThenBy(i => i.Candidate.Importance).ThenByDescending(i => i.Candidate.Id, StringComparer.Ordinal).Take(offerLimit).Select(i => i.Candidate.Id));
        // Removal is by candidate id, which Validate keeps unique.
        state.Items.RemoveAll(i => ids.Contains(i.Candidate.Id));
        // The caller treats any positive result as a limited discovery.
        return offerLimit;
    }

    /// <summary>
    /// Rejects null, over-length or (when required) empty text and any control character other than
    /// newline, carriage return and tab.
    /// </summary>
    private static bool Text(string value, int maximum, bool required = false)
        => value != null && value.Length <= maximum && (!required || value.Length > 0)
            && !value.Any(c => char.IsControl(c) && c != '\n' && c != '\r' && c != '\t');
    /// <summary>
    /// Also forbids newline, carriage return and tab, so the value stays on one line.
    /// </summary>
    private static bool SingleLine(string value, int maximum, bool required = false)
        => Text(value, maximum, required) && !value.Any(char.IsControl);
    /// <summary>
    /// Exactly 32 lowercase hex characters; \A and \z anchor the whole string, so a trailing
    /// newline does not match.
    /// </summary>
    private static bool Id(string value) => value != null && Regex.IsMatch(value, "\\A[a-f0-9]{32}\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Same rule with 64 lowercase hex characters, the format of candidate ids.
    /// </summary>
    private static bool Hash(string value) => value != null && Regex.IsMatch(value, "\\A[a-f0-9]{64}\\z", RegexOptions.CultureInvariant);

    public static void Validate(MaintenanceUpdateQueueState state)
    {
        // Checks that every collection exists, each dictionary key is a defined domain, failure
        // counts are 0 to 6 and revisions lie within MaximumDiscoveryRevision.
        if (state == null || state.Automatic == null || state.Reports == null || state.NextDiscoveryUtc == null || state.DiscoveryFailures == null || state.AdapterRevisions == null || state.Items == null || state.Items.Count > MaximumItems
            || state.Automatic.Keys.Concat(state.Reports.Keys).Concat(state.NextDiscoveryUtc.Keys).Concat(state.DiscoveryFailures.Keys).Concat(state.AdapterRevisions.Keys).Any(d => !Enum.IsDefined(d))
            || state.DiscoveryFailures.Values.Any(v => v is < 0 or > 6)
            || state.AdapterRevisions.Values.Any(v => v is < 0 or > MaximumDiscoveryRevision))
            throw new InvalidDataException("Invalid maintenance update queue settings.");
        // Null items or candidates map to a null id, so two of them also count as duplicates.
        if (state.Items.Select(i => i?.Candidate?.Id).Distinct().Count() != state.Items.Count) throw new InvalidDataException("Duplicate maintenance update identity.");
        foreach (var item in state.Items)
        {
            // An item flagged as possibly running must hold a transaction id and a start time,
            // which ApplyVerification's transaction binding needs.
            if (item == null || !Enum.IsDefined(item.Phase) || item.Attempts is < 0 or > 100 || !Text(item.Status, 256) || !Text(item.Detail, 4096) || !Text(item.VerifiedInstalledVersion, MaximumItems)
                || item.TransactionId == null || item.TransactionId.Length > 0 && !Id(item.TransactionId) || item.InstallerMayBeActive && (item.TransactionId.Length == 0 || item.StartedUtc == null))
                throw new InvalidDataException("Invalid persisted maintenance update item.");
            // A Committed item must keep its guard; only a transaction-bound proof in
            // ApplyVerification clears it.
            if (item.Phase == MaintenanceUpdatePhase.Committed && !item.InstallerMayBeActive)
                throw new InvalidDataException("A committed maintenance installer cannot lose its active guard without transaction evidence.");
            // The guard is allowed only in Committed, AwaitingVerification or AwaitingRestart, the
            // states RecoverInterrupted and ApplyVerification expect.
            if (item.InstallerMayBeActive && item.Phase is not (MaintenanceUpdatePhase.Committed or MaintenanceUpdatePhase.AwaitingVerification or MaintenanceUpdatePhase.AwaitingRestart))
                throw new InvalidDataException("An active maintenance installer must remain in its committed verification state.");
            ValidateCandidate(item.Candidate);
        }
        // Each stored report must sit under its own domain key and pass full report validation.
        foreach (var pair in state.Reports) { if (pair.Value.Domain != pair.Key) throw new InvalidDataException("Mismatched maintenance update report."); ValidateReport(pair.Value); }
    }

    public static void ValidateCandidate(MaintenanceUpdateCandidate candidate)
    {
        // The id must equal the identity of domain, product key and target version, so a new
        // target yields a new item. Importance at or above Cumulative needs evidence. A resolution
        // URI must be trusted, or be exactly the settings URI that FirmwareAction gives for this
        // candidate. A non-silent candidate needs a blocked reason, and one with Unavailable
        // resolution also needs some URI.
        if (candidate == null || !Enum.IsDefined(candidate.Domain) || !Enum.IsDefined(candidate.Importance) || !Enum.IsDefined(candidate.Capability) || !Enum.IsDefined(candidate.Resolution)
            || !Hash(candidate.Id) || !SingleLine(candidate.ProductKey, MaximumItems, true)
            || !SingleLine(candidate.Title, MaximumItems, true) || !SingleLine(candidate.Vendor, MaximumItems) || !SingleLine(candidate.InstalledVersion, MaximumItems)
            || !SingleLine(candidate.TargetVersion, MaximumItems, true) || !SingleLine(candidate.AdapterId, 128, true) || !SingleLine(candidate.SourceUri, 2048)
            || candidate.SourceUri.Length > 0 && !MaintenanceSuggestionSources.IsTrustedSource(candidate.SourceUri) || !Text(candidate.ImportanceEvidence, 2048)
            || candidate.Importance >= MaintenanceUpdateImportance.Cumulative && candidate.ImportanceEvidence.Length == 0 || !Text(candidate.BlockedReason, 2048)
            || !Text(candidate.Detail, 4096) || !SingleLine(candidate.ResolutionLabel, 256) || !SingleLine(candidate.ResolutionUri, 2048)
            || candidate.ResolutionUri.Length > 0 && !MaintenanceSuggestionSources.IsTrustedSource(candidate.ResolutionUri)
            && (candidate.ResolutionUri != "ms-settings:windowsupdate" || WindowsDeviceUpdateAdapter.FirmwareAction(candidate)?.Uri != candidate.ResolutionUri)
            || candidate.Id != MaintenanceUpdateCandidate.Identity(candidate.Domain, candidate.ProductKey, candidate.TargetVersion)
            || !candidate.CanInstallSilently && (candidate.BlockedReason.Length == 0 || candidate.Resolution == MaintenanceUpdateResolution.Unavailable && candidate.SourceUri.Length == 0 && candidate.ResolutionUri.Length == 0))
            throw new InvalidDataException("Invalid maintenance update candidate.");
    }

    public static void ValidateReport(MaintenanceUpdateDiscoveryReport report)
    {
        // Applications reports may carry up to MaximumItems candidates and others 256;
        // verifications are capped at MaximumItems and issues at 32, with unique candidate ids.
        if (report == null || !Enum.IsDefined(report.Domain) || !Text(report.Scope, 4096) || report.Candidates == null || report.Candidates.Count > (report.Domain == MaintenanceUpdateDomain.Applications ? MaximumItems : 256) || report.Verifications == null || report.Verifications.Count > MaximumItems
            || report.Issues == null || report.Issues.Count > 32
            || report.Candidates.Select(c => c?.Id).Distinct().Count() != report.Candidates.Count || report.Issues.Any(i => i == null || !Text(i.Probe, 256) || !Text(i.Status, 128) || !Text(i.Message, 2048)))
            throw new InvalidDataException("Invalid maintenance update discovery report.");
        // Candidates and verifications must belong to the report's own domain.
        foreach (var candidate in report.Candidates)
        {
            ValidateCandidate(candidate);
            if (candidate.Domain != report.Domain) throw new InvalidDataException("Wrong maintenance update domain.");
        }
        foreach (var verification in report.Verifications)
        {
            ValidateVerification(verification);
            if (verification.Domain != report.Domain) throw new InvalidDataException("Wrong maintenance update verification domain.");
        }
    }

    public static void ValidateVerification(MaintenanceUpdateVerification proof)
    {
        // The candidate id must match the proof's domain, product key and target. A verified
        // transaction needs a valid id, and a satisfied target needs complete inventory, a present
        // product and a version.
        if (proof == null || !Enum.IsDefined(proof.Domain) || !Enum.IsDefined(proof.InstallerState) || !Hash(proof.CandidateId)
            || !SingleLine(proof.ProductKey, MaximumItems, true) || !SingleLine(proof.TargetVersion, MaximumItems, true) || !SingleLine(proof.InstalledVersion, MaximumItems)
            || !Text(proof.Evidence, 4096) || proof.CandidateId != MaintenanceUpdateCandidate.Identity(proof.Domain, proof.ProductKey, proof.TargetVersion) || proof.TransactionId == null
            || proof.TransactionId.Length > 0 && !Id(proof.TransactionId) || proof.TransactionVerified && !Id(proof.TransactionId)
            || proof.TargetSatisfied && (!proof.InventoryComplete || !proof.ProductPresent || proof.InstalledVersion.Length == 0))
            throw new InvalidDataException("Invalid maintenance installed-version verification.");
    }
}
