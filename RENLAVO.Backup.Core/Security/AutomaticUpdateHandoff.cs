/*
 * Records and checks an approval file that lets an automatic update install proceed only for one
 * parent process instance and one installer hash. Commit writes a four-line text of fixed tag,
 * pid, start ticks and lowercase hash into the staging folder. IsCommitted rebuilds the same text
 * and compares it exactly. WaitForParentExitAsync confirms the parent's identity, runs the ready
 * callback, waits for the parent to exit and, for automatic updates, requires a matching commit.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace RENLAVO.Backup.Security
{
    public static class AutomaticUpdateHandoff
    {
        public const string CommitFileName = "automatic-commit";

        /// <summary>
        /// For pid 42, ticks 100 and hash "AB…" the text is the tag line, then "42", then "100",
        /// then the hash lowered, so uppercase and lowercase hashes produce the same approval.
        /// </summary>
        private static string Approval(int pid, long startTicks, string sha256)
        {
            if (pid <= 0 || startTicks <= 0 || sha256 == null || sha256.Length != 64 ||
                !Regex.IsMatch(sha256, @"\A[a-fA-F0-9]{64}\z"))
            {
                throw new IOException("Invalid automatic update handoff identity.");
            }
            return "dd-backup-automatic-update-1\n" + pid.ToString(CultureInfo.InvariantCulture) + "\n" +
                   startTicks.ToString(CultureInfo.InvariantCulture) + "\n" + sha256.ToLowerInvariant();
        }

        /// <summary>
        /// Applies the same reparse-point walk as the helper's NoLinks, including the commit file
        /// itself when it exists.
        /// </summary>
        private static string CommitPath(string stage)
        {
            string file = Path.Combine(Path.GetFullPath(stage), CommitFileName);
            for (DirectoryInfo? directory = new(file); directory != null; directory = directory.Parent)
            {
                if (Directory.Exists(directory.FullName) || File.Exists(directory.FullName))
                {
                    if ((File.GetAttributes(directory.FullName) & FileAttributes.ReparsePoint) != 0)
                    {
                        throw new IOException("Invalid automatic update folder.");
                    }
                }
            }
            return file;
        }

        /// <summary>
        /// CreateNew throws if the file already exists, so a commit cannot be overwritten, and
        /// WriteThrough with Flush(true) pushes the bytes to disk before returning.
        /// </summary>
        public static void Commit(string stage, int parentPid, long parentStartTicks, string sha256)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(Approval(parentPid, parentStartTicks, sha256));
            using FileStream stream = new(CommitPath(stage), FileMode.CreateNew, FileAccess.Write,
                FileShare.Read, 4096, FileOptions.WriteThrough);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(true);
        }

        public static bool IsCommitted(string stage, int parentPid, long parentStartTicks, string sha256)
        {
            try
            {
                string expected = Approval(parentPid, parentStartTicks, sha256);
                using FileStream stream = new(CommitPath(stage), FileMode.Open, FileAccess.Read, FileShare.Read);
                // The longest valid text is 124 bytes (28-character tag, 10-digit pid, 19-digit
                // ticks, 64-character hash, three newlines), so larger files are rejected unread.
                if (stream.Length > 256)
                {
                    return false;
                }
                using StreamReader reader = new(stream, new UTF8Encoding(false, true), false);
                return reader.ReadToEnd() == expected;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException ||
                                       ex is SecurityException || ex is DecoderFallbackException)
            {
                return false;
            }
        }

        public static async Task<bool> WaitForParentExitAsync(
            string stage,
            int parentPid,
            long parentStartTicks,
            string sha256,
            bool automatic,
            Action ready,
            CancellationToken token = default)
        {
            Process? parent = null;
            try
            {
                try
                {
                    parent = Process.GetProcessById(parentPid);
                    // A different start time throws IOException, which the ArgumentException
                    // handler does not catch.
                    if (parent.StartTime.ToUniversalTime().Ticks != parentStartTicks)
                    {
                        throw new IOException("The update parent process changed.");
                    }
                }
                catch (ArgumentException)
                {
                    // The parent exited before the helper attached; the automatic commit is the authority.
                }
                // ready runs after the identity check and before the wait, even when the parent
                // had already exited.
                ready();
                if (parent != null)
                {
                    // Cancelling token throws out of this method; the finally still disposes the
                    // process.
                    await parent.WaitForExitAsync(token).ConfigureAwait(false);
                }
                // Non-automatic updates are always approved once the parent is gone.
                return !automatic || IsCommitted(stage, parentPid, parentStartTicks, sha256);
            }
            finally
            {
                parent?.Dispose();
            }
        }

        /// <summary>
        /// Automatic relaunches add --tray after the data directory arguments.
        /// </summary>
        public static string[] RelaunchArguments(string dataDirectory, bool automatic) =>
            automatic
                ? new[] { "--data-dir", dataDirectory, "--tray" }
                : new[] { "--data-dir", dataDirectory };
    }
}
