/*
 * Deletes a leftover "installation-id" file from the given directory after
 * PathSafety.NoReparseAncestors checks its path. IO, access, argument and not-supported failures
 * are swallowed, so cleanup never throws them.
 */
using System.IO;
using RENLAVO.Backup.Core;

namespace RENLAVO.Backup.App;

internal static class LegacyInstallationCleanup
{
    internal static void Remove(string directory)
    {
        try
        {
            var legacy = Path.Combine(directory, "installation-id");
            PathSafety.NoReparseAncestors(legacy);
            File.Delete(legacy);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                      or ArgumentException or NotSupportedException) { }
    }
}
