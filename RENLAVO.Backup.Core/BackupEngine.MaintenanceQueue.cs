/*
 * Admits, schedules, runs and cancels maintenance requests kept in the persisted app state. Public
 * entry points change the request list through store.UpdateMaintenance, and new requests go
 * through AdmitMaintenance under queueAdmissionGate so duplicates of a pending request are merged.
 * StartMaintenance launches one background pass at a time. RunMaintenanceAsync repeatedly takes
 * the lowest-sequence queued request, asks MaintenanceWait whether it must wait, then runs it
 * under a cancellation source that YieldMaintenance cancels when policy, pause, cancel or workload
 * requires it. Subscribers to Changed are notified through MaintenanceChanged after each state
 * change.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RENLAVO.Backup.Core;

public sealed partial class BackupEngine
{
    /// <summary>
    /// True when an automatic request of the same kind and job failed within the last 24 hours,
    /// using CompletedUtc and falling back to CreatedUtc. For vendor-update discovery, failures at
    /// or before VendorInvalidatedUtc are ignored, so invalidating vendor suggestions lifts the
    /// wait. Example: a failure at 10:00 still blocks at 09:59 the next day, but not at 10:00,
    /// because the comparison is strictly greater.
    /// </summary>
    private static bool AutomaticMaintenanceCoolingDown(AppState state, MaintenanceActionKind kind,
        string jobId, DateTimeOffset now) =>
        state.Maintenance.Requests.Any(r => r.Automatic && r.Kind == kind && r.JobId == jobId &&
            r.State == MaintenanceRequestState.Failed &&
            !(kind == MaintenanceActionKind.DiscoverVendorUpdates &&
                state.Maintenance.Suggestions.VendorInvalidatedUtc is { } invalidated &&
                (r.CompletedUtc ?? r.CreatedUtc) <= invalidated) &&
             (r.CompletedUtc ?? r.CreatedUtc) > now.AddHours(-24));

    /// <summary>
    /// AutomaticChecksEnabled gates every kind. Repository checks, full verification and test
    /// restores are never approved for automatic runs whatever the other policy flags say, and any
    /// kind not listed is refused.
    /// </summary>
    private static bool PolicyApproves(MaintenancePolicy policy, MaintenanceActionKind kind, BackupJob? job) =>
        policy.AutomaticChecksEnabled && kind switch
        {
            MaintenanceActionKind.Assess => true,
            MaintenanceActionKind.CheckRepository or MaintenanceActionKind.FullVerification
                or MaintenanceActionKind.TestRestore => false,
            MaintenanceActionKind.CleanTemporaryFiles => policy.AutomaticSafeCleanup,
            MaintenanceActionKind.RepairStartup => policy.AutomaticStartupRepair,
            MaintenanceActionKind.DiscoverVendorUpdates or MaintenanceActionKind.DiscoverApplicationUpdates => true,
            _ => false
        };

    /// <summary>
    /// The delegate is copied to a local, so an unsubscribe between the null check and the calls
    /// cannot leave it null. Each subscriber runs separately and its exceptions are swallowed, so
    /// one failing handler neither skips the others nor fails the caller.
    /// </summary>
    private void MaintenanceChanged()
    {
        Action? changed = Changed;
        if (changed is not null)
            foreach (var callback in changed.GetInvocationList().Cast<Action>())
            {
                try { callback(); }
                catch { }
            }
    }

    /// <summary>
    /// Returns either a new request or the already pending request with the same kind and job. A
    /// null jobId becomes the empty string, which is how PC-wide requests are keyed.
    /// </summary>
    public MaintenanceRequest QueueMaintenance(
        MaintenanceActionKind kind, string? jobId = null, bool automatic = false)
    {
        // Rejects numeric values cast to the enum that have no named member.
        if (!Enum.IsDefined(kind)) throw new ArgumentException("Choose a supported maintenance action.");
        if (kind is MaintenanceActionKind.DiscoverWindowsUpdates)
            throw new InvalidOperationException("Windows Update-managed checks are handled by Windows and are excluded from RENLAVO Backup maintenance.");
        if (UpdatePending || ShutdownPending || ShutdownStatus is not null)
            throw new InvalidOperationException("Wait for the update or shutdown before requesting maintenance.");
        MaintenanceRequest? result = null;
        // UpdatePending is checked again inside the gate because an update can be flagged after
        // the first check and before the lock is taken.
        lock (queueAdmissionGate)
        {
            if (UpdatePending)
                throw new InvalidOperationException("The update is waiting for active operations to finish.");
            store.UpdateMaintenance(state =>
            {
                // The result is captured from inside the store callback and returned only after
                // subscribers have been notified.
                result = AdmitMaintenance(state, kind, jobId ?? "", automatic);
            });
        }
        MaintenanceChanged();
        return result!;
    }

    /// <summary>
    /// Runs inside a store update callback, called by both QueueMaintenance and
    /// QueueApprovedMaintenance, so its exceptions leave that callback. The order is: validate the
    /// target, return a matching pending request, apply the failure cooldown, append with the next
    /// sequence number, then prune old history.
    /// </summary>
    private MaintenanceRequest AdmitMaintenance(AppState state,
        MaintenanceActionKind kind, string jobId, bool automatic)
    {
        if (kind is MaintenanceActionKind.DiscoverWindowsUpdates)
            throw new InvalidOperationException("Windows Update-managed checks are handled by Windows and are excluded from RENLAVO Backup maintenance.");
            var job = state.Jobs.FirstOrDefault(j => j.Id == jobId);
            // Repository kinds need an enrolled job, and PC-wide kinds must not name one.
            if (RepositoryMaintenance(kind) && job is null)
                throw new ArgumentException("Select an enrolled backup job for maintenance.");
            if (!RepositoryMaintenance(kind) && jobId.Length > 0)
                throw new ArgumentException("This maintenance action applies to this PC, not one backup job.");
            // The request records the job's RepositoryId, so a job still being created or lacking
            // a repository cannot be targeted yet.
            if (job?.PendingCreation is not null ||
                (job is not null && string.IsNullOrEmpty(job.RepositoryId)))
                throw new InvalidOperationException(
                    "Wait for encrypted repository creation to finish.");
            if (job?.IsCloud == true && HeavyMaintenance(kind) &&
                !state.Maintenance.Policy.AllowCloudFullVerification)
                throw new InvalidOperationException(
                    "Enable cloud data maintenance before downloading backup data for " +
                    "verification or a recovery drill.");
            if (automatic && !PolicyApproves(state.Maintenance.Policy, kind, job))
                throw new InvalidOperationException("This automatic maintenance action is disabled by policy.");
            // A manual request on top of a pending automatic one clears Automatic. Policy
            // cancellation and the "Automatic maintenance disabled" wait then no longer apply to
            // it.
            var existing = state.Maintenance.Requests
                .FirstOrDefault(r => r.Kind == kind && r.JobId == jobId && PendingMaintenance(r));
            if (existing is not null)
            {
                if (!automatic) existing.Automatic = false; // manual request wins
                return existing;
            }
            // The cooldown is checked only after the duplicate check, so a pending request is
            // still returned during a cooldown. Manual requests bypass it.
            if (automatic && AutomaticMaintenanceCoolingDown(state, kind, jobId, DateTimeOffset.UtcNow))
                throw new InvalidOperationException("Automatic maintenance is waiting after repeated failures. Review the issue or request a manual retry.");
            // Sequence comes from the incremented NextSequence counter and sets the first-in,
            // first-out order used by RunMaintenanceAsync.
            var request = new MaintenanceRequest
            {
                Kind = kind,
                JobId = jobId,
                RepositoryId = job?.RepositoryId ?? "",
                Sequence = ++state.Maintenance.NextSequence,
                Automatic = automatic
            };
            state.Maintenance.Requests.Add(request);
            // Among finished requests, the newest 200 by Sequence are kept. Older ones are removed
            // unless they are automatic failures from the last 24 hours, which the cooldown still
            // reads, or their workspace may still exist. Example: with 250 finished requests, the
            // oldest 50 are candidates, and an automatic failure from three hours ago among them
            // stays.
            var obsolete = state.Maintenance.Requests
                .Where(r => !PendingMaintenance(r)).OrderByDescending(r => r.Sequence).Skip(200)
                .Where(r => !r.Automatic || r.State != MaintenanceRequestState.Failed ||
                    (r.CompletedUtc ?? r.CreatedUtc) <= DateTimeOffset.UtcNow.AddHours(-24))
                .Where(r => MaintenanceWorkspaceDefinitelyAbsent(r.Id)).Select(r => r.Id).ToHashSet();
            state.Maintenance.Requests.RemoveAll(r => obsolete.Contains(r.Id));
            return request;
    }

    /// <summary>
    /// Returns true only when the file system reports the request's entry under maintenance-work as
    /// not found. Other I/O, access or security errors return false, so the record is kept. The
    /// ancestor check runs first, and exception types not caught here propagate.
    /// </summary>
    private bool MaintenanceWorkspaceDefinitelyAbsent(string id)
    {
        try
        {
            PathSafety.NoReparseAncestors(Path.Combine(store.DirectoryPath, "maintenance-work"));
            // GetAttributes succeeds for both files and directories, so either kind of entry
            // counts as present.
            File.GetAttributes(Path.Combine(store.DirectoryPath, "maintenance-work", id));
            return false;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;
        }
    }

    /// <summary>
    /// Queues, as automatic requests, every policy-approved repository kind for each enabled,
    /// unpaused job that has a repository and whose destination does not overlap the app's data
    /// directory. Kinds that already have a pending request for the job are skipped, so the result
    /// lists only newly admitted requests.
    /// </summary>
    public IReadOnlyList<MaintenanceRequest> QueueApprovedMaintenance()
    {
        if (UpdatePending || ShutdownPending || ShutdownStatus is not null)
            throw new InvalidOperationException("Wait for the update or shutdown before requesting maintenance.");
        var admitted = new List<MaintenanceRequest>();
        lock (queueAdmissionGate)
            store.UpdateMaintenance(state =>
            {
                // ContainsWorkspace excludes jobs whose backup destination contains the app's data
                // directory or lies inside it.
                foreach (var job in state.Jobs.Where(j => !j.Paused && j.Enabled &&
                         j.PendingCreation is null && !string.IsNullOrEmpty(j.RepositoryId) &&
                         !ContainsWorkspace(j.Destination)))
                {
                    foreach (var kind in Enum.GetValues<MaintenanceActionKind>()
                                 .Where(k => RepositoryMaintenance(k) &&
                                             PolicyApproves(state.Maintenance.Policy, k, job)))
                    {
                        if (state.Maintenance.Requests.Any(r => r.Kind == kind && r.JobId == job.Id &&
                                PendingMaintenance(r))) continue;
                        admitted.Add(AdmitMaintenance(state, kind, job.Id, true));
                    }
                }
            });
        MaintenanceChanged();
        // DistinctBy guards against the same request object appearing twice in the result.
        return admitted.DistinctBy(r => r.Id).ToArray();
    }

    /// <summary>
    /// Changes only the policy and leaves the suggestion approvals as they are.
    /// </summary>
    public void UpdateMaintenancePolicy(MaintenancePolicy policy) =>
        UpdateMaintenanceAutomationCore(policy, null);

    /// <summary>
    /// Changes the policy and replaces the suggestion approvals in the same store update.
    /// </summary>
    public void UpdateMaintenanceAutomation(MaintenancePolicy policy,
        IReadOnlyDictionary<MaintenanceSuggestionType, bool> approvals) =>
        UpdateMaintenanceAutomationCore(policy, approvals);

    /// <summary>
    /// Stores the policy with the three automatic repository-check flags forced off, replaces
    /// approvals when given, then cancels pending automatic requests the new policy no longer
    /// approves. If the running request ends up cancelled or no longer allowed by the saved state,
    /// YieldMaintenance cancels its run token so the worker loop stops it.
    /// </summary>
    private void UpdateMaintenanceAutomationCore(MaintenancePolicy policy,
        IReadOnlyDictionary<MaintenanceSuggestionType, bool>? approvals)
    {
        ArgumentNullException.ThrowIfNull(policy);
        store.UpdateMaintenance(state =>
        {
            state.Maintenance.Policy = policy with
            {
                AutomaticRepositoryChecks = false, AutomaticLocalFullVerification = false,
                AutomaticLocalRecoveryDrills = false
            };

            if (approvals is not null)
            {
                if (approvals.Keys.Any(type => !Enum.IsDefined(type)))
                    throw new ArgumentException("Choose supported system suggestion types.");
                // Copied into a new dictionary, so later changes to the caller's dictionary do not
                // reach the saved state.
                state.Maintenance.Suggestions.Approvals = approvals.ToDictionary(p => p.Key, p => p.Value);
                MaintenanceDiscovery.PrepareApproved(state.Maintenance);
            }
            foreach (var request in state.Maintenance.Requests.Where(
                         r => r.Automatic && PendingMaintenance(r)))
            {
                var job = state.Jobs.FirstOrDefault(j => j.Id == request.JobId);
                if (!PolicyApproves(policy, request.Kind, job))
                {
                    request.State = MaintenanceRequestState.Cancelled;
                    request.CompletedUtc = DateTimeOffset.UtcNow;
                    request.Detail = "Automatic maintenance was cancelled because its policy was disabled.";
                    request.WaitingReason = "";
                }
            }
        });
        var active = store.Read().Maintenance.Requests.FirstOrDefault(r => r.Id == activeMaintenanceId);
        if (active is not null && (active.State == MaintenanceRequestState.Cancelled ||
                !MaintenanceStateAllows(store.Read(), active)))
            YieldMaintenance();
        MaintenanceChanged();
    }

    /// <summary>
    /// Only queued or running requests can be paused. Pausing the running one also cancels its
    /// token through YieldMaintenance, and MaintenanceWait then reports "Maintenance paused" for
    /// it.
    /// </summary>
    public void PauseMaintenance(string id)
    {
        ChangeMaintenance(id, request =>
        {
            if (!PendingMaintenance(request)) throw new InvalidOperationException("Only queued or running maintenance can be paused.");
            request.Paused = true;
            request.WaitingReason = "Maintenance paused";
        });
        if (activeMaintenanceId == id) YieldMaintenance();
    }

    /// <summary>
    /// Single throws when the id is unknown. Only queued requests can be resumed, not running ones.
    /// Discovery kinds get RetryAfter set to their next scheduled review so resuming does not run
    /// them early, and other kinds have RetryAfter cleared so they can run at once.
    /// </summary>
    public void ResumeMaintenance(string id)
    {
        store.UpdateMaintenance(s =>
        {
            var request = s.Maintenance.Requests.Single(r => r.Id == id);
            if (request.State != MaintenanceRequestState.Queued)
                throw new InvalidOperationException("Only queued maintenance can be resumed.");
            request.Paused = false;
            request.RetryAfter = MaintenanceDiscovery.IsDiscovery(request.Kind)
                ? MaintenanceDiscovery.Next(s.Maintenance.Suggestions, request.Kind) : null;
            // When RetryAfter is null the comparison is false, so the reason is cleared.
            request.WaitingReason = request.RetryAfter > DateTimeOffset.UtcNow
                ? "Waiting for the next scheduled system review" : "";
        });
        MaintenanceChanged();
    }

    /// <summary>
    /// Requests that have already finished are left unchanged, so cancelling twice does no harm.
    /// Cancelling the running request also cancels its token.
    /// </summary>
    public void CancelMaintenance(string id)
    {
        ChangeMaintenance(id, request =>
        {
            if (!PendingMaintenance(request)) return;
            request.State = MaintenanceRequestState.Cancelled;
            request.CompletedUtc = DateTimeOffset.UtcNow;
            request.Detail = "Maintenance cancelled. No successful proof was recorded.";
            request.WaitingReason = "";
        });
        if (activeMaintenanceId == id) YieldMaintenance();
    }

    private void ChangeMaintenance(string id, Action<MaintenanceRequest> change)
    {
        // Single throws when the id is missing or matches more than one request.
        store.UpdateMaintenance(state => change(state.Maintenance.Requests.Single(r => r.Id == id)));
        MaintenanceChanged();
    }

    /// <summary>
    /// Takes catalogLeaseGate, the same lock under which RunMaintenanceAsync sets and clears
    /// maintenanceCancellation, so the source read here is the current one. ObjectDisposedException
    /// covers a source that was already disposed.
    /// </summary>
    private void YieldMaintenance()
    {
        lock (catalogLeaseGate)
            try
            {
                maintenanceCancellation?.Cancel();
                machineUpdatePreparation?.Cancel();
            }
            catch (ObjectDisposedException) { }
    }
    private void YieldMaintenanceForJob(string id)
    {
        // Yields only when the running request belongs to the given job.
        if (store.Read().Maintenance.Requests.Any(r => r.Id == activeMaintenanceId && r.JobId == id)) YieldMaintenance();
    }

    /// <summary>
    /// Returns at once when nothing is queued. Under the lock, a new background task starts only
    /// when none is scheduled or the previous one has completed. The task is started with
    /// CancellationToken.None so it always runs: cancellation through token is swallowed, and any
    /// other error is reported.
    /// </summary>
    private void StartMaintenance(CancellationToken token)
    {
        if (!store.HasQueuedMaintenance) return;
        lock (catalogLeaseGate)
        {
            if (scheduledMaintenance is not null && !scheduledMaintenance.IsCompleted) return;
            scheduledMaintenance = Task.Run(async () =>
            {
                try { await RunMaintenanceAsync(token); }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { }
                catch (Exception ex) { ReportSystemError(ex); }
            }, CancellationToken.None);
        }
    }

    private async Task RunMaintenanceAsync(CancellationToken token)
    {
        // A zero timeout makes a second concurrent pass return immediately instead of waiting for
        // the semaphore.
        if (!await maintenancePass.WaitAsync(0, token)) return;
        try
        {
            // The attempted set limits each request to one try per pass, so a request that keeps
            // waiting cannot spin the loop.
            var queue = new MaintenanceQueue { engine = this, attempted = [] };
            while (!token.IsCancellationRequested)
            {
                var state = store.Read();
                // Picks the lowest-Sequence request that passes the queue's filter. The filter
                // delegate is created once and cached on the queue.
                var selection = new MaintenanceSelection { state = state, queue = queue, selected = state.Maintenance.Requests
                    .Where(queue.queuedFilter ??= queue.IsQueuedUnattempted).OrderBy(r => r.Sequence).FirstOrDefault()! };
                if (selection.selected is null) return;
                queue.attempted.Add(selection.selected.Id);
                var wait = MaintenanceWait(state, selection.selected);
                // A request with a wait reason is skipped for this pass unless the selection
                // reports it covered. Its WaitingReason is written only when it changed, which
                // avoids needless store writes and notifications.
                if (wait.Length > 0 && !selection.IsCovered(selection.selected))
                {
                    if (selection.selected.WaitingReason != wait) ChangeMaintenance(selection.selected.Id, new WaitingReasonUpdate { wait = wait }.Apply);
                    continue;
                }
                using var yielding = CancellationTokenSource.CreateLinkedTokenSource(token);
                lock (catalogLeaseGate)
                {
                    // The pass ends, rather than skipping one request, while foreground work, an
                    // update or a shutdown is pending or another run holds the token slot.
                    if (foregroundWaiting || UpdatePending || ShutdownPending || maintenanceCancellation is not null) return;
                    maintenanceCancellation = yielding;
                    activeMaintenanceId = selection.selected.Id;
                }
                var run = new MaintenanceRequestRun { current = selection.selected, selection = selection };
                // limit adds a one-hour cap on top of yielding. The catch filter below checks
                // yielding, not limit, so a timeout alone is recorded as a failure rather than
                // requeued.
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(yielding.Token);
                using var watching = new CancellationTokenSource();
                Task? watch = null;
                try
                {
                    store.UpdateMaintenance(run.Start);
                    // When Start did not begin the request, the loop moves on and the finally
                    // block still clears the active slot.
                    if (!run.started) continue;
                    MaintenanceChanged();
                    limit.CancelAfter(TimeSpan.FromHours(1));
                    // The watcher cancels yielding when the workload asks maintenance to yield,
                    // which leads to the requeue branch.
                    watch = WatchMaintenanceWorkloadAsync(yielding, watching.Token);
                    run.evidence = await RunMaintenanceActionAsync(selection.selected, limit.Token);
                    store.UpdateMaintenance(run.Finish);
                }
                catch (OperationCanceledException) when (yielding.IsCancellationRequested)
                {
                    store.UpdateMaintenance(new MaintenanceInterruption { workload = GetMaintenanceWorkloadStatus(), selection = selection }.Requeue);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
                {
                    store.UpdateMaintenance(new MaintenanceFailure { ex = ex, selection = selection }.Record);
                }
                finally
                {
                    // The watcher is stopped and awaited before yielding is disposed at the end of
                    // the iteration, so it cannot cancel a disposed source.
                    watching.Cancel();
                    if (watch is not null) try { await watch; } catch (OperationCanceledException) { }
                    // Cleared under the lock so YieldMaintenance never cancels a source belonging
                    // to a finished run.
                    lock (catalogLeaseGate) { maintenanceCancellation = null; activeMaintenanceId = null; }
                    MaintenanceChanged();
                }
            }
        }
        finally { maintenancePass.Release(); }
    }

    /// <summary>
    /// Each supported kind returns evidence describing what was done. Kinds not listed here,
    /// including the repository checks, throw, and the caller records that as a failure.
    /// </summary>
    private async Task<MaintenanceEvidence> RunMaintenanceActionAsync(MaintenanceRequest request, CancellationToken token)
    {
        switch (request.Kind)
        {
            case MaintenanceActionKind.Assess:
                await AssessMaintenanceCoreAsync(token, true, true);
                return new() { Kind = request.Kind, Scope = "Saved maintenance facts, cached diagnostics and permitted read-only PC inspection were assessed." };
            case MaintenanceActionKind.DiscoverVendorUpdates or MaintenanceActionKind.DiscoverApplicationUpdates:
                return await DiscoverMaintenanceSuggestionsAsync(request, token);
            case MaintenanceActionKind.CleanTemporaryFiles:
                return CleanMaintenanceWorkspaces();
            case MaintenanceActionKind.RepairStartup:
                (maintenanceStartup ?? throw new InvalidOperationException("Startup repair is unavailable in this application context.")).Repair(store.Read().Settings);
                return new() { Kind = request.Kind, Scope = "The current-user RENLAVO Backup startup entry was repaired within the saved startup preferences." };
            default:
                throw new InvalidOperationException("This maintenance action is unavailable in this application version.");
        }
    }

    /// <summary>
    /// True when the resolved destination is inside the data directory or contains it. Resolution
    /// errors return false, so the job is not excluded.
    /// </summary>
    private bool ContainsWorkspace(BoundPath destination)
    {
        try
        {
            var path = volumes.Resolve(destination);
            return PathSafety.Contains(path, store.DirectoryPath) || PathSafety.Contains(store.DirectoryPath, path);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException) { return false; }
    }

    /// <summary>
    /// Returns the empty string when the request may run now, or else the first reason found, in a
    /// fixed priority order: Windows-managed, paused, update, shutdown, policy, retry delay,
    /// discovery schedule, then workload. Assess is exempt from every later check. Repository kinds
    /// then check the job, repository identity, cloud access or drive presence, and the power and
    /// idle checks come last.
    /// </summary>
    private string MaintenanceWait(AppState state, MaintenanceRequest request)
    {
        if (request.Kind == MaintenanceActionKind.DiscoverWindowsUpdates)
            return "Managed by Windows Update";
        if (request.Paused) return "Maintenance paused";
        if (UpdatePending) return "Waiting for update";
        if (ShutdownStatus is not null) return "Waiting for shutdown";
        if (request.Automatic && !PolicyApproves(state.Maintenance.Policy, request.Kind,
                state.Jobs.FirstOrDefault(j => j.Id == request.JobId)))
            return "Automatic maintenance disabled";
        if (request.RetryAfter is { } retry && retry > DateTimeOffset.UtcNow) return "Waiting before retry";
        if (MaintenanceDiscovery.IsDiscovery(request.Kind) &&
            MaintenanceDiscovery.Next(state.Maintenance.Suggestions, request.Kind) is { } due &&
            due > DateTimeOffset.UtcNow)
            return "Waiting for the next scheduled system review";
        // The workload status may be null, and a null status does not block.
        var calibration = RefreshMaintenanceWorkloadStatus();
        if (calibration?.ShouldYield == true) return calibration.Reason;
        if (request.Kind == MaintenanceActionKind.Assess) return "";
        if (RepositoryMaintenance(request.Kind) && state.Settings.Paused) return "Schedule paused";
        if (RepositoryMaintenance(request.Kind))
        {
            var job = state.Jobs.FirstOrDefault(j => j.Id == request.JobId);
            if (job is null) return "Backup job removed";
            if (job.Paused) return "Backup job manually paused";
            // A disabled job blocks automatic requests always, but blocks manual ones only when it
            // still has sources. A disabled job with no sources can still receive manual
            // maintenance.
            if (!job.Enabled && (request.Automatic || job.Sources.Count > 0)) return "Backup job disabled";
            if (job.PendingCreation is not null) return "Waiting for repository creation";
            // RepositoryId is captured at admission, so a job that now points at another
            // repository makes the request wait instead of checking the wrong one.
            if (job.RepositoryId != request.RepositoryId) return "Repository identity changed";
            if (job.IsCloud)
            {
                if (cloud is null || FindConnectedAccount(state, job) is null) return "Waiting for cloud access";
                if (HeavyMaintenance(request.Kind) && !state.Maintenance.Policy.AllowCloudFullVerification)
                    return "Cloud data maintenance disabled";
            }
            else
            {
                // Resolution errors are treated the same as a missing local destination.
                try { if (!Directory.Exists(volumes.Resolve(job.Destination))) return "Waiting for backup drive"; }
                catch (Exception ex) when (ex is IOException or InvalidDataException or
                    UnauthorizedAccessException or System.Security.SecurityException)
                { return "Waiting for backup drive"; }
            }
        }
        if (state.Settings.DeferOnBattery && computer.HasBattery && computer.OnBattery)
            return "Waiting for AC power";
        // Example: with IdleSeconds 300 and the PC idle for 120 seconds, heavy work waits when the
        // policy asks for idle-only runs.
        if (HeavyMaintenance(request.Kind) && state.Maintenance.Policy.RunHeavyWorkOnlyWhenIdle &&
            computer.IdleTime.TotalSeconds < state.Settings.IdleSeconds) return "Waiting for idle";
        return "";
    }

    /// <summary>
    /// True when at least one enabled, unpaused job past its retry time could start a backup now.
    /// Cloud jobs without a connected account are skipped. Jobs awaiting repository creation count
    /// regardless of storage need, battery or activity, and jobs with RunRequested bypass the
    /// battery and activity deferrals.
    /// </summary>
    private bool EligibleBackupWaiting(AppState state)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var job in state.Jobs.Where(j => j.Enabled && !j.Paused &&
                 (j.RetryAfter is not { } retry || retry <= now)))
        {
            if (job.IsCloud && (cloud is null || FindConnectedAccount(state, job) is null)) continue;
            if (job.PendingCreation is null && !job.NeedsStorageNow(now, state.Settings.Paused)) continue;
            if (job.PendingCreation is null && !job.RunRequested && state.Settings.DeferOnBattery &&
                computer.HasBattery && computer.OnBattery) continue;
            if (job.PendingCreation is null && !job.RunRequested && state.Settings.DeferWhileActive &&
                computer.IdleTime.TotalSeconds < state.Settings.IdleSeconds) continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// A static check on saved state only: it covers pause, policy, job and repository identity and
    /// cloud permission, but not retry delays, schedules, workload, drive presence or power. It
    /// decides whether the running request must be yielded after a policy change.
    /// </summary>
    internal static bool MaintenanceStateAllows(AppState state, MaintenanceRequest request)
    {
        if (request.Kind == MaintenanceActionKind.DiscoverWindowsUpdates) return false;
        // && binds tighter than ||, so the global schedule pause blocks only repository kinds.
        if (request.Paused || RepositoryMaintenance(request.Kind) && state.Settings.Paused) return false;
        var job = state.Jobs.FirstOrDefault(j => j.Id == request.JobId);
        if (request.Automatic && !PolicyApproves(state.Maintenance.Policy, request.Kind, job)) return false;
        if (!RepositoryMaintenance(request.Kind)) return true;
        if (job is null || job.Paused || job.PendingCreation is not null || job.RepositoryId != request.RepositoryId ||
            !job.Enabled && (request.Automatic || job.Sources.Count > 0)) return false;
        if (job.IsCloud && (FindConnectedAccount(state, job) is null ||
            HeavyMaintenance(request.Kind) &&
            !state.Maintenance.Policy.AllowCloudFullVerification)) return false;
        return true;
    }

    /// <summary>
    /// Applies only to queued automatic repository checks and full verifications. The job must
    /// still hold the same repository, not be pending creation and have no failed restore
    /// verification. The relevant timestamp, LastFullCheck for full verification and LastVerified
    /// otherwise, must be at or after the request's creation. Example: a request created at 08:00
    /// is covered by LastVerified at 09:30.
    /// </summary>
    private static bool CoveredByNewerVerification(AppState state, MaintenanceRequest request) =>
        request.Automatic && request.State == MaintenanceRequestState.Queued && request.Kind is
            MaintenanceActionKind.CheckRepository or MaintenanceActionKind.FullVerification &&
        state.Jobs.FirstOrDefault(j => j.Id == request.JobId && j.RepositoryId == request.RepositoryId) is
            { PendingCreation: null, RestoreVerificationFailed: false } job &&
        ((request.Kind == MaintenanceActionKind.FullVerification ? job.LastFullCheck : job.LastVerified)
            is { } verifiedAt && verifiedAt >= request.CreatedUtc);

    /// <summary>
    /// Returns whether the request was cancelled. RetryAfter is also cleared so the cancelled
    /// record carries no pending delay.
    /// </summary>
    private static bool CancelCoveredVerification(AppState state, MaintenanceRequest request)
    {
        if (!CoveredByNewerVerification(state, request)) return false;
        request.State = MaintenanceRequestState.Cancelled;
        request.CompletedUtc = DateTimeOffset.UtcNow;
        request.Detail = "Covered by a newer successful verification; no redundant read was performed.";
        request.WaitingReason = "";
        request.RetryAfter = null;
        return true;
    }

    /// <summary>
    /// Polls every three seconds until token is cancelled, which makes WaitForNextTickAsync throw
    /// OperationCanceledException. When the workload says to yield, or cancelForEngine is set and
    /// the engine is busy, it cancels action once and stops.
    /// </summary>
    private async Task WatchMaintenanceWorkloadAsync(
        CancellationTokenSource action, CancellationToken token, bool cancelForEngine = false)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(3));
        while (await timer.WaitForNextTickAsync(token))
            if (cancelForEngine && IsBusy || RefreshMaintenanceWorkloadStatus().ShouldYield) { action.Cancel(); return; }
    }

    private async Task<string[]> MaintenanceSnapshotInventory(BackupJob job, string repository,
        AppSettings settings, CancellationToken token)
    {
        // RequireSuccess is called before parsing, so a failed command never reaches the JSON
        // parser.
        var result = await restic.RunAsync(job, repository, settings, new[] { "snapshots" }, token);
        ResticClient.RequireSuccess(result);
        using var json = JsonDocument.Parse(result.Output);
        // A JSON null root is accepted as an empty inventory, while any other non-array root is
        // rejected.
        if (json.RootElement.ValueKind == JsonValueKind.Null) return Array.Empty<string>();
        if (json.RootElement.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("Invalid repository snapshot inventory.");
        var entries = new List<string>();
        foreach (var snapshot in json.RootElement.EnumerateArray())
        {
            // Each snapshot needs id and tree strings of exactly 64 lowercase hex characters. \A
            // and \z anchor the whole string, so a trailing newline is rejected.
            if (!snapshot.TryGetProperty("id", out var id) || id.GetString() is not { } rawId ||
                !snapshot.TryGetProperty("tree", out var tree) || tree.GetString() is not { } rawTree ||
                !Regex.IsMatch(rawId, "\\A[a-f0-9]{64}\\z") ||
                !Regex.IsMatch(rawTree, "\\A[a-f0-9]{64}\\z"))
                throw new InvalidDataException("Invalid repository snapshot inventory.");
            // Each entry pairs the snapshot id with its tree as "id:tree".
            entries.Add(rawId + ":" + rawTree);
        }
        // Repeated id and tree pairs make the whole inventory invalid instead of being silently
        // merged.
        if (entries.Distinct().Count() != entries.Count)
            throw new InvalidDataException("Duplicate repository snapshot inventory identity.");
        // The ordinal sort gives the same order for the same entries whatever order the command
        // printed them in.
        return entries.Order(StringComparer.Ordinal).ToArray();
    }
}
