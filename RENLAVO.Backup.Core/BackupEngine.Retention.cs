/*
 * Keeps a job's backup store within its retention rules and storage limit after a verified backup,
 * and holds helpers used elsewhere in the engine. MaintainVersions lists snapshots and builds a
 * protected set from the newest version per scope, the last verified version and, when needed, the
 * newest version holding each catalogued file. It removes expired unprotected versions through
 * RemoveSnapshots, then measures usage with StoredSize and removes unprotected versions oldest
 * first while over the limit. Job state changes go through ChangeJob and history goes through
 * store.Record. The remaining types release engine gates or counters once on Dispose, and the
 * restore helpers enumerate a backup tree, validate a restore target and record outcomes.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RENLAVO.Backup.Core;

public sealed partial class BackupEngine
{
    /// <summary>
    /// Cloud jobs ask the cloud service for the folder size; local jobs walk the tree on a
    /// thread-pool thread with an explicit stack and add up file lengths. Any link found aborts
    /// with IOException instead of being followed or skipped, so the size never includes linked
    /// content and cleanup stops.
    /// </summary>
    private async Task<long> StoredSize(
        BackupJob job,
        string path,
        CancellationToken token)
    {
        if (job.IsCloud)
        {
            return await cloud.FolderSizeAsync(
                job.CloudConnectionId,
                job.CloudFolder,
                token);
        }

        return await Task.Run(
            () =>
            {
                long total = 0;
                var pending = new Stack<string>();
                pending.Push(path);
                while (pending.Count > 0)
                {
                    string folder = pending.Pop();
                    PathSafety.NoReparseAncestors(folder);
                    foreach (FileSystemInfo item in new DirectoryInfo(folder)
                        .EnumerateFileSystemInfos()) {
                        // Checked for every entry so that a large tree stops soon after
                        // cancellation.
                        token.ThrowIfCancellationRequested();
                        if ((item.Attributes &
                            FileAttributes.ReparsePoint) != 0) {
                            throw new IOException(
                                "A backup folder contains an unexpected link. " +
                                "Storage cleanup was stopped.");
                        }
                        if (item is DirectoryInfo folderItem) {
                            pending.Push(folderItem.FullName);
                        } else {
                            // A sum past long.MaxValue throws OverflowException instead of
                            // wrapping to a negative size.
                            checked {
                                total += ((FileInfo)item).Length;
                            }
                        }
                    }
                }

                return total;
            },
            token);
    }

    /// <summary>
    /// The snapshot matching the current job's LastVerifiedSnapshotId must be in the listing.
    /// Otherwise this throws before anything is removed, and every later removal path skips it.
    /// </summary>
    private async Task MaintainVersions(
        BackupJob job,
        string path,
        AppSettings settings,
        bool fullyVerified,
        CancellationToken token)
    {
        var snapshots = await Snapshots(job, path, settings, token, false);
        BackupJob current = Job(job.Id);
        Snapshot newest = snapshots.SingleOrDefault(
            s => s.Id == current.LastVerifiedSnapshotId) ??
            throw new IOException(
                "The verified backup version could not be found. Cleanup was stopped.");

        // The newest snapshot of each scope is protected, plus the verified one. For example,
        // "all" at t1 and t2 and "docs" at t3 protect the t2 and t3 versions and the verified id.
        HashSet<string> protectedSnapshots = snapshots
            .GroupBy(s => s.Scope)
            .Select(g => g.OrderByDescending(s => s.Time).First().Id)
            .Append(newest.Id)
            .ToHashSet(StringComparer.Ordinal);

        // Scanned from newest to oldest: a version is protected when it is the first to contain
        // some file path. If A (newest) has x, B has x and y, and C has y, then A is protected for
        // x and B for y, while C adds nothing and may expire.
        if (job.SecondaryFrequency.Enabled || snapshots.Any(
            s => s.Scope != "all")) {
            IReadOnlyList<SnapshotFiles> catalog = await ReadFileCatalog(
                job,
                path,
                settings,
                snapshots,
                token);
            var covered = new HashSet<string>(StringComparer.Ordinal);
            foreach (var version in catalog.OrderByDescending(
                c => c.Snapshot.Time)) {
                bool newContribution = false;
                foreach (string file in version.Files.Keys) {
                    newContribution |= covered.Add(file);
                }

                if (newContribution) {
                    protectedSnapshots.Add(version.Snapshot.Id);
                }
            }
        }

        // In bounded mode each scope is sorted newest first, only versions whose local date is
        // before today minus KeepDays are candidates, and the newest KeepLast of those are
        // skipped. With KeepDays 30 and KeepLast 2, the two newest versions older than 30 days
        // survive. Any other mode starts with an empty list.
        Snapshot[] expired = job.Retention.Mode == "bounded"
            ? snapshots
                .GroupBy(s => s.Scope)
                .SelectMany(g => g
                    .OrderByDescending(s => s.Time)
                    .Where(s => s.Time.ToLocalTime().Date <
                        DateTime.Today.AddDays(-job.Retention.KeepDays))
                    .Skip(job.Retention.KeepLast))
                .Where(s => !protectedSnapshots.Contains(s.Id))
                .ToArray()
            : [];

        // Legacy mode replaces that list with the ids found in the "remove" arrays of restic's
        // JSON output. Groups without such an array are ignored, and protected ids are still
        // filtered out.
        if (job.Retention.Mode == "legacy" && job.Retention.Enabled) {
            ProcessResult dryRun = await restic.RunAsync(
                job,
                path,
                settings,
                ResticClient.RetentionArguments(job, true),
                token);
            ResticClient.RequireSuccess(dryRun);
            using JsonDocument removal = JsonDocument.Parse(dryRun.Output);
            var removeIds = removal.RootElement
                .EnumerateArray()
                .Where(g =>
                    g.TryGetProperty("remove", out var remove) &&
                    remove.ValueKind == JsonValueKind.Array)
                .SelectMany(g => g.GetProperty("remove").EnumerateArray())
                .Select(s => s.GetProperty("id").GetString())
                .ToHashSet(StringComparer.Ordinal);
            expired = snapshots
                .Where(s => removeIds.Contains(s.Id) && !protectedSnapshots.Contains(s.Id))
                .ToArray();
        }

        // Usage is measured only after this removal, so the storage check below sees the space
        // reclaimed by prune.
        await RemoveSnapshots(job, path, settings, expired, token);
        if (expired.Length > 0) {
            store.Record(
                job.Id,
                job.Name,
                "Retention",
                "Success",
                $"Removed {expired.Length} expired backup versions after verification.");
        }

        long used = await StoredSize(job, path, token);
        var removedForSpace = 0;
        // A limit of zero or less disables the storage check.
        if (job.MaximumStorageBytes > 0 && used > job.MaximumStorageBytes) {
            // Raw data size of the verified version alone. If that already exceeds the limit,
            // nothing is removed for space; the job is flagged and the run fails.
            ProcessResult rawDryRun = await restic.RunAsync(
                job,
                path,
                settings,
                ["stats", "--mode", "raw-data", newest.Id],
                token);
            ResticClient.RequireSuccess(rawDryRun);
            using (JsonDocument doc = JsonDocument.Parse(
                rawDryRun.Output)) {
                if (ResticClient.Number(doc.RootElement, "total_size") >
                    job.MaximumStorageBytes) {
                    ChangeJob(job.Id, j => j.NeedsAttention = true);
                    throw new IOException(
                        "The newest backup alone exceeds this job's storage limit. " +
                        "It has been kept. Increase the limit or select fewer files.");
                }

                string warning =
                    "Storage limit reached. Older backup versions are being removed; " +
                    "the newest verified version is kept.";
                ChangeJob(job.Id, j => j.StorageWarning = warning);
                store.Record(job.Id, job.Name, "Storage", "Warning", warning);
                Alert?.Invoke(new LocalAlert(
                    "RENLAVO Backup · " + job.Name,
                    warning));

                // Removes one unprotected version at a time, oldest first, and measures again
                // after each removal. With a 10 GB limit and 12 GB used, removing one version may
                // leave 10.5 GB and the next 9.8 GB, which ends the loop with removedForSpace at
                // 2.
                foreach (Snapshot oldest in snapshots
                    .Where(s => !protectedSnapshots.Contains(s.Id))
                    .OrderBy(s => s.Time)
                    .ToArray()) {
                    await RemoveSnapshots(job, path, settings, [oldest], token);
                    removedForSpace++;
                    used = await StoredSize(job, path, token);
                    ChangeJob(
                        job.Id,
                        j =>
                        {
                            if (!j.NeedsAttention &&
                                !(j.StoredBytes > 0 &&
                                  j.MaximumStorageBytes > 0 &&
                                  j.StoredBytes <=
                                      j.MaximumStorageBytes)) {
                                j.NeedsAttention = removedForSpace == 0 &&
                                    used > job.MaximumStorageBytes;
                            }
                            j.StoredBytes = used;
                        });
                    if (used <= job.MaximumStorageBytes) {
                        break;
                    }
                }

                // Reached when every unprotected version is gone and usage is still over the
                // limit. The throw skips the final job update and the history entry below.
                if (used > job.MaximumStorageBytes) {
                    // The newest verified version plus required metadata
                    // exceed the limit. Keep it and make the risk visible.
                    ChangeJob(
                        job.Id,
                        j => j.NeedsAttention = true);
                    throw new IOException(
                        "The newest backup and required backup metadata exceed the storage limit. " +
                        "The newest version is kept. Increase the limit or select fewer files.");
                }
            }
        }

        string message = removedForSpace > 0
            ? $"Storage limit: removed {removedForSpace} older backup versions. " +
              "The newest verified version is kept."
            : "";
        // HasCompleteFileCatalog is only ever set here, never cleared. NeedsAttention is cleared
        // when the job has no limit or fits within it; otherwise the message is appended to
        // StorageWarning, and Trim drops the leading space when there was no earlier warning.
        ChangeJob(
            job.Id,
            j =>
            {
                j.StoredBytes = used;
                if (fullyVerified) {
                    j.HasCompleteFileCatalog = true;
                }
                if (j.MaximumStorageBytes == 0 || used <= j.MaximumStorageBytes) {
                    j.NeedsAttention = false;
                    return;
                }

                string storageMessage =
                    "The newest backup and required metadata exceed the storage limit. " +
                    j.Name + " needs attention.";
                j.NeedsAttention = true;
                j.StorageWarning = string.Concat(j.StorageWarning, " ", storageMessage)
                    .Trim();
            });
        if (removedForSpace > 0) {
            store.Record(job.Id, job.Name, "Storage", "Warning", message);
        }
    }

    /// <summary>
    /// Forgets run in batches of 100. Before each batch the snapshot list is read again, and
    /// cleanup throws if the verified version or any id in the batch has disappeared, so concurrent
    /// changes stop removal partway. One prune follows all forgets.
    /// </summary>
    private async Task RemoveSnapshots(BackupJob job, string path, AppSettings settings, IReadOnlyList<Snapshot> selected, CancellationToken token)
    {
        if (selected.Count == 0) return;
        Status(job.Id, "Maintaining", "Removing older backup versions and reclaiming their unused storage.");
        foreach (var batch in selected.Chunk(100))
        {
            var owned = (await Snapshots(job, path, settings, token, false)).Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
            if (!owned.Contains(Job(job.Id).LastVerifiedSnapshotId) || batch.Any(s => !owned.Contains(s.Id)))
                throw new IOException("Backup versions changed during cleanup. Cleanup was stopped.");
            ResticClient.RequireSuccess(await restic.RunAsync(job, path, settings, ["forget", .. batch.Select(s => s.Id)], token));
        }
        // Full reclaim (--max-unused 0) applies unless the job uses legacy retention with no
        // secondary frequency and no storage limit. Only that case tolerates 5% unused space and
        // caps repacking at 256M.
        var reclaimAll = job.Retention.Mode is not "legacy" || job.SecondaryFrequency.Enabled || job.MaximumStorageBytes != 0;
        ResticClient.RequireSuccess(await restic.RunAsync(job, path, settings, reclaimAll
            ? ["prune", "--max-unused", "0"] : ["prune", "--max-unused", "5%", "--max-repack-size", "256M"], token));
    }

    public static readonly string[] JobIcons = DestinationIcons.All;

    /// <summary>
    /// \A and \z anchor the whole input, so only exactly 32 lowercase hex characters match, with no
    /// trailing newline allowed.
    /// </summary>
    private static readonly Regex MaintenanceIdentity =
        new("\\A[a-f0-9]{32}\\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Omitted members default to zero, except Length to -1 and Valid to false.
    /// </summary>
    private sealed record UsbProof(
        Guid AttemptId,
        bool BoardMatches,
        BiosUsbDrive Drive,
        long InventoryAt,
        long HashAt = 0,
        long Length = -1,
        long LastWrite = 0,
        bool Valid = false);

    private sealed record PreparedDeletion(
        JobDeletionPlan Plan,
        string JobId,
        string Fingerprint,
        DateTimeOffset Expires);

    private sealed class EnrollmentReservation : IDisposable
    {
        private BackupEngine owner;
        private BackupJob job;

        public EnrollmentReservation(BackupEngine owner, BackupJob job)
        {
            this.owner = owner;
            this.job = job;
        }

        /// <summary>
        /// Takes queueAdmissionGate so the removal is seen consistently by code that reads
        /// initializingEnrollments under the same lock.
        /// </summary>
        public void Dispose()
        {
            lock (owner.queueAdmissionGate) {
                owner.initializingEnrollments.Remove(job);
            }
        }
    }

    private sealed class UpdateLease : IDisposable
    {
        private SemaphoreSlim gate;
        private int released;

        public UpdateLease(SemaphoreSlim gate)
        {
            this.gate = gate;
        }

        /// <summary>
        /// Interlocked.Exchange lets only the first Dispose, even a concurrent one, release the
        /// semaphore, so one lease never releases it twice.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref released, 1) == 0) {
                gate.Release();
            }
        }
    }

    private sealed class BiosRestartLease : IDisposable
    {
        private BackupEngine owner;
        private int released;

        public BiosRestartLease(BackupEngine owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Runs at most once; clearing biosRestartPending and releasing operation happen together
        /// under queueAdmissionGate.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref released, 1) != 0) {
                return;
            }

            lock (owner.queueAdmissionGate) {
                owner.biosRestartPending = false;
                owner.operation.Release();
            }
        }
    }

    private sealed class CloudConnectionUse : IDisposable
    {
        private BackupEngine owner;
        private string[] ids;
        private int disposed;

        public CloudConnectionUse(BackupEngine owner, string[] ids)
        {
            this.owner = owner;
            this.ids = ids;
        }

        /// <summary>
        /// Decrements each id's user count and drops ids that reach zero. It then swaps in a new
        /// release signal and completes the old one after leaving the lock, so waiters wake and
        /// check the counts again. RunContinuationsAsynchronously keeps their continuations off the
        /// disposing thread. An empty id array does nothing.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0 || ids.Length == 0) {
                return;
            }

            TaskCompletionSource releaseSignal;
            lock (owner.cloudConnectionGate) {
                foreach (string id in ids) {
                    owner.cloudConnectionUsers[id]--;
                    if (owner.cloudConnectionUsers[id] == 0) {
                        owner.cloudConnectionUsers.Remove(id);
                    }
                }

                releaseSignal = owner.cloudConnectionsReleased;
                owner.cloudConnectionsReleased = new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            }

            releaseSignal.TrySetResult();
        }
    }

    /// <summary>
    /// RelativePath returns Path unchanged. RelativeContains rejects null and Path itself before
    /// asking SnapshotContains, and MarkRestorableDescendant only sets HasDescendants.
    /// </summary>
    private sealed record RestoreScope(string Path)
    {
        public SnapshotFile? Root { get; set; }
        public bool HasDescendants { get; set; }
        public string? RelativePath => Path;
        public bool RelativeContains(string? path, string type) => path is not null && path != Path && SnapshotContains(Path, path);
        public void MarkRestorableDescendant(string? path) => HasDescendants = true;
    }

    /// <summary>
    /// Walks the tree under root with an explicit stack. It maps each file's path relative to root
    /// to its full path and collects relative folder paths, not including root itself. For example,
    /// C:\b\x\y.txt under C:\b becomes key "x\y.txt". Keys are compared case-insensitively, and a
    /// second file with the same key makes Dictionary.Add throw.
    /// </summary>
    internal static (
        Dictionary<string, string> Files,
        HashSet<string> Directories) EnumerateBackup(string root)
    {
        var files = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase);
        var directories = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase);
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.TryPop(out string? folder))
        {
            PathSafety.NoReparseAncestors(folder);
            foreach (FileSystemInfo item in
                new DirectoryInfo(folder).EnumerateFileSystemInfos())
            {
                // Checked for each entry as well as each folder before its files are added.
                PathSafety.NoReparseAncestors(item.FullName);
                string relative = Path.GetRelativePath(root, item.FullName);
                if (item is DirectoryInfo) {
                    directories.Add(relative);
                    pending.Push(item.FullName);
                } else {
                    files.Add(relative, item.FullName);
                }
            }
        }

        return (files, directories);
    }

    /// <summary>
    /// Fixed restore observations. Among these, the last argument is true only for CatalogWarning.
    /// </summary>
    private static readonly RestoreObservation Waiting =
        new(RestoreRepositoryHealth.Warning, "Checking backup availability.", false);

    private static readonly RestoreObservation OfflineDrive =
        new(
            RestoreRepositoryHealth.Unavailable,
            "Connect the backup drive to restore.",
            false);

    private static readonly RestoreObservation OfflineCloud =
        new(
            RestoreRepositoryHealth.Unavailable,
            "Connect the cloud service to restore.",
            false);

    private static readonly RestoreObservation InvalidRepository =
        new(
            RestoreRepositoryHealth.Error,
            "This location contains a different repository.",
            false);

    private static readonly RestoreObservation Unreadable =
        new(
            RestoreRepositoryHealth.Error,
            "The backup repository could not be unlocked or read.",
            false);

    private static readonly RestoreObservation InvalidMetadata =
        new(
            RestoreRepositoryHealth.Error,
            "The saved backup metadata is damaged.",
            false);

    private static readonly RestoreObservation CatalogWarning =
        new(
            RestoreRepositoryHealth.Warning,
            "The saved file catalog could not be updated.",
            true);

    /// <summary>
    /// After the general restore validation, a target inside the settings directory is rejected,
    /// and so is a target that contains it.
    /// </summary>
    private void EnsureNoSource(
        string target,
        string[] sources)
    {
        PathSafety.ValidateRestore(
            target,
            null,
            sources);
        if (PathSafety.Contains(target, store.DirectoryPath) ||
            PathSafety.Contains(store.DirectoryPath, target)) {
            throw new IOException(
                "Choose a restore folder outside RENLAVO Backup's settings.");
        }
    }

    /// <summary>
    /// Writes one history entry per job with the same outcome and message; an empty sequence
    /// records nothing.
    /// </summary>
    private void RecordRestore(
        string outcome,
        string message,
        IEnumerable<BackupJob> jobs)
    {
        foreach (BackupJob job in jobs) {
            store.Record(job.Id, job.Name, "Restore", outcome, message);
        }
    }
}
