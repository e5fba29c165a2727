using System.Security.Cryptography;
using System.Text.Json;

namespace RENLAVO.Backup.Core;

public sealed partial class BackupEngine
{
    private sealed partial class bv
    {
        public BackupEngine cgw; public BackupJob job; public string repository; public AppSettings settings; public CancellationToken token;
        public bool fullyVerified; public long removed; public Snapshot newest; public List<SnapshotFiles> catalog; public List<FileVersionGroup> groups; public HashSet<string> protectedCopies;

        internal async Task RemoveVersionsAsync(IReadOnlyCollection<FileVersionGroup> selected)
        {
            var versions = new cb();
            versions.chy = this;
            if (selected.Count == 0)
            {
                return;
            }

            if (!fullyVerified)
            {
                cgw.Status(job.Id, "Verifying", "Verifying all backup data before removing older file versions.");
                await cgw.CheckRepositoryHealthAsync(job, repository, settings, true, token, true);
                fullyVerified = true;
                cgw.RecordFullDataVerification(job.Id);
            }

            versions.removing = selected.Select(VersionKey).ToHashSet(StringComparer.Ordinal);
            if (versions.removing.Overlaps(protectedCopies))
            {
                throw new IOException("The final saved copy of a file is protected. Cleanup was stopped.");
            }

            SnapshotFiles[] affected = catalog.Where(versions.cic).ToArray();
            if (affected.Any(c => c.Snapshot.Id == newest.Id))
            {
                throw new IOException("The newest full backup is protected. Cleanup was stopped.");
            }

            versions.plans = affected.Select(versions.cie).ToArray();
            foreach (var plan in versions.plans)
            {
                foreach (StoredFile file in plan.Keep.Values)
                {
                    FileVersionCatalog.LiteralPath(file.Path);
                }
            }

            List<Snapshot> snapshots = await cgw.Snapshots(job, repository, settings, token, false);
            versions.initial = snapshots.Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
            if (affected.Any(versions.cig))
            {
                throw new IOException("Backup versions changed during cleanup. Cleanup was stopped.");
            }

            var rewritten = new List<(SnapshotFiles Original, SnapshotFiles Replacement)>();
            string workDir = Path.Combine(cgw.store.DirectoryPath, "version-work");
            PathSafety.NoReparseAncestors(workDir);
            Directory.CreateDirectory(workDir);

            var scope = new cc();
            scope.cij = versions;
            var cursor = new cd();
            cursor.cil = scope;
            for (cursor.planIndex = 0; cursor.planIndex < cursor.cil.cij.plans.Length; cursor.planIndex++)
            {
                var step = new PlanMatch();
                step.plan = cursor.cil.cij.plans[cursor.planIndex];
                token.ThrowIfCancellationRequested();
                cgw.Status(job.Id, "Maintaining", $"Updating saved file history ({cursor.planIndex + 1} of {cursor.cil.cij.plans.Length}).");
                if (step.plan.Keep.Count == 0)
                {
                    rewritten.Add((step.plan.Snapshot, null));
                    continue;
                }

                string pathsFile = Path.Combine(workDir, Guid.NewGuid().ToString("N") + ".paths");
                try
                {
                    await File.WriteAllLinesAsync(pathsFile, step.plan.Keep.Keys, new System.Text.UTF8Encoding(false, true), token);
                    ResticClient.RequireSuccess(await cgw.restic.RunAsync(job, repository, settings, ["rewrite", "--dd-include-paths-file", pathsFile, step.plan.Snapshot.Snapshot.Id], token, cursor.ReadRewriteStatus));
                }
                finally
                {
                    if (File.Exists(pathsFile))
                    {
                        File.Delete(pathsFile);
                    }
                }

                List<Snapshot> after = await cgw.Snapshots(job, repository, settings, token, false);
                if (!after.Any(step.IsPlanSnapshot))
                {
                    throw new IOException("A backup changed unexpectedly during version cleanup. Originals were not removed by RENLAVO Backup.");
                }

                Snapshot[] created = after.Where(cursor.cil.cij.cih).ToArray();
                SnapshotFiles replacement = null;
                if (created.Length == 1 && created[0].Time == step.plan.Snapshot.Snapshot.Time)
                {
                    List<SnapshotFiles> read = await cgw.ReadFileCatalog(job, repository, settings, [created[0]], token);
                    replacement = read.Single();
                }
                else if (created.Length == 0)
                {
                    var lineage = new RewrittenLineageMatch();
                    lineage.planMatch = step;
                    lineage.lineage = lineage.planMatch.plan.Snapshot.Snapshot.Id;
                    foreach (Snapshot candidate in after.Where(lineage.IsRewrittenCopy))
                    {
                        SnapshotFiles files = (await cgw.ReadFileCatalog(job, repository, settings, [candidate], token)).Single();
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

                if (replacement.Files.Count != step.plan.Keep.Count || replacement.Files.Any(step.IsChanged))
                {
                    throw new IOException("Replacement file verification failed. Original versions are kept.");
                }

                cursor.cil.cij.initial.Add(replacement.Snapshot.Id);
                rewritten.Add((step.plan.Snapshot, replacement));
            }

            cgw.Status(job.Id, "Maintaining", "Checking updated history before removing older versions.");
            await cgw.CheckRepositoryHealthAsync(job, repository, settings, !fullyVerified, token, true);
            if (!fullyVerified)
            {
                cgw.RecordFullDataVerification(job.Id);
            }

            fullyVerified = true;

            string[] originals = rewritten.Select(s => s.Original.Snapshot.Id).ToArray();
            scope.originalSet = originals.ToHashSet(StringComparer.Ordinal);
            SnapshotFiles[] remaining = catalog.Where(scope.cik)
                .Concat(rewritten.Where(s => s.Replacement is not null).Select(s => s.Replacement))
                .DistinctBy(c => c.Snapshot.Id)
                .ToArray();
            HashSet<string> keptVersions = remaining.SelectMany(c => c.Files.Values.Select(VersionKey)).ToHashSet(StringComparer.Ordinal);
            if (!protectedCopies.IsSubsetOf(keptVersions) || originals.Contains(newest.Id))
            {
                throw new IOException("The final saved copy of a file is protected. Cleanup was stopped.");
            }

            foreach (string[] chunk in originals.Chunk(100))
            {
                var check = new CurrentSnapshotFilter();
                List<Snapshot> present = await cgw.Snapshots(job, repository, settings, token, false);
                check.current = present.Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
                if (!check.current.Contains(newest.Id) || remaining.Any(check.IsStaleSnapshot) || chunk.Any(check.IsStaleId))
                {
                    throw new IOException("Backup versions changed during cleanup. Cleanup was stopped.");
                }

                ResticClient.RequireSuccess(await cgw.restic.RunAsync(job, repository, settings, new[] { "forget" }.Concat(chunk).ToArray(), token, null));
            }

            cgw.Status(job.Id, "Maintaining", "Reclaiming storage from expired file versions.");
            ResticClient.RequireSuccess(await cgw.restic.RunAsync(job, repository, settings, ["prune", "--max-unused", "0"], token, null));

            foreach ((SnapshotFiles Original, SnapshotFiles Replacement) entry in rewritten)
            {
                catalog.RemoveAll(c => c.Snapshot.Id == entry.Original.Snapshot.Id);
                if (entry.Replacement is not null && !catalog.Any(c => c.Snapshot.Id == entry.Replacement.Snapshot.Id))
                {
                    catalog.Add(entry.Replacement);
                }
            }

            groups.RemoveAll(scope.cij.cii);
            removed += scope.cij.removing.Count;
        }
    }

    private sealed class bw
    {
        public long singleUsed;

        public BackupEngine.bv cho;

        internal void chp(BackupJob j)
        {
            j.StoredBytes = singleUsed;
            j.StorageWarning = "";
            j.Status = "Protected";
            j.RetainedFileCount = cho.newest.Files;
            j.RetainedVersionCount = cho.newest.Files;
            j.Detail = $"Backup complete; {cho.newest.Files} files and {cho.newest.Files} saved file versions.";
        }
    }

    private sealed class bx
    {
        public Dictionary<string, int> references;

        public HashSet<string> owned;

        public HashSet<string> redundantIds;

        public HashSet<string> removedIds;

        public Func<string, bool> chq;

        internal bool chr(string k)
        {
            return references[k] <= 1;
        }

        internal bool chs(SnapshotFiles c)
        {
            return !owned.Contains(c.Snapshot.Id);
        }

        internal bool cht(SnapshotFiles c)
        {
            return !redundantIds.Contains(c.Snapshot.Id);
        }

        internal bool chu(SnapshotFiles c)
        {
            return removedIds.Contains(c.Snapshot.Id);
        }
    }

    private sealed class bz
    {
        public HashSet<string> present;

        internal bool chv(string id)
        {
            return !present.Contains(id);
        }

        internal bool chw(string id)
        {
            return !present.Contains(id);
        }
    }

    private sealed class cb
    {
        public HashSet<string> removing;

        public HashSet<string> initial;

        public (SnapshotFiles Snapshot, Dictionary<string, StoredFile> Keep)[] plans;

        public BackupEngine.bv chy;

        public Func<StoredFile, bool> chz;

        public Func<StoredFile, bool> cia;

        public Func<Snapshot, bool> cib;

        internal bool cic(SnapshotFiles c)
        {
            return c.Files.Values.Any(chz ?? (chz = cid));
        }

        internal bool cid(StoredFile f)
        {
            return removing.Contains(VersionKey(f));
        }

        internal (SnapshotFiles Snapshot, Dictionary<string, StoredFile> Keep) cie(SnapshotFiles c)
        {
            return (c, c.Files.Values.Where(cia ?? (cia = cif)).ToDictionary(f => f.Path, StringComparer.Ordinal));
        }

        internal bool cif(StoredFile f)
        {
            return !removing.Contains(VersionKey(f));
        }

        internal bool cig(SnapshotFiles c)
        {
            return !initial.Contains(c.Snapshot.Id);
        }

        internal bool cih(Snapshot s)
        {
            return !initial.Contains(s.Id);
        }

        internal bool cii(FileVersionGroup g)
        {
            return removing.Contains(VersionKey(g));
        }
    }

    private sealed class cc
    {
        public HashSet<string> originalSet;

        public cb cij;

        internal bool cik(SnapshotFiles c)
        {
            return !originalSet.Contains(c.Snapshot.Id);
        }
    }

    private sealed partial class cd
    {
        public int planIndex;

        public cc cil;
    }
}
