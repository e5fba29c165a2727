/*
 * Runs one backup job from admission to its recorded outcome: it admits the job, builds or resumes
 * a checkpoint, runs restic backup with a generated exclude file, verifies the repository and the
 * new snapshot, applies retention, then records success, interruption or failure. The small nested
 * classes carry per-run state that is shared by the lambdas passed to store.Update, ChangeJob and
 * restic's output callback. The checkpoint is saved once the snapshot id is known and again after
 * verification, so a resumed run skips the phases already done. The file also holds scheduler
 * eligibility filters, retention verification, setup and installed-version journal recording, and
 * a time-limited driver and firmware discovery pass.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.ExceptionServices;
using System.Text.Json;

namespace RENLAVO.Backup.Core;

public sealed partial class BackupEngine : IDisposable
{
    private sealed partial class SnapshotRetentionScope
    {
        /// <summary>
        /// Shared inputs for one retention pass; protectedSnapshots holds ids that
        /// RemovableSnapshotFilter never lets through, and fullyVerified remembers whether the full
        /// data check already ran.
        /// </summary>
        public BackupEngine engine; public BackupJob job; public string path; public AppSettings settings; public CancellationToken token;
        public bool fullyVerified; public HashSet<string> protectedSnapshots;

        /// <summary>
        /// Runs the full data check at most once per scope. fullyVerified is set only after
        /// CheckRepositoryHealthAsync returns, so if the check throws, the next call tries again.
        /// </summary>
        internal async Task EnsureFullVerificationAsync()
        {
            if (fullyVerified)
            {
                return;
            }
            engine.Status(job.Id, "Verifying", "Verifying all backup data before removing older versions.");
            await engine.CheckRepositoryHealthAsync(job, path, settings, true, token, true);
            fullyVerified = true;
            // Recorded only after the check has succeeded, so a failed check leaves no record of
            // full verification.
            engine.RecordFullDataVerification(job.Id);
        }
    }

    /// <summary>
    /// A snapshot is removable only if it is listed for removal and is not protected; an id that is
    /// in both sets is kept.
    /// </summary>
    private sealed class RemovableSnapshotFilter
    {
        public HashSet<string> removeIds;

        public SnapshotRetentionScope scope;

        internal bool IsRemovable(Snapshot s)
        {
            return removeIds.Contains(s.Id) && !scope.protectedSnapshots.Contains(s.Id);
        }
    }

    private sealed class SelectedSnapshotFilter
    {
        public IReadOnlyList<Snapshot> selected;

        internal bool IsSelected(Snapshot s)
        {
            // Linear match by Id against the selected list for each snapshot tested.
            return selected.Any(r => r.Id == s.Id);
        }
    }

    private sealed class UnownedSnapshotFilter
    {
        public HashSet<string> owned;

        internal bool IsUnowned(Snapshot s)
        {
            // A snapshot counts as unowned when its id is not in the owned set.
            return !owned.Contains(s.Id);
        }
    }

    /// <summary>
    /// Holds job ids already handled in one scheduler pass, so the filters below do not pick the
    /// same job twice.
    /// </summary>
    private sealed class SchedulerPass
    {
        public BackupEngine engine;

        public HashSet<string> attempted;

        public HashSet<string> initialized;
    }

    private sealed class SchedulerCandidates
    {
        public DateTimeOffset now;

        public AppState state;

        public HashSet<string> enabledClouds;

        public SchedulerPass pass;

        public Func<BackupJob, bool> obsoleteWaitFilter;

        internal void ClearObsoleteDriveWaits(AppState s)
        {
            // The filter delegate is created on first use with ??= and then reused; it is bound to
            // this instance's now.
            foreach (BackupJob j in s.Jobs.Where(obsoleteWaitFilter ?? (obsoleteWaitFilter = IsObsoleteDriveWait)))
            {
                j.ClearObsoleteDriveWait();
            }
        }

        internal bool IsObsoleteDriveWait(BackupJob j)
        {
            return j.HasObsoleteDriveWait(now);
        }

        internal bool IsDueForBackup(BackupJob j)
        {
            // Due only if the job has no pending creation, was not attempted this pass, shutdown
            // handling allows it, the schedule needs storage now, a cloud job has a client and an
            // enabled connection, and any RetryAfter has passed. Example: RetryAfter 10:05 with
            // now 10:00 gives false.
            if (j.PendingCreation == null && !pass.attempted.Contains(j.Id) && pass.engine.ShutdownAllows(j.Id)
                && BackupEngine.SchedulerRequiresStorage(j, now, state.Settings.Paused, pass.engine.ShutdownQueued(j.Id), pass.engine.ShutdownManual(j.Id))
                && (!j.IsCloud || (pass.engine.cloud != null && enabledClouds.Contains(j.CloudConnectionId)))
                && (!j.RetryAfter.HasValue || j.RetryAfter <= now))
            {
                return true;
            }
            return false;
        }

        internal bool IsDueForCreation(BackupJob j)
        {
            // Creation needs a pending creation that was not initialized this pass, an enabled and
            // unpaused job, and the same cloud and retry conditions; the storage schedule and
            // shutdown checks do not apply here.
            if (j.PendingCreation != null && !pass.initialized.Contains(j.Id) && j.Enabled && !j.Paused
                && (!j.IsCloud || (pass.engine.cloud != null && enabledClouds.Contains(j.CloudConnectionId)))
                && (!j.RetryAfter.HasValue || j.RetryAfter <= now))
            {
                return true;
            }
            return false;
        }
    }

    private sealed class BackupRequest
    {
        public string id;

        public bool scheduled;

        public BackupEngine engine;

        internal (string Original, string Resolved) ResolveSource(BoundPath source)
        {
            // Keeps the configured path next to its resolved mount, so exclude patterns can be
            // remapped later.
            return (source.OriginalPath, engine.volumes.Resolve(source));
        }
    }

    private sealed class BackupOutputMonitor
    {
        public BackupJob job;

        public bool sizeExceeded;

        public CancellationTokenSource linked;

        public CancellationToken ct;

        public BackupRequest request;

        /// <summary>
        /// Every output line goes to progress first. The size check runs only when
        /// MaximumSnapshotBytes is positive. Lines that are not JSON are skipped by the empty
        /// catch.
        /// </summary>
        internal void OnBackupOutput(string line)
        {
            request.engine.OnProgress(job.Id, "Backing up", line);
            if (job.MaximumSnapshotBytes <= 0)
            {
                return;
            }
            try
            {
                using JsonDocument document = JsonDocument.Parse(line);
                // The test is strictly greater than: with a limit of 1000, a bytes_done of 1000
                // continues and 1001 stops the run.
                if (ResticClient.Number(document.RootElement, "bytes_done") > job.MaximumSnapshotBytes)
                {
                    // Set before the cancel, so RunBackupAsync's exception filter can tell this
                    // stop apart from a user cancellation.
                    sizeExceeded = true;
                    linked.Cancel();
                }
            }
            catch (JsonException)
            {
            }
        }
    }

    /// <summary>
    /// Per-run state for RunBackupAsync; its methods serve as store and ChangeJob callbacks and as
    /// LINQ predicates.
    /// </summary>
    private sealed class BackupRun
    {
        /// <summary>
        /// The three shutdown flags are captured when the run starts, because Admit runs later
        /// inside the store update.
        /// </summary>
        public bool shutdownQueued;

        public bool shutdownManual;

        public bool shutdownAllows;

        /// <summary>
        /// Starts true when the run is created; only Admit sets it to false.
        /// </summary>
        public bool allowed;

        public string[] internalDirectories;

        public string[] sources;

        public BackupCheckpoint checkpoint;

        /// <summary>
        /// Null unless the schedule mode is DriveAvailable.
        /// </summary>
        public bool? triggerAvailable;

        public DateTimeOffset now;

        public bool fullCheck;

        public bool fullSourceScan;

        public JobTiming timing;

        public BackupOutputMonitor monitor;

        /// <summary>
        /// Runs inside store.Update. A scheduled run checks its eligibility again against the
        /// current time, its retry time and the shutdown flags; on refusal the job is left
        /// untouched. A manual run is always admitted, and its pause and run request flags are
        /// cleared.
        /// </summary>
        internal void Admit(AppState s)
        {
            // Single throws when no job, or more than one job, has this id.
            BackupJob j = s.Jobs.Single(j => j.Id == monitor.request.id);
            if (monitor.request.scheduled)
            {
                if (!SchedulerRequiresStorage(j, DateTimeOffset.UtcNow, s.Settings.Paused, shutdownQueued, shutdownManual)
                    || (j.RetryAfter.HasValue && j.RetryAfter.Value > DateTimeOffset.UtcNow) || !shutdownAllows)
                {
                    allowed = false;
                    return;
                }
            }
            j.Paused = false;
            j.RunRequested = false;
        }

        internal bool IsOutsideInternalDirectories(string source)
        {
            // A resolved source is dropped when it lies inside any internal directory, such as the
            // store directory or a local repository.
            return !internalDirectories.Any(directory => PathSafety.Contains(directory, source));
        }

        internal bool IsInsideSource(string directory)
        {
            // An internal directory gets a catalog exclusion only if some kept source contains it.
            return sources.Any(source => PathSafety.Contains(source, directory));
        }

        internal bool IsParentCandidate(Snapshot s)
        {
            // A primary run may use an "all" snapshot as its parent, because both cover the
            // primary files.
            return s.Scope == checkpoint.Scope || s.Scope == "all";
        }

        internal bool IsCheckpointSnapshot(Snapshot s)
        {
            // An ordinal prefix match, so a stored id that is the leading part of a listed full id
            // still matches.
            return s.Id.StartsWith(checkpoint.SnapshotId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Schedule and scan timestamps are updated only while the checkpoint is unverified.
        /// Example with a full source scan: "primary" sets LastPrimarySourceScan; "large" sets only
        /// LastLargeSourceScan and does not move LastPrimarySuccess or NextRunUtc; "all" sets all
        /// three scan times.
        /// </summary>
        internal void RecordVerified(BackupJob j)
        {
            if (!checkpoint.Verified)
            {
                if (checkpoint.Scope != "large")
                {
                    if (j.Schedule?.Mode == "DriveAvailable")
                    {
                        j.TriggerDrivePending = false;
                        j.TriggerDriveWasAvailable = triggerAvailable;
                    }
                    j.LastPrimarySuccess = now;
                    j.NextRunUtc = j.Schedule?.NextAfter(now);
                }
                if (fullCheck)
                {
                    j.LastFullCheck = now;
                }
                if (fullSourceScan)
                {
                    if (checkpoint.Scope == "all")
                    {
                        j.LastSourceScan = now;
                    }
                    if (checkpoint.Scope != "large")
                    {
                        j.LastPrimarySourceScan = now;
                    }
                    if (checkpoint.Scope != "primary")
                    {
                        j.LastLargeSourceScan = now;
                    }
                }
            }
            j.LastVerified = now;
            j.StorageWarning = "";
            // An empty selection keeps the last snapshot id and size figures from the previous
            // run.
            if (!checkpoint.EmptySelection)
            {
                j.LastSnapshotId = checkpoint.SnapshotId;
                j.LogicalBytes = checkpoint.Bytes;
                j.AddedBytes = checkpoint.AddedBytes;
                j.FileCount = checkpoint.Files;
            }
            j.RetryAfter = null;
            j.LastAlert = null;
            j.Detail = fullCheck ? "All stored data verified." : "Repository structure verified.";
        }

        /// <summary>
        /// Runs inside store.Update. It checks for cancellation, pause and discard once more, so a
        /// late pause becomes an interruption through the OperationCanceledException handler rather
        /// than a success.
        /// </summary>
        internal void RecordSuccess(AppState s)
        {
            BackupJob j = s.Jobs.Single(j => j.Id == monitor.request.id);
            monitor.ct.ThrowIfCancellationRequested();
            if (j.Paused || monitor.request.engine.discardCheckpoint) { throw new OperationCanceledException(monitor.ct); }
            // A Detail already written while the status was Protected is kept.
            if (j.Status != "Protected") { j.Detail = checkpoint.EmptySelection ? "No files match this scheduled size group. Other saved files are kept." : fullCheck ? "Backup complete; all repository data read and verified." : "Backup complete; repository structure verified."; }
            j.LastSuccess = DateTimeOffset.UtcNow;
            timing = timing with { CompletedUtc = j.LastSuccess, Succeeded = true, RepositoryId = j.RepositoryId, SnapshotId = checkpoint.SnapshotId };
            // A run of scope "all" or "large" resets the counter. A primary run adds one, capped
            // at 36500. With EveryNthRun 4 and a counter of 3, the next checkpoint gets scope
            // "all", because 3+1 >= 4.
            if (j.SecondaryFrequency.Enabled)
            {
                if (checkpoint.Scope is "all" or "large")
                {
                    j.LastLargeSuccess = j.LastSuccess;
                    j.PrimaryRunsSinceLarge = 0;
                }
                else
                {
                    j.PrimaryRunsSinceLarge = Math.Min(j.PrimaryRunsSinceLarge + 1, 36500);
                }
            }
            j.Checkpoint = null;
            j.Paused = false;
            j.Status = "Protected";
            j.Timings.Add(timing);
            // Keeps the 24 newest timings: at a count of 26, entries 0 and 1 are removed.
            if (j.Timings.Count > 24)
            {
                j.Timings.RemoveRange(0, j.Timings.Count - 24);
            }
        }
    }

    /// <summary>
    /// Writes an interrupted run's status onto the job. A discard drops the checkpoint and sets
    /// RetryAfter 30 minutes ahead, which IsDueForBackup honours; otherwise RetryAfter is cleared
    /// so the job can resume at once.
    /// </summary>
    private sealed class BackupInterruption
    {
        public string status;

        public bool paused;

        public BackupOutputMonitor monitor;

        internal void Apply(BackupJob j)
        {
            j.Status = status;
            j.Detail = paused ? "Paused. Resume continues this job using its saved progress." : "Operation interrupted. Saved backup data will be reused on resume.";
            if (monitor.request.engine.discardCheckpoint)
            {
                j.Checkpoint = null;
            }
            j.RetryAfter = monitor.request.engine.discardCheckpoint ? DateTimeOffset.UtcNow.AddMinutes(30) : null;
        }
    }

    public async Task RunBackupAsync(string id, CancellationToken token = default, bool scheduled = false)
    {
        // If the foreground slot is not granted, nothing is recorded and the finally block is
        // never reached.
        if (!await EnterForegroundAsync(token)) return;
        var run = new BackupRun { monitor = new BackupOutputMonitor { request = new BackupRequest { id = id, scheduled = scheduled, engine = this } }, allowed = true,
            shutdownQueued = ShutdownQueued(id), shutdownManual = ShutdownManual(id), shutdownAllows = ShutdownAllows(id) };
        // The linked source lets the size monitor and Cancel stop restic without cancelling the
        // caller's token.
        using var linked = run.monitor.linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        run.monitor.ct = linked.Token;
        IDisposable? connection = null;
        Task? clock = null;
        try
        {
            // Read before Admit clears RunRequested; read after it, a requested scheduled run
            // would count as not manual.
            var manual = !scheduled || Job(id).RunRequested;
            store.Update(run.Admit);
            // A refused scheduled run returns here, and the finally block still releases operation
            // and clears the active state.
            if (!run.allowed) return;
            ApplyNextRunSources(id);
            connection = UseJobCloudConnection(id, out run.monitor.job);
            var job = run.monitor.job;
            var settings = store.Read().Settings;
            run.now = DateTimeOffset.UtcNow;
            run.triggerAvailable = job.Schedule?.Mode == "DriveAvailable" ? TriggerIsAvailable(job.Schedule) : null;
            // Due when no full check has happened yet or the last one is older than the interval.
            // Example: an interval of 30 days and a check 31 days ago gives true.
            var due = job.LastFullCheck is null || run.now - job.LastFullCheck > TimeSpan.FromDays(AutomaticResources.VerificationIntervalDays(settings, job));
            var secondary = job.SecondaryFrequency;
            // A saved checkpoint is reused as it is, so a resumed run keeps its original scope and
            // check choices. A new checkpoint has scope "all" when there is no secondary
            // frequency, when today's weekday is listed, or when the Nth run is reached; otherwise
            // it has scope "primary".
            var checkpoint = run.checkpoint = job.Checkpoint ?? new BackupCheckpoint
            {
                FullCheck = due, FullSourceScan = due,
                Scope = !secondary.Enabled || (secondary.InclusionMode == "Weekdays" ? secondary.Weekdays.Contains((int)DateTime.Now.DayOfWeek)
                    : job.PrimaryRunsSinceLarge + 1 >= secondary.EveryNthRun) ? "all" : "primary",
            };
            (run.fullCheck, run.fullSourceScan) = (checkpoint.FullCheck, checkpoint.FullSourceScan);
            // Published under progressGate so progress reporting sees the job, checkpoint and
            // progress together.
            lock (progressGate) { activeJobId = id; activeCheckpoint = checkpoint; activeProgress = new JobRunProgress(job, checkpoint); discardCheckpoint = false; }
            lock (shutdownGate) { activeBackupAttempt = true; activeBackupManual = manual; }
            activeCancellation = linked;
            // Stopped by linked.Cancel and awaited in the finally block.
            clock = ProgressClock(linked.Token);
            Status(id, "Preparing", "Checking the backup repository.");
            var path = await ValidateRepository(job, settings, linked.Token);
            // The backup phase is skipped when a resumed checkpoint already has a snapshot or was
            // marked as an empty selection.
            if (checkpoint.SnapshotId.Length == 0 && !checkpoint.EmptySelection)
            {
                var mounts = job.Sources.Select(run.monitor.request.ResolveSource).ToArray();
                // Cloud jobs have no local repository path to keep out of the sources.
                run.internalDirectories = job.IsCloud ? [store.DirectoryPath] : [store.DirectoryPath, path];
                run.sources = [.. mounts.Select(m => m.Resolved).Where(run.IsOutsideInternalDirectories)];
                var parent = (await Snapshots(job, path, settings, linked.Token)).FirstOrDefault(run.IsParentCandidate);
                var work = Path.Combine(store.DirectoryPath, "selection-work");
                // Reparse ancestors are checked before the directory is created; the file name
                // includes RunId, so each run writes its own exclude file.
                PathSafety.NoReparseAncestors(work);
                Directory.CreateDirectory(work);
                var excludes = Path.Combine(work, "backup-" + checkpoint.RunId + ".txt");
                await File.WriteAllLinesAsync(excludes, FolderSelection.RemapTreePatterns(job.Excludes, mounts)
                    .Concat(run.internalDirectories.Where(run.IsInsideSource).Select(BackupCatalogExclusion)), linked.Token);
                // Smallest positive limit among the file limit and, for primary runs, the
                // secondary threshold. Example: 0 and 500 MB give 500 MB; two zeros give 0 through
                // DefaultIfEmpty, and no --exclude-larger-than flag is passed.
                var limit = new[] { job.MaximumFileBytes, checkpoint.Scope == "primary" ? secondary.ThresholdBytes : 0 }.Where(b => b > 0).DefaultIfEmpty().Min();
                Status(id, "Backing up", "Saving new and changed files.");
                // The exclude file is deleted in the finally block whether restic succeeds, fails
                // or is cancelled.
                try
                {
                    // Adds --parent only when a matching snapshot exists, --force when a full
                    // source scan is planned, and --use-fs-snapshot only for VSS jobs on Windows.
                    ResticClient.RequireSuccess(await restic.RunAsync(job, path, settings, ["backup", "--tag", job.Tag,
                        "--tag", BackupSelection.ScopeTagPrefix + checkpoint.Scope, "--exclude-file", excludes,
                        .. limit > 0 ? new[] { "--exclude-larger-than", limit.ToString(System.Globalization.CultureInfo.InvariantCulture) } : [],
                        .. parent is null ? [] : new[] { "--parent", parent.Id }, .. checkpoint.FullSourceScan ? new[] { "--force" } : [],
                        .. job.UseVss && OperatingSystem.IsWindows() ? new[] { "--use-fs-snapshot" } : [], .. run.sources], linked.Token, line =>
                    {
                        run.monitor.OnBackupOutput(line);
                        // Only the summary line fills the checkpoint. It is written under
                        // progressGate because the same object is published as activeCheckpoint.
                        if (!line.Contains("\"summary\"", StringComparison.Ordinal)) return;
                        using var summary = JsonDocument.Parse(line);
                        lock (progressGate)
                        {
                            // A missing snapshot_id becomes an empty string, so the check after
                            // restic returns treats it as a failure.
                            checkpoint.SnapshotId = summary.RootElement.GetProperty("snapshot_id").GetString() ?? "";
                            checkpoint.Files = ResticClient.Number(summary.RootElement, "total_files_processed");
                            checkpoint.Bytes = ResticClient.Number(summary.RootElement, "total_bytes_processed");
                            checkpoint.AddedBytes = ResticClient.Number(summary.RootElement, "data_added");
                        }
                    }));
                }
                catch (OperationCanceledException) when (run.monitor.sizeExceeded)
                {
                    // Turns a stop caused by the size limit into an IOException, so the run takes
                    // the failure path rather than the interruption path.
                    throw new IOException("This backup is larger than its snapshot size limit. No incomplete version was counted.");
                }
                finally { File.Delete(excludes); }
                if (checkpoint.SnapshotId.Length == 0) throw new IOException("The backup engine did not report the saved version.");
                // Saved as soon as the snapshot id is known, so a resume goes straight to
                // verification.
                SaveCheckpoint();
            }
            if (!checkpoint.Verified)
            {
                Status(id, "Verifying", checkpoint.FullCheck ? "Reading and verifying all stored data." : "Checking repository structure.");
                // The snapshot must still be listed after the health check; otherwise the run
                // fails instead of counting it as a success.
                await CheckRepositoryHealthAsync(job, path, settings, checkpoint.FullCheck, linked.Token, true);
                var saved = (await Snapshots(job, path, settings, linked.Token)).FirstOrDefault(run.IsCheckpointSnapshot)
                    ?? throw new IOException("The new backup version could not be found. It was not counted as successful.");
                // Refreshed so the recorded timestamps reflect the end of verification, not the
                // start of the run.
                run.now = DateTimeOffset.UtcNow;
                ChangeJob(id, j => { run.RecordVerified(j); j.LastVerifiedSnapshotId = saved.Id; });
                // The flag is set after the job record is written and then saved, so a resume
                // skips verification.
                lock (progressGate) { checkpoint.Verified = true; checkpoint.FullDataVerified = checkpoint.FullCheck; }
                SaveCheckpoint();
            }
            Status(id, "Maintaining", "Applying the version retention policy.");
            // The job is read again because ChangeJob has just changed it; FullDataVerified tells
            // retention whether this run already read all data.
            if (job.Retention.Mode is "files" or "automatic") await MaintainFileVersions(Job(id), path, settings, checkpoint.FullDataVerified, linked.Token);
            else await MaintainVersions(Job(id), path, settings, checkpoint.FullDataVerified, linked.Token);
            // Produces the timing under the same gate that guards activeProgress, and clears
            // activeCheckpoint.
            lock (progressGate) { run.timing = activeProgress!.Complete(); activeCheckpoint = null; }
            store.Update(run.RecordSuccess);
            store.Record(id, job.Name, "Backup", "Success", Job(id).Detail);
            ShutdownAttemptFinished(id, BackupAttemptOutcome.Success);
            RestoreCatalogRefreshRequested?.Invoke();
        }
        catch (OperationCanceledException)
        {
            // The pause state is read from the stored job to choose between the Paused, Cancelled
            // and Interrupted statuses.
            var paused = Job(id).Paused;
            // Progress is kept for resume unless a discard was requested.
            if (!discardCheckpoint) SaveCheckpoint();
            ChangeJob(id, new BackupInterruption { monitor = run.monitor, paused = paused, status = paused ? "Paused" : discardCheckpoint ? "Cancelled" : "Interrupted" }.Apply);
            ShutdownAttemptFinished(id, BackupAttemptOutcome.Cancelled);
        }
        catch (Exception ex)
        {
            // CancellationToken.None lets the failure report complete even though the linked token
            // may already be cancelled.
            await ReportFailure(Job(id), ex is MissingDriveException ? "Waiting for drive" : "Error", ex.Message, CancellationToken.None);
            ShutdownAttemptFinished(id, BackupAttemptOutcome.Failed);
        }
        finally
        {
            // Cancelling first stops the progress clock, so awaiting it does not hang.
            linked.Cancel();
            if (clock is not null) await clock;
            lock (progressGate) { activeJobId = null; activeCheckpoint = null; activeProgress = null; discardCheckpoint = false; }
            lock (shutdownGate) activeBackupAttempt = activeBackupManual = false;
            activeCancellation = null;
            connection?.Dispose();
            // Released on every path that got past EnterForegroundAsync.
            operation.Release();
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Stops any pending shutdown and the active operation before disposing the seven gate objects.
    /// </summary>
    public void Dispose()
    {
        CancelShutdown();
        Cancel();
        foreach (var gate in new[] { operation, catalogPass, maintenancePass, maintenanceAssessment, machineUpdatePass, biosWorkflow, biosProofGate }) gate.Dispose();
    }

    private sealed class SetupJournalEntry
    {
        public string title;

        public string outcome;

        public string detail;

        internal bool IsAlreadyRecorded(AppState state)
        {
            // Looks only at the latest setup entry with the same title; when its outcome matches,
            // nothing new is added.
            return state.Maintenance.Journal.LastOrDefault(entry => entry.Source == MaintenanceSetupSource && entry.Title == title)?.Outcome == outcome;
        }

        internal void RecordSetupOutcome(AppState state)
        {
            // Repeating the same outcome writes nothing; a changed outcome adds a new entry.
            if (IsAlreadyRecorded(state))
            {
                return;
            }
            // Outcomes other than Installed, Failed and Declined are logged as Preparation.
            MaintenanceJournalKind outcome = this.outcome switch
            {
                "Installed" => MaintenanceJournalKind.Completed,
                "Failed" => MaintenanceJournalKind.Failed,
                "Declined" => MaintenanceJournalKind.Cancelled,
                _ => MaintenanceJournalKind.Preparation
            };
            MaintenanceJournal.Add(state.Maintenance, outcome, this.outcome, title, detail, "First-launch infrastructure only. Update permissions, backup jobs, schedules and recovery credentials are unchanged.", MaintenanceSetupSource, null, "", Guid.NewGuid().ToString("N"), "");
        }
    }

    private sealed class InstalledVersionRecheck
    {
        public CancellationToken token;

        public BackupEngine engine;

        /// <summary>
        /// State for one recheck of installed versions across the given adapters.
        /// </summary>
        public IMaintenanceUpdateAdapter[] adapters;
    }

    private sealed class InstalledVersionProofs
    {
        public List<MaintenanceUpdateVerification> proofs;

        /// <summary>
        /// A proof counts only if its item exists and is a non-terminal, non-preparing driver or
        /// firmware item that is not awaiting verification, and its domain, product and target
        /// match. Its observation time must fall between the candidate's observation and five
        /// minutes from now, and must not be older than the last verification. The journal entry is
        /// written even when zero items are resolved.
        /// </summary>
        internal void RecordProofs(AppState state)
        {
            MaintenanceUpdateQueueState queue = state.Maintenance.UpdateQueue;
            DateTimeOffset now = DateTimeOffset.UtcNow;
            int resolved = 0;
            foreach (MaintenanceUpdateVerification proof in proofs)
            {
                MaintenanceUpdateItem current = queue.Items.SingleOrDefault(item => item.Candidate.Id == proof.CandidateId);
                if (current == null || (current.Candidate.Domain != MaintenanceUpdateDomain.Drivers && current.Candidate.Domain != MaintenanceUpdateDomain.Firmware)
                    || MaintenanceUpdates.Terminal(current.Phase) || MaintenanceUpdates.NeedsVerification(current)
                    || current.Phase == MaintenanceUpdatePhase.Preparing || current.Candidate.Domain != proof.Domain
                    || current.Candidate.ProductKey != proof.ProductKey
                    || current.Candidate.TargetVersion != proof.TargetVersion
                    || proof.ObservedUtc < current.Candidate.ObservedUtc
                    || proof.ObservedUtc > now.AddMinutes(5)
                    || current.VerifiedUtc > proof.ObservedUtc)
                {
                    continue;
                }
                if (MaintenanceUpdates.ApplyVerification(queue, proof, now))
                {
                    resolved++;
                }
                // The installed version is stored whether or not ApplyVerification resolved the
                // item, provided the inventory was complete and the product was present.
                if (proof.InventoryComplete && proof.ProductPresent && proof.InstalledVersion.Length > 0)
                {
                    current.VerifiedInstalledVersion = proof.InstalledVersion;
                    current.VerifiedUtc = proof.ObservedUtc;
                }
            }
            MaintenanceJournal.Add(state.Maintenance, MaintenanceJournalKind.Discovery, "Completed",
                "Installed driver and firmware versions checked",
                $"Fresh local version checks resolved {resolved} pending update(s).",
                "Current installed versions were compared with saved targets. Unconfirmed versions retain their pending findings.",
                "Local device inventory");
        }
    }

    private sealed class RecheckableItemFilter
    {
        public IMaintenanceUpdateAdapter adapter;

        /// <summary>
        /// The same eligibility rules as RecordProofs, limited to the domains this adapter covers.
        /// </summary>
        internal bool IsRecheckable(MaintenanceUpdateItem item)
        {
            return (item.Candidate.Domain == MaintenanceUpdateDomain.Drivers || item.Candidate.Domain == MaintenanceUpdateDomain.Firmware)
                && adapter.Domains.Contains(item.Candidate.Domain) && !MaintenanceUpdates.Terminal(item.Phase)
                && !MaintenanceUpdates.NeedsVerification(item) && item.Phase != MaintenanceUpdatePhase.Preparing;
        }
    }

    private sealed class InstalledVersionCheckFailure
    {
        public Exception error;

        /// <summary>
        /// Only the exception's type name goes into the journal.
        /// </summary>
        internal void RecordDeferral(AppState state)
        {
            MaintenanceJournal.Add(state.Maintenance, MaintenanceJournalKind.Discovery, "Deferred", "Installed device version check deferred", "The local version check did not complete. Saved update findings were retained.", error.GetType().Name, "Local device inventory");
        }
    }

    /// <summary>
    /// Scans one domain with a five-minute limit. It claims the operation slot without waiting and
    /// gives up if other work is pending. It yields to a waiting backup, schedules the next
    /// discovery, then records the report or a failure. A timeout or cancellation on the source
    /// ends the pass without recording a failure.
    /// </summary>
    private async Task DiscoverInstalledVersionsAsync(MaintenanceUpdateDomain domain, CancellationToken token, IMaintenanceUpdateAdapter adapter)
    {
        DomainDiscovery discovery = new DomainDiscovery();
        discovery.domain = domain;
        using CancellationTokenSource source = CancellationTokenSource.CreateLinkedTokenSource(token);
        source.CancelAfter(TimeSpan.FromMinutes(5));
        using CancellationTokenSource wait = new CancellationTokenSource();
        Task watcher = null;
        bool acquired = false;
        try
        {
            try
            {
                DiscoveryResult scan = new DiscoveryResult();
                scan.discovery = discovery;
                lock (catalogLeaseGate)
                {
                    // Wait(0) comes last in the condition, so the slot is taken only when every
                    // other check has passed; acquired makes sure the finally block releases it.
                    if (foregroundWaiting || maintenanceCancellation != null
                        || machineUpdatePreparation != null || UpdatePending || ShutdownPending || !operation.Wait(0, token))
                    {
                        return;
                    }
                    machineUpdatePreparation = source;
                    machineUpdatePreparingDomain = scan.discovery.domain;
                    machineUpdatePreparationNeedsConsent = false;
                    acquired = true;
                }
                AppState state = store.Read();
                // A return here still reaches the finally block, which clears the preparation and
                // releases the slot.
                if (EligibleBackupWaiting(state) || RefreshMaintenanceWorkloadStatus().ShouldYield)
                {
                    return;
                }
                // The next discovery is stored before the scan, so it persists even if the scan
                // fails or times out.
                store.UpdateMaintenance(scan.discovery.ScheduleNextDiscovery);
                watcher = WatchMachineUpdatePreparationAsync(scan.discovery.domain, source, wait.Token, false);
                using (MaintenanceResourceScope.Enter())
                {
                    scan.report = await adapter.DiscoverAsync(
                        scan.discovery.domain,
                        state.Maintenance.UpdateQueue.Items.Where(scan.discovery.IsInDomain).ToArray(),
                        source.Token);
                }
                // A timeout here is caught by the filter that checks
                // source.IsCancellationRequested, so no failure is recorded.
                source.Token.ThrowIfCancellationRequested();
                if (scan.report.Domain != scan.discovery.domain)
                {
                    // A report for a different domain is treated as a failure and recorded through
                    // RecordFailure.
                    throw new InvalidDataException("The update adapter reported a different category.");
                }
                store.UpdateMaintenance(scan.Record);
                MaintenanceChanged();
            }
            catch (OperationCanceledException) when (source.IsCancellationRequested)
            {
            }
            catch (Exception error) when (error is not OutOfMemoryException and not StackOverflowException)
            {
                store.UpdateMaintenance(discovery.RecordFailure);
                MaintenanceChanged();
            }
        }
        finally
        {
            // The watcher runs on wait's token; its cancellation is expected and ignored.
            wait.Cancel();
            if (watcher != null)
            {
                try
                {
                    await watcher;
                }
                catch (OperationCanceledException) when (wait.IsCancellationRequested)
                {
                }
            }
            lock (catalogLeaseGate)
            {
                // The fields are cleared only if they still point to this call's source, so
                // returning early while another preparation is active leaves that preparation in
                // place.
                if (ReferenceEquals(machineUpdatePreparation, source))
                {
                    machineUpdatePreparation = null;
                    machineUpdatePreparingDomain = null;
                    machineUpdatePreparationNeedsConsent = false;
                }
                if (acquired)
                {
                    operation.Release();
                }
            }
        }
    }
}
