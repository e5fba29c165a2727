/*
 * Runs the maintenance side of the backup engine. It decides when an automatic assessment may run,
 * inspects and removes recovery-drill workspaces left by finished test restores, and turns source
 * availability and shared destination space into findings. It also records suggestion approvals
 * and link-open results in the maintenance journal, and runs vendor and application suggestion
 * discovery. Persistent state changes go through store.UpdateMaintenance callbacks, and most are
 * followed by MaintenanceChanged. ConfigureMaintenance has to run before automatic assessment can
 * start, since MaintainAutomaticAssessmentAsync returns early until maintenanceConfigured is set.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace RENLAVO.Backup.Core;

public sealed partial class BackupEngine
{
    /// <summary>
    /// Runs an assessment when the stamp's inputs changed, or when some assessment reason is due
    /// and the system need not yield. A change in inputs alone still triggers a run while busy, but
    /// then both flags passed to AssessMaintenanceCoreAsync are false. Overlapping runs are skipped
    /// rather than awaited, and maintenanceAssessmentRetry throttles new attempts for 15 seconds.
    /// </summary>
    private async Task MaintainAutomaticAssessmentAsync(CancellationToken token)
    {
        // Nothing runs before ConfigureMaintenance, during a pending update or shutdown, or inside
        // the retry window set by an earlier attempt.
        if (!maintenanceConfigured || UpdatePending || ShutdownStatus is not null ||
            DateTimeOffset.UtcNow < maintenanceAssessmentRetry) return;
        var stamp = store.MaintenanceRefreshStamp();
        if (!stamp.Enabled) return;
        // Each comparison is against the last values this engine kept, so any difference from the
        // new stamp counts as a change.
        var inputsChanged = lastMaintenanceInputs != stamp.Inputs;
        var optionalInputsChanged = lastOptionalMaintenanceInputs != stamp.OptionalInputs;
        // Prefers the in-memory quiet assessment time and falls back to the stored one; with
        // neither, the check is due. Example: Hours = 24 and the last assessment 25 hours ago
        // gives 25h >= 24h, so it is due.
        var dataQualityDue = (lastQuietMaintenanceAssessment ?? stamp.AssessedUtc) is not { } assessed
            || DateTimeOffset.UtcNow - assessed >= TimeSpan.FromHours(stamp.Hours);
        // Only the caching diagnostics wrapper exposes IsDue; any other diagnostics object never
        // makes the health key due here.
        var healthKeyDue = (maintenanceDiagnostics as CachedMaintenanceDiagnostics)?.IsDue == true;
        // Because && binds tighter than ||, this means: a provider exists AND (the vendor domain
        // is due OR the application domain is due). Each domain counts as due only when it is not
        // pending and its due time is absent or has passed.
        var suggestionDue = maintenanceSuggestions is not null &&
            (!stamp.VendorPending && (stamp.VendorDueUtc is null || stamp.VendorDueUtc <= DateTimeOffset.UtcNow)
            // With an application update adapter, that adapter owns the application discovery clock.
            || !machineUpdateAdapters.ContainsKey(MaintenanceUpdateDomain.Applications) && !stamp.ApplicationPending
                && (stamp.ApplicationDueUtc is null || stamp.ApplicationDueUtc <= DateTimeOffset.UtcNow));
        var assessmentDue = dataQualityDue || healthKeyDue || suggestionDue || optionalInputsChanged || quietMaintenanceRefreshNeeded;
        if (!inputsChanged && !assessmentDue) return;
        // IsBusy forces yielding without measuring. The workload is sampled only when an
        // assessment is due, so a run triggered by changed inputs alone never pays for the
        // measurement.
        var mustYield = IsBusy || assessmentDue && RefreshMaintenanceWorkloadStatus().ShouldYield;
        if (!inputsChanged && mustYield) return;
        // A zero count means another assessment holds the gate; this tick gives up instead of
        // waiting.
        if (maintenanceAssessment.CurrentCount == 0) return;
        // Set before the await, so a slow or failing assessment is not restarted on every tick for
        // the next 15 seconds.
        maintenanceAssessmentRetry = DateTimeOffset.UtcNow.AddSeconds(15);
        await AssessMaintenanceCoreAsync(token, healthKeyDue && !mustYield, assessmentDue && !mustYield);
    }

    /// <summary>
    /// Returns true as soon as one finished test-restore request has a workspace that passes
    /// ownership and content checks. At most 200 requests are checked per call, starting at a
    /// rotating cursor. Example: 5 terminal requests and cursor 7 give start 2, so indexes 2, 3, 4,
    /// 0, 1 are visited in that order.
    /// </summary>
    private bool HasOwnedTerminalMaintenanceWorkspace(AppState state)
    {
        var root = Path.Combine(store.DirectoryPath, "maintenance-work");
        // Only succeeded, failed or cancelled test restores qualify. They are ordered newest first
        // by Sequence, so the cursor walks a stable order while the list stays the same.
        var terminal = state.Maintenance.Requests
            .Where(r => r.Kind == MaintenanceActionKind.TestRestore
                && r.State is MaintenanceRequestState.Succeeded or MaintenanceRequestState.Failed or MaintenanceRequestState.Cancelled)
            .OrderByDescending(r => r.Sequence).ToArray();
        if (terminal.Length == 0) return false;
        // Taking the modulo keeps an old cursor in range after the list has shrunk.
        var start = maintenanceWorkspaceCursor % terminal.Length;
        for (var offset = 0; offset < Math.Min(200, terminal.Length); offset++)
        {
            var request = terminal[(start + offset) % terminal.Length];
            // The cursor moves past each entry before it is checked, so an entry that keeps
            // throwing cannot pin later calls to the same place.
            maintenanceWorkspaceCursor = (start + offset + 1) % terminal.Length;
            var directory = Path.Combine(root, request.Id);
            try
            {
                PathSafety.NoReparseAncestors(directory);
                var attributes = File.GetAttributes(directory);
                // A missing directory makes GetAttributes throw an IOException, which is caught
                // below. A plain file or a reparse point under the request's name is skipped.
                if (!attributes.HasFlag(FileAttributes.Directory) || attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                // Throws when the workspace is not owned, too large or linked; that request is
                // then passed over and the scan goes on.
                InspectMaintenanceSampleFiles(directory, request);
                return true;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or System.Security.SecurityException) { }
        }
        return false;
    }

    /// <summary>
    /// Confirms that the workspace's owner file, after trimming, holds this request's ownership
    /// token. It then lists everything below the directory recursively and returns the total size
    /// of its files. It throws InvalidDataException on a token mismatch, too many entries, too many
    /// bytes or any reparse point. A missing owner file surfaces as an IOException from
    /// ReadAllText.
    /// </summary>
    private static long InspectMaintenanceSampleFiles(string directory, MaintenanceRequest request)
    {
        if (File.ReadAllText(Path.Combine(directory, MaintenanceOwnerFile)).Trim() != request.OwnershipToken)
            throw new InvalidDataException("The maintenance workspace is not owned by this recovery drill.");
        // AttributesToSkip = 0 also lists hidden and system entries, so they count toward the
        // limits. Taking one entry more than the limit reveals an overflow without listing the
        // whole tree.
        var entries = new DirectoryInfo(directory).EnumerateFileSystemInfos("*",
            new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 }).Take(MaintenanceCleanupFileLimit + 1).ToArray();
        var bytes = entries.OfType<FileInfo>().Sum(f => f.Length);
        if (entries.Length > MaintenanceCleanupFileLimit || bytes > MaintenanceCleanupByteLimit ||
            entries.Any(e => e.Attributes.HasFlag(FileAttributes.ReparsePoint)))
            throw new InvalidDataException("The maintenance workspace contains unknown, linked or oversized content.");
        return bytes;
    }

    /// <summary>
    /// Deletes recovery-drill workspaces of finished test restores after each one passes
    /// InspectMaintenanceSampleFiles. It reads fresh state from the store and resumes from
    /// maintenanceCleanupCursor. It stops after MaintenanceCleanupScanLimit requests or
    /// MaintenanceCleanupWorkspaceLimit deletions, whichever comes first. Refused or failing
    /// workspaces are left in place and do not count.
    /// </summary>
    private MaintenanceEvidence CleanMaintenanceWorkspaces()
    {
        var root = Path.Combine(store.DirectoryPath, "maintenance-work");
        var terminal = store.Read().Maintenance.Requests.Where(r => r.Kind == MaintenanceActionKind.TestRestore
            && r.State is MaintenanceRequestState.Succeeded or MaintenanceRequestState.Failed or MaintenanceRequestState.Cancelled).OrderByDescending(r => r.Sequence).ToArray();
        // With no terminal requests, start is 0, which avoids a modulo by zero; the loop below
        // then never runs.
        int removed = 0, start = terminal.Length == 0 ? 0 : maintenanceCleanupCursor % terminal.Length;
        long bytes = 0;
        for (var offset = 0; offset < Math.Min(MaintenanceCleanupScanLimit, terminal.Length) && removed < MaintenanceCleanupWorkspaceLimit; offset++)
        {
            var request = terminal[(start + offset) % terminal.Length];
            // The cursor is stored without a modulo; the next call reduces it against the list
            // length at that time. Example: length 10, start 8, offset 3 gives cursor 12, which
            // the next call turns into 2.
            maintenanceCleanupCursor = start + offset + 1;
            var directory = Path.Combine(root, request.Id);
            try
            {
                PathSafety.NoReparseAncestors(directory);
                bytes += InspectMaintenanceSampleFiles(directory, request);
                // Recursive delete runs only after ownership, size and link checks passed for this
                // exact directory.
                Directory.Delete(directory, true);
                removed++;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or System.Security.SecurityException) { }
        }
        return new() { Kind = MaintenanceActionKind.CleanTemporaryFiles, FileCount = removed, Bytes = bytes,
            Scope = $"Removed {removed} owned recovery-drill workspaces ({bytes:N0} bytes). Unknown files, reparse paths and other folders were refused." };
    }

    /// <summary>
    /// Builds two kinds of finding for enabled jobs. One is a per-job warning listing source roots
    /// that fail resolution or validation. The other is a per-volume capacity projection for local
    /// destinations, grouped by volume ID or, without one, by path root. The projection sets
    /// previous changed-data writes against free space minus the largest reserve among the jobs
    /// sharing that volume. An unreadable volume yields an "Unknown" warning with the same Id.
    /// </summary>
    internal IReadOnlyList<MaintenanceFinding> AssessMaintenanceCapacity(AppState state, DateTimeOffset now)
    {
        var findings = new List<MaintenanceFinding>();
        var destinations = new List<(BackupJob Job, string Key, string Root)>();
        foreach (var job in state.Jobs.Where(j => j.Enabled))
        {
            var missing = 0;
            var examples = new List<string>();
            foreach (var source in job.Sources)
            {
                try { PathSafety.ValidateSource(volumes.Resolve(source)); }
                catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException)
                {
                    missing++;
                    // At most five examples are kept, each cut to 240 characters plus an ellipsis,
                    // which bounds the Detail text.
                    if (examples.Count < 5) examples.Add(source.OriginalPath.Length > 240 ? source.OriginalPath[..240] + "…" : source.OriginalPath);
                }
            }
            if (missing > 0)
                findings.Add(new MaintenanceFinding
                {
                    Id = "job:" + job.Id + ":sources",
                    JobId = job.Id,
                    Title = job.Name + " · Source availability",
                    Status = "Sources unavailable",
                    Severity = MaintenanceSeverity.Warning,
                    ObservedUtc = now,
                    Detail = $"{missing} configured source roots are unavailable or cannot be confirmed locally: {string.Join("; ", examples)}",
                    Scope = "Only configured root and ancestor metadata was inspected. Descendant files, cloud-only placeholders inside folders, application consistency and excluded data were not scanned or downloaded.",
                    NextStep = "Connect the original source volume, check permissions or download required cloud files in the sync application. Maintenance will not change source selections."
                });

            // Cloud jobs have no local volume to project, so they are left out of capacity
            // grouping.
            if (job.IsCloud) continue;
            try
            {
                var destination = volumes.Resolve(job.Destination);
                PathSafety.NoReparseAncestors(destination);
                var root = Path.GetPathRoot(destination) ?? throw new IOException("The destination volume is unavailable.");
                // An empty VolumeId falls back to the path root, such as a drive letter root, so
                // jobs on one unnamed volume still group together.
                var key = string.IsNullOrEmpty(job.Destination.VolumeId) ? root : job.Destination.VolumeId;
                destinations.Add((job, key, root));
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException) { }
        }
        // Keys are compared ignoring case, so root paths that differ only in letter case share a
        // group.
        foreach (var volume in destinations.GroupBy(d => d.Key, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // Free space is read from the first member's root only, on the assumption that
                // every member of a key sits on the same volume.
                var info = new DriveInfo(volume.First().Root);
                var available = info.AvailableFreeSpace;
                var total = info.TotalSize;
                var jobs = volume.Select(v => v.Job).ToArray();
                // The largest reserve any sharing job asks for is kept, because all of them draw
                // on the same free space.
                var reserve = jobs.Max(j => AutomaticResources.FreeSpaceReserve(state.Settings, j, total));
                var added = 0L;
                foreach (var job in jobs.Where(j => j.CompletedRuns > 0))
                    added = job.AddedBytes > long.MaxValue - added ? long.MaxValue : added + Math.Max(0L, job.AddedBytes);
                var unknown = jobs.Count(j => j.CompletedRuns == 0);
                // Pressure means free space is already below the reserve, or past writes would eat
                // into the reserve. Example: available 100, reserve 20, added 90 gives 90 > 80, so
                // pressure. Math.Max stops negative headroom from inverting the comparison.
                var pressure = available < reserve || added > Math.Max(0L, available - reserve);
                findings.Add(new MaintenanceFinding
                {
                    Id = "capacity:" + volume.Key,
                    Title = "Shared destination capacity",
                    Status = pressure ? "Projected space pressure" : unknown > 0 ? "Estimate incomplete" : "Estimated headroom",
                    Severity = pressure || unknown > 0 ? MaintenanceSeverity.Warning : MaintenanceSeverity.None,
                    ObservedUtc = now,
                    Detail = $"{jobs.Length} configured jobs share {info.Name}. Available: {available:N0} bytes; previous successful changed-data writes combined: {added:N0} bytes; working reserve: {reserve:N0} bytes; jobs without a completed baseline: {unknown}.",
                    Scope = "Projection by enrolled local filesystem volume, including paused jobs. It uses previous changed-data writes as a scenario, not a bound on the next run. Initial copies, growing sources, other programs, physical disks containing multiple volumes and future retention effects remain unquantified.",
                    NextStep = pressure ? "Review capacity and job budgets before larger runs. This forecast does not delete snapshots or another application's archives." : "Keep working space available and review this estimate after source or storage changes."
                });
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException)
            {
                // Same Id as the success path, so each volume key still gets exactly one capacity
                // finding.
                findings.Add(new MaintenanceFinding
                {
                    Id = "capacity:" + volume.Key,
                    Title = "Shared destination capacity",
                    Status = "Unknown",
                    Severity = MaintenanceSeverity.Warning,
                    ObservedUtc = now,
                    Detail = "The shared destination capacity projection could not read the local volume metadata.",
                    Scope = "No storage capacity or hardware-health conclusion was recorded.",
                    NextStep = "Connect the enrolled volume and check access permissions."
                });
            }
        }
        return findings;
    }

    /// <summary>
    /// Enum.IsDefined rejects cast integers outside the enum. PrepareApproved runs inside the same
    /// update, so preparations match the new approval before listeners are told.
    /// </summary>
    public void UpdateMaintenanceSuggestionApproval(MaintenanceSuggestionType type, bool approved)
    {
        if (!Enum.IsDefined(type)) throw new ArgumentException("Choose a supported system suggestion type.");
        store.UpdateMaintenance(s =>
        {
            s.Maintenance.Suggestions.Approvals[type] = approved;
            MaintenanceDiscovery.PrepareApproved(s.Maintenance);
        });
        MaintenanceChanged();
    }

    /// <summary>
    /// The result is captured from inside the update callback and is only non-null once that
    /// callback has run. An unknown suggestion id throws ArgumentException from within the
    /// callback.
    /// </summary>
    public MaintenanceSuggestionPreparation PrepareMaintenanceSuggestion(string suggestionId)
    {
        MaintenanceSuggestionPreparation result = null!;
        store.UpdateMaintenance(s =>
        {
            var suggestion = MaintenanceDiscovery.Current(s.Maintenance.Suggestions)
                .SingleOrDefault(suggestion => suggestion.Id == suggestionId)
                ?? throw new ArgumentException("Select a saved system suggestion.");
            result = MaintenanceDiscovery.Prepare(s.Maintenance, suggestion);
        });
        MaintenanceChanged();
        return result;
    }

    /// <summary>
    /// Requires an earlier PrepareMaintenanceSuggestion. When a suggestion was prepared more than
    /// once, the newest preparation supplies the logged source and observation time.
    /// </summary>
    public void RecordMaintenanceSuggestionOpenResult(string suggestionId, bool opened)
    {
        store.UpdateMaintenance(s =>
        {
            var review = s.Maintenance.Suggestions.Preparations.LastOrDefault(p => p.SuggestionId == suggestionId)
                ?? throw new ArgumentException("Prepare the suggestion review first.");
            MaintenanceJournal.Add(s.Maintenance, MaintenanceJournalKind.Preparation,
                opened ? "Opened" : "Open failed", "Prepared suggestion review link",
                opened ? "Windows accepted the review link request. No update was installed and no restart was requested."
                       : "Windows could not open the review link. The saved official source remains available.",
                "Review handoff only; installation and restart are separate actions.",
                review.SourceUri, review.SourceObservedUtc, "", "", suggestionId);
        });
        MaintenanceChanged();
    }

    /// <summary>
    /// Resolves the suggestion from a read snapshot and logs its SourceUri and ObservedUtc as the
    /// guidance source.
    /// </summary>
    public void RecordMaintenanceGuidanceOpenResult(string suggestionId, bool opened)
    {
        var suggestion = MaintenanceDiscovery.Current(store.Read().Maintenance.Suggestions).SingleOrDefault(s => s.Id == suggestionId)
            ?? throw new ArgumentException("Select a saved system suggestion.");
        RecordGuidanceOpenResult(suggestion.SourceUri, opened, suggestion.ObservedUtc, suggestionId);
    }

    /// <summary>
    /// The code "system" maps to the Windows Update settings URI; any other code is recorded as the
    /// source exactly as given.
    /// </summary>
    public void RecordMaintenanceSystemGuidanceOpenResult(string code, bool opened) =>
        RecordGuidanceOpenResult(code == "system" ? "ms-settings:windowsupdate" : code, opened);

    /// <summary>
    /// Records a fixed procedure label as the source instead of a link.
    /// </summary>
    public void RecordMaintenanceBiosProcedureOpenResult(bool opened) =>
        RecordGuidanceOpenResult("Official ASUS BIOS update procedure", opened);

    /// <summary>
    /// Shared journal writer for guidance links. observedUtc stays null and suggestionId empty when
    /// the guidance is not tied to a saved suggestion.
    /// </summary>
    private void RecordGuidanceOpenResult(string source, bool opened, DateTimeOffset? observedUtc = null, string suggestionId = "")
    {
        store.UpdateMaintenance(s => MaintenanceJournal.Add(s.Maintenance, MaintenanceJournalKind.Preparation,
            opened ? "Opened" : "Open failed", "Official maintenance guidance",
            opened ? "Windows accepted the official guidance link. No update was installed and no restart was requested."
                   : "Windows could not open the official guidance link.",
            "Review handoff only; installation and restart remain manual.", source, observedUtc, "", "", suggestionId));
        MaintenanceChanged();
    }

    /// <summary>
    /// Stores the provider's adapter revision (0 when there is no provider) and sets the next
    /// vendor attempt to now, so vendor discovery becomes due at once.
    /// </summary>
    private void InvalidateVendorReview(AppState state, DateTimeOffset now)
    {
        state.Maintenance.Suggestions.VendorAdapterRevision = maintenanceSuggestions?.VendorAdapterRevision ?? 0;
        state.Maintenance.Suggestions.VendorInvalidatedUtc = now;
        state.Maintenance.Suggestions.NextVendorAttemptUtc = now;
    }

    /// <summary>
    /// Applies the same per-kind tests as QueueDueSuggestionDiscovery but only reports whether
    /// something would be queued; the two methods must be kept in step.
    /// </summary>
    private bool SuggestionDiscoveryDue(AppState state, DateTimeOffset now)
    {
        if (maintenanceSuggestions is null || !state.Maintenance.Policy.AutomaticChecksEnabled) return false;
        var requests = new[] { MaintenanceActionKind.DiscoverVendorUpdates, MaintenanceActionKind.DiscoverApplicationUpdates };
        return requests.Any(kind =>
        {
            // With an application update adapter, application discovery is left to that adapter.
            if (kind == MaintenanceActionKind.DiscoverApplicationUpdates
                && machineUpdateAdapters.ContainsKey(MaintenanceUpdateDomain.Applications)) return false;
            // A kind is due when it has no next time or its time has passed, no queued or running
            // request of that kind exists, and it is not cooling down.
            return (MaintenanceDiscovery.Next(state.Maintenance.Suggestions, kind) is not { } due || due <= now)
                && !state.Maintenance.Requests.Any(r => r.Kind == kind && PendingMaintenance(r))
                && !AutomaticMaintenanceCoolingDown(state, kind, "", now);
        });
    }

    /// <summary>
    /// Admits an automatic request for each due kind, so both vendor and application discovery can
    /// be queued in one call.
    /// </summary>
    private void QueueDueSuggestionDiscovery(AppState state, DateTimeOffset now)
    {
        if (maintenanceSuggestions is null || !state.Maintenance.Policy.AutomaticChecksEnabled) return;
        var requests = new[] { MaintenanceActionKind.DiscoverVendorUpdates, MaintenanceActionKind.DiscoverApplicationUpdates };
        foreach (var kind in requests)
        {
            if (kind == MaintenanceActionKind.DiscoverApplicationUpdates
                && machineUpdateAdapters.ContainsKey(MaintenanceUpdateDomain.Applications)) continue;
            if ((MaintenanceDiscovery.Next(state.Maintenance.Suggestions, kind) is { } due && due > now)
                || state.Maintenance.Requests.Any(r => r.Kind == kind && PendingMaintenance(r))
                || AutomaticMaintenanceCoolingDown(state, kind, "", now)) continue;
            AdmitMaintenance(state, kind, "", automatic: true);
        }
    }

    /// <summary>
    /// Runs one discovery request against the suggestion provider and merges the domain report into
    /// stored suggestions. On completion it resets the failure count and sets the next attempt. It
    /// writes a journal entry and, when automatic checks are on, refreshes approved preparations.
    /// Incomplete results are saved and then raised as a failure.
    /// </summary>
    private async Task<MaintenanceEvidence> DiscoverMaintenanceSuggestionsAsync(MaintenanceRequest request, CancellationToken token)
    {
        if (request.Kind == MaintenanceActionKind.DiscoverWindowsUpdates)
            throw new InvalidOperationException("Windows Update-managed checks are handled by Windows and are excluded from RENLAVO Backup maintenance.");
        var provider = maintenanceSuggestions ?? throw new InvalidOperationException("System suggestion discovery is unavailable in this application context.");
        var windows = request.Kind == MaintenanceActionKind.DiscoverWindowsUpdates;
        var applications = request.Kind == MaintenanceActionKind.DiscoverApplicationUpdates;
        // The stored diagnostics snapshot is handed to the provider as discovery input.
        var state = store.Read();
        var report = await provider.DiscoverAsync(new MaintenanceSuggestionRequest
        {
            Diagnostics = state.Maintenance.Diagnostics,
            ScanWindowsUpdates = windows,
            ScanVendorFeeds = !windows && !applications,
            ScanApplicationUpdates = applications
        }, token);
        // Checked before any store write, so a cancelled discovery records nothing.
        token.ThrowIfCancellationRequested();
        var domain = applications ? report.ApplicationReport : windows ? report.WindowsReport : report.VendorReport;
        // A report that does not cover the requested domain is rejected before anything is stored.
        if (!domain.Requested) throw new InvalidDataException("The system suggestion provider did not report the requested discovery scope.");
        store.UpdateMaintenance(s =>
        {
            var discovery = s.Maintenance.Suggestions;
            // The attempt and last-complete records keep only report metadata; suggestion lists
            // live in the merged report alone.
            var candidate = domain with { Suggestions = [], ReviewedProducts = [] };
            if (applications)
            {
                discovery.ApplicationLastAttempt = candidate;
                // Before the first outcome is recorded, an earlier completed report is copied into
                // ApplicationLastComplete, so a partial run does not erase the record of the last
                // full one.
                if (discovery.ApplicationLastComplete is null && discovery.ApplicationReport is { Completed: true } previous) discovery.ApplicationLastComplete = previous with { Suggestions = [], ReviewedProducts = [] };
                if (domain.Completed) discovery.ApplicationLastComplete = candidate;
                discovery.ApplicationReport = MaintenanceDiscovery.MergePartial(discovery.ApplicationReport, domain, false);
                // Only a completed scan clears the failure count and sets the next attempt seven
                // days ahead; a partial scan leaves both unchanged here.
                if (domain.Completed) { discovery.ApplicationFailures = 0; discovery.NextApplicationAttemptUtc = DateTimeOffset.UtcNow.AddDays(7); }
            }
            else if (windows)
            {
                discovery.WindowsLastAttempt = candidate;
                if (discovery.WindowsLastComplete is null && discovery.WindowsReport is { Completed: true } previous) discovery.WindowsLastComplete = previous with { Suggestions = [], ReviewedProducts = [] };
                if (domain.Completed) discovery.WindowsLastComplete = candidate;
                discovery.WindowsReport = MaintenanceDiscovery.MergePartial(discovery.WindowsReport, domain, true);
                if (domain.Completed) { discovery.WindowsFailures = 0; discovery.NextWindowsAttemptUtc = DateTimeOffset.UtcNow.AddDays(7); }
            }
            else
            {
                discovery.VendorLastAttempt = candidate;
                if (discovery.VendorLastComplete is null && discovery.VendorReport is { Completed: true } previous) discovery.VendorLastComplete = previous with { Suggestions = [], ReviewedProducts = [] };
                if (domain.Completed) discovery.VendorLastComplete = candidate;
                discovery.VendorReport = MaintenanceDiscovery.MergePartial(discovery.VendorReport, domain, false);
                // Vendor sources are rechecked 30 days after a completed scan.
                if (domain.Completed) { discovery.VendorFailures = 0; discovery.NextVendorAttemptUtc = DateTimeOffset.UtcNow.AddDays(30); }
            }
            MaintenanceJournal.Add(s.Maintenance, MaintenanceJournalKind.Discovery,
                domain.Completed ? "Completed" : "Partial or unavailable",
                applications ? "Installed application sources reviewed" : windows ? "Windows update catalogue reviewed" : "Official vendor sources reviewed",
                domain.Completed ? "The requested discovery scope completed. Results retain the source's observation time and coverage limits." : "Discovery was incomplete. Earlier complete results were preserved and the next attempt is deferred.",
                domain.Scope, applications ? "Installed application metadata and official sources" : windows ? "Cached Windows Update catalogue" : "Official vendor metadata", domain.CollectedUtc);
            if (s.Maintenance.Policy.AutomaticChecksEnabled) MaintenanceDiscovery.PrepareApproved(s.Maintenance);
        });
        MaintenanceChanged();
        // Thrown after the store update and notification, so partial results and the journal entry
        // persist while the request still ends as failed.
        if (!domain.Completed) throw new InvalidDataException("System suggestion discovery was incomplete. Cached complete results were preserved; the next attempt is deferred.");
        return new() { Kind = request.Kind, Scope = domain.Scope + " Checked availability. No update packages were downloaded." };
    }

    public IReadOnlyList<MaintenanceJobHealth> GetMaintenanceJobHealth(AppState snapshot) => MaintenanceHealth.Project(snapshot);

    /// <summary>
    /// The resolution must be 1 to 1000 characters and not only whitespace. Single throws when the
    /// id is missing or appears twice. An incident that is already resolved keeps its first
    /// resolution, though listeners are still notified.
    /// </summary>
    public void ResolveMaintenanceIntegrityIncident(string incidentId, string resolution)
    {
        if (string.IsNullOrWhiteSpace(resolution) || resolution.Length > 1000)
            throw new ArgumentException("Describe the evidence and reason for resolving this integrity incident.");
        store.UpdateMaintenance(s =>
        {
            var incident = s.Maintenance.IntegrityIncidents.Single(i => i.Id == incidentId);
            if (incident.ResolvedUtc is null)
            {
                incident.ResolvedUtc = DateTimeOffset.UtcNow;
                incident.Resolution = resolution.Trim();
            }
        });
        MaintenanceChanged();
    }

    public IReadOnlyList<MaintenanceJobMetrics> GetMaintenanceJobMetrics(AppState snapshot) => MaintenanceMetrics.Project(snapshot);
    public MaintenanceAppHealth GetMaintenanceAppHealth(AppState snapshot, string version, string? availableUpdateVersion = null) =>
        MaintenanceMetrics.Application(snapshot, version, availableUpdateVersion);
    /// <summary>
    /// Read under catalogLeaseGate; maintenance counts as running while a cancellation source is
    /// set.
    /// </summary>
    private bool IsMaintenanceRunning { get { lock (catalogLeaseGate) return maintenanceCancellation is not null; } }

    /// <summary>
    /// The retire and recover helpers first run against a read of the state to find out whether
    /// anything would change. Only then are they run again inside UpdateMaintenance, so the change
    /// is written through the store.
    /// </summary>
    public void ConfigureMaintenance(
        IMaintenanceDiagnostics? diagnostics = null,
        IMaintenanceStartup? startup = null,
        IMaintenanceWorkload? workload = null,
        IMaintenanceSuggestionProvider? suggestions = null)
    {
        var preSecurityMaintenance = store.Read().Maintenance;
        var retiredSecurityUpdates = MaintenanceDiscovery.RetireWindowsUpdateRequests(preSecurityMaintenance);
        var recoveredCadence = MaintenanceDiscovery.RecoverInterruptedCadence(preSecurityMaintenance);
        if (retiredSecurityUpdates || recoveredCadence) store.UpdateMaintenance(s =>
        {
            MaintenanceDiscovery.RetireWindowsUpdateRequests(s.Maintenance);
            MaintenanceDiscovery.RecoverInterruptedCadence(s.Maintenance);
        });
        // Plain diagnostics are wrapped in the caching wrapper, seeded with the stored
        // diagnostics; null or an existing wrapper passes through unchanged, so nothing is wrapped
        // twice.
        maintenanceDiagnostics = diagnostics is null or CachedMaintenanceDiagnostics
            ? diagnostics
            : new CachedMaintenanceDiagnostics(diagnostics, store.Read().Maintenance.Diagnostics);
        maintenanceStartup = startup;
        // Without a supplied workload monitor, a Windows one built on computer is used.
        maintenanceWorkload = workload ?? new WindowsMaintenanceWorkload(computer);
        // Setting this flag is what lets MaintainAutomaticAssessmentAsync proceed.
        maintenanceConfigured = true;
        maintenanceSuggestions = suggestions;
        // A newer vendor adapter revision invalidates the earlier vendor review, so the next check
        // looks at vendor sources again.
        if (suggestions is not null && suggestions.VendorAdapterRevision > store.Read().Maintenance.Suggestions.VendorAdapterRevision)
            store.UpdateMaintenance(s => InvalidateVendorReview(s, DateTimeOffset.UtcNow));
    }

    public void RecordMaintenanceTestSession()
    {
        // Only in unthrottled test mode, and at most once per process: Interlocked.Exchange lets
        // only the first caller through.
        if (!MaintenanceTestMode.Unthrottled || Interlocked.Exchange(ref recordedMaintenanceTestSession, 1) != 0) return;
        store.UpdateMaintenance(s => MaintenanceJournal.Add(s.Maintenance, MaintenanceJournalKind.Policy, "Enabled",
            "Unthrottled maintenance test session", "This session was started with " + MaintenanceTestMode.UnthrottledFlag +
            ". Workload throttling is bypassed until RENLAVO Backup restarts.",
            "Test session only. Update permissions, backup jobs and schedules were not changed.", "Maintenance test mode"));
        MaintenanceChanged();
    }

    /// <summary>
    /// Returns the monitor's last known status without sampling again. With no monitor the system
    /// is not busy. A failed read counts as should-yield, so a broken monitor holds maintenance
    /// back instead of letting it run.
    /// </summary>
    public MaintenanceWorkloadStatus GetMaintenanceWorkloadStatus()
    {
        if (MaintenanceTestMode.Unthrottled) return MaintenanceTestMode.WorkloadStatus();
        try { return maintenanceWorkload?.Current ?? new(false, "", DateTimeOffset.UtcNow); }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        { return new(true, "System workload could not be measured.", DateTimeOffset.UtcNow); }
    }

    /// <summary>
    /// Like GetMaintenanceWorkloadStatus, but calls Observe to take a new sample; the assessment
    /// gate uses this one.
    /// </summary>
    private MaintenanceWorkloadStatus RefreshMaintenanceWorkloadStatus()
    {
        if (MaintenanceTestMode.Unthrottled) return MaintenanceTestMode.WorkloadStatus();
        try { return maintenanceWorkload?.Observe() ?? new(false, "", DateTimeOffset.UtcNow); }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        { return new(true, "System workload could not be measured.", DateTimeOffset.UtcNow); }
    }

    public MaintenanceState GetMaintenanceState() => store.Read().Maintenance;
    /// <summary>
    /// These kinds work against a backup repository.
    /// </summary>
    private static bool RepositoryMaintenance(MaintenanceActionKind kind) => kind is MaintenanceActionKind.Credentials or MaintenanceActionKind.DetachedVerify or MaintenanceActionKind.TestRestore;
    /// <summary>
    /// Subset of repository kinds treated as heavy: detached verification and test restore.
    /// </summary>
    private static bool HeavyMaintenance(MaintenanceActionKind kind) => kind is MaintenanceActionKind.DetachedVerify or MaintenanceActionKind.TestRestore;
    /// <summary>
    /// Queued or running requests count as pending; discovery skips any kind that already has one.
    /// </summary>
    private static bool PendingMaintenance(MaintenanceRequest request) =>
        request.State is MaintenanceRequestState.Queued or MaintenanceRequestState.Running;
}
