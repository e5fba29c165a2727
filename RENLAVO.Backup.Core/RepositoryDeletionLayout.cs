/*
 * Deletes a staged restic repository folder only when every entry in it matches the repository's
 * expected layout. DeleteLocal requires a folder with the staging name prefix and pins that
 * folder's parent chain with DeletionDirectoryGuard. Walk then recurses depth-first: it pins each
 * directory's ancestors, refuses reparse points, checks each relative path with Validate, and
 * deletes files and emptied directories. AuditLocal runs the same walk without deleting anything.
 */
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using Microsoft.Win32.SafeHandles;

namespace RENLAVO.Backup.Core;

// Keeps each backup ancestor open without delete sharing while deletion runs.
// NTFS therefore refuses a rename or reparse swap of any proven parent.
internal sealed class DeletionDirectoryGuard : IDisposable
{
    private readonly List<SafeFileHandle> handles = new();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string path, uint access, uint share,
        nint security, uint creation, uint flags, nint template);

    internal static DeletionDirectoryGuard HoldAncestors(string path)
    {
        var guard = new DeletionDirectoryGuard();
        var chain = new Stack<string>();
        // The stack receives the full path first and the volume root last, so the loop opens
        // directories from the root downward.
        for (string? scan = Path.GetFullPath(path); scan != null; scan = Path.GetDirectoryName(scan))
        {
            chain.Push(scan);
        }

        try
        {
            foreach (var directory in chain)
            {
                PathSafety.NoReparseAncestors(directory);
                if (!OperatingSystem.IsWindows()) continue; // NTFS share modes pin a folder; other systems have no such lock.
                const uint backupSemantics = 0x02000000, openReparsePoint = 0x00200000;
                // Backup semantics lets CreateFile open a directory, and the reparse-point flag
                // opens a link itself rather than its target.
                var handle = CreateFile(directory, 0, 3, 0, 3,
                    backupSemantics | openReparsePoint, 0);
                if (handle.IsInvalid)
                {
                    handle.Dispose();
                    throw new IOException("The backup directory could not be pinned safely.");
                }
                guard.handles.Add(handle);
                // The check is repeated once the handle is held, so it also covers the path as
                // pinned.
                PathSafety.NoReparseAncestors(directory);
            }
            return guard;
        }
        catch
        {
            guard.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        // Handles close with the deepest directory first, the reverse of the order in which they
        // were opened.
        foreach (var handle in handles.AsEnumerable().Reverse())
        {
            handle.Dispose();
        }
    }
}

// A restic filesystem repository has a fixed, flat runtime layout. Only those
// entries and a staged deletion scope are acceptable. Unrelated data is never
// deleted, and the root `locks` directory is tolerated only while it is empty.
internal static class RepositoryDeletionLayout
{
    private static readonly HashSet<string> Flat = new(["index", "snapshots", "keys", "locks"]);

    internal static void Validate(string relative, bool directory)
    {
        bool Hash(string s) => System.Text.RegularExpressions.Regex.IsMatch(s, "\\A[a-f0-9]{64}\\z");
        var p = relative.Replace('\\', '/').TrimEnd('/').Split('/');
        // Allowed files are config, .dd-backup-setup, a 64-digit lowercase hex name directly under
        // index, snapshots, keys or locks, and data/xx/hash where the hash begins with its shard
        // xx. Allowed directories are those four folders, data, and data/xx. For example,
        // data/ab/ab followed by 62 more hex digits passes, but data/ab/cd… fails.
        bool ok = !directory
            ? relative is "config" or ".dd-backup-setup" || (p.Length == 2 && Flat.Contains(p[0]) && Hash(p[1])) ||
              (p.Length == 3 && p[0] == "data" && System.Text.RegularExpressions.Regex.IsMatch(p[1], "\\A[a-f0-9]{2}\\z") && Hash(p[2]) && p[2].StartsWith(p[1], StringComparison.Ordinal))
            : (p.Length == 1 && (Flat.Contains(p[0]) || p[0] == "data")) ||
              (p.Length == 2 && p[0] == "data" && System.Text.RegularExpressions.Regex.IsMatch(p[1], "\\A[a-f0-9]{2}\\z"));
        if (!ok)
        {
            throw new IOException("The backup folder contains unrelated or unexpected files. Move them out before deleting backup data.");
        }
        // This runs after the layout check, so a validly named lock file is reported as a held
        // lock rather than as unrelated data.
        if (p[0] == "locks" && p.Length > 1)
        {
            throw new IOException("The backup repository is locked. Wait for its operation to finish before deleting it.");
        }
    }

    internal static void AuditLocal(string root, CancellationToken token) => Walk(root, root, false, token);

    internal static void DeleteLocal(string root, CancellationToken token)
    {
        root = Path.GetFullPath(root);
        // The scope needs the staging prefix and a parent folder. The parent chain, not the scope
        // itself, stays pinned for the whole deletion.
        if (!Path.GetFileName(root).StartsWith(".ddbackup-delete-", StringComparison.Ordinal) ||
            Path.GetDirectoryName(root) is not { } parent)
        {
            throw new IOException("Invalid staged deletion scope.");
        }
        using var guard = DeletionDirectoryGuard.HoldAncestors(parent);
        Walk(root, root, true, token);
        // This delete is not recursive, so it succeeds only if Walk removed every entry.
        Directory.Delete(root, false);
    }

    private static void Walk(string root, string path, bool delete, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        using var guard = DeletionDirectoryGuard.HoldAncestors(path);
        foreach (var entry in Directory.EnumerateFileSystemEntries(path))
        {
            token.ThrowIfCancellationRequested();
            var attributes = File.GetAttributes(entry);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Backup deletion cannot follow a junction or symbolic link.");
            }
            var directory = (attributes & FileAttributes.Directory) != 0;
            Validate(Path.GetRelativePath(root, entry), directory);
            if (directory)
            {
                Walk(root, entry, delete, token);
                // A directory is deleted only after its own walk has emptied it. In delete mode,
                // an unexpected entry stops the walk after earlier entries have already been
                // removed.
                if (delete)
                {
                    Directory.Delete(entry, false);
                }
            }
            else if (delete)
            {
                File.Delete(entry);
            }
        }
    }
}
