/*
 * Edits a backup job's source folders and exclusion patterns, and refreshes the saved maintenance
 * findings. Source edits are checked against engine-wide state under the job gates. A valid edit
 * is applied at once, which resets the checkpoint and scan evidence. If the job's backup attempt
 * is running, or a pending selection already waits behind a checkpoint, the edit is parked in
 * NextRunSources until ApplyNextRunSources promotes it. Maintenance assessment runs one at a time
 * and rebuilds the findings list from cached or freshly collected diagnostics. It writes to the
 * store only when something changed, and EnqueueAutomaticMaintenance then admits policy-approved
 * suggested actions.
 */
using System.Text.Json;

namespace RENLAVO.Backup.Core;

public sealed partial class BackupEngine
{
    /// <summary>
    /// An unknown id gives false. SingleOrDefault throws if two stored jobs share the id.
    /// </summary>
    public bool CanEditJobSources(string id) { lock (cloudConnectionGate) { BackupJob job = store.Read().Jobs.SingleOrDefault(j => j.Id == id); return job != null && JobSourcesEditable(job); } }
    private bool JobSourcesEditable(BackupJob job)
    {
        // A pending update or shutdown, an active maintenance installer, or a non-empty
        // DeletionToken blocks editing regardless of job activity.
        if (UpdatePending || ShutdownPending || store.HasActiveMaintenanceInstaller || job.DeletionToken.Length != 0) return false;
        // Editing is allowed when operation reports a CurrentCount above zero, or when a backup
        // attempt is active with a job id set. In the second case ChangeJobSources defers the
        // change.
        lock (shutdownGate) return operation.CurrentCount > 0 || (activeBackupAttempt && activeJobId is not null);
    }
    /// <summary>
    /// Starts from the pending next-run selection when one exists, then remaps its excludes into
    /// the paths the volumes are currently mounted at. The list passed to RemapTreePatterns is
    /// returned as SourceRulesForReview, so anything it collects reaches the editor.
    /// </summary>
    public BackupJob GetJobForEditing(string id) { BackupJob view = EditingSelection(Job(id)); List<string> stale = [];
        return view with { Excludes = FolderSelection.RemapTreePatterns(view.Excludes, SourceMounts(view.Sources), stale), SourceRulesForReview = stale }; }
    /// <summary>
    /// Only Sources and Excludes are overlaid from the pending selection; every other field comes
    /// from the stored job.
    /// </summary>
    private static BackupJob EditingSelection(BackupJob job) => job.NextRunSources is { } pending
        ? job with { Sources = pending.Sources, Excludes = pending.Excludes } : job;
    private static List<string> ValidSourceExcludes(IEnumerable<string> excludes)
    {
        // The input is materialized once so the check and the result use the same sequence. An
        // empty input returns an empty list.
        List<string> patterns = [.. excludes];
        // Null entries and patterns containing CR, LF or NUL are rejected. For example, "*.tmp\n"
        // fails here.
        if (patterns.Any(p => p is null || p.IndexOfAny(['\r', '\n', '\0']) >= 0))
            throw new ArgumentException("Exclusion patterns cannot contain line breaks or null characters.");
        return patterns;
    }
    public void ChangeJobSources(string id, IEnumerable<string> paths, IEnumerable<string> excludes)
    {
        // Resolve, normalize and validate the complete replacement before any existing mapping is released.
        lock (cloudConnectionGate) lock (queueAdmissionGate)
            {
                // Job state is read again inside both locks, so the checks below see a consistent
                // snapshot.
                BackupJob current = Job(id);
                CheckNotDeleting(current);
                // Editability is checked again because state may have changed since
                // CanEditJobSources was called.
                if (!JobSourcesEditable(current))
                    throw new InvalidOperationException("This job is in use. Wait for its operation to finish before changing settings.");
                // Validation works against the pending selection when there is one, matching what
                // GetJobForEditing showed.
                BackupJob selectionBase = EditingSelection(current);
                (List<BoundPath> sources, List<string> patterns) = StoredSelection(selectionBase, paths, excludes);
                // && binds tighter than ||. The change is deferred when this job's backup attempt
                // is running, or when a pending selection already exists alongside a checkpoint.
                bool deferred; lock (shutdownGate) deferred = activeBackupAttempt && activeJobId == id ||
                    (current.NextRunSources is not null && current.Checkpoint is not null);
                ChangeJob(id, j =>
                {
                    // The comparison is made against the stored Sources and Excludes, not the
                    // pending selection, and SequenceEqual is order-sensitive.
                    bool unchanged = sources.SequenceEqual(j.Sources) && patterns.SequenceEqual(j.Excludes);
                    if (deferred)
                    {
                        // Resubmitting the stored selection while deferred drops any pending
                        // change instead of queueing an identical one.
                        j.NextRunSources = unchanged ? null : new() { Sources = sources, Excludes = patterns };
                        return;
                    }
                    // An immediate save discards any pending selection, because the new choice
                    // replaces it.
                    j.NextRunSources = null;
                    // Reselecting the effective mappings is an idempotent retry. Preserve an active recovery plan.
                    if (unchanged) return;
                    // The checkpoint and scan evidence described the old selection, so they are
                    // cleared along with the new mappings.
                    j.Sources = sources; j.Excludes = patterns; j.Checkpoint = null; ResetSourceProof(j);
                    // Paused takes precedence, then Queued when creation is pending or a run was
                    // requested, otherwise Ready.
                    j.Status = j.Paused ? "Paused" : j.PendingCreation is not null || j.RunRequested ? "Queued" : "Ready";
                    j.Detail = "Sources and exclusions saved. The next backup uses this selection; earlier versions remain available.";
                });
            }
    }
    /// <summary>
    /// Clears the timings, the last source scans, retry time and last alert, so the next run
    /// measures the new selection from scratch.
    /// </summary>
    private static void ResetSourceProof(BackupJob job)
    {
        job.Timings.Clear(); job.LastSourceScan = null; job.LastPrimarySourceScan = null;
        job.LastLargeSourceScan = null; job.RetryAfter = null; job.LastAlert = null;
    }

    /// <summary>
    /// Promotes a parked selection only once no checkpoint remains, so an interrupted run resumes
    /// with the sources it started with.
    /// </summary>
    private void ApplyNextRunSources(string id)
    {
        BackupJob job = Job(id);
        // Returns without change when a checkpoint still exists or nothing is pending.
        if (job.Checkpoint is not null || job.NextRunSources is null) return;
        ChangeJob(id, j => { PendingSourceSelection pending = j.NextRunSources!; j.Sources = pending.Sources; j.Excludes = pending.Excludes; j.NextRunSources = null; ResetSourceProof(j); });
    }
    /// <summary>
    /// Gives the path where the bound volume is mounted now. If resolving throws IOException, for
    /// example when the volume is absent, it falls back to the recorded OriginalPath.
    /// </summary>
    private string EditableSourcePath(BoundPath binding) { try { return volumes.Resolve(binding); } catch (IOException) { return binding.OriginalPath; } }
    /// <summary>
    /// Pairs each binding's recorded path with its current editable path, in source order.
    /// </summary>
    private (string Original, string Editable)[] SourceMounts(List<BoundPath> sources) => [.. sources.Select(source => (source.OriginalPath, EditableSourcePath(source)))];
    /// <summary>
    /// Returns one of three results. The first is the stored bindings and stored excludes when
    /// neither really changed. The second is rebased bindings with the excludes as submitted, when
    /// roots conflict. The third is the bindings with the excludes translated back to the recorded
    /// paths.
    /// </summary>
    private (List<BoundPath> Sources, List<string> Excludes) StoredSelection(BackupJob view, IEnumerable<string> paths, IEnumerable<string> excludes)
    {
        // EditedSources returns null when the path set is unchanged. The stored list is then
        // reused by reference, which the ReferenceEquals test below relies on.
        List<BoundPath> sources = EditedSources(view, paths) ?? view.Sources; List<string> patterns = ValidSourceExcludes(excludes);
        (string Original, string Editable)[] mounts = SourceMounts(sources);
        // Preserve the immutable file/folder bindings for unchanged attached or already-unavailable roots.
        if (ReferenceEquals(sources, view.Sources)) { List<string> invalid = [], retained = FolderSelection.RemapTreePatterns(view.Excludes, mounts, invalid); if (invalid.Count == 0 && retained.SequenceEqual(patterns)) return (sources, view.Excludes); }
        // A reconnected volume that previously mapped in this job must remain distinct from another pending or stored
        // source. Without this preflight, Settings could alias both mappings to a new drive letter.
        for (int i = 0; i < mounts.Length; i++) for (int j = i + 1; j < mounts.Length; j++) if (!string.Equals(sources[i].VolumeId, sources[j].VolumeId, StringComparison.OrdinalIgnoreCase) && (PathSafety.Contains(mounts[i].Editable, mounts[j].Editable) || PathSafety.Contains(mounts[j].Editable, mounts[i].Editable))) throw new IOException("Reconnect the source volumes at distinct paths before saving their folder selection.");
        // When the mount roots conflict, each binding's OriginalPath is rewritten to its current
        // editable path, so the submitted patterns already match the stored paths.
        if (FolderSelection.HasConflictingRoots(mounts))
        {
            // The rebase is index-aligned: mounts[index] was built from sources[index].
            sources = [.. sources.Select((source, index) => source with { OriginalPath = mounts[index].Editable })];
            return (sources, patterns);
        }
        // The pairs are reversed to (Editable, Original), the opposite direction from
        // GetJobForEditing, so patterns typed against current mounts are stored against recorded
        // paths.
        return (sources, FolderSelection.RemapTreePatterns(patterns, [.. mounts.Select(r => (r.Editable, r.Original))]));
    }
    /// <summary>
    /// Reports the pending selection when there is one, resolved to current mount paths.
    /// </summary>
    public string[] GetJobSourcePaths(string id) { BackupJob job = EditingSelection(Job(id)); return [.. job.Sources.Select(EditableSourcePath)]; }
    /// <summary>
    /// Returns null to mean "keep the current bindings", or a new list that reuses existing
    /// bindings where a path is unchanged.
    /// </summary>
    private List<BoundPath> EditedSources(BackupJob job, IEnumerable<string> paths)
    {
        // A null sequence means the caller isn't changing sources. An empty one is an error,
        // because a job needs at least one source.
        if (paths is null) return null; string[] values = [.. paths]; if (values.Length == 0) throw new ArgumentException("Select at least one source file or folder.");
        // Blank or relative paths such as "Data\\Photos" are refused before normalization.
        if (values.Any(p => string.IsNullOrWhiteSpace(p) || !Path.IsPathFullyQualified(p))) throw new ArgumentException("Choose an absolute folder path.");
        // Paths are normalized, stripped of trailing separators and de-duplicated
        // case-insensitively. For example, "C:\\Data\\" and "c:\\data" collapse to one entry.
        values = [.. values.Select(p => Path.TrimEndingDirectorySeparator(Path.GetFullPath(p))).Distinct(StringComparer.OrdinalIgnoreCase)];
        (string Path, BoundPath Binding)[] current = [.. job.Sources.Select(binding => (Path.TrimEndingDirectorySeparator(EditableSourcePath(binding)), binding))];
        // The same set of paths in any order counts as unchanged, so the stored bindings are kept.
        if (values.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(current.Select(s => s.Path))) return null;
        // Cloud jobs have no local repository, so the empty string is never used in the overlap
        // test below.
        string destination = job.IsCloud ? "" : EditableSourcePath(job.Destination);
        List<BoundPath> bindings = [];
        foreach (string path in values)
        {
            // A source inside the repository, or a repository inside a source, is rejected in both
            // directions.
            if (!job.IsCloud && (PathSafety.Contains(path, destination) || PathSafety.Contains(destination, path))) throw new ArgumentException("Source and backup repository must be separate, non-overlapping folders.");
            // FirstOrDefault on the tuple array gives a default tuple when nothing matches, so
            // Binding is null for new paths.
            BoundPath existing = current.FirstOrDefault(s => s.Path.Equals(path, StringComparison.OrdinalIgnoreCase)).Binding;
            // An unchanged path keeps its existing binding, preserving its recorded volume
            // identity.
            if (existing is not null) { bindings.Add(existing); continue; }
            // Only newly added paths are validated and captured into fresh bindings.
            PathSafety.ValidateSource(path); bindings.Add(volumes.Capture(path));
        }
        return bindings;
    }

    /// <summary>
    /// This public entry never collects diagnostics or runs optional inspection, so it evaluates
    /// cached evidence only.
    /// </summary>
    public Task AssessMaintenanceAsync(CancellationToken token) => AssessMaintenanceCoreAsync(token, false);
    private async Task AssessMaintenanceCoreAsync(CancellationToken token, bool collectDiagnostics, bool allowOptionalInspection = false)
    {
        // The maintenanceAssessment gate serializes assessments and is released in the finally
        // block even on cancellation.
        await maintenanceAssessment.WaitAsync(token);
        try
        {
            token.ThrowIfCancellationRequested(); AppState state = store.Read();
            // Optional inspection also needs the engine to be idle and the workload status not
            // asking maintenance to yield.
            bool optionalAllowed = allowOptionalInspection && !IsBusy && !RefreshMaintenanceWorkloadStatus().ShouldYield;
            // A cached diagnostics report is preferred, with the saved state's report as the
            // fallback.
            MaintenanceDiagnosticReport diagnostics = (maintenanceDiagnostics as CachedMaintenanceDiagnostics)?.TryGetCached() ?? state.Maintenance.Diagnostics;
            // Quiet startup/settings/due checks use the cached PC diagnostics only. Read-only CIM/PDH inspection
            // is scheduled exclusively from interactive maintenance requests so ordinary application startup stays quiet.
            if (collectDiagnostics && optionalAllowed && maintenanceDiagnostics is { } provider)
            {
                using CancellationTokenSource inspection = CancellationTokenSource.CreateLinkedTokenSource(token);
                using CancellationTokenSource watching = new();
                Task watch = WatchMaintenanceWorkloadAsync(inspection, watching.Token, true);
                // The watcher receives the inspection source and is stopped through watching
                // afterwards. Cancellation by the caller propagates. Cancellation of inspection
                // alone falls back to cached diagnostics and disables optional work for this pass.
                // Any other failure is recorded as an incomplete report with one Collection issue.
                try { using var scope = MaintenanceResourceScope.Enter(); diagnostics = await provider.CollectAsync(inspection.Token); }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (OperationCanceledException) when (inspection.IsCancellationRequested) { diagnostics = (maintenanceDiagnostics as CachedMaintenanceDiagnostics)?.TryGetCached() ?? state.Maintenance.Diagnostics; optionalAllowed = false; }
                catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException) { diagnostics = new() { CollectedUtc = DateTimeOffset.UtcNow, CollectionCompleted = false, Issues = [new("Collection", "Unknown", "Current-account diagnostics could not be collected. Check access and try inspection again.")] }; }
                finally { watching.Cancel(); try { await watch; } catch (OperationCanceledException) when (watching.IsCancellationRequested) { } }
                // State is read again because collection can take long enough for the store to
                // change.
                state = store.Read();
            }
            token.ThrowIfCancellationRequested(); DateTimeOffset now = DateTimeOffset.UtcNow;
            var assessment = new MaintenanceAssessment { engine = this, state = state, now = now };
            // Both journal refreshes run on every pass, and their change flags feed the save
            // decision below.
            bool inventoryChanged = MaintenanceJournal.RefreshIntegrity(state);
            bool healthChanged = MaintenanceJournal.RefreshHealth(state);
            List<MaintenanceFinding> findings = [];
            // Every finding added through this helper is stamped with the same observation time.
            void Add(string id, string title, string status, string detail, string scope, string nextStep, MaintenanceSeverity severity, MaintenanceActionKind? action = null, string jobId = "") =>
                findings.Add(new() { Id = id, JobId = jobId, Title = title, Status = status, Detail = detail, Scope = scope, NextStep = nextStep, Severity = severity, SuggestedAction = action, ObservedUtc = now });
            // Without optional permission, the last saved startup finding is reused. If none was
            // saved, control reaches the final else and records an Unknown finding.
            if (!optionalAllowed && state.Maintenance.Findings.FirstOrDefault(f => f.Id == "startup:registration") is { } cachedStartupFinding) findings.Add(cachedStartupFinding);
            else if (optionalAllowed && maintenanceStartup is { } startupProvider)
            {
                MaintenanceStartupAssessment registration;
                // IO, access and security failures become an unverified registration instead of
                // aborting the assessment.
                try { registration = startupProvider.Inspect(state.Settings); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { registration = new(false, "Startup access is unavailable. Inspect Windows Startup Apps manually."); }
                Add("startup:registration", "Automatic application startup",
                    registration.Verified ? "Verified within checked scope" : registration.Status,
                    registration.Message, "Current-user RENLAVO Backup startup command and Windows startup approval state; firmware boot and other users are not inspected.",
                    registration.RepairAvailable ? "Repair restores only the missing canonical entry when existing RENLAVO Backup startup preferences permit it." : "Review startup preferences or Windows Startup Apps if needed.",
                    registration.Verified ? MaintenanceSeverity.Info : MaintenanceSeverity.Warning,
                    registration.RepairAvailable ? MaintenanceActionKind.RepairStartup : null);
            }
            else Add("startup:registration", "Automatic application startup", "Unknown",
                "Startup registration inspection is unavailable in this context.", "No startup settings were changed.", "Inspect startup from the installed RENLAVO Backup application.", MaintenanceSeverity.Info);
            // Only this one finding is produced when there is no report at all.
            if (diagnostics is null) Add("diagnostics:access", "PC diagnostics", "Unknown", "No current-account diagnostic report is available.", "No hardware health or stability conclusion can be drawn.", "Inspect from the installed Windows application.", MaintenanceSeverity.Info);
            else
            {
                Add("diagnostics:inventory", "PC hardware inventory", diagnostics.CollectionCompleted ? "Inventory collected; health scope limited" : "Collection incomplete",
                    $"Observed {diagnostics.Devices.Count} storage devices and {diagnostics.MemoryModules.Count} memory modules at {diagnostics.CollectedUtc:O}.",
                    "Current-account CIM inventory and exposed reliability counters. Provider health labels and unknown counters are not a comprehensive hardware test.",
                    "Firmware updates, memory tuning, stress tests and reboots require a separate planned maintenance window.", MaintenanceSeverity.Info);
                // "No matching retained events" needs a completed collection and no issue whose
                // probe mentions "event". Otherwise the status is Unknown unless events were seen.
                Add("diagnostics:events", "Recent Windows hardware warnings",
                    diagnostics.Events.Count > 0 ? "Warnings observed" : diagnostics.CollectionCompleted &&
                        !diagnostics.Issues.Any(i => i.Probe.Contains("event", StringComparison.OrdinalIgnoreCase)) ? "No matching retained events" : "Unknown",
                    $"{diagnostics.Events.Count} matching retained events in the available window; list {(diagnostics.EventsLimited ? "was limited" : "is bounded")}.",
                    "Retained WHEA and storage warning/error events; absence of events does not prove healthy hardware or rule out corruption.",
                    "Correlate repeated warnings with device identity and vendor diagnostics before planning repairs.",
                    diagnostics.Events.Count > 0 ? MaintenanceSeverity.Warning : MaintenanceSeverity.Info);
                // This finding reuses the diagnostics:access id only when the report lists issues.
                if (diagnostics.Issues.Count > 0)
                    Add("diagnostics:access", "Diagnostic access and coverage", "Partial or unavailable",
                        $"{diagnostics.Issues.Count} diagnostic probes reported unknown, restricted or incomplete results.",
                        "See the diagnostic report's explicit probe outcomes; unavailable SMART counters remain unknown.",
                        "Read-only elevated diagnostics may provide additional counters after a normal Windows approval.", MaintenanceSeverity.Warning);
            }
            // At most one current integrity finding is added: the oldest incident that is still
            // active.
            if (CurrentIntegrityFinding(state) is { } currentIntegrity) findings.Add(currentIntegrity);
            // Integrity incidents are historical evidence and intentionally remain recorded forever, even after a
            // newer qualifying full verification supersedes the current warning above.
            MaintenanceRequest[] requestOutcomes = [.. state.Maintenance.Requests.Where(assessment.IsRecentFailure).OrderByDescending(r => r.CompletedUtc ?? r.CreatedUtc).Take(20)];
            // requestOutcomes holds at most 20 failures, newest first, so index 0 supplies the
            // latest time in the message.
            if (requestOutcomes.Length > 0)
                Add("maintenance:failures", "Recent maintenance failures", "Needs attention",
                    $"{requestOutcomes.Length} failed maintenance requests in the last seven days (maximum 20); latest completed at {(requestOutcomes[0].CompletedUtc ?? requestOutcomes[0].CreatedUtc):O}.",
                    "Failed maintenance requests do not record a new successful proof. Earlier successful evidence remains limited to its recorded repository, snapshot, time and scope.",
                    "Review Maintenance work, resolve the failure and request a new status refresh when ready.", MaintenanceSeverity.Warning);
            // Unlike startup, the temporary-files finding is simply absent when it is neither
            // allowed nor cached.
            if (!optionalAllowed) { if (state.Maintenance.Findings.FirstOrDefault(f => f.Id == "temporary:owned") is { } cachedTempFinding) findings.Add(cachedTempFinding); }
            else if (HasOwnedTerminalMaintenanceWorkspace(state))
                Add("temporary:owned", "Private recovery-drill temporary files", "Safe cleanup available",
                    "Cleanup only considers RENLAVO Backup's owned terminal recovery-drill folders; unknown files and reparse paths are refused.",
                    "This profile's maintenance-work folder only. Source files, backup snapshots, unrelated application caches and other products are excluded.",
                    "Run approved cleanup after completed or cancelled drills.", MaintenanceSeverity.Info, MaintenanceActionKind.CleanTemporaryFiles);
            // Cancellation is checked once more before anything is written.
            token.ThrowIfCancellationRequested();
            // A pending update or shutdown abandons the pass without saving findings.
            if (UpdatePending || ShutdownStatus is not null) return;
            // Each finding is passed through KeepObserved before being compared with the saved
            // list.
            findings = [.. findings.Select(assessment.KeepObserved)];

            // Diagnostics are compared as serialized JSON bytes, so any difference in any field
            // counts as a change.
            bool diagnosticsChanged = !JsonSerializer.SerializeToUtf8Bytes(diagnostics, StateStore.JsonOptions).AsSpan().SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(state.Maintenance.Diagnostics, StateStore.JsonOptions));
            // Quiet startup, settings and due-time refreshes may evaluate cached evidence only. Making findings enter
            // the policy queue there would turn passive status into unapproved repository/PC write preparation.
            bool newAutomatic = optionalAllowed && findings.Any(assessment.IsAutomatic);
            // Vendor suggestions are reviewed again when the adapter revision rises or the vendor
            // identity in the diagnostics changed.
            bool vendorReviewChanged = optionalAllowed && maintenanceSuggestions is not null && (
                maintenanceSuggestions.VendorAdapterRevision > state.Maintenance.Suggestions.VendorAdapterRevision ||
                MaintenanceVendorIdentity.Changed(state.Maintenance.Diagnostics, diagnostics));
            bool suggestionDiscoveryDue = optionalAllowed && SuggestionDiscoveryDue(state, now);
            // The store is written only when findings, diagnostics, journals or suggestion
            // triggers changed, which keeps repeated quiet checks from rewriting state.
            if (!findings.SequenceEqual(state.Maintenance.Findings) || diagnosticsChanged ||
                newAutomatic || inventoryChanged || healthChanged || suggestionDiscoveryDue || vendorReviewChanged)
            {
                (assessment.findings, assessment.diagnostics, assessment.diagnosticsChanged) = (findings, diagnostics, diagnosticsChanged);
                (assessment.optionalAllowed, assessment.vendorReviewChanged) = (optionalAllowed, vendorReviewChanged);
                // The values computed in this pass are handed to assessment.Save through its
                // fields before the store update runs.
                store.UpdateMaintenance(assessment.Save);
                MaintenanceChanged();
            }
            // The local copy is updated so the refresh stamps below are computed from the values
            // just saved.
            state.Maintenance.Findings = findings; state.Maintenance.Diagnostics = diagnostics;
            lastMaintenanceInputs = StateStore.MaintenanceRefreshStamp(state).Inputs;
            if (allowOptionalInspection)
            {
                // A quiet refresh is requested again whenever this pass had to skip optional
                // inspection.
                quietMaintenanceRefreshNeeded = !optionalAllowed;
                if (optionalAllowed) lastQuietMaintenanceAssessment = now;
                lastOptionalMaintenanceInputs = StateStore.MaintenanceRefreshStamp(state).OptionalInputs;
            }
        }
        finally { maintenanceAssessment.Release(); }
    }
    /// <summary>
    /// Picks the oldest active incident by ObservedUtc and turns it into an Error finding. It
    /// returns null when no incident is active.
    /// </summary>
    private static MaintenanceFinding CurrentIntegrityFinding(AppState state) => state.Maintenance.IntegrityIncidents
        .Where(i => MaintenanceIntegrity.Active(state, i)).OrderBy(i => i.ObservedUtc).FirstOrDefault() is { } current
        ? new() { Id = "integrity:unresolved", JobId = current.JobId, Title = "Unresolved data-integrity warning", Status = "Needs investigation", Detail = current.Detail, Scope = "Saved integrity evidence without a newer completed full verification. Historical incidents are retained after the current warning is superseded.", NextStep = "Backup jobs can supersede this warning after a newer successful backup and full verification. Preserve independent copies while verification is incomplete.", Severity = MaintenanceSeverity.Error, ObservedUtc = current.ObservedUtc }
        : null;
    private void EnqueueAutomaticMaintenance(AppState state)
    {
        // Nothing is admitted while an update is pending or when the policy disables automatic
        // checks.
        if (UpdatePending || !state.Maintenance.Policy.AutomaticChecksEnabled) return;
        foreach (MaintenanceFinding finding in state.Maintenance.Findings.Where(static f => f.SuggestedAction != null))
        {
            MaintenanceActionKind action = finding.SuggestedAction!.Value;
            BackupJob job = state.Jobs.FirstOrDefault(j => j.Id == finding.JobId);
            // Repository actions need an existing job that is enabled, not paused and not awaiting
            // creation.
            if (RepositoryMaintenance(action) && (job is null || job.Paused || !job.Enabled || job.PendingCreation is not null)) continue;
            // An action is skipped unless the policy approves it for this job and its cooldown has
            // passed.
            if (!PolicyApproves(state.Maintenance.Policy, action, job) ||
                AutomaticMaintenanceCoolingDown(state, action, finding.JobId, DateTimeOffset.UtcNow)) continue;
            // The final argument marks the admission as automatic.
            AdmitMaintenance(state, action, finding.JobId, true);
        }
    }
}
