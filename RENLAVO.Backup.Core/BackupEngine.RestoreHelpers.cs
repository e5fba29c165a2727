/*
 * Supports BackupEngine's restore, verification and snapshot-listing work with small classes that
 * hold the state and callbacks those operations need. SampleListingReader takes restic JSON
 * listing lines one at a time. It checks for a single matching snapshot header, then gathers the
 * direct child folders and small files of one folder, up to a node cap. FolderListing checks the
 * snapshot, runs restic ls on an absolute folder and drops the folder's own entry. RepositoryCheck
 * runs a health check, then updates the job and history, reporting failure and rethrowing on
 * error.
 */
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.IO.Compression;

namespace RENLAVO.Backup.Core;

public sealed partial class BackupEngine
{
    private sealed partial class SampleListingReader
    {
        /// <summary>
        /// Handles one JSON line from a restic listing. The snapshot record must come before any
        /// node, appear only once and carry the sample's snapshot id. A malformed record, or a node
        /// before the header, throws InvalidDataException.
        /// </summary>
        internal void ReadLine(string line)
        {
            // Checked on every line, so a cancelled budget stops the reader before it parses more
            // output.
            listingBudget.Token.ThrowIfCancellationRequested();
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("struct_type", out var type))
                throw new InvalidDataException("Recovery sample metadata is invalid.");
            if (type.GetString() == "snapshot")
            {
                // A second snapshot record fails here because header is already true.
                if (header || !root.TryGetProperty("id", out var id) || id.GetString() != sample.snapshot.Id)
                    throw new InvalidDataException("Recovery sample snapshot identity is invalid.");
                header = true;
                return;
            }
            if (type.GetString() != "node" || !header || !root.TryGetProperty("path", out var path)
                || path.GetString() is not { } value || !root.TryGetProperty("type", out var kind))
            {
                throw new InvalidDataException("Recovery sample metadata is invalid.");
            }
            // Every valid node counts toward the cap, including nodes outside the folder. With a
            // cap of 3, the fourth node sets capped, cancels the shared budget and throws to end
            // the listing.
            if (++sample.seen > MaintenanceSampleNodes)
            {
                capped = true;
                listingBudget.Cancel();
                throw new OperationCanceledException(listingBudget.Token);
            }
            // Only direct children of folder go further; the folder itself, unsupported paths and
            // deeper descendants return with no effect.
            if (value == folder || !SupportedRestorePath(value) || RestoreParent(value) != folder) return;
            var text = kind.GetString();
            if (text == "dir")
            {
                // A directory is queued under its PathKey for later listing, unless it was already
                // visited or the queue has reached the node cap.
                if (sample.pending.Count < MaintenanceSampleNodes && !sample.visited.Contains(value))
                    sample.pending.Enqueue(value, sample.PathKey(value));
                return;
            }
            // Only files with a readable size above zero and at most MaintenanceSampleFileBytes
            // become candidates. TryAdd keeps the first entry when a path repeats.
            if (text == "file" && root.TryGetProperty("size", out var size) && size.TryGetInt64(out var bytes)
                && bytes > 0 && bytes <= MaintenanceSampleFileBytes)
            {
                sample.candidates.TryAdd(value, new SnapshotFile(value, "file", bytes));
            }
        }
    }

    private sealed class FolderListing
    {
        public BackupEngine engine;
        public string snapshot;
        public string folder;
        public Func<SnapshotFile, bool> notFolder;
        public async Task<List<SnapshotFile>> ListAsync(BackupJob job, string path, AppSettings settings, CancellationToken ct)
        {
            // The snapshot is checked before the folder path is validated.
            await engine.CheckSnapshot(job, path, settings, snapshot, ct);
            // Relative paths and paths containing a newline are refused.
            if (!folder.StartsWith('/') || folder.Contains('\n')) throw new ArgumentException("Use the absolute snapshot path, beginning with /.");
            var result = await engine.restic.RunAsync(job, path, settings, ["ls", snapshot, folder], ct);
            ResticClient.RequireSuccess(result);
            var files = new List<SnapshotFile>();
            foreach (var line in result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                using var document = JsonDocument.Parse(line);
                var root = document.RootElement;
                // Records that are not nodes, such as the snapshot header, are skipped.
                if (root.TryGetProperty("struct_type", out var type) && type.GetString() == "node")
                    files.Add(new SnapshotFile(root.GetProperty("path").GetString()!, root.GetProperty("type").GetString()!, ResticClient.Number(root, "size")));
            }
            // notFolder falls back to IsNotFolder on first use and keeps it, so the listed
            // folder's own entry is removed from the result.
            return [.. files.Where(notFolder ??= IsNotFolder)];
        }
        /// <summary>
        /// Trailing slashes are ignored, so "/data/" and "/data" count as the same folder.
        /// </summary>
        internal bool IsNotFolder(SnapshotFile file) => file.Path.TrimEnd('/') != folder.TrimEnd('/');
    }

    private sealed class RepositoryCheck
    {
        public BackupEngine engine;
        public string id;
        public bool full;
        public Action<BackupJob> markVerified;
        /// <summary>
        /// Returns true on success. On any exception it reports Cancelled if ct was cancelled and
        /// Error otherwise, then rethrows.
        /// </summary>
        public async Task<bool> RunAsync(BackupJob job, string path, AppSettings settings, CancellationToken ct)
        {
            engine.Status(id, "Verifying", full ? "Reading and verifying all stored data." : "Checking repository structure.");
            try
            {
                await engine.CheckRepositoryHealthAsync(job, path, settings, full, ct, true);
                // The job update is built once and cached in markVerified. A job that has never
                // had a successful backup becomes Ready instead of Protected.
                engine.ChangeJob(id, markVerified ??= j =>
                {
                    j.LastVerified = DateTimeOffset.UtcNow;
                    if (full) j.LastFullCheck = DateTimeOffset.UtcNow;
                    j.Status = j.LastSuccess is null ? "Ready" : "Protected";
                    j.Detail = full ? "All stored data verified." : "Repository structure verified.";
                });
                engine.store.Record(id, job.Name, "Verification", "Success", full
                    ? "All repository data read and verified."
                    : "Repository structure verified; this does not read all file data.");
                return true;
            }
            catch (Exception error)
            {
                // CancellationToken.None lets the failure report finish even after ct has been
                // cancelled.
                await engine.ReportFailure(job, ct.IsCancellationRequested ? "Cancelled" : "Error", error.Message, CancellationToken.None);
                // Using throw; keeps the original exception and its stack trace.
                throw;
            }
        }
        internal void MarkVerified(BackupJob j)
        {
            j.LastVerified = DateTimeOffset.UtcNow;
            if (full) j.LastFullCheck = DateTimeOffset.UtcNow;
            j.Status = j.LastSuccess is null ? "Ready" : "Protected";
            j.Detail = full ? "All stored data verified." : "Repository structure verified.";
        }
    }

    private sealed class RestoreSafetyScan
    {
        public CancellationToken token;
        public object gate;
        public bool safe;
        public bool header;
        public Snapshot snapshot;
        public RestoreScope[] scopes;
        public HashSet<string> ancestors;
        public SnapshotFile[] present;
        /// <summary>
        /// An ancestor is missing when SnapshotContains finds no present path inside it.
        /// </summary>
        internal bool IsMissing(string ancestor) => !present.Any(root => SnapshotContains(ancestor, root.Path));
    }

    private sealed class ScopeMatch
    {
        public string current;
        /// <summary>
        /// CoversCurrent asks whether the scope contains current; InsideCurrent asks the reverse.
        /// </summary>
        internal bool CoversCurrent(RestoreScope scope) => SnapshotContains(scope.Path, current);
        internal bool InsideCurrent(RestoreScope scope) => SnapshotContains(current, scope.Path);
    }

    private sealed class TreeCollector
    {
        public RestoreCatalogWriter writer;
        public Action<string, ReadOnlyMemory<byte>, CancellationToken> addTree;
        internal void AddTree(string id, ReadOnlyMemory<byte> bytes, CancellationToken ct)
        {
            // A tree id the writer already holds is not parsed again.
            if (!writer.HasTree(id)) writer.PutTree(id, FileVersionCatalog.ParseTree(bytes, ct));
        }
    }

    private sealed class AccountRootUpdate
    {
        public string root;
        internal void Apply(BackupJob j) => j.RestoreAccountRoot = root;
    }

    private sealed class JobPickFilter
    {
        public string id;
        /// <summary>
        /// Picks with no Type never match, even when their JobId does.
        /// </summary>
        internal bool Matches(RestorePick p) => p.JobId == id && p.Type is not null;
    }

    private sealed class RestoreRun
    {
        public BackupEngine engine;
        public BackupJob job;
        public string repository;
        public AppSettings settings;
        public CancellationToken ct;
        public bool wholeSnapshot;
        public Func<SnapshotFile, string> targetOf;
        /// <summary>
        /// Restic progress lines are forwarded as Restoring progress for the job, and
        /// RequireSuccess throws if the run fails.
        /// </summary>
        public async Task RunAsync(IReadOnlyList<string> args) => ResticClient.RequireSuccess(
            await engine.restic.RunAsync(job, repository, settings, args, ct, ReportProgress));
        internal void ReportProgress(string line) => engine.OnProgress(job.Id, "Restoring", line);
        /// <summary>
        /// A whole-snapshot restore targets the node's own path; otherwise the target is
        /// RestoreParent of that path.
        /// </summary>
        internal string TargetOf(SnapshotFile n) => wholeSnapshot ? n.Path : RestoreParent(n.Path);
    }

    private sealed class JobFilter
    {
        public string jobId;
        public Func<BackupJob, bool> matches;
        /// <summary>
        /// Jobs still pending creation never match, and a null jobId matches every other job.
        /// </summary>
        internal bool Matches(BackupJob j) => j.PendingCreation is null && (jobId is null || j.Id == jobId);
    }
}
