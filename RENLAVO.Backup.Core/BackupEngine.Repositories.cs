/*
 * Runs restic commands against a job's repository and keeps the per-job restore catalogs and
 * restore status current. Foreground calls (listing snapshots or files, previewing retention,
 * verifying) go through RepositoryOperation, which takes the shared operation semaphore via
 * EnterForegroundAsync, checks that the repository identity matches the job and releases
 * everything in a finally block. MaintainRestoreCatalogsAsync is a background pass that takes
 * operation only when it is free and no foreground caller waits. It records its linked token in
 * catalogCancellation so EnterForegroundAsync or YieldCatalog can cancel it. Results go into
 * restoreObservations, which GetRestoreRepositories reads.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RENLAVO.Backup.Core;

public sealed partial class BackupEngine
{
    /// <summary>
    /// Runs one foreground action while holding operation. It throws at once when
    /// EnterForegroundAsync refuses entry, and it runs the action only after ValidateRepository has
    /// confirmed that the repository identity matches the job. The finally block clears the active
    /// state before releasing operation, then raises Changed so listeners see the idle state.
    /// </summary>
    async Task<T> RepositoryOperation<T>(string id, Func<BackupJob, string, AppSettings, CancellationToken, Task<T>> action, CancellationToken token)
    {
        // On a true result, operation is held, so the finally block below must release it exactly
        // once.
        if (!await EnterForegroundAsync(token)) throw new InvalidOperationException("Wait for the active backup operation to finish.");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            // The linked source is exposed through activeCancellation so the running operation can
            // be cancelled without cancelling the caller's own token.
            activeCancellation = linked; activeJobId = id;
            // The connection scope is disposed at the end of the try block, which is before the
            // finally block releases operation.
            using var _ = UseJobCloudConnection(id, out var job); Changed?.Invoke();
            var settings = store.Read().Settings;
            var path = await ValidateRepository(job, settings, linked.Token);
            return await action(job, path, settings, linked.Token);
        }
        finally
        {
            activeJobId = null;
            activeCancellation = null;
            operation.Release();
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Lists the snapshots tagged with job.Tag, newest first. With requireOwnership, a single
    /// listed snapshot whose tags array lacks the exact tag fails the whole call instead of being
    /// dropped.
    /// </summary>
    async Task<List<Snapshot>> Snapshots(BackupJob job, string path, AppSettings settings, CancellationToken token, bool requireOwnership = false)
    {
        var result = await restic.RunAsync(job, path, settings, ["snapshots", "--tag", job.Tag], token); ResticClient.RequireSuccess(result);
        using var document = JsonDocument.Parse(result.Output);
        // A JSON null root means there are no snapshots, and EnumerateArray would throw on a
        // non-array value.
        if (document.RootElement.ValueKind == JsonValueKind.Null)
            return [];
        if (requireOwnership && document.RootElement.EnumerateArray().Any(snapshot =>
                !snapshot.TryGetProperty("tags", out var tags) || tags.ValueKind != JsonValueKind.Array ||
                !tags.EnumerateArray().Any(tag => tag.ValueKind == JsonValueKind.String && tag.GetString() == job.Tag)))
            throw new InvalidDataException("A snapshot does not belong to this backup.");
        return document.RootElement.EnumerateArray().Select(x =>
        {
            var id = x.GetProperty("id").GetString()!;
            var time = x.GetProperty("time").GetDateTimeOffset();
            // A snapshot without a summary reports 0 files and 0 bytes.
            var files = x.TryGetProperty("summary", out var s) ? ResticClient.Number(s, "total_files_processed") : 0;
            var bytes = x.TryGetProperty("summary", out s) ? ResticClient.Number(s, "total_bytes_processed") : 0;
            var paths = x.GetProperty("paths").EnumerateArray().Select(p => p.GetString()!).ToArray(); var tree = x.TryGetProperty("tree", out var tr) ? tr.GetString()! : "";
            var rewrite = x.TryGetProperty("tags", out var rewriteTags) && rewriteTags.EnumerateArray().Any(t => t.GetString() == "rewrite");
            var original = x.TryGetProperty("original", out var origin) ? origin.GetString() ?? "" : "";
            // Untagged snapshots count as scope "all"; otherwise the scope is derived from every
            // tag string, with null tags read as empty.
            var scope = x.TryGetProperty("tags", out var scopeTags) ? BackupSelection.SnapshotScope(scopeTags.EnumerateArray().Select(t => t.GetString() ?? "")) : "all";
            // Only the snapshot whose id equals the job's last verified id is marked Verified.
            return new Snapshot(id, time, files, bytes, paths, tree, rewrite, original, scope) { Verified = id == job.LastVerifiedSnapshotId };
        }).OrderByDescending(x => x.Time).ToList();
    }

    /// <summary>
    /// The anchors \A and \z reject any extra character, including a trailing newline that $ would
    /// allow. A missing or null id becomes "" and fails the match, so the caller always gets 64
    /// lowercase hex characters or an exception.
    /// </summary>
    async Task<string> ReadRepositoryId(BackupJob job, string path, AppSettings settings, CancellationToken token)
    {
        var result = await restic.RunAsync(job, path, settings, ["cat", "config"], token); ResticClient.RequireSuccess(result);
        using var document = JsonDocument.Parse(result.Output);
        var id = document.RootElement.GetProperty("id").GetString() ?? "";
        return Regex.IsMatch(id, "\\A[a-f0-9]{64}\\z", RegexOptions.CultureInvariant) ? id : throw new InvalidDataException("The repository identity is invalid.");
    }

    /// <summary>
    /// Resolves the job's repository location and refuses it unless restic reports the identity
    /// stored in job.RepositoryId, so a different repository placed at the same location is never
    /// used.
    /// </summary>
    async Task<string> ValidateRepository(BackupJob job, AppSettings settings, CancellationToken token)
    {
        var path = job.IsCloud ? CloudService.Repository(job) : volumes.Resolve(job.Destination);
        if (!job.IsCloud) PathSafety.NoReparseAncestors(path);
        if (await ReadRepositoryId(job, path, settings, token) != job.RepositoryId)
            throw new IOException("This location contains a different repository.");
        return path;
    }

    /// <summary>
    /// Lists snapshots without the ownership check used by catalog refresh.
    /// </summary>
    public Task<List<Snapshot>> ListSnapshotsAsync(string id, CancellationToken token) => RepositoryOperation(id, (j,p,s,ct)=>Snapshots(j,p,s,ct), token);
    /// <summary>
    /// Accepts only a full 64-character id, not a prefix, and that id must appear among the
    /// snapshots tagged for this job.
    /// </summary>
    async Task<Snapshot> CheckSnapshot(BackupJob job, string path, AppSettings settings, string snapshot, CancellationToken token)
    {
        if (!Regex.IsMatch(snapshot, "\\A[a-f0-9]{64}\\z", RegexOptions.CultureInvariant)) throw new ArgumentException("Select an exact snapshot belonging to this job.");
        return (await Snapshots(job, path, settings, token)).SingleOrDefault(s => s.Id == snapshot) ?? throw new ArgumentException("Select an exact snapshot belonging to this job.");
    }

    /// <summary>
    /// Lists one folder of a snapshot from restic's newline-delimited JSON. Each parsed entry is
    /// fed to a SnapshotListingState, and any rejected entry or incomplete listing yields an empty
    /// list instead of a partial one.
    /// </summary>
    public Task<List<SnapshotFile>> ListFilesAsync(string id, string snapshot, string folder, CancellationToken token) => RepositoryOperation<List<SnapshotFile>>(id, async (job, path, settings, ct)=>
    {
        await CheckSnapshot(job, path, settings, snapshot, ct);
        var result = await restic.RunAsync(job, path, settings, ["ls", "--json", snapshot, folder], ct); ResticClient.RequireSuccess(result);
        var files = new List<SnapshotFile>(); SnapshotListingState state = new(); var root = folder == "/";
        // Fallback name for entries without a name property; for "/C/Users" it starts as "Users"
        // and then carries the last seen name forward.
        var name = root ? "" : folder.Split('/').Last();
        // Empty output yields no lines, so the placeholder header below sets offset 1 and the loop
        // never runs.
        var lines = result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var offset = 0;
        // Offset becomes 1 when the first line has struct_type "node" or lacks the struct_type
        // text entirely. Any other struct_type keeps offset 0, which is an error for a root
        // listing.
        using (var document = JsonDocument.Parse(lines.Length > 0 && lines[0].Contains("\"struct_type\"", StringComparison.Ordinal) ? lines[0] : "{\"struct_type\":\"node\"}"))
            if (document.RootElement.TryGetProperty("struct_type", out var first) && first.GetString() == "node") offset = 1;
            else if (root) throw new InvalidDataException("Restic did not identify the snapshot root.");
        for (var index = offset; index < lines.Length; index++)
        using (var document = JsonDocument.Parse(lines[index]))
        {
            var n = document.RootElement;
            name = n.TryGetProperty("name", out var nm) ? nm.GetString() ?? "" : name;
            var type = n.TryGetProperty("type", out var t) ? t.GetString() ?? "" : "";
            var entryPath = n.TryGetProperty("path", out var p) ? p.GetString() : null;
            // A single rejected entry discards the whole listing.
            if (!state.Process(type, name, entryPath)) return [];
            if (root && type == "dir" && entryPath is null) continue;
            // Stops at the first directory outside the folder. For "/C/Users", a directory at
            // "/C/Windows" or "/C/UsersX" ends the loop, because containment needs a "/" after the
            // parent.
            if (!root && type == "dir" && entryPath is not null && !SnapshotContains(folder, entryPath)) break;
        }
        if (!state.IsCompleteFor(folder)) return [];
        return state.Separate(root);
    }, token);

    /// <summary>
    /// Returns restic's output as unparsed text.
    /// </summary>
    public Task<string> PreviewRetentionAsync(string id, CancellationToken token) => RepositoryOperation(id, async (job,path,settings,ct)=>
    { var result = await restic.RunAsync(job, path, settings, ResticClient.RetentionArguments(job, true), ct); ResticClient.RequireSuccess(result); return result.Output; }, token);
    /// <summary>
    /// Returns true or throws through RequireSuccess; it never returns false. Full mode adds
    /// --read-data.
    /// </summary>
    public Task<bool> VerifyAsync(string id, bool full, CancellationToken token) => RepositoryOperation(id, async (job,path,settings,ct)=>
    { ResticClient.RequireSuccess(await restic.RunAsync(job, path, settings, ["--no-lock", "check", ..(full ? new[] { "--read-data" } : Array.Empty<string>())], ct)); return true; }, token);

    /// <summary>
    /// Ordinal containment with a separator check: "/C/a" contains "/C/a" and "/C/a/b" but not
    /// "/C/ab".
    /// </summary>
    static bool SnapshotContains(string parent, string child) =>
        child == parent || child.StartsWith(parent + "/", StringComparison.Ordinal);

    /// <summary>
    /// Accepts "/X" or "/X/…" where X is an ASCII letter. Every segment must be non-empty, must not
    /// be "." or "..", must not end in a dot or space, and must not contain control characters or
    /// characters that Windows forbids in file names. A trailing slash creates an empty segment and
    /// is rejected, "/CD/x" fails the path[2] check, and "/C/a." fails on the trailing dot.
    /// </summary>
    static bool SupportedRestorePath(string path)
    {
        if (path.Length < 2 || path[0] != '/' || path.Split('/').Skip(1).Any(part =>
                part.Length == 0 || part is "." or ".." || part.EndsWith('.') || part.EndsWith(' ') ||
                part.Any(c => char.IsControl(c) || c is '"' or '*' or ':' or '<' or '>' or '?' or '\\' or '|')))
            return false;
        return path.Length == 2 ? char.IsAsciiLetter(path[1]) : path[2] == '/' && char.IsAsciiLetter(path[1]);
    }

    /// <summary>
    /// Turns the snapshot's drive-letter source paths into restic-style roots and streams a listing
    /// of the snapshot to confirm that each root exists as a directory. Null means a full restore
    /// cannot be derived; otherwise it returns the root nodes found.
    /// </summary>
    async Task<IReadOnlyList<SnapshotFile>?> FullRestoreRoots(BackupJob job, string repository, AppSettings settings, Snapshot snapshot, CancellationToken token)
    {
        List<string> roots = [];
        foreach (var sourcePath in snapshot.Paths)
        {
            // Needs at least "X:\" plus one character, so a bare drive root such as "C:\" returns
            // null.
            if (sourcePath is null || sourcePath.Length < 4 || !char.IsAsciiLetter(sourcePath[0]) ||
                sourcePath[1] != ':' || sourcePath[2] is not ('/' or '\\'))
                return null;
            // "C:\Users\me\" becomes "/C" + "/Users/me/" and is trimmed to "/C/Users/me".
            var normalized = "/" + sourcePath[0] + sourcePath[2..].Replace('\\', '/').TrimEnd('/');
            if (normalized.Length <= 2 || !SupportedRestorePath(normalized))
                return null;
            // Keeps only the outermost roots. Given "/C/a/b" and then "/C/a", the list ends as
            // ["/C/a"], and later nested paths are skipped.
            if (!roots.Any(root => SnapshotContains(root, normalized)))
            {
                roots.RemoveAll(root => SnapshotContains(normalized, root));
                roots.Add(normalized);
            }
        }

        // A snapshot with no paths produces no roots.
        if (roots.Count == 0) return null;
        var scopes = roots.Select(root => new RestoreScope(root)).ToArray();
        HashSet<string> ancestors = new(StringComparer.Ordinal);
        // The line callback updates scopes, ancestors and both flags under gate.
        object gate = new();
        bool safe = true, header = false;
        ResticClient.RequireSuccess(await restic.RunAsync(job, repository, settings, ["ls", snapshot.Id], token, line =>
        {
            if (string.IsNullOrEmpty(line)) return;
            using var document = JsonDocument.Parse(line);
            var node = document.RootElement;
            // Lines carrying struct_type act only as headers: "node" records that a header was
            // seen, and any other value fails the result.
            if (node.TryGetProperty("struct_type", out _))
            {
                if (node.GetProperty("struct_type").GetString() == "node") header = true;
                else safe = false;
                return;
            }
            var type = node.TryGetProperty("type", out var typeProperty) ? typeProperty.GetString() ?? "" : "";
            var path = node.TryGetProperty("path", out var pathProperty) ? pathProperty.GetString() : null;
            var name = node.TryGetProperty("name", out var nameProperty) ? nameProperty.GetString() ?? "" : "";
            lock (gate)
            {
                // A file, link or mount at any existing ancestor would change what the spelled path reaches.
                if (path is not null && type != "dir" && scopes.Any(scope => scope.RelativePath is not null &&
                        scope.RelativePath != path && SnapshotContains(path, scope.RelativePath))) safe = false;
                // Scopes are replaced through a with-expression, so the array slot is reassigned
                // instead of the local copy being mutated.
                foreach (var index in scopes.Index())
                {
                    var scope = index.Item;
                    if (type == "dir" && path is not null && path == scope.RelativePath)
                        scopes[index.Index] = scope with { Root = new SnapshotFile(path, type, 0) };
                    else if (scope.RelativeContains(path, type))
                    {
                        scope.MarkRestorableDescendant(path);
                        if (scope.RelativePath is not null && SnapshotContains(path, scope.RelativePath) && scope.RelativePath != path)
                            ancestors.Add(path);
                    }
                }
            }
        }));

        // Fails when a bad header appeared, no header appeared, or a scope has descendants but
        // either no root or a file as its root.
        if (!safe || !header ||
            scopes.Any(scope => scope.Root is null && scope.HasDescendants || scope.Root?.Type == "file" && scope.HasDescendants))
            return null;
        var present = scopes.Where(scope => scope.Root is not null).Select(scope => scope.Root!).ToArray();
        // Also fails when a recorded ancestor path contains any root, or when no root was found at
        // all.
        return present.Length == 0 || ancestors.Any(path => roots.Any(root => SnapshotContains(path, root)))
            ? null : present;
    }

    /// <summary>
    /// Adds a disabled, recovery-only job for an existing repository. It waits on operation
    /// directly, so unlike EnterForegroundAsync it neither cancels background work nor checks
    /// foregroundWaiting.
    /// </summary>
    public async Task<BackupJob> RecoverRepositoryAsync(string name, string path, string password, CancellationToken token, string cloudConnectionId = "")
    {
        await operation.WaitAsync(token);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            activeCancellation = linked;
            using var use = UseCloudConnection(cloudConnectionId); Changed?.Invoke();
            var job = new BackupJob { Name = name, ProtectedPassword = SecretProtection.Protect(password), Enabled = false, Status = "Recovery only", Detail = "Existing repository connected for browsing and verified restore." };
            if (cloudConnectionId.Length > 0)
            {
                // The connection must exist and be enabled, and the folder passes
                // CloudService.ValidateFolder before the repository path is derived from it.
                var connection = store.Read().CloudConnections.SingleOrDefault(c => c.Id == cloudConnectionId && c.Enabled) ?? throw new ArgumentException("Choose an enabled cloud connection.");
                job.CloudConnectionId = connection.Id; job.CloudFolder = CloudService.ValidateFolder(path);
                job.Destination.DriveLabel = connection.Name; path = CloudService.Repository(job);
            }
            else
            {
                PathSafety.NoReparseAncestors(path);
                // A local location must already hold a config file before restic is run against
                // it.
                if (!File.Exists(Path.Combine(path, "config"))) throw new ArgumentException("Choose an existing RENLAVO Backup repository.");
                job.Destination = volumes.Capture(path);
            }
            job.DetectedIcon = job.IsCloud ? "cloud" : DestinationIcons.Detect(path) ?? "drive"; job.Icon = job.DetectedIcon;
            var settings = store.Read().Settings;
            job.RepositoryId = await ReadRepositoryId(job, path, settings, linked.Token);
            // Lists every snapshot without a tag filter, because the job tag is still unknown at
            // this point.
            var result = await restic.RunAsync(job, path, settings, ["snapshots"], linked.Token);
            ResticClient.RequireSuccess(result);
            using var document = JsonDocument.Parse(result.Output);
            // A non-array root produces no identifiers and fails the single-job check below.
            var identifiers = document.RootElement.ValueKind == JsonValueKind.Array
                ? document.RootElement.EnumerateArray().Where(s => s.TryGetProperty("tags", out _))
                    .SelectMany(s => s.GetProperty("tags").EnumerateArray()).Select(t => t.GetString() ?? "")
                    .Where(t => Regex.IsMatch(t, "\\Add-backup:[a-f0-9]{32}\\z", RegexOptions.CultureInvariant)).Distinct().ToArray()
                : [];
            // Exactly one distinct "dd-backup:" tag followed by 32 lowercase hex characters must
            // appear. No such tag, or two different ones, is refused.
            if (identifiers.Length != 1)
                throw new IOException("This repository must contain snapshots from exactly one RENLAVO Backup job. Use the bundled Restic CLI for other repository layouts.");
            // The job id is the 32-character hex suffix of that tag.
            job.Id = identifiers[0]["dd-backup:".Length..];
            if (store.Read().Jobs.Any(j => j.Id == job.Id || j.RepositoryId == job.RepositoryId)) throw new ArgumentException("This repository is already connected.");
            // The last cancellation check; once store.Update runs, the job is persisted.
            linked.Token.ThrowIfCancellationRequested();
            store.Update(s => s.Jobs.Add(job)); Changed?.Invoke();
            return job;
        }
        finally
        {
            activeCancellation = null;
            operation.Release();
            Changed?.Invoke();
        }
    }

    public event Action? RestoreCatalogChanged;
    public event Action? RestoreCatalogRefreshRequested;

    /// <summary>
    /// Read under the same lock that sets and clears catalogCancellation.
    /// </summary>
    bool IsCatalogRunning { get { lock (catalogLeaseGate) return catalogCancellation is not null; } }

    /// <summary>
    /// Builds the restore list from stored jobs, skipping jobs still pending creation and jobs
    /// whose repository was last seen with no snapshots.
    /// </summary>
    public IReadOnlyList<RestoreRepositoryInfo> GetRestoreRepositories()
    {
        var state = store.Read();
        return [.. state.Jobs.Where(job => job.PendingCreation is null && !job.NoRestoreCopiesConfirmed).Select(job =>
        {
            // A cloud job without a connected account shows OfflineCloud whatever was last
            // observed; other jobs show the stored observation, or Waiting if none exists.
            var observed = job.IsCloud && FindConnectedAccount(state, job) is null ? OfflineCloud
                : restoreObservations.GetValueOrDefault(job.Id, Waiting);
            // A failed verification raises health to Error only when the current health orders
            // below both Error and Offline, so an Offline status stays Offline.
            if (job.RestoreVerificationFailed && observed.Health is < RestoreRepositoryHealth.Error and < RestoreRepositoryHealth.Offline)
                observed = new RestoreObservation(RestoreRepositoryHealth.Error, "Repository verification failed.");
            return new RestoreRepositoryInfo(job, observed.Health, observed.Message, observed.CanRestore);
        })];
    }

    /// <summary>
    /// Disconnecting clears ProtectedConfigPassword, so a disconnected account no longer matches
    /// here.
    /// </summary>
    static CloudConnection? FindConnectedAccount(AppState state, BackupJob job) => state.CloudConnections
        .FirstOrDefault(account => account.Id == job.CloudConnectionId && account.Enabled &&
            !string.IsNullOrEmpty(account.ProtectedConfigPassword));

    public async Task<CloudQuota> ReadCloudQuotaAsync(string id, CancellationToken token)
    {
        if (cloud is null) throw new IOException("Cloud storage is not configured.");
        // The connection scope stays held for the duration of the quota query; operation is not
        // taken.
        using var _ = UseCloudConnection(id);
        return await cloud.GetQuotaAsync(id, token);
    }

    /// <summary>Removes the saved sign-in only; backup jobs and cloud files are kept for a later reconnection.</summary>
    public void DisconnectCloudConnection(string id)
    {
        // The in-use check, the config deletion and the store update all run under
        // cloudConnectionGate. Changed is raised only after the lock is released.
        lock (cloudConnectionGate)
        {
            CheckConnectionManagementAvailable();
            if (cloudConnectionUsers.ContainsKey(id))
                throw new InvalidOperationException("Job pending. This connection is in use; wait for its operation to finish.");
            if (cloud is null) throw new IOException("Cloud storage is not configured.");
            var config = cloud.ConfigPath(id);
            PathSafety.NoReparseAncestors(config);
            File.Delete(config);
            store.Update(s =>
            {
                var connection = s.CloudConnections.Single(c => c.Id == id);
                connection.Enabled = false; connection.ProtectedConfigPassword = ""; connection.Status = "Not connected";
            });
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Checks that the repository exists and has the job's identity, then refreshes the catalog for
    /// snapshots it is missing. Only a full pass reaches Commit; a restic or data error returns
    /// CatalogWarning while keeping any presence change.
    /// </summary>
    async Task<(RestoreObservation Observed, bool Changed)> RefreshRestoreCatalog(BackupJob job, string? path, CloudConnection? connection, CancellationToken token)
    {
        var settings = store.Read().Settings;
        // A null path occurs only for cloud jobs, whose path is derived here.
        path ??= CloudService.Repository(job);
        if (!job.IsCloud && LocalDirectoryAbsent(path)) return (OfflineDrive, false);
        try { if (await ReadRepositoryId(job, path, settings, token) != job.RepositoryId) return (InvalidRepository, false); }
        catch (ResticException) { return (Unreadable, false); }
        // Ownership is required, so a snapshot without the job tag fails the refresh instead of
        // entering the catalog.
        var snapshots = await Snapshots(job, path, settings, token, true);
        var changed = SetRestorePresence(job, snapshots.Count == 0);
        try
        {
            using var writer = RestoreCatalog.BeginRefresh(job, snapshots, token);
            // Roots are sent in batches of 128; for example, 300 missing roots make three restic
            // runs of 128, 128 and 44.
            foreach (var roots in writer.MissingRoots.Chunk(128))
            {
                using var stream = new TreeCatalogStream(new TreeCollector { writer = writer }.AddTree, roots, token);
                ResticClient.RequireSuccess(await restic.RunAsync(job, path, settings, ["cat", "dd-tree-stream", string.Join(',', roots)], token, stream.ReadLine));
                // Called once per batch after restic exits successfully.
                stream.Complete();
            }
            changed |= writer.HasChanges;
            writer.Commit();
        }
        catch (Exception ex) when (ex is ResticException or InvalidDataException) { return (CatalogWarning, changed); }
        // Restore is offered only when at least one snapshot exists.
        return (new(RestoreRepositoryHealth.Available, snapshots.Count == 0 ? "No backup versions are stored yet." : "Ready to restore.", snapshots.Count > 0), changed);
    }

    /// <summary>
    /// Skips the event when nothing changed and the observation equals the stored one by value; a
    /// true changed flag forces the event.
    /// </summary>
    void PublishRestoreStatus(string id, RestoreObservation observed, bool changed = false)
    {
        if (!changed && restoreObservations.TryGetValue(id, out var previous) && previous == observed) return;
        restoreObservations[id] = observed;
        RestoreCatalogChanged?.Invoke();
    }

    void YieldCatalog()
    {
        lock (catalogLeaseGate)
        {
            // Copied under the lock so the source cannot be cleared between the check and Cancel.
            var cancellation = catalogCancellation;
            if (cancellation is not null) cancellation.Cancel();
        }
    }

    /// <summary>
    /// Grants foreground access to operation, or returns false when a maintenance installer is
    /// active or another foreground caller is already waiting. If background work holds operation,
    /// it cancels that work and waits. Waiting starts inside the lock but is awaited outside it.
    /// </summary>
    async Task<bool> EnterForegroundAsync(CancellationToken token)
    {
        Task wait;
        lock (catalogLeaseGate)
        {
            token.ThrowIfCancellationRequested();
            if (store.HasActiveMaintenanceInstaller) return false;
            // FIFO order is authoritative: a newer caller may not pass an older waiter.
            if (foregroundWaiting) return false;
            var catalog = catalogCancellation;
            var maintenance = maintenanceCancellation;
            var preparation = machineUpdatePreparation;
            // With no background work, the semaphore is tried without waiting, so a busy
            // foreground holder yields false.
            if (catalog is null && maintenance is null && preparation is null) return operation.Wait(0, token);
            catalog?.Cancel();
            maintenance?.Cancel();
            preparation?.Cancel();
            // MaintainRestoreCatalogsAsync checks this flag, so a catalog pass cannot take
            // operation back before this caller gets it.
            foregroundWaiting = true;
            wait = operation.WaitAsync(token);
        }
        try
        {
            await wait;
            return true;
        }
        finally
        {
            // Cleared even when the wait is cancelled, so later callers are not refused forever.
            lock (catalogLeaseGate) foregroundWaiting = false;
        }
    }

    /// <summary>
    /// Refreshes each job's catalog once per pass, with catalogPass keeping passes from
    /// overlapping. A job is skipped while its recorded check is still valid: for example, an
    /// Available refresh at 10:00 holds until 10:15 unless a key field such as LastSnapshotId
    /// changes or force is set.
    /// </summary>
    public async Task MaintainRestoreCatalogsAsync(CancellationToken token, bool force = false)
    {
        await MaintainAutomaticAssessmentAsync(token);
        if (UpdatePending || ShutdownPending || !catalogPass.Wait(0, token)) return;
        try
        {
            var state = store.Read();
            foreach (var job in state.Jobs.Where(j => j.PendingCreation is null))
            {
                token.ThrowIfCancellationRequested();
                if (UpdatePending || ShutdownPending) return;
                var connection = FindConnectedAccount(state, job);
                string? path = null;
                if (job.IsCloud)
                {
                    if (cloud is null || connection is null)
                    { restoreChecks.TryRemove(job.Id, out _); PublishRestoreStatus(job.Id, OfflineCloud, false); continue; }
                }
                else
                {
                    try { path = volumes.Resolve(job.Destination); }
                    catch (MissingDriveException) { restoreChecks.TryRemove(job.Id, out _); PublishRestoreStatus(job.Id, OfflineDrive, false); continue; }
                    catch (Exception ex) when (IsCatalogFailure(ex))
                    { restoreChecks.TryRemove(job.Id, out _); PublishRestoreStatus(job.Id, new(RestoreRepositoryHealth.Warning, "The backup drive could not be read."), false); continue; }
                }

                var now = DateTimeOffset.UtcNow;
                CatalogCheck key = new(job.CloudConnectionId, job.LastSuccess, job.LastSnapshotId,
                    job.LastVerified, job.RestoreVerificationFailed, job.StorageWarning, now);
                // The stored key's Next is replaced by now before comparing, so only the job
                // fields decide equality.
                if (!force && restoreChecks.TryGetValue(job.Id, out var checkedAt) && checkedAt.Next > now && checkedAt with { Next = now } == key)
                    continue;
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
                lock (catalogLeaseGate)
                {
                    // A restore that has taken the repository owns it; the catalog never waits in its place.
                    if (UpdatePending || ShutdownPending || foregroundWaiting || !operation.Wait(0, token)) return;
                    catalogCancellation = linked;
                }
                try
                {
                    activeCancellation = linked;
                    // Uses the current stored job, and skips it if its cloud connection changed or
                    // disconnected since the state was read.
                    using var _ = UseJobCloudConnection(job.Id, out var current);
                    if (current.IsCloud && (current.CloudConnectionId != job.CloudConnectionId ||
                        FindConnectedAccount(store.Read(), current) is null)) continue;
                    if (current.IsCloud) Changed?.Invoke();
                    var (observed, changed) = await RefreshRestoreCatalog(current, path, connection, linked.Token);
                    PublishRestoreStatus(current.Id, observed, changed);
                    // Errors, offline states and catalog warnings retry after 2 minutes; all other
                    // results wait 15 minutes.
                    var retry = observed.Health is RestoreRepositoryHealth.Error or RestoreRepositoryHealth.Offline || observed == CatalogWarning
                        ? TimeSpan.FromMinutes(2) : TimeSpan.FromMinutes(15);
                    restoreChecks[current.Id] = key with { Next = DateTimeOffset.UtcNow + retry };
                }
                catch (OperationCanceledException) when (linked.IsCancellationRequested)
                { token.ThrowIfCancellationRequested(); return; }
                catch (MissingDriveException)
                { restoreChecks.TryRemove(job.Id, out _); PublishRestoreStatus(job.Id, OfflineDrive, false); continue; }
                catch (Exception ex) when (IsCatalogFailure(ex))
                {
                    PublishRestoreStatus(job.Id, new(RestoreRepositoryHealth.Warning,
                        job.IsCloud ? "The cloud service could not be reached." : "The backup drive could not be read."), false);
                    restoreChecks[job.Id] = key with { Next = DateTimeOffset.UtcNow.AddMinutes(2) }; continue;
                }
                finally
                {
                    activeCancellation = null;
                    // Cleared and released under catalogLeaseGate so EnterForegroundAsync never
                    // sees a lease without its holder. This runs on continue as well.
                    lock (catalogLeaseGate) { catalogCancellation = null; operation.Release(); }
                    if (job.IsCloud) Changed?.Invoke();
                }
            }
        }
        finally { catalogPass.Release(); }
    }

    /// <summary>
    /// Exceptions listed here are recorded as per-job warnings; any other type, including
    /// cancellation, leaves the pass.
    /// </summary>
    static bool IsCatalogFailure(Exception ex) => ex is IOException or InvalidDataException or UnauthorizedAccessException or
        JsonException or InvalidOperationException or ArgumentException or FormatException or System.Security.Cryptography.CryptographicException or
        System.ComponentModel.Win32Exception or KeyNotFoundException or OverflowException;

    /// <summary>
    /// True only when the path or a parent is not found. An existing non-directory throws
    /// InvalidDataException, and other errors propagate.
    /// </summary>
    static bool LocalDirectoryAbsent(string path)
    {
        try
        {
            if (!File.GetAttributes(path).HasFlag(FileAttributes.Directory))
                throw new InvalidDataException("The repository location is not a directory.");
            return false;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return true; }
    }

    bool SetRestorePresence(BackupJob job, bool empty)
    {
        // Compares against the stored job instead of the passed copy, and writes only when the
        // value differs; the result reports whether a write happened.
        if (Job(job.Id).NoRestoreCopiesConfirmed == empty) return false;
        ChangeJob(job.Id, current => current.NoRestoreCopiesConfirmed = empty); return true;
    }
}
