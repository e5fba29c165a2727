/*
 * Plans which stored file versions to delete across a set of backup snapshots. BuildGroups makes
 * one group per distinct path, type and fingerprint, and records every snapshot that held it,
 * newest first. SelectExpired and SpaceCandidates bucket those groups by path and type, then rank
 * each bucket: pinned versions first, then newest capture, then ordinal fingerprint. SelectExpired
 * returns a fixed list based on count and age limits. SpaceCandidates yields versions lazily,
 * taking first from buckets with the most versions. Neither ever returns a bucket's first-ranked
 * version.
 */
namespace RENLAVO.Backup.Core;

public sealed record FileVersionGroup(string Path, string Fingerprint, long Size, string Type,
    DateTimeOffset LastCaptured, IReadOnlyList<Snapshot> Occurrences)
{
    /// <summary>
    /// Occurrences are kept newest first, so the last one is the earliest snapshot that held this
    /// version.
    /// </summary>
    public DateTimeOffset DiscoveredAt => Occurrences[^1].Time;
    public bool Suspect => Occurrences.Any(s => s.Suspect);
}

public static class VersionCatalogPlanner
{
    /// <summary>
    /// Sorts newest first; when times are equal, ids are compared in descending ordinal order, so
    /// distinct ids always give a fixed order.
    /// </summary>
    private static int CompareSnapshots(Snapshot first, Snapshot second)
    {
        var time = second.Time.CompareTo(first.Time);
        return time == 0 ? StringComparer.Ordinal.Compare(second.Id, first.Id) : time;
    }

    public static IReadOnlyList<FileVersionGroup> BuildGroups(IEnumerable<SnapshotFiles> snapshots)
    {
        var loaded = snapshots.ToArray();
        // Snapshot ids must be unique, because they break ties in CompareSnapshots.
        if (loaded.Select(c => c.Snapshot.Id).Distinct(StringComparer.Ordinal).Count() != loaded.Length)
            throw new InvalidDataException("Backup versions changed during cleanup. Cleanup was stopped.");
        // Snapshots that share the same Files dictionary instance are merged into one Capture.
        // Dictionaries are matched by reference, not by content, and captures keep the order in
        // which they were first seen.
        var captures = new Dictionary<IReadOnlyDictionary<string, StoredFile>, Capture>(ReferenceEqualityComparer.Instance);
        var orderedCaptures = new List<Capture>();
        foreach (var snapshot in loaded)
        {
            if (!captures.TryGetValue(snapshot.Files, out var capture))
            {
                capture = new Capture(snapshot.Files);
                captures.Add(snapshot.Files, capture);
                orderedCaptures.Add(capture);
            }
            capture.Snapshots.Add(snapshot.Snapshot);
        }
        var entries = new Dictionary<(string Path, string Type, string Fingerprint), VersionEntry>();
        var all = new List<VersionEntry>();
        // History nodes are shared. All entries that had the same previous history and appear in
        // the same capture get one node, so a file seen in many captures builds a chain of nodes
        // instead of copied lists.
        var histories = new Dictionary<(OccurrenceHistory Previous, int Position), OccurrenceHistory>();
        for (var position = 0; position < orderedCaptures.Count; position++)
        {
            var capture = orderedCaptures[position];
            // Sorted before wrapping, so that a history covering only one capture can return this
            // list unchanged.
            capture.Snapshots.Sort(CompareSnapshots);
            var captureSnapshots = capture.Snapshots.AsReadOnly();
            foreach (var file in capture.Files.Values)
            {
                var key = (file.Path, file.Type, file.Fingerprint);
                entries.TryGetValue(key, out var entry);
                // The same path, type and fingerprint with a different size is rejected as corrupt
                // metadata.
                if (entry is not null && entry.File.Size != file.Size)
                    throw new InvalidDataException("Backup file metadata is invalid. Version cleanup was stopped.");
                var historyKey = (entry?.History, position);
                if (!histories.TryGetValue(historyKey, out var history))
                {
                    history = new OccurrenceHistory(entry?.History, captureSnapshots); histories.Add(historyKey, history);
                }
                if (entry is null)
                {
                    entry = new VersionEntry(file, history);
                    entries.Add(key, entry);
                    all.Add(entry);
                }
                else entry.History = history;
            }
        }
        return all.Select(entry =>
        {
            var file = entry.File;
            var history = entry.History.Snapshots();
            // history[0] is the newest snapshot, so LastCaptured is the latest time this version
            // was seen.
            return new FileVersionGroup(file.Path, file.Fingerprint, file.Size, file.Type, history[0].Time, history);
        }).ToArray();
    }

    public static IReadOnlyList<FileVersionGroup> SelectExpired(IEnumerable<FileVersionGroup> versions, int maximumVersions, int maximumDays, DateTimeOffset now, Func<FileVersionGroup, bool>? pin = null)
    {
        if (maximumVersions is < 1 or > 100_000 || maximumDays is < 0 or > 36_500) throw new ArgumentException("Choose valid per-file version and age limits.");
        // Index 0 of each path and type bucket is never expired. For example, with maximumVersions
        // 3 and five versions, indices 3 and 4 expire by count. A maximumDays of 0 turns the age
        // rule off.
        return versions.GroupBy(v => (v.Path, v.Type)).SelectMany(group => group.OrderByDescending(v => pin?.Invoke(v) == true).ThenByDescending(v => v.LastCaptured).ThenBy(v => v.Fingerprint, StringComparer.Ordinal).Select((version, index) => (version, index)).Where(entry => entry.index > 0 && (entry.index >= maximumVersions || (maximumDays > 0 && entry.version.LastCaptured < now.AddDays(-maximumDays)))).Select(entry => entry.version)).ToArray();
    }

    public static IEnumerable<FileVersionGroup> SpaceCandidates(IEnumerable<FileVersionGroup> versions, Func<FileVersionGroup, bool>? pin = null)
    {
        // Priorities are compared in ascending order. Negating the count puts the bucket with the
        // most remaining versions first; ties then go to the older, then the larger, last-ranked
        // version, and finally to the ordinal path.
        var queue = new PriorityQueue<(FileVersionGroup[] Entries, int Count), (int, long, long, string)>(new CandidateComparer());
        void Add(FileVersionGroup[] entries, int count)
        {
            // A bucket with one version left is not queued, which keeps its top-ranked version out
            // of the results.
            if (count <= 1) return;
            var item = entries[count - 1];
            queue.Enqueue((entries, count), (-count, item.LastCaptured.UtcTicks, -item.Size, item.Path));
        }
        foreach (var group in versions.GroupBy(v => (v.Path, v.Type)))
        {
            var entries = group.OrderByDescending(v => pin?.Invoke(v) == true).ThenByDescending(v => v.LastCaptured).ThenBy(v => v.Fingerprint, StringComparer.Ordinal).ToArray();
            Add(entries, entries.Length);
        }
        // Each dequeue yields the bucket's current last entry and queues the bucket again one
        // shorter. For example, with buckets of 3 and 2, the first yield comes from the bucket of
        // 3; the resulting tie at 2 goes to the bucket whose last entry is older.
        while (queue.TryDequeue(out var item, out _))
        {
            yield return item.Entries[item.Count - 1];
            Add(item.Entries, item.Count - 1);
        }
    }
    /// <summary>
    /// Groups the snapshots that point at one shared Files dictionary.
    /// </summary>
    private sealed class Capture(IReadOnlyDictionary<string, StoredFile> files)
    {
        public IReadOnlyDictionary<string, StoredFile> Files { get; } = files;
        public List<Snapshot> Snapshots { get; } = [];
    }

    /// <summary>
    /// One node per capture in a chain back to earlier captures. Snapshots merges the whole chain
    /// and caches the result on this node.
    /// </summary>
    private sealed class OccurrenceHistory(OccurrenceHistory? previous, IReadOnlyList<Snapshot> capture)
    {
        private IReadOnlyList<Snapshot>? flattened;
        private IReadOnlyList<Snapshot> Capture => capture;
        public OccurrenceHistory? Previous { get; } = previous;
        public IReadOnlyList<Snapshot> Snapshots()
        {
            if (Previous is null) return Capture;
            if (flattened is not null) return flattened;
            var snapshots = new List<Snapshot>();
            OccurrenceHistory? history = this;
            while (history is not null) { snapshots.AddRange(history.Capture); history = history.Previous; }
            // Captures in the chain can overlap in time, so the merged list must be sorted again.
            snapshots.Sort(CompareSnapshots);
            return flattened = snapshots.AsReadOnly();
        }
    }

    private sealed class VersionEntry(StoredFile file, OccurrenceHistory history)
    {
        public StoredFile File { get; } = file;
        /// <summary>
        /// Replaced each time the file appears in a later capture.
        /// </summary>
        public OccurrenceHistory History { get; set; } = history;
    }

    private sealed class CandidateComparer : IComparer<(int Count, long Time, long NegativeSize, string Path)>
    {
        /// <summary>
        /// Compares field by field in declared order, with ordinal path as the final tie-break.
        /// </summary>
        public int Compare((int Count, long Time, long NegativeSize, string Path) x, (int Count, long Time, long NegativeSize, string Path) y)
        {
            var result = x.Count.CompareTo(y.Count);
            if (result != 0) return result;
            result = x.Time.CompareTo(y.Time);
            if (result != 0) return result;
            result = x.NegativeSize.CompareTo(y.NegativeSize);
            return result == 0 ? StringComparer.Ordinal.Compare(x.Path, y.Path) : result;
        }
    }
}
