/*
 * Removes older snapshots whose file versions all also appear in other kept snapshots, then
 * forgets and prunes them through restic. Redundant snapshots are chosen from the shared catalog,
 * the live snapshot list is checked against it before and during removal, and the catalog is
 * updated only after prune succeeds.
 */
namespace RENLAVO.Backup.Core;

public sealed partial class BackupEngine
{
    private sealed partial class CleanupScope
    {
        public BackupEngine engine; public BackupJob job; public string repository; public AppSettings settings; public CancellationToken token;
        public List<SnapshotFiles> catalog; public Snapshot newest;

        internal async Task CleanupBoundaryAsync()
        {
            // Counts how many catalog snapshots reference each version key, using ordinal key
            // matching.
            var references = catalog.SelectMany(c => c.Files.Values.Select(VersionKey)).GroupBy(k => k, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
            var redundant = new List<SnapshotFiles>();
            // Walks oldest first and never considers the newest snapshot. Example: A{x}, B{x,y},
            // N{y} gives x=2 and y=2, so A is redundant and x drops to 1, which keeps B.
            foreach (var child in catalog.Where(c => c.Snapshot.Id != newest.Id).OrderBy(c => c.Snapshot.Time))
            {
                var childKeys = child.Files.Values.Select(VersionKey).ToArray();
                if (childKeys.Any(key => references[key] <= 1)) continue;
                redundant.Add(child);
                // Decrementing keeps later decisions from relying on copies that are about to be
                // removed.
                foreach (var key in childKeys) references[key]--;
            }
            if (redundant.Count == 0) return;
            await engine.CheckRepositoryHealthAsync(job, repository, settings, false, token, true);
            var liveSnapshots = await engine.Snapshots(job, repository, settings, token, false);
            var owned = liveSnapshots.Select(c => c.Id).ToHashSet(StringComparer.Ordinal);
            // Stops if the newest snapshot or any catalog snapshot has disappeared since the
            // catalog was built.
            if (!owned.Contains(newest.Id) || catalog.Any(c => !owned.Contains(c.Snapshot.Id)))
                throw new IOException("Backup versions changed during cleanup. Cleanup was stopped.");
            var redundantIds = redundant.Select(c => c.Snapshot.Id).ToHashSet(StringComparer.Ordinal);
            var kept = catalog.Where(c => !redundantIds.Contains(c.Snapshot.Id)).Select(c => c.Snapshot.Id).ToArray();
            foreach (var ids in redundantIds.Chunk(100))
            {
                var before = await engine.Snapshots(job, repository, settings, token, false);
                var present = before.Select(c => c.Id).ToHashSet(StringComparer.Ordinal);
                // Re-lists snapshots before each batch of 100, so a concurrent change stops
                // cleanup before more are forgotten.
                if (kept.Any(id => !present.Contains(id)) || ids.Any(id => !present.Contains(id)))
                    throw new IOException("Backup versions changed during cleanup. Cleanup was stopped.");
                ResticClient.RequireSuccess(await engine.restic.RunAsync(job, repository, settings, new[] { "forget" }.Concat(ids).ToArray(), token));
            }
            // Zero allowed unused space makes prune repack until no unreferenced data remains.
            ResticClient.RequireSuccess(await engine.restic.RunAsync(job, repository, settings, ["prune", "--max-unused", "0"], token));
            catalog.RemoveAll(c => redundantIds.Contains(c.Snapshot.Id));
        }
    }
}
