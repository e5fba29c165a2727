/*
 * Runs restic repository checks with progress reporting, restores chosen items from snapshots,
 * searches local job catalogs for file versions, manages the shutdown queue and countdown, and
 * applies edited job options. Restores take the store's restore lock (retried for up to two
 * hours), then the shared operation lock, then the job's cloud connection, before any restic call.
 * Partial restores group picks by snapshot and then by parent folder, list each parent with
 * `restic ls` to confirm the items, restore them with literal include patterns, and check sizes
 * afterwards. Shutdown state lives under shutdownGate, and the countdown holds the same operation
 * lock that restores and backups wait for.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace RENLAVO.Backup.Core;

public sealed partial class BackupEngine
{
    /// <summary>
    /// Runs `restic check`, adding `--read-data` when full is set. Progress from its JSON output
    /// goes to activeProgress, and the result can update the job's RestoreVerificationFailed flag.
    /// clearPreviousFailure decides whether a successful full check may clear an earlier failure.
    /// </summary>
    private async Task CheckRepositoryHealthAsync(BackupJob job, string path, AppSettings settings, bool full, CancellationToken token, bool clearPreviousFailure = true)
    {
        var result = await restic.RunAsync(job, path, settings,
            full ? ["check", "--read-data"] : ["check"], token, line =>
        {
            // Progress lines only count while the job is still in the Verifying state; output that
            // arrives in any other state is dropped.
            if (Job(job.Id).Status != "Verifying")
            {
                return;
            }
            try
            {
                using var document = JsonDocument.Parse(line);
                var root = document.RootElement;
                // Only dd_check_status lines for the snapshots or packs phase, with unsigned done
                // and total values, are used. A total of zero would divide by zero, and done above
                // total would push the fraction past 1, so both are skipped.
                if (!root.TryGetProperty("message_type", out var type) ||
                    type.GetString() != "dd_check_status" ||
                    !root.TryGetProperty("phase", out var phase) ||
                    phase.GetString() is not ("snapshots" or "packs") ||
                    !root.TryGetProperty("done", out var done) ||
                    !done.TryGetUInt64(out var value) ||
                    !root.TryGetProperty("total", out var totalElement) ||
                    !totalElement.TryGetUInt64(out var total) ||
                    total == 0 || value > total)
                {
                    return;
                }
                // Restic reports snapshot discovery and pack reading separately.
                var fraction = (double)value / total;
                // A full check shares one bar between the two phases: snapshots fill 0 to 0.1 and
                // packs fill 0.1 to 1. For example, packs at 50 of 100 gives 0.1 + 0.9 × 0.5 =
                // 0.55, and snapshots at 5 of 10 gives 0.05. A plain check reports the raw
                // fraction.
                if (full)
                {
                    fraction = phase.GetString() == "packs"
                        ? 0.1 + (0.9 * fraction)
                        : 0.1 * fraction;
                }
                // activeProgress may be null when no progress sink is attached, so the call is
                // conditional and happens under progressGate.
                lock (progressGate)
                {
                    activeProgress?.Read(fraction, null, null, null, null);
                }
            }
            catch (JsonException)
            {
            }
        });
        // A cancelled run throws here, before its exit code can change the stored verification
        // state.
        token.ThrowIfCancellationRequested();
        // Exit code 1 records a failure. Exit code 0 clears the flag only after a full read-data
        // check that is allowed to clear it. Any other exit code leaves the flag unchanged.
        if (result.ExitCode == 1 ||
            (result.ExitCode == 0 && full && clearPreviousFailure))
        {
            var failed = result.ExitCode != 0;
            // The job is changed, its restoreChecks entry dropped and RestoreCatalogChanged raised
            // only when the flag actually flips.
            if (Job(job.Id).RestoreVerificationFailed != failed)
            {
                ChangeJob(job.Id, current =>
                {
                    current.RestoreVerificationFailed = failed;
                });
                restoreChecks.TryRemove(job.Id, out _);
                RestoreCatalogChanged?.Invoke();
            }
        }
        // The flag is updated first, so a failed check is stored even when this call rejects the
        // result.
        ResticClient.RequireSuccess(result);
    }
    /// <summary>
    /// Turns a path into an absolute pattern with forward slashes and wraps each of *, ? and [ in
    /// brackets so it matches only itself. For example, `C:\a*b` becomes `C:/a[*]b`.
    /// </summary>
    private static string BackupCatalogExclusion(string path) =>
        string.Concat(Path.GetFullPath(path).Replace('\\', '/').Select(c => c switch
        {
            '*' => "[*]",
            '?' => "[?]",
            '[' => "[[]",
            _ => c.ToString()
        }));
    /// <summary>
    /// An empty selected path becomes "/" with no type or size, which RestoreSnapshotPicksAsync
    /// treats as a whole-snapshot restore.
    /// </summary>
    public Task<string> RestoreAsync(
        string id, string snapshot, string target, string selectedPath, CancellationToken token)
        => RestorePicksAsync(
            [new RestorePick(id, snapshot, string.IsNullOrEmpty(selectedPath) ? "/" : selectedPath, null, null)],
            target, token);
    /// <summary>
    /// Distinct drops catalog entries that map to equal picks under RestorePick's own equality, so
    /// the same item is not requested twice.
    /// </summary>
    public Task<string> RestoreSelectionAsync(
        IReadOnlyList<RestoreCatalogEntry> entries, string target, CancellationToken token)
        => RestorePicksAsync([.. entries.Select(e => new RestorePick(
                e.JobId, e.SnapshotId, e.Path, e.Type, e.Size)).Distinct()], target, token);
    /// <summary>
    /// Every pick must belong to the job of the first pick; an empty array fails at picks[0].
    /// Returns the folder the restore wrote into.
    /// </summary>
    private async Task<string> RestorePicksAsync(
        RestorePick[] picks, string target, CancellationToken token)
    {
        var job = Job(picks[0].JobId);
        if (picks.Any(pick => pick.JobId != job.Id))
        {
            throw new ArgumentException("Restore versions from the same job together.");
        }
        // The restore creates a new folder inside an existing one.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target));
        var destination = Directory.Exists(full) ? PathSafety.ExistingDirectory(full, "restored file")
            : Path.Combine(PathSafety.ExistingDirectory(Path.GetDirectoryName(full) ?? full, "restored file"), Path.GetFileName(full));
        // TryAcquireRestore signals a busy store with InvalidOperationException. The loop polls
        // every 500 ms and stops early on cancellation.
        var deadline = DateTimeOffset.UtcNow + TimeSpan.FromHours(2);
        BackupLock? restoreLock = null;
        while (true)
        {
            try
            {
                restoreLock = store.TryAcquireRestore();
                break;
            }
            catch (InvalidOperationException)
            {
                token.ThrowIfCancellationRequested();
                if (DateTimeOffset.UtcNow >= deadline)
                {
                    // After two hours of waiting, the last busy error is passed to the caller.
                    throw;
                }
                await Task.Delay(500, token);
            }
        }
        // The lock order is restore lock, then the operation lock, then the cloud connection, all
        // released in reverse.
        using (restoreLock)
        {
            using var backupLock = AcquireForRestore(job.Id);
            using var cloudUse = UseJobCloudConnection(job.Id, out _);
            var settings = store.ReadSettings();
            var repository = job.IsCloud
                ? ResticClient.CloudRepository(job, settings)
                : PathSafety.ExistingDirectory(volumes.Resolve(job.Destination), "backup storage");
            // A store revision that differs from the job's SecretRevision means the encryption
            // changed, so the restore stops before any restic call.
            if (job.SecretRevision != store.CurrentStoreRevision(job.Id))
            {
                throw new InvalidDataException("Encryption changed before restore began. Rejoin this job folder before restoring.");
            }
            // A selection of several backup dates restores each date into a separate folder named after it (and its
            // snapshot, for two in one second).
            var dates = picks.GroupBy(pick => pick.SnapshotId).ToArray();
            foreach (var date in dates)
            {
                // Snapshots are restored one after another, each sharing the same repository,
                // settings and locks.
                await RestoreSnapshotPicksAsync(job, repository, settings, [.. date], destination, dates.Length > 1, token);
            }
            return destination;
        }
    }
    /// <summary>
    /// Resolves the snapshot with CheckSnapshot, chooses a per-date subfolder when needed, and then
    /// restores either the whole snapshot or only the listed nodes.
    /// </summary>
    private async Task RestoreSnapshotPicksAsync(BackupJob job, string repository, AppSettings settings,
        RestorePick[] picks, string destination, bool dateFolder, CancellationToken token)
    {
        var snapshot = await CheckSnapshot(job, repository, settings, picks[0].SnapshotId, token);
        if (dateFolder)
        {
            // The folder name is the snapshot's local capture time in yyyy-MM-dd HHmmss followed
            // by the first eight characters of its id, so the id must be at least that long.
            destination = Path.Combine(destination, $"{snapshot.Time.ToLocalTime():yyyy-MM-dd HHmmss} {snapshot.Id[..8]}");
        }
        // Only the pick built by RestoreAsync (root path, no type, no size) takes the
        // whole-snapshot path.
        if (picks.Length == 1 &&
            picks[0].Path == "/" &&
            picks[0].Type == null &&
            picks[0].Size == null)
        {
            await restic.RestoreAsync(job, repository, settings, snapshot.Id, destination, token);
            return;
        }
        Directory.CreateDirectory(destination);
        await WriteRestoreNodes(job, repository, settings, snapshot.Id,
            await SelectedRestoreNodes(job, repository, settings, snapshot.Id, picks, token),
            destination, false, token);
    }
    // The restore owns the repository: the catalog yields, and backups wait until the restore has finished.
    private IDisposable AcquireForRestore(string id)
    {
        // Jobs being deleted are refused before the catalog is asked to yield.
        CheckNotDeleting(Job(id));
        YieldCatalog();
        // Fails at once if an update or shutdown is pending. Otherwise it waits up to 30 seconds
        // for the operation lock. The returned UpdateLease holds that lock.
        if (UpdatePending || ShutdownPending || !operation.Wait(TimeSpan.FromSeconds(30)))
            throw new InvalidOperationException("Wait for the active backup operation to finish.");
        return new UpdateLease(operation);
    }
    /// <summary>
    /// Cuts a path at its last slash but keeps at least one character. "/a/b/c" gives "/a/b", "/a"
    /// gives "/", and "a" stays "a".
    /// </summary>
    private static string RestoreParent(string path) =>
        path[..Math.Max(1, path.LastIndexOf('/'))];
    /// <summary>
    /// Confirms each pick exists in the snapshot by listing its parent folder, checks type and size
    /// against the catalog, and returns the nodes without any that sit inside another selected
    /// folder.
    /// </summary>
    private async Task<List<SnapshotFile>> SelectedRestoreNodes(
        BackupJob job, string repository, AppSettings settings, string snapshot,
        RestorePick[] picks, CancellationToken ct)
    {
        var selected = new List<SnapshotFile>();
        foreach (var group in picks.GroupBy(p => RestoreParent(p.Path)))
        {
            // Paths are matched ordinally. Two picks with the same path in one parent group make
            // ToDictionary throw.
            var wanted = group.ToDictionary(p => p.Path, StringComparer.Ordinal);
            var found = new Dictionary<string, SnapshotFile>(StringComparer.Ordinal);
            // Ask restic to list only this selected branch.
            ResticClient.RequireSuccess(await restic.RunAsync(job, repository, settings,
                ["ls", snapshot, group.Key], ct, line =>
            {
                // Cancelling inside the line callback aborts the listing itself, not only the next
                // parent.
                ct.ThrowIfCancellationRequested();
                JsonDocument parsed;
                try
                {
                    parsed = JsonDocument.Parse(line);
                }
                catch (JsonException)
                {
                    return;
                }
                using var document = parsed;
                var root = document.RootElement;
                // Lines that are not node records, or whose path was not picked, are ignored. A
                // listed folder can include many unrelated entries.
                if (root.ValueKind != JsonValueKind.Object ||
                    !root.TryGetProperty("struct_type", out var structType) ||
                    structType.GetString() != "node" ||
                    !root.TryGetProperty("path", out var p) ||
                    p.GetString() is not { } nodePath ||
                    !wanted.TryGetValue(nodePath, out var pick))
                {
                    return;
                }
                var node = new SnapshotFile(nodePath, root.GetProperty("type").GetString(),
                    ResticClient.Number(root, "size"));
                // Only picks that came from catalog entries carry a Type. For those, the type must
                // match, and for files the byte size too.
                if (pick.Type != null &&
                    (pick.Type != node.Type ||
                     (node.Type == "file" && pick.Size != node.Size)))
                {
                    throw new InvalidDataException(
                        "The stored item does not match the selected catalog entry.");
                }
                // found is locked for each insert. A path listed twice is treated as a corrupt
                // listing rather than silently merged.
                lock (found)
                {
                    if (!found.TryAdd(nodePath, node))
                    {
                        throw new InvalidDataException(
                            "The selected item appears more than once in the snapshot listing.");
                    }
                }
            }));
            // Every wanted path must have appeared exactly once in the listing for this parent.
            if (wanted.Count != found.Count)
            {
                throw new ArgumentException(
                    "The selected file or directory is not present in this snapshot.");
            }
            selected.AddRange(found.Values);
        }
        var folders = selected.Where(n => n.Type == "dir").Select(n => n.Path)
            .ToHashSet(StringComparer.Ordinal);
        // Drops a node when any proper ancestor folder is also selected. For "/a/b/c" the loop
        // tests "/a/b" and then "/a", and stops before "/". The folder's own restore already
        // includes the node.
        return [.. selected.Where(node =>
        {
            for (var i = node.Path.LastIndexOf('/'); i > 0; i = node.Path.LastIndexOf('/', i - 1))
            {
                if (folders.Contains(node.Path[..i])) return false;
            }
            return true;
        })];
    }
    /// <summary>
    /// With null nodes, the whole snapshot is restored into destination. Otherwise each group of
    /// siblings is restored from its parent subtree into the matching subfolder. Both paths then
    /// require the destination to exist, and listed nodes are checked after restore.
    /// </summary>
    private async Task WriteRestoreNodes(
        BackupJob job, string repository, AppSettings settings, string snapshot,
        IReadOnlyList<SnapshotFile>? nodes, string destination, bool wholeSnapshot,
        CancellationToken ct)
    {
        if (nodes == null)
        {
            ResticClient.RequireSuccess(await restic.RunAsync(job, repository, settings,
                ["restore", snapshot, "--target", destination, "--verify", "--sparse",
                    "--overwrite", "never"], ct));
        }
        else foreach (var sibling in nodes.GroupBy(n => RestoreParent(n.Path)))
        {
            // The first sibling's parent equals the group key, since all siblings share it.
            var parent = RestoreParent(sibling.First().Path);
            // Maps the snapshot parent under destination. For example, "/a/b" becomes
            // destination\a\b on Windows. The Contains check rejects any result that leaves
            // destination.
            var folder = Path.GetFullPath(Path.Combine(destination, parent.TrimStart('/')
                .Replace('/', Path.DirectorySeparatorChar)));
            if (!PathSafety.Contains(destination, folder))
            {
                throw new IOException("The selected path does not resolve inside the restore folder.");
            }
            // Snapshot paths are backslash-free after normalization, but avoid
            // following a junction created between two sibling restores.
            PathSafety.NoReparseAncestors(folder);
            // restic's snapshot:subfolder form restores the subtree rooted at parent, so the
            // children land directly in folder. `--overwrite never` keeps existing files.
            var args = new List<string>
            {
                "restore", snapshot + ":" + parent,
                "--target", folder,
                "--verify",
                "--sparse",
                "--overwrite", "never"
            };
            // Each child becomes "/name" relative to its parent. For example, "/a/b/c.txt" becomes
            // "/c.txt".
            var children = sibling.Select(n => "/" + n.Path[(n.Path.LastIndexOf('/') + 1)..])
                .ToArray();
            // --include is a pattern option. A tracked path that happens to contain
            // restic's *, ? or [ wildcard must not broaden the restore.
            // Most selections only need a small flag list. Larger batches use
            // --include-file instead of relying on shell-specific or
            // platform-specific argv limits.
            if (children.Sum(p => p.Length + 32L) < 12_000 &&
                children.All(p => p.Length < 2000))
            {
                foreach (var path in children)
                {
                    args.Add("--include");
                    args.Add(FileVersionCatalog.LiteralPattern(path, false));
                }
                ResticClient.RequireSuccess(await restic.RunAsync(
                    job, repository, settings, args, ct));
            }
            else
            {
                // The include list goes into selection-work under the store directory. Ancestors
                // are checked for reparse points before the folder is created, and the file name
                // is a fresh GUID.
                var work = Path.Combine(store.DirectoryPath, "selection-work");
                PathSafety.NoReparseAncestors(work);
                Directory.CreateDirectory(work);
                var list = Path.Combine(work, "restore-" + Guid.NewGuid().ToString("N") + ".txt");
                try
                {
                    await File.WriteAllLinesAsync(list, children
                        .Select(p => FileVersionCatalog.LiteralPattern(p, true)), ct);
                    args.Add("--include-file");
                    args.Add(list);
                    ResticClient.RequireSuccess(await restic.RunAsync(
                        job, repository, settings, args, ct));
                }
                finally
                {
                    // The list is deleted whether the restore succeeds or throws.
                    File.Delete(list);
                }
            }
        }
        // A restore that wrote nothing leaves no destination folder, and that counts as failure
        // even if restic reported success.
        if (!Directory.Exists(destination))
        {
            throw new IOException("No restored files were produced. Check the selected path.");
        }
        // Each node must resolve inside destination. Folders must exist as folders. Every other
        // type must exist as a file, and "file" nodes must also match their listed size in bytes.
        foreach (var node in nodes ?? [])
        {
            var restored = Path.GetFullPath(Path.Combine(
                destination, node.Path.TrimStart('/').Replace('/', Path.DirectorySeparatorChar)));
            if (!PathSafety.Contains(destination, restored) ||
                (node.Type == "dir"
                    ? !Directory.Exists(restored)
                    : !File.Exists(restored) ||
                      (node.Type == "file" && new FileInfo(restored).Length != node.Size)))
            {
                throw new IOException(
                    "The selected item was not completely restored. No success was recorded and the destination was not published.");
            }
        }
    }
    public Task<VersionSearchResult> SearchVersionsAsync(string filename, string? jobId, CancellationToken token)
        => SearchAllAsync(filename, jobId, token);
    /// <summary>
    /// Accepts one bare file name of up to 260 characters with no slashes or control characters.
    /// Only local jobs with a protected password are searched, either all of them or just jobId.
    /// </summary>
    private async Task<VersionSearchResult> SearchAllAsync(string filename, string? jobId, CancellationToken token)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filename);
        if (filename.Length > 260 || filename.Contains('/') ||
            filename.Contains('\\') || filename.Any(char.IsControl))
        {
            throw new ArgumentException("Choose one file name without folders.");
        }
        var state = store.Read();
        var loaded = state.Jobs
            .Where(j => !j.IsCloud && j.ProtectedPassword.Length > 0 &&
                (jobId == null || j.Id == jobId))
            .ToArray();
        var versions = new List<FileVersion>();
        var unavailable = new List<SearchIssue>();
        foreach (var job in loaded)
        {
            try
            {
                // Each job's snapshot list and file catalog are read inside RepositoryOperation.
                // Matches are materialised there with ToList, while that operation is still
                // running.
                versions.AddRange(await RepositoryOperation(job.Id, async (j, path, settings, ct) =>
                    FindCatalogVersions(await ReadFileCatalog(j, path, settings,
                        await Snapshots(j, path, settings, ct), ct), j, filename, ct).ToList(), token));
            }
            catch (Exception ex) when (IsCatalogFailure(ex))
            {
                // Catalog failures are reported per job, so one unreadable repository does not
                // hide results from the others. Other exceptions still end the search.
                unavailable.Add(new SearchIssue(job.Name, ex.Message));
            }
        }
        return new VersionSearchResult(versions, unavailable);
    }
    /// <summary>
    /// Keeps files whose name contains filename, ignoring case; "rep" matches "Report.docx". It
    /// then groups the matches into versions with VersionCatalogPlanner. Each version carries its
    /// first occurrence's id and its last capture time.
    /// </summary>
    private static IEnumerable<FileVersion> FindCatalogVersions(
        IReadOnlyList<SnapshotFiles> catalog, BackupJob job, string filename,
        CancellationToken token)
    {
        var filtered = new List<SnapshotFiles>(catalog.Count);
        // Keyed by reference, so snapshots that share the same file dictionary instance are
        // filtered once and reuse one result.
        var filteredByRoute = new Dictionary<IReadOnlyDictionary<string, StoredFile>,
            IReadOnlyDictionary<string, StoredFile>>(ReferenceEqualityComparer.Instance);
        var selectedName = filename.AsSpan();
        foreach (var snapshot in catalog)
        {
            token.ThrowIfCancellationRequested();
            if (!filteredByRoute.TryGetValue(snapshot.Files, out var snapshotFiles))
            {
                var matched = new Dictionary<string, StoredFile>(StringComparer.Ordinal);
                foreach (var pair in snapshot.Files)
                {
                    token.ThrowIfCancellationRequested();
                    var file = pair.Value;
                    if (file.Type != "file" ||
                        !Path.GetFileName(file.Path.AsSpan()).Contains(
                            selectedName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    matched.Add(pair.Key, file);
                }
                filteredByRoute.Add(snapshot.Files, snapshotFiles = matched);
            }
            filtered.Add(new SnapshotFiles(snapshot.Snapshot, snapshotFiles));
        }
        return VersionCatalogPlanner.BuildGroups(filtered)
            .Select(group => new FileVersion(
                job.Id,
                job.Name,
                group.Occurrences[0].Id,
                group.LastCaptured,
                group.Path,
                group.Size));
    }
    /// <summary>
    /// An iterator: the JSON is parsed on first enumeration and the document stays alive until
    /// enumeration ends. A missing or non-numeric size becomes 0. A missing id becomes
    /// jobId:path@size, such as "j1:/a.txt@10". An id with no capture time gets
    /// DateTimeOffset.MinValue.
    /// </summary>
    public static IEnumerable<FileVersion> ParseSearch(
        string json, BackupJob job, IReadOnlyDictionary<string, DateTimeOffset> captured)
    {
        using var doc = JsonDocument.Parse(json);
        foreach (var f in doc.RootElement.GetProperty("matches").EnumerateArray())
        {
            var path = f.GetProperty("path").GetString()!;
            var size = f.TryGetProperty("size", out var s) && s.ValueKind == JsonValueKind.Number
                ? s.GetInt64() : 0L;
            var id = f.TryGetProperty("id", out var occurrence) &&
                occurrence.ValueKind == JsonValueKind.String
                ? occurrence.GetString()!
                : job.Id + ":" + path + "@" + size;
            yield return new FileVersion(job.Id, job.Name, id,
                captured.TryGetValue(id, out var backup) ? backup : DateTimeOffset.MinValue,
                path, size);
        }
    }
    public ShutdownQueueStatus? ShutdownStatus { get { lock (shutdownGate) return shutdownQueue?.Status; } }
    public int? ShutdownSecondsRemaining
    { get { lock (shutdownGate) return shutdownCountdown?.SecondsRemaining; } }
    /// <summary>
    /// True once TryBeginShutdownCountdown has taken the operation lease.
    /// </summary>
    public bool ShutdownPending { get { lock (shutdownGate) return shutdownLease != null; } }
    /// <summary>
    /// Builds the shutdown queue from jobs that are running, queued or due. It is refused during an
    /// update, while unpaused repository creation is queued, or when nothing qualifies. Arming
    /// again while a queue exists changes nothing in the store.
    /// </summary>
    public void ArmShutdown()
    {
        // Maintenance is asked to yield before shutdownGate is taken.
        YieldMaintenance();
        lock (shutdownGate)
        {
            if (UpdatePending) throw new InvalidOperationException("Wait for the update before arming shutdown.");
            var moment = store.Read();
            if (moment.Jobs.Any(j => j.PendingCreation != null && !j.Paused))
            {
                throw new InvalidOperationException(
                    "Wait for queued repository creation before arming shutdown.");
            }
            // The active job is passed only while a backup attempt is running.
            var jobs = ShutdownQueue.CurrentJobs(
                moment,
                activeBackupAttempt ? activeJobId : null, DateTimeOffset.UtcNow);
            foreach (var queued in jobs)
            {
                if (queued.Id == activeJobId && activeBackupManual)
                {
                    // The current automatic attempt may finish before the countdown
                    // reconciles it. Preserve the manual queue entry's completion
                    // rule so its tagged success is not mistaken for a scheduled run.
                    queued.RunRequested = true;
                }
            }
            if (jobs.Length == 0) throw new InvalidOperationException(
                "No backup jobs are running, queued or due. Run a job or resume the schedule before arming shutdown.");
            // The manual-run marking above has already been applied to the queued entries before
            // this early return.
            if (shutdownQueue != null) return;
            // Every queued job loses its RetryAfter, so it becomes eligible at once.
            store.Update(s =>
            {
                // Arming shutdown is an explicit run request, so it supersedes any
                // ordinary retry/deferral delay.
                foreach (var job in s.Jobs.Where(j => jobs.Any(x => x.Id == j.Id)))
                {
                    job.RetryAfter = null;
                }
            });
            shutdownQueue = new ShutdownQueue(jobs);
        }
        // Listeners are notified outside shutdownGate.
        Changed?.Invoke();
    }
    /// <summary>
    /// Disarms shutdown and releases any countdown lease. Listeners hear about it only if a queue
    /// existed.
    /// </summary>
    public void CancelShutdown()
    {
        bool changed;
        lock (shutdownGate)
        {
            changed = shutdownQueue != null;
            shutdownQueue = null;
            shutdownCountdown = null;
            shutdownLease?.Dispose();
            shutdownLease = null;
        }
        if (changed) Changed?.Invoke();
    }
    /// <summary>
    /// Starts the countdown only when the reconciled queue has nothing left and the operation lock
    /// is free right now. The lease then holds that lock until the shutdown is cancelled.
    /// </summary>
    public bool TryBeginShutdownCountdown()
    {
        lock (shutdownGate)
        {
            if (shutdownQueue == null || shutdownLease != null || UpdatePending)
                return false;
            shutdownQueue.Reconcile(store.Read(), activeJobId);
            if (shutdownQueue.Status.Remaining != 0 || !operation.Wait(0)) return false;
            shutdownLease = new UpdateLease(operation);
            shutdownCountdown = new ShutdownCountdown();
            return true;
        }
    }
    /// <summary>
    /// With no queue every job may run. Once armed, only jobs still pending in the queue may run.
    /// </summary>
    private bool ShutdownAllows(string id)
    {
        lock (shutdownGate)
        {
            return shutdownQueue?.ContainsPending(id) ?? true;
        }
    }
    private bool ShutdownQueued(string id)
    {
        lock (shutdownGate)
        {
            return shutdownQueue?.ContainsPending(id) ?? false;
        }
    }
    private bool ShutdownManual(string id)
    {
        lock (shutdownGate)
        {
            return shutdownQueue?.IsManual(id) ?? false;
        }
    }
    /// <summary>
    /// Failed attempts are given a retry time: RetryDelay while retries remain, otherwise 30
    /// minutes with a note in Detail. Jobs not pending in the queue are ignored.
    /// </summary>
    private void ShutdownAttemptFinished(string id, BackupAttemptOutcome outcome)
    {
        lock (shutdownGate)
        {
            if (shutdownQueue == null || !shutdownQueue.ContainsPending(id)) return;
            bool retry = shutdownQueue.CompleteAttempt(id, outcome);
            if (outcome == BackupAttemptOutcome.Failed)
            {
                ChangeJob(id, j =>
                {
                    j.RetryAfter = DateTimeOffset.UtcNow.Add(
                        retry ? ShutdownQueue.RetryDelay : TimeSpan.FromMinutes(30));
                    j.RunRequested = false;
                    if (!retry)
                    {
                        j.Detail += " Shutdown queue: retry limit reached; saved progress is retained.";
                    }
                });
            }
        }
    }
    /// <summary>
    /// Validates the new options, then changes the job under cloudConnectionGate and
    /// queueAdmissionGate, in that order. The stored state is re-read after locking, because the
    /// job may have become busy in the meantime.
    /// </summary>
    public void ChangeJobOptions(string id, BackupSchedule schedule, RetentionPolicy retention,
        long maximumFileBytes, long maximumStorageBytes, IEnumerable<string> excludes,
        bool useVss = false, string storageBudgetMode = "fixed",
        SecondaryFrequency? secondaryFrequency = null,
        IEnumerable<string>? sourcePaths = null)
    {
        var existing = Job(id);
        CheckNotDeleting(existing);
        schedule.Validate(); retention.Validate(); secondaryFrequency?.Validate(maximumFileBytes);
        ValidateSelection(schedule.EveryMinutes, maximumFileBytes, 0);
        // Only "fixed" and "available" budgets are accepted, and cloud jobs may only use "fixed".
        if (!new[] { "fixed", "available" }.Contains(storageBudgetMode) ||
            (Job(id).IsCloud && storageBudgetMode == "available"))
        {
            throw new ArgumentException("Choose a valid storage budget.");
        }
        if (retention.Mode == "automatic" && storageBudgetMode == "fixed" && maximumStorageBytes <= 0)
        {
            throw new ArgumentException("Automatic space management requires a storage limit.");
        }
        if (maximumStorageBytes < 0)
        {
            throw new ArgumentException("Choose a nonnegative storage limit.");
        }
        lock (cloudConnectionGate)
        {
        lock (queueAdmissionGate)
        {
            var live = Job(id);
            CheckNotDeleting(live);
            if (!JobSettingsEditable(live))
            {
                throw new InvalidOperationException(
                    "This job is in use. Wait for its operation to finish before changing settings.");
            }
            // Sources and exclusions are resolved against the job's current editing selection. Any
            // of them left out keep their stored values.
            var editing = EditingSelection(live);
            var (sources, patterns) = StoredSelection(
                editing, sourcePaths, excludes);
            var secondary = SecondaryFrequency.Normalize(
                secondaryFrequency ?? Job(id).SecondaryFrequency, schedule, schedule.EveryMinutes);
            secondary.ValidateFor(schedule, maximumFileBytes);
            ChangeJob(id, j =>
            {
                j.NextRunSources = null;
                // When timing changes, DriveAvailable schedules run MinimumDays after the last
                // primary success, or after the last success, or at once if neither exists. Other
                // modes use the next slot after now. Trigger-drive tracking is reset either way.
                bool timingChanged = !schedule.HasSameTiming(j.Schedule);
                if (timingChanged)
                {
                    j.Schedule = schedule;
                    j.NextRunUtc = schedule.Mode == "DriveAvailable"
                        ? (j.LastPrimarySuccess ?? j.LastSuccess) is { } last
                            ? last.AddDays(schedule.MinimumDays)
                            : DateTimeOffset.UtcNow
                        : schedule.NextAfter(DateTimeOffset.UtcNow);
                    j.TriggerDriveWasAvailable = null;
                    j.TriggerDrivePending = false;
                    observedTriggerDrives.TryRemove(id, out _);
                }
                j.Retention = retention;
                // Turning the secondary frequency on seeds its bookkeeping from the existing
                // success and scan times, leaving values already present.
                if (!j.SecondaryFrequency.Enabled && secondary.Enabled)
                {
                    j.LastPrimarySuccess ??= j.LastSuccess;
                    j.LastPrimarySourceScan ??= j.LastSourceScan;
                    j.LastLargeSourceScan ??= j.LastSourceScan;
                }
                bool sourceDrivenChange = !sources.SequenceEqual(j.Sources) ||
                    !patterns.SequenceEqual(j.Excludes);
                bool thresholdChanged = j.SecondaryFrequency.Enabled != secondary.Enabled ||
                    (secondary.Enabled && j.SecondaryFrequency.ThresholdBytes !=
                        secondary.ThresholdBytes);
                bool scheduleChanged = sourceDrivenChange || thresholdChanged;
                // The old cadence is normalised the same way as the new one. IntervalHours 2 with
                // no IntervalMinutes counts as 120 minutes.
                bool cadenceChanged = !secondary.HasSameCadence(SecondaryFrequency.Normalize(
                    j.SecondaryFrequency, j.Schedule,
                    j.IntervalMinutes ?? j.IntervalHours * 60));
                if (scheduleChanged)
                {
                    // A checkpoint belongs only to the source selection and
                    // threshold that produced its bounded prefix.
                    j.Checkpoint = null;
                    j.Timings.Clear();
                }
                if (sourceDrivenChange)
                {
                    j.Sources = sources;
                    j.LastSourceScan = null;
                    j.LastPrimarySourceScan = null;
                    j.LastLargeSourceScan = null;
                    j.RetryAfter = null;
                    j.LastAlert = null;
                    // Status is recomputed in order: Paused wins, then Queued for pending creation
                    // or a requested run, otherwise Ready.
                    j.Status = j.Paused
                        ? "Paused"
                        : j.PendingCreation != null || j.RunRequested
                            ? "Queued"
                            : "Ready";
                    j.Detail = "Sources and exclusions saved. The next backup uses this selection; earlier versions remain available.";
                }
                if (cadenceChanged || thresholdChanged)
                {
                    j.PrimaryRunsSinceLarge = 0;
                }
                j.NextLargeRunUtc = null;
                j.SecondaryFrequency = secondary;
                // A checkpoint is also dropped when VSS use, the per-file size limit or the
                // exclusions change, or when a nonzero snapshot limit is about to be reset to 0.
                if (j.UseVss != useVss || j.MaximumFileBytes != maximumFileBytes ||
                    j.MaximumSnapshotBytes != 0 ||
                    !j.Excludes.SequenceEqual(patterns))
                {
                    j.Checkpoint = null; j.Timings.Clear();
                }
                j.StorageBudgetMode = storageBudgetMode;
                j.UseVss = useVss; j.MaximumSnapshotBytes = 0;
                j.MaximumFileBytes = maximumFileBytes;
                j.MaximumStorageBytes = maximumStorageBytes;
                j.Excludes = patterns;
                if (j.HasObsoleteDriveWait(DateTimeOffset.UtcNow))
                {
                    j.ClearObsoleteDriveWait();
                }
            });
        }
        }
    }
}
