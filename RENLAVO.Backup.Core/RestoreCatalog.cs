/*
 * Keeps a local SQLite catalog per backup job and repository, and answers folder lookups, paged
 * folder listings and filename searches from it. DatabasePath follows an optional ".current"
 * pointer to the active generation file. Each read opens that file read-only inside a transaction,
 * after checking its format version and identity. The callback given to each writer and database
 * adds its path to a shared concurrent set. NeedsRepair, CreateReplacement and CatalogReplacement
 * use that set to confirm damage, build a new generation, validate it and repoint ".current" to
 * it.
 */
using System.Collections.Concurrent;
using System.Text;
namespace RENLAVO.Backup.Core;
public sealed class RestoreCatalog(string profileDirectory)
{
    public const string DirectoryName = "restore-catalog";
    private readonly string directory = Path.Combine(Path.GetFullPath(profileDirectory), DirectoryName);
    /// <summary>
    /// Zero-padding the capture time to 19 digits makes string order match numeric order, so MAX
    /// picks the newest capture with the snapshot id as tie-breaker: captured 5 becomes "…0005",
    /// which sorts below 12's "…0012". Under GROUP BY, SQLite takes the bare columns from the row
    /// that holds this maximum.
    /// </summary>
    private const string Latest = $"MAX(printf('%019d',f.captured)||f.snapshot)";
    /// <summary>
    /// Active database paths flagged as possibly damaged, compared case-insensitively; the byte
    /// value carries no meaning.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> suspectCatalogs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// True only for exactly 64 lowercase hexadecimal characters; null gives false.
    /// </summary>
    internal static bool IsHash(string? value) => value?.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    /// <summary>
    /// Returns null unless the job id is a 32-digit "N" Guid and the repository id passes IsHash,
    /// so neither id can add path separators to the file name.
    /// </summary>
    private string? BasePath(BackupJob job)
    {
        if (!Guid.TryParseExact(job.Id, "N", out _) || !IsHash(job.RepositoryId)) return null;
        return Path.Combine(directory, job.Id + "-" + job.RepositoryId + ".sqlite3");
    }
    /// <summary>
    /// Rejects reparse points above the database and on any SQLite sidecar that exists; missing
    /// sidecars are ignored.
    /// </summary>
    private static void CheckPaths(string path)
    {
        PathSafety.NoReparseAncestors(path);
        foreach (string suffix in new[] { "-wal", "-shm", "-journal" })
            try { if (File.GetAttributes(path + suffix).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("The local restore catalog sidecar is a symbolic link."); }
            catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
    }
    public RestoreCatalogWriter BeginRefresh(BackupJob job, IReadOnlyList<Snapshot> snapshots,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // The writer targets the active generation chosen by the pointer file, not always the base
        // file.
        var path = DatabasePath(job) ?? throw new ArgumentException("Invalid restore catalog job or repository identity.");
        CheckPaths(path);
        Directory.CreateDirectory(directory);
        return new(path, job, snapshots, token, () => suspectCatalogs.TryAdd(path, 0));
    }
    internal static void CheckIdentity(CatalogDatabase db, BackupJob job)
    {
        if (db.Scalar("PRAGMA user_version") != 1) throw new InvalidDataException("Unsupported local restore catalog format.");
        using var s = db.Prepare("SELECT job,repository FROM identity");
        if (!s.Read() || s.String(0) != job.Id || s.String(1) != job.RepositoryId || s.Read())
            throw new InvalidDataException("The local restore catalog belongs to another repository.");
    }
    internal static bool HasSearchIndex(CatalogDatabase db) => db.Scalar(
        "SELECT EXISTS(SELECT 1 FROM sqlite_master WHERE type='table' AND name='filename_search')") != 0;
    /// <summary>
    /// Returns null when no database exists or its user_version is still 0 (never initialised).
    /// Otherwise the returned database is query-only and inside an open transaction, so all its
    /// statements see one consistent state. Any failure disposes it before rethrowing.
    /// </summary>
    private CatalogDatabase? Open(BackupJob job, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var path = DatabasePath(job);
        if (!File.Exists(path)) return null;
        CheckPaths(path);
        var db = new CatalogDatabase(path, false, token, () => suspectCatalogs.TryAdd(path, 0));
        try
        {
            db.Execute("PRAGMA query_only=ON; BEGIN");
            if (db.Scalar("PRAGMA user_version") == 0) { db.Dispose(); return null; }
            CheckIdentity(db, job);
            return db;
        }
        catch { db.Dispose(); throw; }
    }
    /// <summary>
    /// The checked cast throws instead of wrapping if the snapshot count exceeds int range; a
    /// missing identity row gives null.
    /// </summary>
    public RestoreCatalogInfo? GetInfo(BackupJob job, CancellationToken token = default)
    {
        using var db = Open(job, token);
        if (db is null) return null;
        using var s = db.Prepare("""
        SELECT updated, (SELECT COUNT(*) FROM snapshot),
               (SELECT id FROM snapshot ORDER BY captured DESC,id DESC LIMIT 1) FROM identity
        """);
        return s.Read() ? new(Timestamp(s.Integer(0)), checked((int)s.Integer(1)), s.String(2)) : null;
    }
    /// <summary>
    /// Stored values are UTC ticks.
    /// </summary>
    private static DateTimeOffset Timestamp(long ticks) => new(ticks, TimeSpan.Zero);
    /// <summary>
    /// Finds the newest snapshot containing exactly this folder path and reports it as a "dir"
    /// entry of size 0.
    /// </summary>
    public RestoreCatalogEntry? GetFolder(BackupJob job, string exactPath, CancellationToken token = default)
    {
        using var db = Open(job, token);
        if (db is null) return null;
        using var s = db.Prepare(
            "SELECT snapshot,captured FROM folder WHERE path=? ORDER BY captured DESC,snapshot DESC LIMIT 1");
        s.Text(1, exactPath);
        return s.Read() ? new(job.Id, job.Name, exactPath, "dir", 0, s.String(0), Timestamp(s.Integer(1))) : null;
    }
    public IReadOnlyList<RestoreCatalogEntry> Folders(BackupJob job, string folder, int offset, int limit,
        CancellationToken token = default) => Children(job, folder, true, offset, limit, token);
    public IReadOnlyList<RestoreCatalogEntry> Entries(BackupJob job, string folder, int offset, int limit,
        CancellationToken token = default) => Children(job, folder, false, offset, limit, token);
    /// <summary>
    /// Limit must be 1 to 1001 and offset non-negative; both are bound straight into SQL
    /// LIMIT/OFFSET.
    /// </summary>
    private static void PageBounds(int offset, int limit)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        if (limit is < 1 or > 1001) throw new ArgumentOutOfRangeException(nameof(limit));
    }
    /// <summary>
    /// Joins a validated parent and child name, throwing InvalidDataException for unusable stored
    /// data. Examples: "/" with "a" gives "/a", and "/x" with "b" gives "/x/b". "/x/" fails because
    /// of its empty trailing segment.
    /// </summary>
    private static string ReadNodePath(string parent, string name)
    {
        if (name.Length == 0 || name is "." or ".." || name.Any(c => c is '/' or '\\' || char.IsControl(c)) ||
            parent.Length == 0 || parent[0] is not '/' || parent != "/" && parent.Split('/').Skip(1)
                .Any(segment => segment.Length == 0 || segment is "." or ".." ||
                    segment.Any(c => c is '\\' || char.IsControl(c))))
            throw new InvalidDataException("Invalid filename in the local restore catalog.");
        return parent == "/" ? "/" + name : parent + "/" + name;
    }
    /// <summary>
    /// Lists one page of a folder's children across all snapshots. Each group yields the newest
    /// occurrence through the Latest aggregate. Nodes with child greater than zero come first, then
    /// the rest ordered by folded name.
    /// </summary>
    private IReadOnlyList<RestoreCatalogEntry> Children(
        BackupJob job, string folder, bool foldersOnly, int offset, int limit, CancellationToken token)
    {
        PageBounds(offset, limit);
        using var db = Open(job, token); if (db is null) return Array.Empty<RestoreCatalogEntry>();
        // Folder listings group by name alone, merging one folder across snapshots. Entry listings
        // group also by type, fingerprint and child, so differing versions of a name stay separate
        // rows.
        var condition = foldersOnly ? " AND n.child>0" : ""; var columns = foldersOnly ? "n.name" : "n.name,n.type,n.fingerprint,n.child";
        using var s = db.Prepare($"""
        SELECT nm.text,n.type,n.size,f.snapshot,f.captured,{Latest}
        FROM folder AS f JOIN node AS n ON n.owner=f.tree JOIN name AS nm ON nm.id=n.name
        WHERE f.path=? {condition} GROUP BY {columns}
        ORDER BY (n.child=0),nm.folded,nm.text,f.captured DESC,f.snapshot DESC LIMIT ? OFFSET ?
        """);
        s.Text(1, folder); s.Number(2, limit); s.Number(3, offset); var items = new List<RestoreCatalogEntry>();
        while (s.Read())
        {
            var path = ReadNodePath(folder, s.String(0));
            items.Add(new(job.Id, job.Name, path, s.String(1), s.Integer(2), s.String(3), Timestamp(s.Integer(4))));
        }
        return items;
    }
    /// <summary>
    /// Pages one result list across several jobs. Jobs are de-duplicated by id and visited in a
    /// fixed order, by name and then id, so the same offset reaches the same rows on every call.
    /// </summary>
    public IReadOnlyList<RestoreCatalogEntry> Search(IReadOnlyList<BackupJob> jobs, string filename,
        int offset, int limit, CancellationToken token = default)
    {
        PageBounds(offset, limit);
        if (string.IsNullOrEmpty(filename) || filename.Any(c => c is '/' or '\\' || char.IsControl(c)))
            throw new ArgumentException("Enter a filename or part of a filename.");
        // The term is upper-cased invariantly and compared with instr against the folded name
        // column.
        var lower = filename.ToUpperInvariant(); var result = new List<RestoreCatalogEntry>();
        foreach (var job in jobs.DistinctBy(j => j.Id).OrderBy(j => j.Name, StringComparer.OrdinalIgnoreCase).ThenBy(j => j.Id, StringComparer.Ordinal))
        {
            using var db = Open(job, token); if (db is null) continue;
            // The full-text table is used only when the term has at least three runes and the
            // table exists; "ab" always falls back to scanning name.
            bool useFts = lower.EnumerateRunes().Take(3).Count() == 3 && HasSearchIndex(db);
            string candidates = useFts
                ? "SELECT rowid AS id FROM filename_search WHERE filename_search MATCH ?1 ORDER BY rowid LIMIT -1"
                : "SELECT id FROM name WHERE instr(folded,?1)>0 ORDER BY id LIMIT -1";
            // Candidate ids come from either source, and instr on ?2 re-checks every candidate.
            // The NOT EXISTS keeps a file only when no newer snapshot holds the same name,
            // fingerprint and type at the same folder path, so an unchanged file is listed once.
            string query = $"""
            WITH hits AS ({candidates})
            SELECT f.path,nm.text,n.type,n.size,f.snapshot,f.captured
            FROM hits CROSS JOIN name AS nm ON nm.id=hits.id
            CROSS JOIN node AS n INDEXED BY filename ON n.name=nm.id
            CROSS JOIN folder AS f INDEXED BY directory_tree ON f.tree=n.owner
            WHERE instr(nm.folded,?2)>0 AND n.type='file' AND NOT EXISTS(
                SELECT 1 FROM node AS occurrence JOIN folder AS newer ON newer.tree=occurrence.owner
                WHERE occurrence.name=n.name AND occurrence.fingerprint=n.fingerprint AND occurrence.type=n.type
                AND newer.path=f.path AND (newer.captured>f.captured OR
                    (newer.captured=f.captured AND newer.snapshot>f.snapshot)))
            """;
            // For full-text matching the term becomes one quoted phrase with embedded quotes
            // doubled: ab"c becomes "AB""C".
            string needle = useFts ? "\"" + lower.Replace("\"", "\"\"") + "\"" : lower;
            // With several jobs, a job whose matches all fall inside the remaining offset is
            // skipped by counting them. For example, offset 30 and 12 matches leave offset 18 for
            // the next job.
            if (offset > 0 && jobs.Count > 1)
            {
                using var count = db.Prepare("SELECT COUNT(*) FROM (" + query + ")");
                count.Text(1, needle); count.Text(2, lower);
                if (count.Read() && count.Integer(0) <= offset) { offset -= checked((int)count.Integer(0)); continue; }
            }
            using var s = db.Prepare(query +
                " ORDER BY hits.id,f.path,f.captured DESC,f.snapshot DESC,n.fingerprint LIMIT ?3 OFFSET ?4");
            // The limit is only what is still missing from the page.
            s.Text(1, needle); s.Text(2, lower); s.Number(3, limit - result.Count); s.Number(4, offset);
            while (s.Read())
            {
                var folder = s.String(0); var path = ReadNodePath(folder, s.String(1));
                result.Add(new(job.Id, job.Name, path, s.String(2), s.Integer(3),
                    s.String(4), Timestamp(s.Integer(5))));
            }
            if (result.Count == limit) break;
            // The remaining offset has been consumed in this job, so later jobs start from their
            // first row.
            offset = 0;
        }
        return result;
    }
    /// <summary>
    /// The pointer must be exactly 32 ASCII bytes forming an "N" Guid, otherwise
    /// InvalidDataException is thrown. If there is no pointer, the base file is active. Sharing
    /// with Delete lets Publish replace the pointer while it is being read.
    /// </summary>
    private string? DatabasePath(BackupJob job)
    {
        var original = BasePath(job); if (original is null) return null;
        var currentPath = original + ".current"; PathSafety.NoReparseAncestors(currentPath);
        try
        {
            using var stream = new FileStream(currentPath, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete);
            if (stream.Length != 32) throw new InvalidDataException("Invalid local restore catalog generation.");
            Span<byte> ascii = stackalloc byte[32];
            stream.ReadExactly(ascii);
            var generation = Encoding.ASCII.GetString(ascii);
            if (!Guid.TryParseExact(generation, "N", out _))
                throw new InvalidDataException("Invalid local restore catalog generation.");
            return GenerationPath(original, generation);
        }
        catch (FileNotFoundException) { return original; }
        catch (DirectoryNotFoundException) { return original; }
    }
    /// <summary>
    /// The first 32 characters of the base name are the job id, so a generation file is
    /// "&lt;job&gt;-&lt;generation&gt;.sqlite3".
    /// </summary>
    private static string GenerationPath(string original, string generation) => Path.Combine(
        Path.GetDirectoryName(original)!,Path.GetFileName(original)[..32] + "-" + generation + ".sqlite3");
    internal bool NeedsRepair(BackupJob job)
    {
        var active = DatabasePath(job); 
        return active is not null && suspectCatalogs.ContainsKey(active);
    }
    /// <summary>
    /// Refuses unless the currently active generation is still flagged and ConfirmCorruption agrees
    /// it is damaged.
    /// </summary>
    internal CatalogReplacement CreateReplacement(BackupJob job, CancellationToken token)
    {
        var original = BasePath(job) ?? throw new InvalidDataException("Invalid local restore catalog identity.");
        var damaged = DatabasePath(job)!;
        if (!suspectCatalogs.ContainsKey(damaged))
            throw new IOException("The local restore catalog generation changed.");
        ConfirmCorruption(job, damaged, token);
        return new(this, job, original, damaged);
    }
    /// <summary>
    /// Returns normally when quick_check reports a problem or the database throws
    /// CatalogCorruptionException. Otherwise it clears the flag and throws, so a healthy or swapped
    /// catalog is never replaced. Identity failures propagate unchanged.
    /// </summary>
    private void ConfirmCorruption(BackupJob job, string damaged, CancellationToken token)
    {
        CheckPaths(damaged);
        try
        {
            using var db = new CatalogDatabase(damaged, false, token, null);
            CheckIdentity(db, job);
            using var check = db.Prepare("PRAGMA quick_check(1)");
            if (check.Read() && check.String(0) != "ok") return;
        }
        catch (CatalogCorruptionException) { return; }
        suspectCatalogs.TryRemove(damaged, out _);
        throw new IOException("The local restore catalog generation changed.");
    }
    internal sealed class CatalogReplacement(RestoreCatalog catalog, BackupJob job,
        string original, string damaged) : IDisposable
    {
        /// <summary>
        /// Each replacement writes a fresh generation file, so the damaged one stays untouched
        /// until the pointer moves.
        /// </summary>
        private readonly string generation = Guid.NewGuid().ToString("N"); private bool published;
        private string candidate => GenerationPath(original, generation);
        internal RestoreCatalogWriter BeginRefresh(IReadOnlyList<Snapshot> snapshots, CancellationToken token)
        {
            CheckPaths(candidate); return new(candidate, job, snapshots, token, null);
        }
        /// <summary>
        /// Validates the rebuilt file, requiring exactly one "ok" row and the expected snapshot
        /// count. It then rechecks that the pointer still names the damaged generation and that the
        /// damage is still confirmed. The new pointer is written to a temporary file and flushed to
        /// disk before it is moved over ".current", so readers see either the old or the new
        /// generation.
        /// </summary>
        internal void Publish(int count, CancellationToken token)
        {
            using (var db = new CatalogDatabase(candidate, false, token, null)) { CheckIdentity(db, job);
                using var check = db.Prepare("PRAGMA quick_check(1)");
                if (!check.Read() || check.String(0) != "ok" || check.Read() ||
                    db.Scalar("SELECT count(*) FROM snapshot") != count)
                    throw new IOException("The rebuilt restore catalog did not pass validation."); }
            if (catalog.DatabasePath(job) != damaged) throw new IOException("The local restore catalog generation changed.");
            catalog.ConfirmCorruption(job, damaged, token);
            PathSafety.NoReparseAncestors(original + ".current");
            var temp = candidate + ".pointer";
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { stream.Write(Encoding.ASCII.GetBytes(generation)); stream.Flush(true); }
            // Cancellation is honoured until the move; after it, the replacement counts as
            // published.
            token.ThrowIfCancellationRequested(); File.Move(temp, original + ".current", true); published = true;
            catalog.suspectCatalogs.TryRemove(damaged, out _);
        }
        /// <summary>
        /// An unpublished candidate is removed with its pointer and sidecars; the database file
        /// itself goes last through the empty suffix. Individual delete failures are ignored.
        /// </summary>
        public void Dispose()
        {
            if (published) return;
            foreach (var suffix in new[] { ".pointer", "-wal", "-shm", "-journal", "" })
                try { var path = candidate + suffix; PathSafety.NoReparseAncestors(path); File.Delete(path); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException) { }
        }
    }
}
public sealed record RestoreCatalogEntry(string JobId, string JobName, string Path, string Type, long Size,
    string SnapshotId, DateTimeOffset Captured)
{
    /// <summary>
    /// The root keeps "/" as its name; any other path yields its last segment.
    /// </summary>
    public string Name => Path == "/" ? "/" : System.IO.Path.GetFileName(Path);
    public bool IsFolder => Type == "dir";
}
public sealed record RestoreCatalogInfo(DateTimeOffset Updated, int SnapshotCount, string LatestSnapshotId);
public sealed record RestoreRepositoryInfo(BackupJob Job, RestoreRepositoryHealth Health, string? Message, bool CanRestore);
/// <summary>
/// Signals a damaged database; ConfirmCorruption treats it as confirmation.
/// </summary>
internal sealed class CatalogCorruptionException(string message) : IOException(message);
