/*
 * Removes selected older file versions from a backup repository. Each affected snapshot is
 * rewritten to hold only the files it keeps, and the rewritten copy is checked before the
 * originals are forgotten and pruned. RemoveVersionsAsync drives the work from fields on
 * FileVersionRemoval that persist across calls. The helper classes hold the sets its predicates
 * read: VersionRemovalPlan holds the removed keys, known snapshot IDs and keep plans, and
 * RewrittenOriginalFilter adds the set of originals. The order is fixed: verify data, reject
 * protected versions, rewrite and confirm, recheck health, then forget and prune.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RENLAVO.Backup.Core;

public sealed partial class BackupEngine
{
    private sealed partial class FileVersionRemoval
    {
        public BackupEngine engine; public BackupJob job; public string repository; public AppSettings settings; public CancellationToken token;
        /// <summary>
        /// fullyVerified persists across calls, so the full data check runs once per instance.
        /// removed accumulates the count of keys taken out. catalog and groups are edited in place
        /// after a successful prune, so later calls see the new history.
        /// </summary>
        public bool fullyVerified; public long removed; public Snapshot newest; public List<SnapshotFiles> catalog; public List<FileVersionGroup> groups; public HashSet<string> protectedCopies;

        /// <summary>
        /// Any failed check throws IOException. Before forgetting starts, originals stay in place.
        /// During the forget loop, chunks already forgotten stay forgotten if a later chunk stops
        /// the run.
        /// </summary>
        internal async Task RemoveVersionsAsync(IReadOnlyCollection<FileVersionGroup> selected)
        {
            var versions = new VersionRemovalPlan();
            versions.removal = this;
            // An empty selection returns before any verification or repository command runs.
            if (selected.Count == 0)
            {
                return;
            }

            if (!fullyVerified)
            {
                engine.Status(job.Id, "Verifying", "Verifying all backup data before removing older file versions.");
                // The full data check runs before anything is touched. The flag then changes what
                // the health check after rewriting is asked to do.
                await engine.CheckRepositoryHealthAsync(job, repository, settings, true, token, true);
                fullyVerified = true;
                engine.RecordFullDataVerification(job.Id);
            }

            // Keys use ordinal comparison, so keys that differ only by case are distinct.
            versions.removing = selected.Select(VersionKey).ToHashSet(StringComparer.Ordinal);
            // An overlap with a single protected copy stops the whole run, not just that version.
            if (versions.removing.Overlaps(protectedCopies))
            {
                throw new IOException("The final saved copy of a file is protected. Cleanup was stopped.");
            }

            SnapshotFiles[] affected = catalog.Where(versions.ContainsRemovedVersion).ToArray();
            // If the newest snapshot holds any selected version, the run stops instead of
            // rewriting it.
            if (affected.Any(c => c.Snapshot.Id == newest.Id))
            {
                throw new IOException("The newest full backup is protected. Cleanup was stopped.");
            }

            // Each plan pairs an affected snapshot with its kept files, keyed by path.
            // ToDictionary throws if two kept files share a path.
            versions.plans = affected.Select(versions.KeepPlan).ToArray();
            foreach (var plan in versions.plans)
            {
                foreach (StoredFile file in plan.Keep.Values)
                {
                    // Every kept path passes through LiteralPath before any rewrite, so any
                    // exception it raises stops the run before the repository changes.
                    FileVersionCatalog.LiteralPath(file.Path);
                }
            }

            List<Snapshot> snapshots = await engine.Snapshots(job, repository, settings, token, false);
            // These IDs form the baseline. A snapshot absent from it later counts as created by a
            // rewrite.
            versions.initial = snapshots.Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
            // A catalog snapshot missing from the live list means the history moved after the
            // catalog was read.
            if (affected.Any(versions.IsUnknownEntry))
            {
                throw new IOException("Backup versions changed during cleanup. Cleanup was stopped.");
            }

            var rewritten = new List<(SnapshotFiles Original, SnapshotFiles Replacement)>();
            string workDir = Path.Combine(engine.store.DirectoryPath, "version-work");
            PathSafety.NoReparseAncestors(workDir);
            Directory.CreateDirectory(workDir);

            var scope = new RewrittenOriginalFilter();
            scope.plan = versions;
            var cursor = new RewriteProgress();
            cursor.originals = scope;
            for (cursor.planIndex = 0; cursor.planIndex < cursor.originals.plan.plans.Length; cursor.planIndex++)
            {
                var step = new PlanMatch();
                step.plan = cursor.originals.plan.plans[cursor.planIndex];
                token.ThrowIfCancellationRequested();
                engine.Status(job.Id, "Maintaining", $"Updating saved file history ({cursor.planIndex + 1} of {cursor.originals.plan.plans.Length}).");
                // A snapshot whose every file is removed gets no rewrite. Its null replacement
                // marks it to be forgotten outright.
                if (step.plan.Keep.Count == 0)
                {
                    rewritten.Add((step.plan.Snapshot, null));
                    continue;
                }

                // A fresh GUID name keeps each plan's list separate. The finally block deletes the
                // list even on failure or cancellation.
                string pathsFile = Path.Combine(workDir, Guid.NewGuid().ToString("N") + ".paths");
                try
                {
                    // UTF-8 is written without a byte-order mark and throws on invalid characters,
                    // so a path that cannot be encoded fails here and is not written altered.
                    await File.WriteAllLinesAsync(pathsFile, step.plan.Keep.Keys, new System.Text.UTF8Encoding(false, true), token);
                    ResticClient.RequireSuccess(await engine.restic.RunAsync(job, repository, settings, ["rewrite", "--dd-include-paths-file", pathsFile, step.plan.Snapshot.Snapshot.Id], token, cursor.ReadRewriteStatus));
                }
                finally
                {
                    if (File.Exists(pathsFile))
                    {
                        File.Delete(pathsFile);
                    }
                }

                List<Snapshot> after = await engine.Snapshots(job, repository, settings, token, false);
                // The original must still be listed after its rewrite; otherwise the run stops
                // before forgetting anything.
                if (!after.Any(step.IsPlanSnapshot))
                {
                    throw new IOException("A backup changed unexpectedly during version cleanup. Originals were not removed by RENLAVO Backup.");
                }

                Snapshot[] created = after.Where(cursor.originals.plan.IsNewSnapshot).ToArray();
                SnapshotFiles replacement = null;
                // Exactly one new snapshot with the original's time is taken as the replacement.
                // For example, with baseline {A,B} and live list {A,B,C} after rewriting A, C is
                // read if its time equals A's. Two or more new snapshots leave replacement null.
                if (created.Length == 1 && created[0].Time == step.plan.Snapshot.Snapshot.Time)
                {
                    List<SnapshotFiles> read = await engine.ReadFileCatalog(job, repository, settings, [created[0]], token);
                    replacement = read.Single();
                }
                else if (created.Length == 0)
                {
                    // With no new snapshot, candidates are filtered by IsRewrittenCopy against the
                    // original's ID. The first whose file count matches the keep plan and whose
                    // every file passes IsUnchanged is used.
                    var lineage = new RewrittenLineageMatch();
                    lineage.planMatch = step;
                    lineage.lineage = lineage.planMatch.plan.Snapshot.Snapshot.Id;
                    foreach (Snapshot candidate in after.Where(lineage.IsRewrittenCopy))
                    {
                        SnapshotFiles files = (await engine.ReadFileCatalog(job, repository, settings, [candidate], token)).Single();
                        if (files.Files.Count == lineage.planMatch.plan.Keep.Count && files.Files.All(lineage.planMatch.IsUnchanged))
                        {
                            replacement = files;
                            break;
                        }
                    }
                }

                if (replacement is null)
                {
                    throw new IOException("A replacement backup could not be identified. Original versions are kept.");
                }

                // This check is repeated whichever way the replacement was found: the count must
                // match the keep plan and no file may fail IsChanged.
                if (replacement.Files.Count != step.plan.Keep.Count || replacement.Files.Any(step.IsChanged))
                {
                    throw new IOException("Replacement file verification failed. Original versions are kept.");
                }

                // The verified replacement joins the baseline so the next plan does not count it
                // as newly created.
                cursor.originals.plan.initial.Add(replacement.Snapshot.Id);
                rewritten.Add((step.plan.Snapshot, replacement));
            }

            engine.Status(job.Id, "Maintaining", "Checking updated history before removing older versions.");
            // The data check flag is true only if no full data check ran earlier in this instance.
            // In that case the verification is recorded afterwards.
            await engine.CheckRepositoryHealthAsync(job, repository, settings, !fullyVerified, token, true);
            if (!fullyVerified)
            {
                engine.RecordFullDataVerification(job.Id);
            }

            fullyVerified = true;

            string[] originals = rewritten.Select(s => s.Original.Snapshot.Id).ToArray();
            scope.originalSet = originals.ToHashSet(StringComparer.Ordinal);
            // The history after removal is the untouched catalog plus the replacements,
            // deduplicated by snapshot ID.
            SnapshotFiles[] remaining = catalog.Where(scope.IsNotRewrittenOriginal)
                .Concat(rewritten.Where(s => s.Replacement is not null).Select(s => s.Replacement))
                .DistinctBy(c => c.Snapshot.Id)
                .ToArray();
            HashSet<string> keptVersions = remaining.SelectMany(c => c.Files.Values.Select(VersionKey)).ToHashSet(StringComparer.Ordinal);
            // Every protected version must survive in that history, and the newest snapshot must
            // not be among those forgotten.
            if (!protectedCopies.IsSubsetOf(keptVersions) || originals.Contains(newest.Id))
            {
                throw new IOException("The final saved copy of a file is protected. Cleanup was stopped.");
            }

            // Originals are forgotten 100 IDs per command, so 250 originals run as chunks of 100,
            // 100 and 50. Before each chunk the live list is reread and checked again.
            foreach (string[] chunk in originals.Chunk(100))
            {
                var check = new CurrentSnapshotFilter();
                List<Snapshot> present = await engine.Snapshots(job, repository, settings, token, false);
                check.current = present.Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
                if (!check.current.Contains(newest.Id) || remaining.Any(check.IsStaleSnapshot) || chunk.Any(check.IsStaleId))
                {
                    throw new IOException("Backup versions changed during cleanup. Cleanup was stopped.");
                }

                ResticClient.RequireSuccess(await engine.restic.RunAsync(job, repository, settings, new[] { "forget" }.Concat(chunk).ToArray(), token, null));
            }

            engine.Status(job.Id, "Maintaining", "Reclaiming storage from expired file versions.");
            // A max-unused value of zero asks prune to leave no unused data in the repository.
            ResticClient.RequireSuccess(await engine.restic.RunAsync(job, repository, settings, ["prune", "--max-unused", "0"], token, null));

            foreach ((SnapshotFiles Original, SnapshotFiles Replacement) entry in rewritten)
            {
                // The in-memory catalog changes only after prune succeeds. Each original is
                // dropped, and its replacement is added unless already present.
                catalog.RemoveAll(c => c.Snapshot.Id == entry.Original.Snapshot.Id);
                if (entry.Replacement is not null && !catalog.Any(c => c.Snapshot.Id == entry.Replacement.Snapshot.Id))
                {
                    catalog.Add(entry.Replacement);
                }
            }

            groups.RemoveAll(scope.plan.IsRemovedGroup);
            // This grows by the number of selected keys, not by the number of snapshots rewritten.
            removed += scope.plan.removing.Count;
        }
    }

    /// <summary>
    /// Writes a job summary in which each retained file has one saved version. Counts come from the
    /// removal's newest snapshot and the stored byte count from singleUsed.
    /// </summary>
    private sealed class SingleVersionResult
    {
        public long singleUsed;

        public BackupEngine.FileVersionRemoval removal;

        internal void Apply(BackupJob j)
        {
            j.StoredBytes = singleUsed;
            // Clears any earlier storage warning along with the new counts.
            j.StorageWarning = "";
            j.Status = "Protected";
            j.RetainedFileCount = removal.newest.Files;
            j.RetainedVersionCount = removal.newest.Files;
            j.Detail = $"Backup complete; {removal.newest.Files} files and {removal.newest.Files} saved file versions.";
        }
    }

    /// <summary>
    /// Holds reference counts and snapshot ID sets that its predicates read. references must
    /// contain every key passed to IsLastReference, because the indexer throws on a missing key.
    /// </summary>
    private sealed class RedundantSnapshotScan
    {
        public Dictionary<string, int> references;

        public HashSet<string> owned;

        public HashSet<string> redundantIds;

        public HashSet<string> removedIds;

        internal bool IsLastReference(string k)
        {
            // A count of one or less means no other holder of this key is counted.
            return references[k] <= 1;
        }

        internal bool IsNotOwned(SnapshotFiles c)
        {
            return !owned.Contains(c.Snapshot.Id);
        }

        internal bool IsNotRedundant(SnapshotFiles c)
        {
            return !redundantIds.Contains(c.Snapshot.Id);
        }

        internal bool IsRemoved(SnapshotFiles c)
        {
            return removedIds.Contains(c.Snapshot.Id);
        }
    }

    private sealed class PresentSnapshotFilter
    {
        public HashSet<string> present;

        internal bool IsMissing(string id)
        {
            return !present.Contains(id);
        }
    }

    private sealed class VersionRemovalPlan
    {
        public HashSet<string> removing;

        public HashSet<string> initial;

        public (SnapshotFiles Snapshot, Dictionary<string, StoredFile> Keep)[] plans;

        public BackupEngine.FileVersionRemoval removal;

        /// <summary>
        /// Both delegates are created on first use and cached, so repeated LINQ calls reuse one
        /// instance.
        /// </summary>
        public Func<StoredFile, bool> removedFilter;

        public Func<StoredFile, bool> keptFilter;

        internal bool ContainsRemovedVersion(SnapshotFiles c)
        {
            return c.Files.Values.Any(removedFilter ?? (removedFilter = IsRemovedFile));
        }

        internal bool IsRemovedFile(StoredFile f)
        {
            return removing.Contains(VersionKey(f));
        }

        internal (SnapshotFiles Snapshot, Dictionary<string, StoredFile> Keep) KeepPlan(SnapshotFiles c)
        {
            return (c, c.Files.Values.Where(keptFilter ?? (keptFilter = IsKeptFile)).ToDictionary(f => f.Path, StringComparer.Ordinal));
        }

        internal bool IsKeptFile(StoredFile f)
        {
            return !removing.Contains(VersionKey(f));
        }

        internal bool IsUnknownEntry(SnapshotFiles c)
        {
            // This and IsNewSnapshot test the same baseline: one takes catalog entries, the other
            // live snapshots.
            return !initial.Contains(c.Snapshot.Id);
        }

        internal bool IsNewSnapshot(Snapshot s)
        {
            return !initial.Contains(s.Id);
        }

        internal bool IsRemovedGroup(FileVersionGroup g)
        {
            return removing.Contains(VersionKey(g));
        }
    }

    private sealed class RewrittenOriginalFilter
    {
        /// <summary>
        /// This set is assigned only after every rewrite finishes, so IsNotRewrittenOriginal is
        /// usable only from that point.
        /// </summary>
        public HashSet<string> originalSet;

        public VersionRemovalPlan plan;

        internal bool IsNotRewrittenOriginal(SnapshotFiles c)
        {
            return !originalSet.Contains(c.Snapshot.Id);
        }
    }

    private sealed partial class RewriteProgress
    {
        /// <summary>
        /// The rewrite loop advances this field directly, and the same object's ReadRewriteStatus
        /// is passed to each rewrite command as its callback.
        /// </summary>
        public int planIndex;

        public RewrittenOriginalFilter originals;
    }
}
