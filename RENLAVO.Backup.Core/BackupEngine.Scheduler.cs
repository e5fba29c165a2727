/*
 * Runs due backup jobs one at a time until none remain or the engine becomes busy. Each pass of
 * RunDueJobsAsync first records drive-trigger changes and pulls forward requested runs. It then
 * starts the earliest-due eligible job, skipping jobs whose drives are missing or that should wait
 * for AC power or idle time. When nothing starts, it initializes one queued new job. After the
 * loop it starts maintenance and machine updates and may send the daily summary.
 * VerifyBiosAttemptAsync runs under the biosWorkflow wait/release pair and compares a recorded
 * BIOS attempt with the hardware after a reboot.
 */
using System.Net.NetworkInformation;
using Microsoft.Win32.SafeHandles;

namespace RENLAVO.Backup.Core;

public sealed partial class BackupEngine
{
    public Task TickAsync(CancellationToken token) => RunDueJobsAsync(token);

    /// <summary>
    /// The &amp;&amp; binds before the ||, so the sources are read when there is no checkpoint, or
    /// when the checkpoint has no snapshot id and does not mark an empty selection.
    /// </summary>
    public static bool NeedsSourceRead(BackupJob job) => job.Checkpoint is not { } checkpoint || checkpoint.SnapshotId.Length == 0 && !checkpoint.EmptySelection;

    /// <summary>
    /// A paused job never needs storage. Otherwise a queued shutdown run needs it if it was manual
    /// or the job is enabled, and any job needs it when NeedsStorageNow says so.
    /// </summary>
    private static bool SchedulerRequiresStorage(BackupJob job, DateTimeOffset now, bool schedulePaused, bool shutdownQueued, bool shutdownManual) =>
        !job.Paused && (shutdownQueued && (shutdownManual || job.Enabled) || job.NeedsStorageNow(now, schedulePaused));

    private bool TriggerIsAvailable(BackupSchedule schedule)
    {
        // A schedule without a trigger drive, or an IO or access error while resolving the drive,
        // counts as unavailable.
        try { return schedule.TriggerDrive is { } drive && Directory.Exists(volumes.Resolve(drive)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    // Connecting the trigger drive (an unavailable-to-available change) makes a "When drive is available" job pending.
    private void ObserveTriggerDrives(AppState state)
    {
        // Changes are collected from the read snapshot first, so the store is written once and
        // only when some job's availability flipped.
        Dictionary<string, bool> observed = [];
        foreach (BackupJob job in state.Jobs.Where(j => j.Schedule?.Mode == "DriveAvailable"))
        {
            bool available = TriggerIsAvailable(job.Schedule);
            if (job.TriggerDriveWasAvailable != available) observed[job.Id] = available;
        }
        if (observed.Count == 0) return;
        store.Update(s =>
        {
            foreach (BackupJob job in s.Jobs.Where(j => observed.ContainsKey(j.Id)))
            {
                // Only a change to available marks the job pending. Losing the drive just records
                // the new state.
                if (observed[job.Id]) job.TriggerDrivePending = true;
                job.TriggerDriveWasAvailable = observed[job.Id];
            }
        });
        Changed?.Invoke();
    }

    private async Task DailySummary(CancellationToken token)
    {
        AppState state = store.Read();
        ViberSettings viber = state.Settings.Viber;
        DateTime today = DateTime.Now;
        // The summary is skipped if it is disabled, if the current hour is before SummaryHour, or
        // if the last date parses and is fewer than IntervalDays ago. For example, with
        // IntervalDays 7, a summary three days ago skips. An unparseable or blank date lets it
        // send.
        if (!viber.Enabled || !viber.DailySummary || today.Hour < viber.SummaryHour || DateTime.TryParseExact(viber.LastSummaryDate, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime last) && (today.Date - last).TotalDays < viber.IntervalDays) return;
        // The date is stored before sending, and send failures are swallowed below, so a failed
        // delivery is not retried until the interval passes again.
        store.Update(s => { s.Settings.Viber.LastSummaryDate = today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); s.Settings.Viber.LastDeliveryAttempt = DateTimeOffset.UtcNow; });
        try
        {
            await publisher.SendAsync(viber, "RENLAVO Backup\n" + string.Join("\n", state.Jobs.Select(j =>
                j.Name + ": " + j.Status + (j.LastSuccess is { } success ? ", last backup " + success.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture) : ""))), token);
        }
        catch (Exception error) when (error is HttpRequestException or IOException or InvalidOperationException) { }
    }

    private async Task RunDueJobsAsync(CancellationToken token)
    {
        // While a maintenance installer is active, no backups start and only machine updates are
        // started.
        if (store.HasActiveMaintenanceInstaller)
        {
            StartMachineUpdates(token);
            return;
        }
        // These sets let each job be tried, and each queued job initialized, at most once per
        // call, so the loop ends.
        HashSet<string> attempted = [];
        HashSet<string> initialized = [];
        while (!token.IsCancellationRequested)
        {
            // A running catalog or maintenance task does not block backups, but any other busy
            // state or a pending update ends the pass.
            if (IsBusy && !IsCatalogRunning && !IsMaintenanceRunning || UpdatePending) return;
            AppState state = store.Read();
            ObserveTriggerDrives(state);
            // The state is read again because ObserveTriggerDrives may have written to the store.
            state = store.Read();
            DateTimeOffset now = DateTimeOffset.UtcNow;
            if (state.Jobs.Any(job => job.RunRequested && job.DueAt > now))
            {
                // A requested run with a future DueAt is moved to now, so the DueAt ordering below
                // does not place it after jobs that are already due.
                store.Update(current => { foreach (BackupJob job in current.Jobs.Where(job => job.RunRequested && job.DueAt > now)) job.DueAt = now; });
                Changed?.Invoke();
                state = store.Read();
            }
            lock (shutdownGate) shutdownQueue?.Reconcile(state, activeJobId);
            HashSet<string> enabledClouds = state.CloudConnections.Where(c => c.Enabled).Select(c => c.Id).ToHashSet();
            bool started = false;
            foreach (BackupJob job in state.Jobs
                .Where(j => !attempted.Contains(j.Id) && j.PendingCreation == null && (j.RunRequested || j.Checkpoint != null || j.DueAt <= now || ShutdownQueued(j.Id)) && (!j.IsCloud || enabledClouds.Contains(j.CloudConnectionId)))
                .OrderBy(j => j.DueAt))
            {
                if (UpdatePending) return;
                attempted.Add(job.Id);
                // A drive-triggered job whose drive is absent is skipped quietly, unless a
                // shutdown run waits on it. In that case it is reported as failed so the shutdown
                // attempt completes.
                if (!job.RunRequested && job.Checkpoint == null && job.Schedule?.Mode == "DriveAvailable" && !TriggerIsAvailable(job.Schedule))
                {
                    if (!ShutdownQueued(job.Id)) continue;
                    await ReportFailure(job, "Waiting for drive", "The scheduled trigger drive is unavailable.", token);
                    ShutdownAttemptFinished(job.Id, BackupAttemptOutcome.Failed);
                    continue;
                }
                // Without a checkpoint, the selection comes from EditingSelection. A job with a
                // checkpoint resumes with its own stored selection.
                BackupJob selection = job.Checkpoint == null ? EditingSelection(job) : job;
                try
                {
                    // Sources are resolved only when they will be read. A MissingDriveException
                    // from either resolve reports the job as waiting.
                    if (!selection.IsCloud) volumes.Resolve(selection.Destination);
                    if (NeedsSourceRead(selection))
                        foreach (BoundPath source in selection.Sources) volumes.Resolve(source);
                }
                catch (MissingDriveException ex)
                {
                    await ReportFailure(job, "Waiting for drive", ex.Message, token);
                    ShutdownAttemptFinished(job.Id, BackupAttemptOutcome.Failed);
                    continue;
                }
                if (!job.RunRequested && !ShutdownManual(job.Id) && state.Settings.DeferOnBattery && computer.HasBattery && computer.OnBattery)
                {
                    // The status is written only when it changes, to avoid repeated store updates
                    // on every pass.
                    if (job.Status != "Waiting for power") Status(job.Id, "Waiting for power", "Backup starts when AC power returns.");
                    continue;
                }
                if (!job.RunRequested && !ShutdownManual(job.Id) && state.Settings.DeferWhileActive && computer.IdleTime.TotalSeconds < state.Settings.IdleSeconds)
                {
                    if (job.Status != "Waiting for idle") Status(job.Id, "Waiting for idle", "Backup starts while the PC is idle. Run now overrides this delay.");
                    continue;
                }
                // Only one backup runs per pass. The loop then rereads the state before choosing
                // again.
                await RunBackupAsync(job.Id, token, true);
                started = true;
                break;
            }
            if (started) continue;
            // Queued new jobs are initialized in PendingCreation.Sequence order, one per pass, and
            // only when no backup started.
            BackupJob? pending = state.Jobs.Where(j => j.PendingCreation != null && !initialized.Contains(j.Id)).OrderBy(j => j.PendingCreation.Sequence).FirstOrDefault();
            if (pending == null) break;
            initialized.Add(pending.Id);
            await InitializeQueuedJobAsync(pending.Id, token);
        }
        StartMaintenance(token);
        StartMachineUpdates(token);
        await DailySummary(token);
    }

    private async Task<BiosUpdateAttempt?> VerifyBiosAttemptAsync(CancellationToken token)
    {
        await biosWorkflow.WaitAsync(token);
        try
        {
            BiosUpdateAttempt? attempt = store.Read().Maintenance.Suggestions.BiosAttempt;
            if (attempt?.Status is not (BiosUpdateStatus.Scheduled or BiosUpdateStatus.AwaitingRestart or BiosUpdateStatus.NotInstalled)) return attempt;
            BiosHardwareSnapshot hardware = await biosPlatform.ReadHardwareAsync(token);
            if (hardware.BootId == attempt.BootId) return attempt;
            if (!hardware.MatchesBoard(attempt.Package)) throw new IOException("The original motherboard and its current BIOS version could not be verified.");
            bool installed = hardware.Version == attempt.Package.Version;
            if (!installed && attempt.Status != BiosUpdateStatus.AwaitingRestart) return attempt;
            BiosUpdateAttempt verified = attempt with
            {
                Status = installed ? BiosUpdateStatus.Installed : BiosUpdateStatus.NotInstalled,
                RestartAccepted = installed && attempt.RestartAccepted,
                BootId = hardware.BootId,
                ObservedVersion = hardware.Version,
                ObservedMeVersion = hardware.MeVersion ?? ""
            };
            store.UpdateMaintenance(state => state.Maintenance.Suggestions.BiosAttempt = verified);
            MaintenanceChanged();
            return verified;
        }
        finally
        {
            biosWorkflow.Release();
        }
    }
}
