/*
 * Runs backup job control and file-version maintenance. MaintainFileVersions streams each
 * snapshot's file tree from restic into one shared catalog and groups versions per file. It
 * removes retention-expired groups, deletes unreferenced data, then prunes and removes older
 * copies in batches until usage fits the storage budget, always keeping the last discovered copy
 * of each path. The other public methods move job state between Paused, Queued, Cancelled and
 * Interrupted, and queue new local or cloud jobs. Checkpoint and progress changes happen under
 * progressGate, which guards activeJobId, activeCheckpoint and activeProgress.
 */
using System.Security.Cryptography;

namespace RENLAVO.Backup.Core;

public sealed partial class BackupEngine
{
    /// <summary>
    /// All batches feed one FileVersionCatalog, so snapshots are read only after every tree has
    /// been streamed. The result has one entry per input snapshot, in input order.
    /// </summary>
    private async Task<List<SnapshotFiles>> ReadFileCatalog(BackupJob job, string repository, AppSettings settings,
        IReadOnlyList<Snapshot> snapshots, CancellationToken token)
    {
        // The error callback throws on any invalid record, so bad metadata stops cleanup instead
        // of being skipped.
        var reader = new FileVersionCatalog((_, _) => throw new InvalidDataException("Backup file metadata is invalid. Version cleanup was stopped."));
        // Snapshots that share a tree id cause that tree to be fetched only once.
        var trees = snapshots.Select(s => s.TreeId).Distinct(StringComparer.Ordinal).ToArray();
        // Every id must be exactly 64 lowercase hex characters before any id is joined into the
        // comma-separated restic argument, so no comma or other character can reach it.
        if (trees.Any(id => id == null || !System.Text.RegularExpressions.Regex.IsMatch(id, "\\A[a-f0-9]{64}\\z",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant)))
            throw new InvalidDataException("Backup file metadata is invalid. Version cleanup was stopped.");
        // Trees are fetched in batches of 128: 300 distinct trees become three restic runs of 128,
        // 128 and 44.
        foreach (var selectedTrees in trees.Chunk(128))
        {
            // Each batch gets its own stream, which is disposed when the loop iteration ends.
            using var stream = new TreeCatalogStream(reader, selectedTrees, token);
            ResticClient.RequireSuccess(await restic.RunAsync(job, repository, settings,
                ["cat", "dd-tree-stream", string.Join(',', selectedTrees)], token, stream.ReadLine));
            // This line is reached only when RequireSuccess did not throw, so a failed restic run
            // never completes its batch.
            stream.Complete();
        }
        var result = new List<SnapshotFiles>(snapshots.Count);
        foreach (var snapshot in snapshots) result.Add(await reader.ReadAsync(snapshot, token));
        return result;
    }

    /// <summary>
    /// Cloud jobs use the fixed limit, and 0 or less means unlimited. Local jobs in fixed mode with
    /// no extra headroom also use the limit. Otherwise the budget is the smaller of the limit and
    /// the drive-based figure. Example: used 40 GB, free 100 GB, reserve 20 GB gives 120 GB, and a
    /// 100 GB limit makes the budget 100 GB.
    /// </summary>
    private static long StorageBudget(BackupJob job, long used, string path, AppSettings settings, long extraHeadroom)
    {
        if (job.IsCloud) return job.MaximumStorageBytes <= 0 ? long.MaxValue : job.MaximumStorageBytes;
        var drive = new DriveInfo(Path.GetPathRoot(path)!);
        // The checked addition throws OverflowException instead of wrapping when the headroom is
        // very large.
        var reserve = checked(AutomaticResources.FreeSpaceReserve(settings, job, drive.TotalSize) + extraHeadroom);
        // Bytes already stored are added back because they count toward the budget but are not
        // part of free space. A negative result is clamped to 0.
        var automaticBudget = Math.Max(0, used + drive.AvailableFreeSpace - reserve);
        // Either "available" mode or a positive extraHeadroom switches on the drive-based cap.
        if (job.StorageBudgetMode != "available" && extraHeadroom <= 0)
            return job.MaximumStorageBytes <= 0 ? long.MaxValue : job.MaximumStorageBytes;
        return Math.Min(job.MaximumStorageBytes > 0 ? job.MaximumStorageBytes : long.MaxValue, automaticBudget);
    }

    /// <summary>
    /// The NUL separators keep the path, type and fingerprint boundaries unambiguous. Both
    /// overloads must build identical strings so that stored files and groups can be matched
    /// against protectedCopies.
    /// </summary>
    private static string VersionKey(StoredFile file) => file.Path + "\0" + file.Type + "\0" + file.Fingerprint;

    private static string VersionKey(FileVersionGroup file) => file.Path + "\0" + file.Type + "\0" + file.Fingerprint;

    // Resource maintenance must never remove the backup that was just uploaded. If a newly uploaded
    // copy is marked suspect, prove the whole saved snapshot first so only proven stale history can be removed.
    private async Task MaintainFileVersions(BackupJob job, string repository, AppSettings settings,
        bool fullyVerified, CancellationToken token, long extraHeadroom = 0)
    {
        // Status also moves the active run's progress phase.
        Status(job.Id, "Maintaining", "Checking saved versions of each file.");
        // newest is the first snapshot in the returned order that is verified, or that this run
        // fully verified, and is neither suspect nor unverifiable.
        var snapshots = await Snapshots(job, repository, settings, token, false);
        // saved is the persisted copy of the job, read separately from the job argument.
        var saved = Job(job.Id);
        // Verified means "safe to make decisions"; sampled verification may still contain a suspect item.
        var newest = snapshots.FirstOrDefault(s => (s.Verified || fullyVerified) && !s.Suspect && !s.Unverifiable)
            ?? throw new IOException("The verified backup version could not be found. Cleanup was stopped.");
        // Stored jobs are checked again at maintenance time with the same rule that CreationJob
        // applies.
        if (job.Retention.Mode == "automatic" && job.StorageBudgetMode == "fixed" && job.MaximumStorageBytes <= 0)
            throw new IOException("Automatic space management requires a storage limit.");

        // Reuse the last verification only when no older uploaded version exists and the saved
        // file count still matches the newest uploaded version.
        if (snapshots.Count == 1 && saved.LastVerified is not null && !newest.Rewritten && newest.OriginalId.Length == 0 && newest.Files > 0 && newest.Files == saved.FileCount)
        {
            // The shortcut is taken only when the repository already fits its budget. It skips
            // reading the catalog and schedules the next maintenance one day after the last
            // verification.
            var singleUsed = await StoredSize(job, repository, token);
            var singleBudget = StorageBudget(job, singleUsed, repository, settings, extraHeadroom);
            if (singleUsed <= singleBudget)
            {
                ChangeJob(job.Id, current => current.NextMaintenance = saved.LastVerified.Value.Add(ResourceMaintenance));
                return;
            }
        }

        // Every snapshot is read from this point on.
        var catalog = await ReadFileCatalog(job, repository, settings, snapshots, token);
        var groups = VersionCatalogPlanner.BuildGroups(catalog).ToList();
        // removed takes its value from scope's running count after each RemoveGroups call.
        var removed = 0L;
        var full = catalog.Single(s => s.Snapshot.Id == newest.Id).Files;
        // For each (Path, Type), the group with the latest DiscoveredAt is protected. Example:
        // versions discovered Monday, Tuesday and Wednesday protect Wednesday's key. On a tie, the
        // stable sort lets the later group in list order win.
        var protectedCopies = groups.GroupBy(g => (g.Path, g.Type)).Select(version => version.OrderBy(g => g.DiscoveredAt).Last()).Select(VersionKey)
            .ToHashSet(StringComparer.Ordinal);
        // A single scope is reused for every removal pass, so its removed count and state carry
        // over between calls.
        var scope = new FileVersionRemoval { engine = this, job = job, repository = repository, settings = settings, token = token, catalog = catalog, groups = groups, newest = newest, protectedCopies = protectedCopies };
        // fullyVerified is pushed into scope before each pass and read back afterwards. A
        // verification done during removal is therefore seen by the prune step below.
        async Task RemoveGroups(IReadOnlyCollection<FileVersionGroup> selected)
        {
            scope.fullyVerified = fullyVerified;
            await scope.RemoveVersionsAsync(selected);
            (fullyVerified, removed) = (scope.fullyVerified, scope.removed);
        }
        // Each call builds a new CleanupScope from the same catalog and newest snapshot.
        Task DeleteUnreferencedData() => new CleanupScope { engine = this, job = job, repository = repository, settings = settings, token = token, catalog = catalog, newest = newest }.CleanupBoundaryAsync();

        if (job.Retention.Mode == "files" && job.Retention.Enabled)
        {
            // Suspect groups are never selected. Protected keys are removed from the result
            // afterwards, so the latest copy stays even when the policy would expire it.
            var remove = VersionCatalogPlanner.SelectExpired(groups, job.Retention.KeepLast, job.Retention.KeepDays,
                DateTimeOffset.UtcNow, g => !g.Suspect).Where(g => !protectedCopies.Contains(VersionKey(g))).ToArray();
            await RemoveGroups(remove);
        }
        // Unreferenced data is cleaned up on every run, whatever the retention mode.
        await DeleteUnreferencedData();

        var used = await StoredSize(job, repository, token);
        var budget = StorageBudget(job, used, repository, settings, extraHeadroom);
        if (used > budget)
        {
            // The health check runs before any prune. Its flag argument is true only when this run
            // has not fully verified the data.
            await CheckRepositoryHealthAsync(job, repository, settings, !fullyVerified, token, true);
            // The full check is recorded only when this call performed it.
            if (!fullyVerified) RecordFullDataVerification(job.Id);
            fullyVerified = true;
            // --max-unused 0 tells restic prune to leave no unused space in the repository.
            ResticClient.RequireSuccess(await restic.RunAsync(job, repository, settings,
                ["prune", "--max-unused", "0"], token));
            // Prune changes the stored size and the drive's free space, so both figures are
            // computed again.
            used = await StoredSize(job, repository, token);
            budget = StorageBudget(job, used, repository, settings, extraHeadroom);
        }
        // Each pass takes candidates until it has 128, or until their size covers the larger of 64
        // KiB and the overage. Example: used 10.5 GB against a 10 GB budget stops at 0.5 GB. An
        // overage of 10 KB still collects at least 64 KiB.
        while (used > budget)
        {
            // The latest copy of every file is protected; remove only copies older than that.
            var oldestFirst = new List<FileVersionGroup>();
            var selectedSize = 0L;
            // Candidates come in the order SpaceCandidates yields them. Protected and suspect
            // groups are excluded.
            foreach (var candidate in VersionCatalogPlanner.SpaceCandidates(groups, g => !protectedCopies.Contains(VersionKey(g))).Where(g => !g.Suspect))
            {
                oldestFirst.Add(candidate);
                // A checked sum throws rather than wrapping on a huge total.
                selectedSize = checked(selectedSize + candidate.Size);
                if (oldestFirst.Count >= 128 || selectedSize >= Math.Max(64 * 1024, used - budget)) break;
            }
            // When nothing is removable, a retry is set for 30 minutes later and the run fails
            // instead of touching any protected copy.
            if (oldestFirst.Count == 0)
            {
                ChangeJob(job.Id, current => current.RetryAfter = DateTimeOffset.UtcNow.AddMinutes(30));
                throw new IOException("The latest saved copies of all files cannot fit in the available backup space. Every final copy has been kept. Increase the limit or choose a larger destination.");
            }
            // Removal is followed by a cleanup of unreferenced data before usage is measured
            // again.
            await RemoveGroups(oldestFirst); await DeleteUnreferencedData();
            used = await StoredSize(job, repository, token);
            budget = StorageBudget(job, used, repository, settings, extraHeadroom);
        }
        // FileCount counts distinct paths of type "file", and VersionCount counts their groups.
        // Example: a.txt with 3 versions and b.txt with 1 gives 2 and 4.
        var files = groups.Where(g => g.Type == "file").Select(g => g.Path).Distinct(StringComparer.Ordinal).LongCount();
        var count = groups.LongCount(g => g.Type == "file");
        // A successful pass clears RetryAfter and schedules the next maintenance one day from now.
        ChangeJob(job.Id, current => { current.FileCount = files; current.VersionCount = count; current.NextMaintenance = DateTimeOffset.UtcNow.Add(ResourceMaintenance); current.RetryAfter = null; });
        // A history entry is written only when at least one version was removed.
        if (removed > 0) store.Record(job.Id, job.Name, "Retention", "Success",
            $"Automatically removed {removed} older file versions; every final saved copy is kept.");
    }

    public string? ActiveJobId => activeJobId;
    static readonly TimeSpan ResourceMaintenance = TimeSpan.FromDays(1);
    /// <summary>
    /// The job is read fresh from the store each time. Single throws when the id is missing or
    /// appears twice.
    /// </summary>
    private BackupJob Job(string id) => store.Read().Jobs.Single(j => j.Id == id);

    /// <summary>
    /// The change runs inside store.Update. If it throws, as SetJobIcon can, Changed is not raised.
    /// </summary>
    private void ChangeJob(string id, Action<BackupJob> change)
    {
        store.Update(s => change(s.Jobs.Single(j => j.Id == id)));
        Changed?.Invoke();
    }

    private void Status(string id, string status, string detail)
    {
        ChangeJob(id, j => { j.Status = status; j.Detail = detail; });
        ProgressPhase(id, status);
    }

    // Restic's JSON status lines feed the active run's progress; other lines are ignored.
    private void OnProgress(string id, string phase, string line)
    {
        // A line that is not valid JSON throws JsonException and is ignored.
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(line);
            var root = document.RootElement;
            if (!root.TryGetProperty("message_type", out var type) || type.GetString() != "status") return;
            // Output is applied only while the job is active and its checkpoint phase matches, so
            // late lines from another phase or run are dropped. A missing percent_done is passed
            // as null.
            lock (progressGate)
                if (id == activeJobId && activeCheckpoint?.Phase == phase)
                    activeProgress?.Read(root.TryGetProperty("percent_done", out var done) ? done.GetDouble() : null,
                        ResticClient.Number(root, "files_done"), ResticClient.Number(root, "bytes_done"),
                        ResticClient.Number(root, "total_files"), ResticClient.Number(root, "total_bytes"));
        }
        catch (System.Text.Json.JsonException) { }
    }

    /// <summary>
    /// The job is read before it is changed so the old status, detail and LastAlert can be
    /// compared. Every status except "Waiting for drive" sets a 30-minute retry.
    /// </summary>
    private async Task ReportFailure(BackupJob job, string status, string message, CancellationToken token)
    {
        var current = Job(job.Id);
        var now = DateTimeOffset.UtcNow;
        ChangeJob(job.Id, j =>
        {
            j.Status = status; j.Detail = message; j.LastAlert ??= now;
            if (status != "Waiting for drive") j.RetryAfter = now.AddMinutes(30);
        });
        // A history entry is added only when the status or message differs from what was stored.
        if (current.Status != status || current.Detail != message) store.Record(job.Id, job.Name, "Backup", status, message);
        // LastAlert is only set when empty, so the local alert and message go out only when no
        // alert was recorded before this failure.
        if (current.LastAlert is not null) return;
        Alert?.Invoke(new LocalAlert("RENLAVO Backup · " + job.Name, message));
        // Only HttpRequestException, IOException and InvalidOperationException are swallowed. A
        // cancelled send still propagates.
        try { await publisher.SendAsync(store.Read().Settings.Viber, "RENLAVO Backup · " + job.Name + ": " + message, token); }
        catch (Exception error) when (error is HttpRequestException or IOException or InvalidOperationException) { }
    }

    /// <summary>
    /// Every error is recorded, but a local alert is raised at most once per hour.
    /// </summary>
    public void ReportSystemError(Exception error)
    {
        store.Record("", "RENLAVO Backup", "System", "Error", error.Message);
        var now = DateTimeOffset.UtcNow;
        if (now - lastSystemAlert < TimeSpan.FromHours(1)) return;
        lastSystemAlert = now;
        Alert?.Invoke(new LocalAlert("RENLAVO Backup", error.Message));
    }

    /// <summary>
    /// The whole settings object is replaced, not merged.
    /// </summary>
    public void UpdateSettings(AppSettings settings)
    {
        store.Update(s => s.Settings = settings);
        Changed?.Invoke();
    }

    /// <summary>
    /// A job that is being deleted cannot be enabled or disabled.
    /// </summary>
    public void SetEnabled(string id, bool enabled)
    {
        CheckNotDeleting(Job(id));
        ChangeJob(id, j => j.Enabled = enabled);
    }

    /// <summary>A run cut off by a crash or power loss keeps its checkpoint and is resumed by the scheduler.</summary>
    public void RecoverInterruptedState()
    {
        // Jobs left in a running status are reset. Paused takes precedence over a pending
        // creation. Checkpoints are left in place so the scheduler can resume, and Changed is not
        // raised.
        store.Update(s =>
        {
            foreach (var j in s.Jobs.Where(j => j.Status is "Preparing repository" or "Preparing" or "Checking limits" or "Backing up" or "Verifying" or "Maintaining"))
            {
                j.Status = j.Paused ? "Paused" : j.PendingCreation is not null ? "Queued" : "Interrupted";
                j.Detail = j.PendingCreation is not null ? "Repository creation is saved and will resume." : "Operation interrupted. Saved backup data will be reused on resume.";
            }
        });
    }
    /// <summary>
    /// A null icon clears the override and returns to the automatic icon. Any other icon must be
    /// compatible with the automatic one, or the update throws.
    /// </summary>
    public void SetJobIcon(string id, string? icon) => ChangeJob(id, j =>
    {
        var automatic = DestinationIcons.Automatic(j);
        if (icon is not null && !DestinationIcons.Compatible(automatic).Contains(icon))
            throw new ArgumentException("Choose an icon compatible with this destination.");
        j.IconOverride = icon is not null;
        j.Icon = icon ?? automatic;
    });

    /// <summary>
    /// Mounted USB and network drives can be reconnected by the operating system after the app starts,
    /// so icon detection must re-run when the UI refreshes. Only IO and permission failures are ignored.
    /// </summary>
    public void RefreshDestinationIcons()
    {
        // byVolume caches detection per volume root, case-insensitively, so jobs on the same
        // volume cause only one probe per refresh, including probes that return null.
        var detected = new Dictionary<string, string>();
        var byVolume = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var job in store.Read().Jobs)
        {
            try
            {
                // Cloud jobs always get "cloud" without probing.
                string? type = "cloud";
                if (!job.IsCloud)
                {
                    var path = volumes.Resolve(job.Destination);
                    // When the path has no root, the whole path is used as the cache key.
                    var volume = Path.GetPathRoot(path) ?? path;
                    if (!byVolume.TryGetValue(volume, out type)) byVolume[volume] = type = DestinationIcons.Detect(path);
                    // A plain "drive" result does not replace an earlier, more specific detected
                    // type.
                    if (type == "drive" && job.DetectedIcon.Length > 0 && job.DetectedIcon != "drive") continue;
                }
                // Only jobs whose detected type or effective icon would change are recorded. A
                // null detection changes nothing.
                if (type is not null && (type != job.DetectedIcon || job.Icon != DestinationIcons.Effective(job))) detected[job.Id] = type;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // When nothing changed, no store write and no Changed event happen.
        if (detected.Count == 0) return;
        store.Update(s =>
        {
            foreach (var job in s.Jobs)
                if (detected.TryGetValue(job.Id, out var type))
                {
                    job.DetectedIcon = type;
                    // The override is dropped if the chosen icon is not compatible with the newly
                    // detected type.
                    if (!DestinationIcons.Compatible(type).Contains(job.Icon)) job.IconOverride = false;
                    job.Icon = DestinationIcons.Effective(job);
                }
        });
        Changed?.Invoke();
    }

    /// <summary>
    /// An active run with neither a checkpoint nor a pending creation is not a backup and can only
    /// be stopped. The paused state is stored first, then the checkpoint is saved before cancelling
    /// so the current progress is kept.
    /// </summary>
    public void PauseJob(string id)
    {
        CheckNotDeleting(Job(id));
        CancelShutdown();
        if (activeJobId == id && activeCheckpoint is null && Job(id).PendingCreation is null)
            throw new InvalidOperationException("This operation can be stopped, but only backup jobs can be paused.");
        ChangeJob(id, j => { j.Paused = true; j.Status = "Paused"; j.Detail = "Paused. Resume continues this job using its saved progress."; });
        YieldMaintenanceForJob(id);
        if (activeJobId == id) { SaveCheckpoint(); Cancel(); }
    }

    /// <summary>
    /// Resuming is refused while the job is still active, meaning its pause has not finished. A
    /// resume clears RetryAfter and requests a run.
    /// </summary>
    public void ResumeJob(string id)
    {
        CheckNotDeleting(Job(id));
        CancelShutdown();
        YieldCatalog();
        YieldMaintenance();
        if (activeJobId == id)
            throw new InvalidOperationException("Wait for this job to finish pausing before resuming it.");
        ChangeJob(id, j => { j.Paused = false; j.RunRequested = true; j.RetryAfter = null; j.Status = "Queued"; j.Detail = j.PendingCreation is not null ? "Repository creation is saved and will resume." : "Waiting to resume. Saved backup data will be reused."; });
    }

    /// <summary>
    /// A job with a pending creation is paused rather than cancelled, so the saved job and recovery
    /// key stay. Other jobs lose their checkpoint and get a 30-minute retry.
    /// </summary>
    public void StopJob(string id)
    {
        CheckNotDeleting(Job(id));
        CancelShutdown();
        if (Job(id).PendingCreation is not null)
        {
            ChangeJob(id, j => { j.Paused = true; j.RunRequested = false; j.Status = "Paused"; j.Detail = "Repository creation is paused. Resume keeps the saved job and recovery key."; });
            if (activeJobId == id) Cancel();
            return;
        }
        if (activeJobId == id)
        {
            // Cancellation may race with the background progress clock; once Stop has been clicked
            // no queued checkpoint save is allowed to create a fake Paused state after it.
            lock (progressGate) discardCheckpoint = true;
            Cancel();
        }
        ChangeJob(id, j => { j.Checkpoint = null; j.RunRequested = false; j.Paused = false; j.Status = "Cancelled"; j.Detail = "Operation stopped. An interrupted backup is not counted as successful."; j.RetryAfter = DateTimeOffset.UtcNow.AddMinutes(30); });
    }

    // A pause retains only this checkpoint.
    private void SaveCheckpoint()
    {
        // The JSON round trip stores a separate object, so later changes to the live checkpoint do
        // not alter the saved copy. The lock is re-entrant, so callers that already hold
        // progressGate can call this.
        lock (progressGate)
        {
            if (activeCheckpoint is null || activeJobId is null || discardCheckpoint) return;
            var copy = System.Text.Json.JsonSerializer.Deserialize<BackupCheckpoint>(
                System.Text.Json.JsonSerializer.Serialize(activeCheckpoint))!;
            store.Update(s => s.Jobs.Single(j => j.Id == activeJobId).Checkpoint = copy);
        }
    }

    /// <summary>
    /// LastFullCheck is always updated. The checkpoint flag is set only for the active job when its
    /// checkpoint is verified and has a snapshot id.
    /// </summary>
    private void RecordFullDataVerification(string id)
    {
        ChangeJob(id, j => j.LastFullCheck = DateTimeOffset.UtcNow);
        lock (progressGate)
        {
            if (activeJobId != id || activeCheckpoint?.Verified != true ||
                string.IsNullOrEmpty(activeCheckpoint.SnapshotId)) return;
            activeCheckpoint.FullDataVerified = true;
            SaveCheckpoint();
        }
    }

    /// <summary>
    /// Only the active job's recognised phases are shown. Each phase change saves the checkpoint.
    /// </summary>
    private void ProgressPhase(string id, string phase)
    {
        lock (progressGate)
        {
            if (id != activeJobId || activeProgress is null ||
                phase is not ("Preparing" or "Checking limits" or "Backing up" or "Verifying" or "Maintaining")) return;
            // Maintenance before any snapshot id exists is shown as Preparing. A null checkpoint
            // fails this test and keeps the phase unchanged.
            if (phase == "Maintaining" && activeCheckpoint?.SnapshotId.Length == 0) phase = "Preparing";
            activeProgress.Phase(phase);
            SaveCheckpoint();
        }
    }

    /// <summary>
    /// Progress is published every second, and a checkpoint is saved every tenth tick, about every
    /// 10 seconds. Cancellation ends the clock quietly; any other error is reported and cancels the
    /// run.
    /// </summary>
    private async Task ProgressClock(CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        int ticks = 0;
        try
        {
            while (await timer.WaitForNextTickAsync(token))
            {
                JobProgress? snapshot;
                lock (progressGate) snapshot = activeProgress?.Read();
                if (snapshot is not null) Progress?.Invoke(snapshot);
                if (++ticks % 10 == 0) SaveCheckpoint();
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex) { ReportSystemError(ex); Cancel(); }
    }

    /// <summary>
    /// A request id that already exists returns the stored job, so repeated submissions are
    /// idempotent. The work is synchronous and wrapped in Task.FromResult.
    /// </summary>
    public Task<BackupJob> QueueJobAsync(string name, IEnumerable<string> sourcePaths, string destination, string password,
        int intervalHours, RetentionPolicy retention, bool useVss, IEnumerable<string> excludes, CancellationToken token,
        int? intervalMinutes = null, long maximumFileBytes = 0, long maximumSnapshotBytes = 0, BackupSchedule? schedule = null, bool runImmediately = true,
        long maximumStorageBytes = 0, string storageBudgetMode = "fixed", SecondaryFrequency? secondaryFrequency = null, string? requestId = null)
    {
        token.ThrowIfCancellationRequested();
        if (requestId is not null && store.Read().Jobs.FirstOrDefault(j => j.Id == requestId) is { } submitted) return Task.FromResult(submitted);
        // When intervalMinutes is omitted it becomes hours × 60, computed with overflow checking.
        var job = CreationJob(name, sourcePaths, password, intervalHours, intervalMinutes ?? checked(intervalHours * 60), retention, useVss, excludes,
            maximumFileBytes, maximumSnapshotBytes, schedule, maximumStorageBytes, storageBudgetMode, secondaryFrequency, requestId);
        destination = Path.GetFullPath(destination);
        PathSafety.ValidateLayout(job.Sources.Select(volumes.Resolve), destination);
        // && binds tighter than ||: the check fails when a file exists at the path, or when a
        // directory exists and is not empty.
        if (File.Exists(destination) || Directory.Exists(destination) && Directory.EnumerateFileSystemEntries(destination).Any())
            throw new ArgumentException("A new repository requires an empty folder.");
        if (PathSafety.Contains(destination, store.DirectoryPath) || PathSafety.Contains(store.DirectoryPath, destination))
            throw new ArgumentException("Keep backup repositories separate from RENLAVO Backup's settings folder.");
        job.Destination = volumes.Capture(destination);
        job.DetectedIcon = DestinationIcons.Detect(destination) ?? "drive";
        job.Icon = job.DetectedIcon;
        return Task.FromResult(CommitCreation(job, runImmediately, token));
    }

    public Task<BackupJob> QueueCloudJobAsync(string name, IEnumerable<string> sourcePaths, string connectionId,
        string folder, string password, int intervalMinutes, long maximumFileBytes, long maximumSnapshotBytes, bool useVss,
        IEnumerable<string> excludes, CancellationToken token,
        BackupSchedule? schedule = null, bool runImmediately = true, long maximumStorageBytes = 0, RetentionPolicy? retention = null,
        string storageBudgetMode = "fixed", SecondaryFrequency? secondaryFrequency = null, string? requestId = null)
    {
        token.ThrowIfCancellationRequested();
        if (requestId is not null && store.Read().Jobs.FirstOrDefault(j => j.Id == requestId) is { } submitted) return Task.FromResult(submitted);
        if (cloud is null) throw new IOException("Cloud storage is not configured.");
        // Cloud is intentionally limited to a fixed, verifiable reservation.
        if (storageBudgetMode != "fixed") throw new ArgumentException("Cloud jobs require a fixed storage limit.");
        // A fixed 24 hours is passed so the hours validation passes. The schedule itself uses
        // intervalMinutes.
        var job = CreationJob(name, sourcePaths, password, 24, intervalMinutes,
            retention ?? new RetentionPolicy(), useVss, excludes, maximumFileBytes, maximumSnapshotBytes, schedule, maximumStorageBytes, storageBudgetMode, secondaryFrequency, requestId);
        job.CloudConnectionId = connectionId;
        job.CloudFolder = CloudService.ValidateFolder(folder);
        job.Icon = job.DetectedIcon = "cloud";
        // The connection lookup and CommitCreation both run under cloudConnectionGate, so no other
        // holder of that lock runs between them.
        lock (cloudConnectionGate)
        {
            var connection = store.Read().CloudConnections.SingleOrDefault(c => c.Id == connectionId && c.Enabled && c.ProtectedConfigPassword.Length > 0)
                ?? throw new ArgumentException("Choose an enabled cloud connection.");
            job.Destination = new BoundPath { DriveLabel = connection.Name };
            return Task.FromResult(CommitCreation(job, runImmediately, token));
        }
    }

    private BackupJob CreationJob(string name, IEnumerable<string> sourcePaths, string password, int hours, int minutes,
        RetentionPolicy retention, bool useVss, IEnumerable<string> excludes, long maximumFileBytes, long maximumSnapshotBytes,
        BackupSchedule? schedule, long maximumStorageBytes, string storageBudgetMode, SecondaryFrequency? secondary, string? requestId)
    {
        // 8760 hours is 365 days.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 80) throw new ArgumentException("Enter a job name of up to 80 characters.");
        if (password.Length < 12) throw new ArgumentException("Use a repository password of at least 12 characters and keep a recovery copy outside this PC.");
        if (hours is < 1 or > 8760) throw new ArgumentException("Backup interval must be 1–8760 hours.");
        // Callers may omit the identity to receive a generated ID.
        if (requestId is not null && !System.Text.RegularExpressions.Regex.IsMatch(requestId, "\\A[a-f0-9]{32}\\z"))
            throw new ArgumentException("Invalid job submission identity.");
        retention.Validate();
        schedule?.Validate();
        secondary?.ValidateFor(schedule, maximumFileBytes);
        ValidateSelection(minutes, maximumFileBytes, maximumSnapshotBytes);
        if (storageBudgetMode is not ("fixed" or "available") || maximumStorageBytes < 0)
            throw new ArgumentException("Choose a valid storage budget.");
        if (retention.Mode == "automatic" && storageBudgetMode == "fixed" && maximumStorageBytes <= 0)
            throw new ArgumentException("Automatic space management requires a storage limit.");
        // Sources are made absolute and de-duplicated case-insensitively, and the list must not be
        // empty. Blank excludes are dropped below, and the password is stored only in protected
        // form.
        var sources = sourcePaths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (sources.Length == 0) throw new ArgumentException("Select at least one source file or folder.");
        foreach (var source in sources) PathSafety.ValidateSource(source);
        var job = new BackupJob
        {
            Id = requestId ?? Guid.NewGuid().ToString("N"), Name = name.Trim(), Sources = sources.Select(source => volumes.Capture(source)).ToList(),
            ProtectedPassword = SecretProtection.Protect(password), IntervalHours = hours, IntervalMinutes = minutes,
            Retention = retention, UseVss = useVss, Excludes = excludes.Where(x => !string.IsNullOrWhiteSpace(x)).ToList(),
            MaximumFileBytes = maximumFileBytes, MaximumSnapshotBytes = maximumSnapshotBytes,
            MaximumStorageBytes = maximumStorageBytes,
            Schedule = schedule,
            StorageBudgetMode = storageBudgetMode,
            SecondaryFrequency = SecondaryFrequency.Normalize(secondary ?? new(), schedule, minutes)
        };
        return job;
    }

    private static void ValidateSelection(int minutes, long maximumFileBytes, long maximumSnapshotBytes)
    {
        // 525,600 minutes is 365 days. A size limit of 0 means unlimited.
        if (minutes is < 1 or > 525_600) throw new ArgumentException("Enter a backup interval of 1–525600 whole minutes.");
        if (maximumFileBytes < 0 || maximumSnapshotBytes < 0) throw new ArgumentException("Use 0 for unlimited, or a positive size limit.");
    }

    // Same resolved machine volume: overlap when (including the empty/root share) one relative path contains the
    // other. Equal volume + different prefix: disjoint. No relationship across volumes is stored or guessed.
    private static bool DestinationsOverlap(BackupJob left, BackupJob right)
    {
        // When RelativePath is empty, the relative path is derived from OriginalPath. Example:
        // D:\Backups\A gives Backups\A.
        static string Relative(BoundPath path) => path.RelativePath.Length > 0 ? path.RelativePath
            : Path.GetRelativePath(Path.GetPathRoot(path.OriginalPath)!, path.OriginalPath);
        if (left.IsCloud != right.IsCloud) return false;
        if (!left.IsCloud)
        {
            if (!left.Destination.VolumeId.Equals(right.Destination.VolumeId, StringComparison.OrdinalIgnoreCase)) return false;
            // Both paths are rebuilt under the left root so only their relative parts are
            // compared. Example: E:\X and F:\X\Y on the same VolumeId overlap.
            var root = Path.GetPathRoot(left.Destination.OriginalPath)!;
            var a = Path.Combine(root, Relative(left.Destination));
            var b = Path.Combine(root, Relative(right.Destination));
            return PathSafety.Contains(a, b) || PathSafety.Contains(b, a);
        }
        // Cloud folders overlap when they use the same connection and are equal or nested after
        // trimming slashes. Appending "/" keeps "a/b" from matching "a/bc", while "a/b/c" does
        // overlap.
        if (left.CloudConnectionId != right.CloudConnectionId) return false;
        var leftFolder = left.CloudFolder.Trim('/');
        var rightFolder = right.CloudFolder.Trim('/');
        return leftFolder.Equals(rightFolder, StringComparison.OrdinalIgnoreCase)
            || leftFolder.StartsWith(rightFolder + "/", StringComparison.OrdinalIgnoreCase)
            || rightFolder.StartsWith(leftFolder + "/", StringComparison.OrdinalIgnoreCase);
    }
}
