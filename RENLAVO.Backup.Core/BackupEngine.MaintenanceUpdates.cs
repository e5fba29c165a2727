/*
 * Keeps the engine's maintenance-update state in step with its adapters and the saved store. It
 * journals administrator setup outcomes, rechecks installed driver and firmware versions in the
 * background, and refreshes cached install capabilities. It also registers one adapter per update
 * domain, turns automatic updating on or off per domain, commits discovery reports and journals
 * user resolution actions. Every saved change goes through store.UpdateMaintenance and is usually
 * followed by MaintenanceChanged. ConfigureMaintenanceUpdates fills machineUpdateAdapters; until
 * it holds adapters, the installed-version refresh and the background worker do nothing. Separate
 * lock objects guard the setup journal, the installed-version task, the capability throttle and
 * the preparation and worker tasks.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json.Nodes;
using Microsoft.Win32.SafeHandles;

namespace RENLAVO.Backup.Core;

public sealed partial class BackupEngine
{
    /// <summary>
    /// Returns true only when a new journal entry was written. It returns false for "Skipped" and
    /// when the latest entry for this version already has the same outcome. It throws for a bad
    /// version or an unknown outcome.
    /// </summary>
    public bool RecordMaintenanceSetupOutcome(string version, string outcome, string stage,
        string failureKind = "none", int? nativeErrorCode = null)
    {
        // "Skipped" returns before the version is validated, so an invalid version is not rejected
        // in that case.
        if (outcome == "Skipped") return false;
        // The version must be 1 to 64 characters, parse as a Version and include a build part;
        // "1.2" parses but has Build -1, so it is rejected.
        if (version is not { Length: > 0 and <= 64 } ||
            !Version.TryParse(version, out var parsedVersion) || parsedVersion.Build < 0)
            throw new ArgumentException("The administrator setup version is invalid.", nameof(version));
        var normalizedVersion = parsedVersion.ToString(3);

        // An unknown outcome throws here, before any lock is taken or state is written.
        var detail = outcome switch
        {
            "Unavailable" =>
                "The signed-in Windows account cannot provision this component, or enrollment belongs to another account.",
            "AlreadyReady" =>
                "The protected maintenance executor confirmed readiness. No administrator setup was launched.",
            "Installed" =>
                "Administrator setup completed and the protected maintenance executor confirmed readiness.",
            "PreviouslyAttempted" =>
                "An earlier attempt or uncertain saved metadata prevented automatic elevation. Authenticated installed readiness can still be recognized.",
            "Declined" =>
                "Administrator setup was cancelled. This version will not prompt again automatically.",
            "Failed" =>
                "Administrator setup did not complete safely. No automatic installer retry or update permission was granted.",
            _ => throw new ArgumentException("The administrator setup outcome is invalid.", nameof(outcome))
        };
        // Unlike outcome, an unrecognised stage does not throw; it is written as "unknown".
        var stageName = stage switch
        {
            "eligibility" => "Windows account eligibility",
            "metadata" => "saved setup metadata",
            "readiness" => "authenticated readiness",
            "receipt" => "durable setup receipt",
            "installation" => "Windows Installer execution",
            "publication" => "capability publication",
            "metadata-recovered" => "verified metadata recovery",
            "attempt-fenced" => "prior-attempt protection",
            "completed" => "completion",
            _ => "unknown"
        };
        // "none" gives an empty diagnostic, which leaves the Diagnostic clause out of the text;
        // any unrecognised kind becomes "unexpected failure".
        var diagnostic = failureKind switch
        {
            "none" => "",
            "windows" => "Windows operation failed",
            "cancelled" => "operation cancelled",
            "access" => "access denied",
            "metadata" => "invalid saved metadata",
            "timeout" => "time limit reached",
            "io" => "I/O or readiness unavailable",
            _ => "unexpected failure"
        };
        // Example: outcome "Declined", stage "installation", failure kind "cancelled" and code 5
        // give the Declined sentence followed by " Stage: Windows Installer execution. Diagnostic:
        // operation cancelled. Windows error code: 5."
        var text = detail + " Stage: " + stageName + "." +
            (diagnostic.Length == 0 ? "" : " Diagnostic: " + diagnostic + ".") +
            (nativeErrorCode is null ? "" :
                " Windows error code: " + nativeErrorCode.Value
                    .ToString(CultureInfo.InvariantCulture) + ".");
        // Only the most recent entry with this version's title is compared. Failed, Installed,
        // Failed therefore writes three entries, while a second Failed in a row is suppressed.
        bool HasMaintenanceSetupOutcomeRecord(AppState state) => state.Maintenance.Journal.LastOrDefault(entry =>
            entry.Title == "Administrator infrastructure setup " + normalizedVersion)?.Outcome == outcome;
        // The check and the append share one lock, so two callers of this method reporting the
        // same outcome cannot both add an entry.
        lock (maintenanceSetupJournalGate)
        {
            if (HasMaintenanceSetupOutcomeRecord(store.Read())) return false;
            // Only "Failed" is journaled as a failure; every other accepted outcome is journaled
            // as a decision.
            store.UpdateMaintenance(state => MaintenanceJournal.Add(state.Maintenance,
                outcome == "Failed" ? MaintenanceJournalKind.Failed : MaintenanceJournalKind.Decision, outcome,
                "Administrator infrastructure setup " + normalizedVersion, text,
                "This bootstrap grants no update-installation permission and does not change enabled jobs or schedules.",
                "Administrator maintenance component"));
        }
        // Change notification is raised after the lock is released.
        MaintenanceChanged();
        return true;
    }

    /// <summary>
    /// Concurrent callers share one refresh: while the previous task is unfinished, that same task
    /// is returned instead of starting another.
    /// </summary>
    public Task RefreshMaintenanceInstalledVersionsAsync(CancellationToken token = default)
    {
        lock (installedVersionRefreshGate)
        {
            if (installedVersionRefresh is { IsCompleted: false }) return installedVersionRefresh;
            // Only driver and firmware adapters take part. Distinct is needed because one adapter
            // may be registered for both domains.
            var adapters = machineUpdateAdapters
                .Where(pair => pair.Key is MaintenanceUpdateDomain.Drivers or MaintenanceUpdateDomain.Firmware)
                .Select(pair => pair.Value).Distinct().ToArray();
            // With no such adapters, a completed task is returned and installedVersionRefresh
            // keeps its previous value.
            if (adapters.Length == 0) return Task.CompletedTask;
            // CancellationToken.None makes the task always start; the caller's token only reaches
            // the adapters' recheck calls.
            return installedVersionRefresh = Task.Run(async () =>
            {
                // Proofs from all adapters are gathered first and then saved in a single update.
                var checkedVersions = new InstalledVersionProofs { proofs = [] };
                try
                {
                    foreach (var adapter in adapters)
                    {
                        // Each adapter gets a fresh snapshot and only the queue items its
                        // RecheckableItemFilter accepts; an adapter with no such items is not
                        // called.
                        var known = store.Read().Maintenance.UpdateQueue.Items.Where(new RecheckableItemFilter { adapter = adapter }.IsRecheckable).ToArray();
                        if (known.Length > 0) checkedVersions.proofs.AddRange(await adapter.RecheckInstalledAsync(known, token).ConfigureAwait(false));
                    }
                    // If nothing was proven, the task ends without writing state or raising a
                    // change notification.
                    if (checkedVersions.proofs.Count == 0) return;
                    // If a later adapter throws, the proofs gathered from earlier adapters are
                    // discarded and only the deferral is recorded.
                    store.UpdateMaintenance(checkedVersions.RecordProofs);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
                catch (Exception error) when (error is not OutOfMemoryException and not StackOverflowException)
                {
                    // Cancellation through the caller's token ends the task silently. Any other
                    // failure, including a cancellation not caused by that token, is saved as a
                    // deferral and still followed by MaintenanceChanged.
                    store.UpdateMaintenance(new InstalledVersionCheckFailure { error = error }.RecordDeferral);
                }
                MaintenanceChanged();
            }, CancellationToken.None);
        }
    }
    /// <summary>
    /// Schedules immediate discovery for every domain, journals the prepared infrastructure and
    /// then forces a cached capability refresh.
    /// </summary>
    public void RefreshMaintenanceUpdateCapabilities()
    {
        store.UpdateMaintenance(state =>
        {
            foreach (MaintenanceUpdateDomain domain in Enum.GetValues<MaintenanceUpdateDomain>())
                state.Maintenance.UpdateQueue.NextDiscoveryUtc[domain] = DateTimeOffset.UtcNow;
            MaintenanceJournal.Add(state.Maintenance, MaintenanceJournalKind.Preparation, "Ready",
                "Automatic update infrastructure prepared",
                "The protected maintenance executor confirmed readiness. Fresh category capability checks were queued.",
                "Infrastructure setup does not enable any update category or change existing jobs, schedules or credentials.",
                "Administrator maintenance component");
        });
        // force bypasses the one-minute throttle, but the refresh still does nothing when
        // automatic checks are disabled in the policy.
        RefreshCachedMaintenanceCapabilities(true);
        MaintenanceChanged();
    }

    /// <summary>
    /// Rechecks capability fields of open queue items through their adapters. It returns true when
    /// any adapter reported a changed candidate, even if none of those changes could still be
    /// applied.
    /// </summary>
    private bool RefreshCachedMaintenanceCapabilities(bool force = false)
    {
        lock (machineCapabilityGate)
        {
            DateTimeOffset checkedUtc = DateTimeOffset.UtcNow;
            // Throttle example: a refresh at 10:00:00 sets the next time to 10:01:00, so a call at
            // 10:00:30 returns false while one at 10:01:00 proceeds. A next time more than a
            // minute ahead, as after a clock change, is ignored.
            if (!force && nextMachineCapabilityRefresh > checkedUtc &&
                nextMachineCapabilityRefresh <= checkedUtc.AddMinutes(1)) return false;
            // The minute is claimed before the policy check, so a call that finds checks disabled
            // or nothing to change still delays the next unforced refresh.
            nextMachineCapabilityRefresh = checkedUtc.AddMinutes(1);
            AppState snapshot = store.Read();
            if (!snapshot.Maintenance.Policy.AutomaticChecksEnabled) return false;
            var changes = new List<(MaintenanceUpdateCandidate Previous, MaintenanceUpdateCandidate Updated)>();
            foreach (IMaintenanceUpdateAdapter adapter in machineUpdateAdapters.Values.Distinct())
            {
                // Only items in this adapter's domains that are not terminal, not Preparing and
                // not awaiting verification are sent.
                MaintenanceUpdateCandidate[] candidates = snapshot.Maintenance.UpdateQueue.Items
                    .Where(item => adapter.Domains.Contains(item.Candidate.Domain) && !MaintenanceUpdates.Terminal(item.Phase) &&
                        item.Phase != MaintenanceUpdatePhase.Preparing && !MaintenanceUpdates.NeedsVerification(item))
                    .Select(item => item.Candidate).ToArray();
                if (candidates.Length == 0) continue;
                try
                {
                    // The adapter must return one result per candidate in the same order; a
                    // different count is treated as invalid data.
                    IReadOnlyList<MaintenanceUpdateCandidate> updated = adapter.RefreshCapabilities(candidates);
                    if (updated.Count != candidates.Length)
                        throw new InvalidDataException("Cached capability refresh changed the candidate inventory.");
                    var adapterChanges = new List<(MaintenanceUpdateCandidate, MaintenanceUpdateCandidate)>();
                    for (int i = 0; i < candidates.Length; i++)
                    {
                        MaintenanceUpdateCandidate previous = candidates[i], result = updated[i];
                        MaintenanceUpdates.ValidateCandidate(result);
                        // The with-expression copies back the five capability fields from the
                        // previous candidate. If the result still differs, some other field such
                        // as identity or observation changed, and that is rejected.
                        if (result with
                        {
                            Capability = previous.Capability,
                            BlockedReason = previous.BlockedReason,
                            Resolution = previous.Resolution,
                            ResolutionLabel = previous.ResolutionLabel,
                            ResolutionUri = previous.ResolutionUri
                        } != previous)
                            throw new InvalidDataException("Cached capability refresh changed an update identity, observation or applicability fact.");
                        // Unchanged candidates are dropped, so only real capability changes reach
                        // the store.
                        if (result != previous) adapterChanges.Add((previous, result));
                    }
                    // An adapter's changes are kept only after all of its results pass validation.
                    // One bad result throws, the empty catch below drops that adapter's batch, and
                    // other adapters' changes are kept.
                    changes.AddRange(adapterChanges);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException && ex is not StackOverflowException) { }
            }
            if (changes.Count == 0) return false;
            // Each change is checked again against live state because the queue may have moved on
            // since the snapshot; it is skipped if the item's candidate no longer equals the one
            // sent to the adapter.
            store.UpdateMaintenance(state =>
            {
                int applied = 0;
                foreach (var change in changes)
                {
                    MaintenanceUpdateItem? current = state.Maintenance.UpdateQueue.Items.SingleOrDefault(item => item.Candidate.Id == change.Previous.Id);
                    if (current is null || current.Candidate != change.Previous || MaintenanceUpdates.Terminal(current.Phase) ||
                        current.Phase == MaintenanceUpdatePhase.Preparing || MaintenanceUpdates.NeedsVerification(current)) continue;
                    current.Candidate = change.Updated;
                    applied++;
                    // A candidate that now needs administrator setup blocks its item and shows the
                    // adapter's blocked reason.
                    if (change.Updated.Capability == MaintenanceUpdateCapability.RequiresAdministrator &&
                        change.Updated.Resolution == MaintenanceUpdateResolution.AdministratorSetup)
                    {
                        current.Phase = MaintenanceUpdatePhase.Blocked;
                        current.Status = "Automatic update unavailable";
                        current.Detail = change.Updated.BlockedReason;
                    }
                    else if (change.Previous.Resolution == MaintenanceUpdateResolution.AdministratorSetup &&
                        change.Updated.CanInstallSilently && current.Phase == MaintenanceUpdatePhase.Blocked)
                    {
                        // An item that was blocked only for administrator setup and can now
                        // install silently returns to the queue. Its retry time is cleared only if
                        // it was never attempted.
                        current.Phase = MaintenanceUpdatePhase.Queued;
                        current.Status = "Queued";
                        current.Detail = "";
                        if (current.Attempts == 0) current.RetryAfterUtc = null;
                    }
                }
                // The refresh is journaled only when at least one change was applied.
                if (applied > 0) MaintenanceJournal.Add(state.Maintenance, MaintenanceJournalKind.Preparation,
                    "Refreshed", "Cached update capabilities refreshed",
                    "Local administrator-component prerequisites were rechecked. Existing target identities, inventory dates and update permissions were preserved.",
                    "No package catalogue, hardware inventory, download or installation was requested.", "Maintenance update scheduler");
            });
            MaintenanceChanged();
            return true;
        }
    }

    /// <summary>
    /// Journals only changes in the scheduling wait reason. A non-null reason is written as Waiting
    /// and null as Ready; repeating the current reason does nothing.
    /// </summary>
    private void RecordMachineUpdateWait(string? reason)
    {
        if (reason == machineUpdateWaitingReason) return;
        try
        {
            if (reason is not null || machineUpdateWaitingReason is not null)
                store.UpdateMaintenance(state => MaintenanceJournal.Add(state.Maintenance, reason is null
                        ? MaintenanceJournalKind.Activity : MaintenanceJournalKind.Waiting, reason is null ? "Ready" : "Waiting",
                    "Automatic update scheduling", reason ?? "The previous scheduling constraint cleared. Due update work can continue through its normal safety checks.",
                    "Scheduling status only. No permission, backup pause, package installation or system setting was changed.",
                    "Maintenance update scheduler"));
            // The field is updated only after the journal write succeeds, so a failed write leaves
            // the old reason and the next call tries again.
            machineUpdateWaitingReason = reason;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException) { }
    }
    /// <summary>
    /// All adapters are validated before machineUpdateAdapters is replaced, so invalid input throws
    /// and keeps the previous map. Each domain may have only one adapter, but one adapter may cover
    /// several domains.
    /// </summary>
    public void ConfigureMaintenanceUpdates(IEnumerable<IMaintenanceUpdateAdapter> adapters)
    {
        var map = new Dictionary<MaintenanceUpdateDomain, IMaintenanceUpdateAdapter>();
        foreach (IMaintenanceUpdateAdapter adapter in adapters)
        {
            if (adapter is null || adapter.Domains is null || adapter.Domains.Count == 0)
                throw new ArgumentException("Choose a supported maintenance update adapter.");
            // Discovery revisions must be between 0 and 1,000,000.
            if (adapter.DiscoveryRevision is < 0 or > 1000000)
                throw new ArgumentException("Choose a supported maintenance discovery revision.");
            foreach (MaintenanceUpdateDomain domain in adapter.Domains)
                if (!Enum.IsDefined(domain) || !map.TryAdd(domain, adapter))
                    throw new ArgumentException("Maintenance update domains must have one trusted adapter each.");
        }
        machineUpdateAdapters = map;
        // Revision 0 never triggers discovery. Example: Drivers recorded at 2 and an adapter now
        // reporting 3 saves 3, schedules Drivers discovery now and writes one journal entry.
        Dictionary<MaintenanceUpdateDomain, int> revisions = map.ToDictionary(pair => pair.Key, pair => pair.Value.DiscoveryRevision);
        Dictionary<MaintenanceUpdateDomain, int> recordedRevisions = store.Read().Maintenance.UpdateQueue.AdapterRevisions;
        // The comparison is made on a snapshot to skip the write when nothing changed, and
        // repeated inside the update against live state.
        if (revisions.Any(pair => pair.Value > 0 && recordedRevisions.GetValueOrDefault(pair.Key) != pair.Value))
        {
            store.UpdateMaintenance(state =>
            {
                foreach (var changed in revisions.Where(pair => pair.Value > 0 &&
                    state.Maintenance.UpdateQueue.AdapterRevisions.GetValueOrDefault(pair.Key) != pair.Value))
                {
                    state.Maintenance.UpdateQueue.AdapterRevisions[changed.Key] = changed.Value;
                    state.Maintenance.UpdateQueue.NextDiscoveryUtc[changed.Key] = DateTimeOffset.UtcNow;
                }
                MaintenanceJournal.Add(state.Maintenance, MaintenanceJournalKind.Discovery, "Queued",
                    "Maintenance discovery support changed",
                    "A revised trusted update adapter requested one fresh catalogue review.",
                    "Installation permissions, existing jobs, saved evidence and committed transactions were preserved.",
                    "Maintenance update discovery");
            });
            MaintenanceChanged();
        }

        // When an Applications adapter is registered, queued automatic application-discovery
        // requests are cancelled and stamped as completed now.
        if (map.ContainsKey(MaintenanceUpdateDomain.Applications) &&
            store.Read().Maintenance.Requests.Any(r => r.Automatic &&
                r.Kind == MaintenanceActionKind.DiscoverApplicationUpdates && r.State == MaintenanceRequestState.Queued))
        {
            store.UpdateMaintenance(state =>
            {
                foreach (var request in state.Maintenance.Requests.Where(r => r.Automatic &&
                    r.Kind == MaintenanceActionKind.DiscoverApplicationUpdates && r.State == MaintenanceRequestState.Queued))
                {
                    request.State = MaintenanceRequestState.Cancelled;
                    request.CompletedUtc = DateTimeOffset.UtcNow;
                }
                MaintenanceJournal.Add(state.Maintenance, MaintenanceJournalKind.Discovery, "Replaced",
                    "Application discovery consolidated",
                    "The official package catalogue now owns application discovery. Redundant queued legacy automatic checks were retired.",
                    "Existing dated reports, approvals and request history were preserved.", "Applications");
            });
        }
        // Items left in Preparing or Committed are passed to RecoverInterrupted before the forced
        // capability refresh below.
        if (store.Read().Maintenance.UpdateQueue.Items.Any(i => i.Phase is MaintenanceUpdatePhase.Preparing
            or MaintenanceUpdatePhase.Committed))
        {
            store.UpdateMaintenance(state => MaintenanceUpdates.RecoverInterrupted(
                state.Maintenance.UpdateQueue, DateTimeOffset.UtcNow));
        }
        RefreshCachedMaintenanceCapabilities(true);
    }

    /// <summary>
    /// Sets the per-domain automation flag. For Applications it also keeps the separate application
    /// setting in step, and it journals only when something changed.
    /// </summary>
    public void SetMaintenanceUpdateAutomation(MaintenanceUpdateDomain domain, bool enabled)
    {
        if (!Enum.IsDefined(domain)) throw new ArgumentException("Choose applications, drivers or firmware.");
        store.UpdateMaintenance(state =>
        {
            MaintenanceUpdateQueueState queue = state.Maintenance.UpdateQueue;
            bool queueChanged = queue.Automatic.GetValueOrDefault(domain) != enabled;
            bool legacyApplicationChanged = domain == MaintenanceUpdateDomain.Applications &&
                state.Settings.AutomaticallyUpdateApplication != enabled;
            // When neither flag would change, the update returns without writing a journal entry.
            if (!queueChanged && !legacyApplicationChanged) return;
            if (domain == MaintenanceUpdateDomain.Applications)
            {
                // Switching application updating from off to on clears the saved next attempt
                // time, so an attempt is not held back by an old schedule.
                if (enabled && !state.Settings.AutomaticallyUpdateApplication)
                    state.Settings.NextAutomaticApplicationUpdateAttemptUtc = null;
                state.Settings.AutomaticallyUpdateApplication = enabled;
            }
            queue.Automatic[domain] = enabled;
            // Enabling schedules immediate discovery and clears retry delays for the domain's
            // items, except items still awaiting verification.
            if (enabled && queueChanged)
            {
                queue.NextDiscoveryUtc[domain] = DateTimeOffset.UtcNow;
                foreach (var item in queue.Items.Where(i => i.Candidate.Domain == domain && !MaintenanceUpdates.NeedsVerification(i)))
                    item.RetryAfterUtc = null;
            }
            MaintenanceJournal.Add(state.Maintenance, MaintenanceJournalKind.Approval, enabled ? "Enabled" : "Stopped",
                "Automatic maintenance updating changed",
                enabled ? "Automatic installation was explicitly enabled for this update category." : "Future preparation and installation were stopped for this category. A committed installer must finish safely.",
                "Discovery continues independently of this permission. Other update categories and prior preparation approvals were not changed.",
                domain.ToString());
        });
        // Disabling cancels running preparation for this domain, but only when that preparation
        // needs installation consent.
        if (!enabled) YieldMachineUpdatePreparation(domain, true);
        MaintenanceChanged();
    }

    /// <summary>
    /// Returns whatever MaintenanceUpdates.Visible selects from the given snapshot's queue for the
    /// domain.
    /// </summary>
    public IReadOnlyList<MaintenanceUpdateItem> GetMaintenanceUpdateQueue(AppState snapshot, MaintenanceUpdateDomain domain) =>
        MaintenanceUpdates.Visible(snapshot.Maintenance.UpdateQueue, domain);

    /// <summary>Commit one trusted adapter report through the engine's serialized state boundary.</summary>
    public void CommitMaintenanceUpdateDiscovery(MaintenanceUpdateDiscoveryReport report)
    {
        // Validation runs before the store is touched, so a rejected report throws before any
        // state is written.
        MaintenanceUpdates.ValidateReport(report);
        store.UpdateMaintenance(state => MaintenanceUpdates.Reconcile(state.Maintenance.UpdateQueue, report, DateTimeOffset.UtcNow));
        MaintenanceChanged();
    }

    /// <summary>Journal a user resolution action for one current update identity.</summary>
    public void RecordMaintenanceUpdateResolution(string candidateId, bool opened)
    {
        store.UpdateMaintenance(state =>
        {
            // Only non-terminal items match; no match throws ArgumentException, and
            // SingleOrDefault also throws if more than one matches.
            MaintenanceUpdateItem current = state.Maintenance.UpdateQueue.Items
                .SingleOrDefault(i => i.Candidate.Id == candidateId && !MaintenanceUpdates.Terminal(i.Phase))
                ?? throw new ArgumentException("Select a current maintenance update.");
            MaintenanceUpdateCandidate candidate = current.Candidate;
            // An item awaiting restart uses the restart workflow whatever resolution its candidate
            // has.
            var workflow = current.Phase == MaintenanceUpdatePhase.AwaitingRestart ? MaintenanceUpdateResolution.Restart : candidate.Resolution;
            (string Title, string Uri)? providerSetup = WindowsDeviceUpdateAdapter.FirmwareAction(candidate);
            // Source order: the workflow name for Url or AdministratorSetup, the Windows Update
            // settings URI for Restart, otherwise the firmware provider URI, then a non-empty
            // ResolutionUri, then SourceUri.
            string source = workflow is MaintenanceUpdateResolution.Url or MaintenanceUpdateResolution.AdministratorSetup ? workflow.ToString() :
                workflow == MaintenanceUpdateResolution.Restart ? "ms-settings:windowsupdate" : providerSetup?.Uri ??
                (candidate.ResolutionUri.Length > 0 ? candidate.ResolutionUri : candidate.SourceUri);
            // Other workflows need a source accepted by IsTrustedSource, unless the source is the
            // Windows Update settings URI and came from the firmware provider action.
            if (!(workflow is MaintenanceUpdateResolution.Url or MaintenanceUpdateResolution.AdministratorSetup
                    or MaintenanceUpdateResolution.Restart) &&
                (source != "ms-settings:windowsupdate" || providerSetup?.Uri != source) &&
                    !MaintenanceSuggestionSources.IsTrustedSource(source))
                throw new InvalidDataException("The update does not have a supported resolution workflow or trusted official source.");
            // The request is journaled whether or not opening succeeded, with the source and the
            // candidate's observed time.
            MaintenanceJournal.Add(state.Maintenance, MaintenanceJournalKind.Preparation,
                opened ? "Opened" : "Open failed", "Requested maintenance update resolution",
                "The user explicitly requested this update's resolution workflow. No standing installation permission was granted or changed.",
                "No application termination, firmware flashing or Windows restart is authorized by opening guidance.",
                source, candidate.ObservedUtc, suggestionId: candidate.Id);
            // After a successful open, administrator setup schedules discovery for every domain
            // and any other workflow only for the candidate's domain. The retry delay is cleared
            // unless the item awaits verification.
            if (opened)
            {
                if (workflow == MaintenanceUpdateResolution.AdministratorSetup)
                    foreach (MaintenanceUpdateDomain domain in Enum.GetValues<MaintenanceUpdateDomain>())
                        state.Maintenance.UpdateQueue.NextDiscoveryUtc[domain] = DateTimeOffset.UtcNow;
                else state.Maintenance.UpdateQueue.NextDiscoveryUtc[candidate.Domain] = DateTimeOffset.UtcNow;
                if (!MaintenanceUpdates.NeedsVerification(current)) current.RetryAfterUtc = null;
            }
        });
        MaintenanceChanged();
    }

    /// <summary>
    /// Cancels the current preparation under catalogLeaseGate. A null domain matches any domain,
    /// and installationOnly limits cancellation to preparation that needs consent.
    /// </summary>
    private void YieldMachineUpdatePreparation(MaintenanceUpdateDomain? domain = null, bool installationOnly = false)
    {
        lock (catalogLeaseGate)
        {
            if (domain is not null && machineUpdatePreparingDomain != domain) return;
            if (installationOnly && !machineUpdatePreparationNeedsConsent) return;
            try
            {
                // The cancellation source may already be disposed, so that exception is ignored.
                machineUpdatePreparation?.Cancel();
            }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Starts at most one background update worker; nothing starts when no adapters are configured
    /// or the previous worker is still running.
    /// </summary>
    private void StartMachineUpdates(CancellationToken token)
    {
        if (machineUpdateAdapters.Count == 0) return;
        lock (catalogLeaseGate)
        {
            if (scheduledMachineUpdates is { IsCompleted: false }) return;
            scheduledMachineUpdates = Task.Run(async () =>
            {
                // Cancellation through the caller's token ends the worker silently. Other failures
                // are journaled as deferred, and a failure while writing that entry is ignored so
                // the worker task still completes.
                try { await RunMaintenanceUpdatesAsync(token); }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { }
                catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
                {
                    try
                    {
                        store.UpdateMaintenance(state => MaintenanceJournal.Add(state.Maintenance,
                            MaintenanceJournalKind.Failed, "Deferred", "Maintenance update worker deferred",
                            "The update worker could not complete its current pass. Existing queue evidence was preserved.",
                            "No failure was treated as a verified update.", "Maintenance update worker"));
                    }
                    catch (Exception recordError) when (recordError is not OutOfMemoryException and not StackOverflowException) { }
                }
            }, CancellationToken.None);
        }
    }
}
