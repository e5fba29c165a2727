using System.Runtime.InteropServices;

namespace RENLAVO.Backup.Core;

public sealed record RestoreCatalogNode(string Name, string Type, long Size, string Fingerprint, string? Subtree);

/// <summary>Per-repository restore index kept in a SQLite database. It contains no data objects and does not replace
/// restic's snapshot listing.</summary>
public sealed class RestoreCatalogWriter : IDisposable
{
    private readonly CatalogDatabase db;
    private readonly CancellationToken token;
    private readonly List<CatalogDatabase.Statement> statements = [];
    private readonly CatalogDatabase.Statement lookupTree, insertTree, insertNode, markTree, lookupName, insertName;
    private readonly Dictionary<string, long> names = new(StringComparer.Ordinal);
    private bool closed;
    public bool HasChanges { get; }
    public IReadOnlyList<string> MissingRoots { get; }

    internal RestoreCatalogWriter(string file, BackupJob job, IReadOnlyList<Snapshot> inventory, CancellationToken token, Action? markCorruption = null)
    {
        this.token = token;
        // Copied once, so validation and inserts see the same list.
        IReadOnlyList<Snapshot> wanted = inventory.ToArray();
        // Snapshot and tree IDs must be 64 lower-hex characters and snapshot IDs unique. This is
        // checked before the database is opened.
        if (wanted.Any(s => !RestoreCatalog.IsHash(s.Id) || !RestoreCatalog.IsHash(s.TreeId)) || wanted.Select(s => s.Id).Distinct(StringComparer.Ordinal).Count() != wanted.Count)
            throw new InvalidDataException("Invalid or duplicate snapshot in restore catalog inventory.");
        db = new CatalogDatabase(file, write: true, token, markCorruption);
        try
        {
            // BEGIN IMMEDIATE takes the write lock at the start. A second writer waits up to the
            // busy timeout and then fails. Readers see nothing of this refresh before COMMIT.
            db.Execute("PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; PRAGMA temp_store=FILE; PRAGMA cache_size=-8192; BEGIN IMMEDIATE;");
            if (db.Scalar("PRAGMA user_version") == 0) Initialize(job); else RestoreCatalog.CheckIdentity(db, job);
            // Trees and names are content-addressed and shared by every snapshot of this repository.
            lookupTree = Statement("SELECT id,complete FROM tree WHERE hash=?");
            insertTree = Statement("INSERT OR IGNORE INTO tree(hash) VALUES(?)");
            markTree = Statement("UPDATE tree SET complete=1 WHERE id=?");
            lookupName = Statement("SELECT id FROM name WHERE text=?");
            insertName = Statement("INSERT INTO name(text,folded) VALUES(?,?)");
            insertNode = Statement("INSERT INTO node(owner,name,type,size,fingerprint,child) VALUES(?,?,?,?,?,?)");
            // The wanted snapshot set stays in a temporary table until Commit publishes it.
            db.Execute("CREATE TEMP TABLE wanted(id TEXT PRIMARY KEY,root INTEGER NOT NULL,captured INTEGER NOT NULL) WITHOUT ROWID");
            var insertWanted = Statement("INSERT INTO wanted(id,root,captured) VALUES(?,?,?)");
            foreach (Snapshot snapshot in wanted)
            {
                insertWanted.Text(1, snapshot.Id);
                // Root trees are registered incomplete until PutTree stores their listing.
                insertWanted.Number(2, Tree(snapshot.TreeId));
                insertWanted.Number(3, snapshot.Time.UtcTicks);
                insertWanted.Run();
            }
            // Changed when the catalog was never committed, or when wanted and snapshot differ in
            // either direction, including in a root or a capture time.
            HasChanges = db.Scalar("SELECT updated FROM identity") == 0
                || db.Scalar("SELECT EXISTS(SELECT * FROM wanted EXCEPT SELECT * FROM snapshot) OR EXISTS(SELECT * FROM snapshot EXCEPT SELECT * FROM wanted)") != 0;
            // Roots already complete from an earlier refresh need no listing.
            MissingRoots = wanted.Select(s => s.TreeId).Distinct(StringComparer.Ordinal).Where(id => !HasTree(id)).ToArray();
        }
        catch
        {
            // Closing without COMMIT rolls back the open transaction.
            Dispose();
            throw;
        }
    }

    private CatalogDatabase.Statement Statement(string sql)
    {
        var statement = db.Prepare(sql);
        statements.Add(statement);
        return statement;
    }

    private void Initialize(BackupJob job)
    {
        // node's key (owner,name) allows one entry per name in a directory, and child is 0 for
        // non-directories. folder records, per path and tree, the newest snapshot that reached it.
        db.Execute("CREATE TABLE identity(job TEXT NOT NULL, repository TEXT NOT NULL, updated INTEGER NOT NULL);\r\n" +
                   "CREATE TABLE tree(id INTEGER PRIMARY KEY, hash TEXT NOT NULL UNIQUE, complete INTEGER NOT NULL DEFAULT 0);\r\n" +
                   "CREATE TABLE name(id INTEGER PRIMARY KEY, text TEXT NOT NULL UNIQUE, folded TEXT NOT NULL);\r\n" +
                   "CREATE TABLE node(owner INTEGER NOT NULL, name INTEGER NOT NULL, type TEXT NOT NULL, size INTEGER NOT NULL,\r\n" +
                   "                 fingerprint TEXT NOT NULL, child INTEGER NOT NULL, PRIMARY KEY(owner,name)) WITHOUT ROWID;\r\n" +
                   "CREATE INDEX filename ON node(name,owner);\r\n" +
                   "CREATE INDEX child_tree ON node(owner,child) WHERE child>0;\r\n" +
                   "CREATE TABLE snapshot(id TEXT PRIMARY KEY, root INTEGER NOT NULL, captured INTEGER NOT NULL) WITHOUT ROWID;\r\n" +
                   "CREATE TABLE folder(path TEXT NOT NULL,tree INTEGER NOT NULL,snapshot TEXT NOT NULL,captured INTEGER NOT NULL,\r\n" +
                   "                    PRIMARY KEY(path,tree)) WITHOUT ROWID;\r\n" +
                   "CREATE INDEX directory_tree ON folder(tree,path);\r\nPRAGMA user_version=1;");
        // An updated value of 0 marks a catalog that has never committed.
        using var statement = db.Prepare("INSERT INTO identity VALUES(?,?,0)");
        statement.Text(1, job.Id);
        statement.Text(2, job.RepositoryId);
        statement.Run();
        // Prefer the trigram full-text matcher; an unsupported tokenizer leaves the catalog without a search index.
        if (db.Scalar("SELECT sqlite_compileoption_used('ENABLE_FTS5')") != 0)
        {
            try
            {
                db.Execute("CREATE VIRTUAL TABLE filename_search USING fts5(folded,content='name',content_rowid='id',tokenize='trigram');");
            }
            catch (IOException ex) when (ex.Message.Contains("tokenizer", StringComparison.OrdinalIgnoreCase))
            {
                // This SQLite build lacks the trigram tokenizer.
            }
            // The triggers keep the external-content FTS table in step with inserts and deletes on
            // name. They are created only when that table exists.
            if (RestoreCatalog.HasSearchIndex(db))
                db.Execute("CREATE TRIGGER index_new_name AFTER INSERT ON name BEGIN\r\n" +
                           "    INSERT INTO filename_search(rowid,folded) VALUES(new.id,new.folded);\r\n" +
                           "END;\r\n" +
                           "CREATE TRIGGER unindex_name AFTER DELETE ON name BEGIN\r\n" +
                           "    INSERT INTO filename_search(filename_search,rowid,folded) VALUES('delete',old.id,old.folded);\r\n" +
                           "END;");
        }
    }

    private long Tree(string hash)
    {
        // Insert-or-ignore followed by a lookup returns the ID whether the tree is new or already
        // known.
        insertTree.Text(1, hash);
        insertTree.Run();
        lookupTree.Text(1, hash);
        if (!lookupTree.Read()) throw new InvalidDataException("Missing restore catalog tree.");
        long id = lookupTree.Integer(0);
        // Reset lets the shared statement be bound again.
        lookupTree.Reset();
        return id;
    }

    public bool HasTree(string treeId)
    {
        ObjectDisposedException.ThrowIf(closed, this);
        lookupTree.Text(1, treeId);
        bool value = lookupTree.Read() && lookupTree.Integer(1) != 0;
        lookupTree.Reset();
        return value;
    }

    private long Name(string name)
    {
        // The cache holds at most 4096 names and is cleared all at once when full.
        if (names.TryGetValue(name, out long known)) return known;
        lookupName.Text(1, name);
        if (lookupName.Read())
        {
            known = lookupName.Integer(0);
            lookupName.Reset();
        }
        else
        {
            lookupName.Reset();
            insertName.Text(1, name);
            // Search matches against this folded form.
            insertName.Text(2, name.ToUpperInvariant());
            insertName.Run();
            // Read straight after the insert on the same connection.
            known = db.LastInsertId;
        }
        if (names.Count >= 4096) names.Clear();
        names.Add(name, known);
        return known;
    }

    /// <summary>Stores one directory listing and marks its tree complete.</summary>
    public void PutTree(string treeId, IReadOnlyList<RestoreCatalogNode> nodes)
    {
        ObjectDisposedException.ThrowIf(closed, this);
        if (!RestoreCatalog.IsHash(treeId)) throw new InvalidDataException("Invalid restore catalog tree identity.");
        // Tree IDs are content hashes, so a complete tree's listing is already stored.
        if (HasTree(treeId)) return;
        long tree = Tree(treeId);
        foreach (var child in nodes)
        {
            token.ThrowIfCancellationRequested();
            // A directory needs a subtree hash, and every other type must have none.
            if (string.IsNullOrEmpty(child.Name) || child.Name is "." or ".." || child.Name.Any(c => c is '/' or '\\' || char.IsControl(c))
                || child.Size < 0 || !RestoreCatalog.IsHash(child.Fingerprint) || child.Type is not ("dir" or "dev" or "file" or "fifo" or "symlink" or "chardev" or "socket" or "irregular")
                || (child.Type == "dir" ? !RestoreCatalog.IsHash(child.Subtree) : child.Subtree is not null))
                throw new InvalidDataException("Invalid node in the restore catalog.");
            insertNode.Number(1, tree);
            insertNode.Number(2, Name(child.Name));
            insertNode.Text(3, child.Type);
            insertNode.Number(4, child.Size);
            insertNode.Text(5, child.Fingerprint!);
            // A subtree registered here stays incomplete until its own PutTree call.
            insertNode.Number(6, child.Subtree is null ? 0 : Tree(child.Subtree));
            insertNode.Run();
        }
        markTree.Number(1, tree);
        markTree.Run();
    }

    public void Commit()
    {
        ObjectDisposedException.ThrowIf(closed, this);
        // Cancellation is observed before catalog publication.
        token.ThrowIfCancellationRequested();
        if (HasChanges)
        {
            // Exposing only the snapshot whose complete directory skeleton was stored means an interruption here
            // cannot leave a reader under a previously active snapshot ID but over a changed tree.
            if (db.Scalar("SELECT EXISTS(SELECT 1 FROM tree WHERE complete=0)") != 0)
                throw new InvalidDataException("A referenced directory is missing from the restore catalog.");
            // The published set is replaced as a whole, and folder is rebuilt from it.
            db.Execute("DELETE FROM snapshot;\r\nINSERT INTO snapshot SELECT * FROM wanted;\r\nDELETE FROM folder;");
            // Snapshot order is only a deterministic tie-breaker for a restore/listing arriving in the same UTC tick;
            // never publish an older capture merely because it has the larger restic ID.
            using var snapshots = db.Prepare("SELECT id,root,captured FROM snapshot ORDER BY captured DESC,id DESC");
            // OR IGNORE on (path,tree) means the first snapshot to reach a directory at a path,
            // the newest, keeps it.
            using var insert = db.Prepare("INSERT OR IGNORE INTO folder(path,tree,snapshot,captured) VALUES(?,?,?,?)");
            using var children = db.Prepare("SELECT name.text,node.child FROM node JOIN name ON name.id=node.name WHERE owner=? AND child>0");
            // Holds the trees on the current descent; meeting one again means a cycle.
            var visiting = new HashSet<long>();
            void Walk(string path, long tree, string snapshot, long captured, int depth)
            {
                token.ThrowIfCancellationRequested();
                // Nesting deeper than 1024 levels, or a cycle, stops the commit.
                if (depth > 1024 || !visiting.Add(tree)) throw new InvalidDataException("Invalid directory hierarchy in the restore catalog.");
                try
                {
                    insert.Text(1, path);
                    insert.Number(2, tree);
                    insert.Text(3, snapshot);
                    insert.Number(4, captured);
                    insert.Run();
                    // An already inserted directory implies every transitively reachable shared directory is identical.
                    if (db.Changes == 0) return;
                    // Materialize before recursing; the children statement is shared by every level.
                    var subdirectories = new List<(string Path, long Tree)>();
                    children.Number(1, tree);
                    while (children.Read())
                        subdirectories.Add((path is "/" ? "/" + children.String(0) : path + "/" + children.String(0), children.Integer(1)));
                    children.Reset();
                    foreach (var (child, childTree) in subdirectories) Walk(child, childTree, snapshot, captured, depth + 1);
                }
                finally { visiting.Remove(tree); }
            }
            while (snapshots.Read()) Walk("/", snapshots.Integer(1), snapshots.String(0), snapshots.Integer(2), 0);
            // Removes trees no longer reached from any folder row, their nodes, and names that no
            // node still uses. Names are deleted after the nodes, so the NOT EXISTS test sees the
            // final state.
            db.Execute("CREATE TEMP TABLE expired_tree(id INTEGER PRIMARY KEY);\r\n" +
                       "INSERT INTO expired_tree SELECT id FROM tree WHERE id NOT IN (SELECT tree FROM folder);\r\n" +
                       "CREATE TEMP TABLE expired_name(id INTEGER PRIMARY KEY);\r\n" +
                       "INSERT OR IGNORE INTO expired_name SELECT name FROM node WHERE owner IN (SELECT id FROM expired_tree);\r\n" +
                       "DELETE FROM node WHERE owner IN (SELECT id FROM expired_tree);\r\n" +
                       "DELETE FROM tree WHERE id IN (SELECT id FROM expired_tree);\r\n" +
                       "DELETE FROM name WHERE id IN (SELECT id FROM expired_name)\r\n" +
                       "    AND NOT EXISTS(SELECT 1 FROM node WHERE node.name=name.id);");
            using var update = db.Prepare("UPDATE identity SET updated=?");
            // Stored as UTC ticks; readers rebuild the time with a zero offset.
            update.Number(1, DateTimeOffset.UtcNow.UtcTicks);
            update.Run();
        }
        // Last point at which cancelling still discards the whole refresh.
        token.ThrowIfCancellationRequested();
        db.Execute("COMMIT");
        // Closing after commit makes any later call throw.
        Dispose();
    }

    public void Dispose()
    {
        if (closed) return;
        closed = true;
        foreach (var statement in statements) statement.Dispose();
        db.Dispose();
    }
}

/// <summary>Thin winsqlite3 wrapper with cancellation. Native SQLite corruption is reported through the corruption
/// callback.</summary>
internal sealed class CatalogDatabase : IDisposable
{
    /// <summary>
    /// Looked up once per process. Null selects SQLite's default VFS.
    /// </summary>
    private static readonly string? LongPathVfs = Native.sqlite3_vfs_find("win32-longpath") != 0 ? "win32-longpath" : null;

    private nint handle;
    private readonly Action? markCorruption;
    private readonly CancellationToken token;
    private readonly CancellationTokenRegistration registration;

    internal CatalogDatabase(string path, bool write, CancellationToken token, Action? markCorruption = null)
    {
        this.token = token;
        this.markCorruption = markCorruption;
        token.ThrowIfCancellationRequested();
        // The catalog path may exceed MAX_PATH; use the long-path VFS when available and SQLite's default otherwise.
        string fullPath = Path.GetFullPath(path);
        // For example, "C:\x" becomes "\\?\C:\x" and "\\srv\share\x" becomes
        // "\\?\UNC\srv\share\x". Prefixed paths and paths on other systems pass unchanged.
        string queryPath = !OperatingSystem.IsWindows() || fullPath.StartsWith(@"\\?\", StringComparison.Ordinal) ? fullPath
            : fullPath.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + fullPath[2..]
            : @"\\?\" + fullPath;
        // Flags 2|4 open read-write and create the file; 1 opens read-only.
        int result = Native.sqlite3_open_v2(queryPath, out handle, write ? 2 | 4 : 1, LongPathVfs);
        try
        {
            Check(result);
            // Waits up to 2.5 seconds on a locked database before failing.
            Check(Native.sqlite3_busy_timeout(handle, 2500));
            // Cancellation interrupts any running SQLite call on this connection.
            registration = token.Register(() => Native.sqlite3_interrupt(handle));
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    internal void Check(int result)
    {
        if (result == 0) return;
        // Checked first, so an interrupted call surfaces as cancellation rather than as an access
        // error.
        token.ThrowIfCancellationRequested();
        string reason = handle == 0 ? null! : Marshal.PtrToStringUTF8(Native.sqlite3_errmsg(handle))!;
        // The low byte is the primary result code, so extended codes match too. 11 and 26 are
        // SQLite's corrupt and not-a-database codes.
        if ((result & 0xFF) is 11 or 26)
        {
            markCorruption?.Invoke();
            throw new CatalogCorruptionException($"Invalid local restore catalog ({result}): {reason}");
        }
        throw new IOException($"The local restore catalog could not be accessed ({result}): {reason}");
    }

    internal void Execute(string sql) { token.ThrowIfCancellationRequested(); Check(Native.sqlite3_exec(handle, sql, 0, 0, 0)); }

    internal Statement Prepare(string sql)
    {
        token.ThrowIfCancellationRequested();
        Check(Native.sqlite3_prepare_v2(handle, sql, -1, out var statement, 0));
        return new Statement(this, statement);
    }

    internal long Scalar(string sql)
    {
        using var statement = Prepare(sql);
        // An empty result reads as 0.
        return statement.Read() ? statement.Integer(0) : 0;
    }

    internal long LastInsertId => Native.sqlite3_last_insert_rowid(handle);
    internal int Changes => Native.sqlite3_changes(handle);

    internal sealed class Statement : IDisposable
    {
        private readonly CatalogDatabase database;
        private nint statement;

        public Statement(CatalogDatabase database, nint handle)
        {
            this.database = database;
            statement = handle;
        }

        /// <summary>
        /// A destructor of -1 makes SQLite copy the text, so the binding outlives the marshalled
        /// buffer.
        /// </summary>
        internal void Text(int index, string value) => database.Check(Native.sqlite3_bind_text(statement, index, value, -1, new nint(-1)));
        internal void Number(int index, long value) => database.Check(Native.sqlite3_bind_int64(statement, index, value));
        /// <summary>
        /// A NULL column reads as an empty string.
        /// </summary>
        internal string String(int index) => Marshal.PtrToStringUTF8(Native.sqlite3_column_text(statement, index)) ?? "";
        internal long Integer(int index) => Native.sqlite3_column_int64(statement, index);

        internal bool Read()
        {
            database.token.ThrowIfCancellationRequested();
            int result = Native.sqlite3_step(statement);
            // 100 means a row and 101 means done; any other code goes through Check.
            if (result == 100) return true;
            if (result != 101) database.Check(result);
            return false;
        }

        internal void Reset() => database.Check(Native.sqlite3_reset(statement));

        internal void Run()
        {
            // A write must produce no rows. The reset prepares the statement for its next binding.
            if (Read()) throw new InvalidOperationException("Unexpected row in a local catalog write.");
            Reset();
        }

        public void Dispose()
        {
            if (statement != 0) Native.sqlite3_finalize(statement);
            statement = 0;
        }
    }

    public void Dispose()
    {
        // Unregistered first, so a late cancellation cannot interrupt a closed handle.
        registration.Dispose();
        if (handle == 0) return;
        Native.sqlite3_close_v2(handle);
        handle = 0;
    }

    private static class Native
    {
        private const string Dll = "winsqlite3.dll";

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int sqlite3_open_v2([MarshalAs(UnmanagedType.LPUTF8Str)] string file, out nint db, int flags, [MarshalAs(UnmanagedType.LPUTF8Str)] string? vfs);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern nint sqlite3_vfs_find([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int sqlite3_close_v2(nint db);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern nint sqlite3_errmsg(nint db);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void sqlite3_interrupt(nint db);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int sqlite3_busy_timeout(nint db, int milliseconds);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern long sqlite3_last_insert_rowid(nint db);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int sqlite3_changes(nint db);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int sqlite3_exec(nint db, [MarshalAs(UnmanagedType.LPUTF8Str)] string sql, nint callback, nint context, nint error);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int sqlite3_prepare_v2(nint db, [MarshalAs(UnmanagedType.LPUTF8Str)] string sql, int length, out nint stmt, nint tail);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int sqlite3_bind_int64(nint stmt, int index, long value);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int sqlite3_bind_text(nint stmt, int index, [MarshalAs(UnmanagedType.LPUTF8Str)] string text, int length, nint destroy);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int sqlite3_step(nint stmt);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int sqlite3_reset(nint stmt);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern nint sqlite3_column_text(nint stmt, int index);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern long sqlite3_column_int64(nint stmt, int index);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int sqlite3_finalize(nint stmt);
    }
}
