/*
 * Opens a native updater for reading, with sharing limited to other readers, so it cannot be
 * rewritten while the returned lease holds the stream. It hashes the file with SHA-256, compares
 * the hash with one from preparation when one is given, and checks its signature through
 * PackageInstallerTrust. Machine-wide updaters need a protected folder and file. The per-user
 * GitHub Desktop updater is instead checked for reparse points along its path. A separate grant
 * lets the current account read a feed folder.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using RENLAVO.Backup.DeviceMaintenance;

namespace RENLAVO.Backup.PackageUpdates;

// Locks, hashes and authenticates the installed native updaters before the worker runs them.
internal static class NativeUpdaterTrust
{
    internal static string GitHubDesktopRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GitHubDesktop");

    internal static NativeUpdaterLease LeaseVisualStudioSetup(string packageId, string? sha256)
        => Lease(VisualStudioServicing.SetupPath, packageId, sha256, false);

    internal static NativeUpdaterLease LeaseVisualStudioWhere(string packageId, string? sha256)
        => Lease(Path.Combine(Path.GetDirectoryName(VisualStudioServicing.SetupPath)!, "vswhere.exe"), packageId, sha256, false);

    internal static NativeUpdaterLease LeaseGitHubDesktopUpdater(string? sha256)
        => Lease(Path.Combine(GitHubDesktopRoot, "Update.exe"), GitHubDesktopUpdater.PackageId, sha256, true);

    /// <summary>
    /// The read right is inherited by the folder's files and subfolders, and it is removed again
    /// when the grant is disposed.
    /// </summary>
    internal static IDisposable AllowGitHubFeedRead(string directory)
        => new AccessGrant(directory, WindowsIdentity.GetCurrent().User!, FileSystemRights.ReadAndExecute, true);

    // Machine software folders: only Administrators, SYSTEM and TrustedInstaller can change them.
    internal static void DemandMachineDirectory(string path) => ProtectedMaintenanceFiles.DemandProtected(path, true);

    private static NativeUpdaterLease Lease(string path, string packageId, string? sha256, bool userScope)
    {
        // The per-user folder cannot be protected like machine folders, so the path is only
        // checked for reparse points along the way.
        if (userScope) DeviceBrokerProtocol.NoReparseAncestors(path);
        else
        {
            DemandMachineDirectory(Path.GetDirectoryName(path)!);
            ProtectedMaintenanceFiles.DemandProtected(path, false);
        }
        // Sharing is limited to readers, so no one can open the file for writing or replace it
        // between hashing, signature checking and the later start.
        FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            string hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            // A null hash is the first lease, at preparation, which records the hash. Later leases
            // pass that recorded hash and fail on any difference.
            if (sha256 is not null && hash != sha256) throw new IOException("The native updater changed after preparation.");
            return new NativeUpdaterLease(path, hash, PackageInstallerTrust.Verify(path, packageId), userScope, stream);
        }
        catch
        {
            // Until the lease is built it does not own the stream, so any failure closes the
            // stream here.
            stream.Dispose();
            throw;
        }
    }
}
