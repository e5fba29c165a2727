/*
 * Fetches the MSI for a chosen servicing offer, checks it before use, and builds inventory proofs
 * for the installed 7.6 branch. Download streams the file to a new path and compares its SHA-256
 * with the digest taken from the manifest. It then hands the file to installer trust checks and to
 * ValidatePayload, which compares it with the MSI that Windows Installer cached for the installed
 * product. Proof reports the installed state without downloading anything.
 */
using System.Text;

namespace RENLAVO.Backup.PackageUpdates;

internal static partial class PowerShellServicing
{
    /// <summary>
    /// Shared by Download and by the manifest fetches in InspectOffer.
    /// </summary>
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(60) };

    internal static async Task<string> Download(PowerShellServicingOffer offer,
        string directory, CancellationToken token)
    {
        string path = Path.Combine(directory, "PowerShell.msi");
        RENLAVO.Backup.DeviceMaintenance.DeviceBrokerProtocol.NoReparseAncestors(path);
        using HttpResponseMessage response = await http.GetAsync(offer.Url,
            HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        await using Stream input = await response.Content.ReadAsStreamAsync(token);
        // CreateNew makes the write fail if a file with this name already exists in the directory.
        // CopyBounded aborts once the body passes 256 MiB (256 << 20 bytes).
        await using (FileStream output = new(path, FileMode.CreateNew, FileAccess.Write,
            FileShare.None, 131072, FileOptions.Asynchronous | FileOptions.WriteThrough))
            await CopyBounded(input, output, 256L << 20, token);
        // The file is reopened and hashed from disk after the writer is closed, so the digest
        // covers exactly what was stored. offer.Sha256 is already lowercased by ParseManifest,
        // which is why the computed hex is lowercased too.
        await using FileStream saved = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(saved, token))
                .ToLowerInvariant() != offer.Sha256) throw new IOException(
            "The exact PowerShell catalogue digest does not match the downloaded MSI.");
        // Signer trust and the comparison with the installed product are checked only after the
        // digest matches.
        PackageInstallerTrust.Verify(path, PackageId);
        ValidatePayload(path, offer.TargetVersion);
        return path;
    }
    internal static RENLAVO.Backup.PackageMaintenance.PackageInventoryProof? Proof(
        RENLAVO.Backup.PackageMaintenance.PackageInventoryTarget target, bool complete)
    {
        // Only 7.6.x targets for this package are answered, and null means this class gives no
        // proof for the target.
        if (!target.PackageId.Equals(PackageId, StringComparison.OrdinalIgnoreCase)
            || !Version.TryParse(target.TargetVersion, out var wanted)
            || wanted.Major != 7 || wanted.Minor != 6) return null;
        try
        {
            // With no 7.6 registration present, the result is also null rather than a proof.
            if (Installed() is not { } installed) return null;
            // TargetSatisfied needs a complete inventory and an installed version at or above the
            // target. For example, installed 7.6.2 satisfies target 7.6.1, and 7.6.0 does not.
            return new RENLAVO.Backup.PackageMaintenance.PackageInventoryProof
            {
                CandidateId = target.CandidateId, PackageId = target.PackageId,
                TargetVersion = target.TargetVersion, InventoryComplete = complete,
                ProductPresent = true, InstalledVersion = installed.Version,
                TargetSatisfied = complete && Version.Parse(installed.Version) >= wanted,
            };
        }
        catch (IOException)
        {
            // Installed throws IOException for ambiguous or unverifiable registrations, and that
            // case becomes a proof marked incomplete with no product data.
            return new RENLAVO.Backup.PackageMaintenance.PackageInventoryProof
            {
                CandidateId = target.CandidateId, PackageId = target.PackageId,
                TargetVersion = target.TargetVersion, InventoryComplete = false,
            };
        }
    }

    internal static void ValidatePayload(string path, string target)
    {
        // The payload is judged against the live installation, so this throws if the product was
        // removed after the offer was found.
        if (Installed() is not { } installed) throw new IOException(
            "The original PowerShell MSI is no longer installed.");
        if (!SameBranch(installed.Version, target)) throw new IOException(
            "PowerShell servicing cannot change branches or downgrade.");
        // The buffer holds 32768 characters. length passes that capacity in and receives the
        // returned path length, and any nonzero result counts as failure.
        StringBuilder local = new(32768);
        int length = local.Capacity;
        if (MsiGetProductInfo(installed.ProductCode, "LocalPackage", local, ref length) != 0)
            throw new IOException("The original PowerShell MSI cache cannot be verified.");
        string cached = local.ToString();
        RENLAVO.Backup.DeviceMaintenance.DeviceBrokerProtocol.NoReparseAncestors(cached);
        // The trailing separator stops a sibling folder whose name only starts with Installer from
        // passing the prefix check.
        string root = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.Windows), "Installer") + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(cached).StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Unexpected PowerShell installer cache location.");
        PackageInstallerTrust.Verify(cached, PackageId);
        // The cached MSI supplies the installed UpgradeCode, and the downloaded one must match it
        // and name the exact target version.
        ValidateIdentity(MsiPackageProperties.Read(cached), MsiPackageProperties.Read(path), target);
    }
}
