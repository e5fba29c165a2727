/*
 * Locates the single machine-wide PowerShell 7.6 MSI installation and looks for a newer 7.6
 * release to service it with. Installed reads the 64-bit uninstall registry, requires exactly one
 * matching registration and cross-checks the version of pwsh.exe. FindOffer checks the pin policy,
 * then InspectOffer asks the remote catalogue for newer versions on the same branch and fetches
 * their installer manifests, newest first, until ParseManifest yields an offer. MigrationOffer
 * handles a newer branch by returning a blocked descriptor instead of servicing it.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using YamlDotNet.RepresentationModel;

namespace RENLAVO.Backup.PackageUpdates;

internal static partial class PowerShellServicing
{
    internal const string PackageId = "Microsoft.PowerShell";
    /// <summary>
    /// length is counted in characters: it goes in as the buffer capacity and comes back as the
    /// length of the value written.
    /// </summary>
    [DllImport("msi.dll", EntryPoint = "MsiGetProductInfoW", CharSet = CharSet.Unicode)]
    private static extern uint MsiGetProductInfo(string product, string property,
        StringBuilder value, ref int length);

    /// <summary>
    /// Both versions must be 7.6 and the target strictly higher. For example, 7.6.0 to 7.6.1 is
    /// true, 7.6.1 to 7.6.1 is false, and 7.6.1 to 7.7.0 is false.
    /// </summary>
    internal static bool SameBranch(string current, string target) =>
        Version.TryParse(current, out Version? a) && Version.TryParse(target, out Version? b)
        && a.Major == 7 && a.Minor == 6 && b.Major == 7 && b.Minor == 6 && b > a;
    internal static RENLAVO.Backup.PackageMaintenance.PackageUpdateDescriptor? MigrationOffer(
        string installed, string catalogueVersion)
    {
        // A descriptor results only when the installed version is on 7.6 and the catalogue offers
        // a higher major or minor version. With 7.6.2 installed, 7.7.0 gives a blocked descriptor,
        // while 7.6.3 gives null because the in-place servicing path covers it.
        if (!RENLAVO.Backup.PackageMaintenance.PackageUpdateProtocol.Version(catalogueVersion)
            || !Version.TryParse(installed, out Version? current)
            || !Version.TryParse(catalogueVersion, out Version? offered)
            || current.Major != 7 || current.Minor != 6 || offered <= current
            || offered.Major == current.Major && offered.Minor == current.Minor) return null;
        return new RENLAVO.Backup.PackageMaintenance.PackageUpdateDescriptor
        {
            PackageId = PackageId, Name = "PowerShell", Publisher = "Microsoft Corporation",
            InstalledVersion = installed, TargetVersion = catalogueVersion,
            SourceUri = RENLAVO.Backup.PackageMaintenance.PackageUpdateProtocol.ManifestUri(
                PackageId, catalogueVersion), InstalledScope = "System",
            Importance = PackageCatalogSession.Importance(PackageId, ""),
            ImportanceEvidence = PackageCatalogSession.ImportanceEvidence(PackageId, installed),
            BlockedReason = "The official catalogue offers a newer PowerShell "
                + "release branch. DD Backup services the existing 7.6 machine "
                + "MSI in place. Review Microsoft's migration instructions to change branches.",
        };
    }

    internal static PowerShellInstallation? Installed()
    {
        // Only the 64-bit registry view is read, so a 32-bit operating system reports no
        // installation.
        if (!Environment.Is64BitOperatingSystem) return null;
        using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey? products = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
        if (products is null) return null;
        List<PowerShellInstallation> matches = [];
        string expected = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.ProgramFiles), "PowerShell", "7");
        string[] subkeys = products.GetSubKeyNames();
        // More than 4096 uninstall entries throws instead of scanning them.
        if (subkeys.Length > 4096) throw new IOException(
            "The installed PowerShell inventory exceeded its safe bound.");
        foreach (string subkey in subkeys)
        {
            using RegistryKey? candidate = products.OpenSubKey(subkey);
            // Entries are first filtered by display name and a WindowsInstaller value of 1.
            // Entries that fail this filter are skipped silently.
            if (candidate?.GetValue("DisplayName") as string != "PowerShell 7-x64"
                || candidate.GetValue("WindowsInstaller") is not int windowsInstaller
                || windowsInstaller != 1) continue;
            string version = candidate.GetValue("DisplayVersion") as string ?? "";
            // Once an entry looks like the PowerShell MSI, a wrong publisher, a subkey name that
            // is not a GUID or an unparsable version throws instead of being skipped.
            if (candidate.GetValue("Publisher") as string != "Microsoft Corporation"
                || !Guid.TryParse(subkey, out _)
                || !Version.TryParse(version, out _))
                throw new IOException("The existing PowerShell MSI identity or "
                    + "supported servicing branch could not be verified.");
            matches.Add(new PowerShellInstallation(version, subkey, expected));
        }
        if (matches.Count == 0) return null;
        // Two matching registrations are reported as an error rather than choosing one.
        if (matches.Count != 1) throw new IOException("Multiple PowerShell MSI "
            + "registrations require review.");
        Version product = Version.Parse(matches[0].Version);
        // A single registration outside 7.6 is treated as nothing to service and returns null, not
        // an error.
        if (product.Major != 7 || product.Minor != 6) return null;
        string executable = Path.Combine(expected, "pwsh.exe");
        RENLAVO.Backup.DeviceMaintenance.DeviceBrokerProtocol.NoReparseAncestors(executable);
        // ProductVersion is cut at the first space, so a value such as "7.6.1 extra" yields 7.6.1.
        PackageInstallerTrust.Verify(executable, PackageId); string runtime = FileVersionInfo
            .GetVersionInfo(executable).ProductVersion?.Split(' ')[0] ?? "";
        // Only major, minor and build are compared, so the revision may differ between the
        // executable and the registration.
        if (!Version.TryParse(runtime, out Version? actualRuntime)
            || !Version.TryParse(matches[0].Version, out Version? registered)
            || actualRuntime.Major != registered.Major
            || actualRuntime.Minor != registered.Minor || actualRuntime.Build != registered.Build)
            throw new IOException("The PowerShell executable and MSI "
                + "registration report different installed versions.");
        return matches[0];
    }
    internal static Task<PowerShellServicingOffer?> FindOffer(PackageCatalogSession session,
        PowerShellInstallation installed, CancellationToken token)
    {
        // The pin policy is demanded before any catalogue or network access.
        NativeUpdatePinPolicy.DemandNoPins();
        return InspectOffer(session, installed, token);
    }

    internal static async Task<PowerShellServicingOffer?> InspectOffer(
        PackageCatalogSession session, PowerShellInstallation installed, CancellationToken token)
    {
        IReadOnlyList<global::Microsoft.Management.Deployment.PackageVersionId> available =
            (await (await session.RemoteAsync(token)).FindAsync(PackageId, token)
             ?? throw new IOException("The official PowerShell package is unavailable."))
                .AvailableVersions;
        // A catalogue listing more than 2048 versions throws.
        if (available.Count > 2048) throw new IOException(
            "PowerShell catalogue exceeds its safe bound.");
        // Only default-channel versions strictly newer on the 7.6 branch are kept, and at most the
        // 16 highest are tried. For example, with 7.6.0 installed and 7.6.2, 7.6.1 and 7.7.0
        // available, 7.6.2 is tried first, then 7.6.1. Version.Parse cannot throw here because
        // SameBranch already parsed each value.
        var newer = available.Where(k => k.Channel.Length == 0
            && SameBranch(installed.Version, k.Version))
            .OrderByDescending(k => Version.Parse(k.Version)).Take(16).ToArray();
        foreach (var key in newer)
        {
            string url = "https://raw.githubusercontent.com/microsoft/winget-pkgs/master/"
                + "manifests/m/Microsoft/PowerShell/" + key.Version
                + "/Microsoft.PowerShell.installer.yaml";
            using HttpResponseMessage response = await http.GetAsync(url,
                HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            await using Stream manifest = await response.Content.ReadAsStreamAsync(token);
            using MemoryStream bytes = new();
            // Each manifest is capped at 128 KiB before it is decoded as UTF-8.
            await CopyBounded(manifest, bytes, 128L << 10, token);
            var offer = ParseManifest(
                Encoding.UTF8.GetString(bytes.ToArray()), key.Version, installed);
            // A manifest without a machine x64 MSI returns null and the next lower version is
            // tried. A manifest that throws ends the whole search.
            if (offer is not null) return offer;
        }
        // Newer versions existed but none gave a usable MSI, which is an error. An empty candidate
        // list means nothing newer and returns null.
        if (newer.Length != 0) throw new IOException("Newer PowerShell servicing "
            + "metadata has no reviewed compatible MSI. Review the vendor offer.");
        return null;
    }
    internal static PowerShellServicingOffer? ParseManifest(string yaml, string version,
        PowerShellInstallation installed)
    {
        // The size check counts characters, using the same 128 KiB figure as the byte cap in
        // InspectOffer.
        if (yaml.Length > 128 << 10 || !SameBranch(installed.Version, version))
            throw new IOException("Invalid PowerShell servicing manifest version or size.");
        YamlStream stream = new();
        stream.Load(new StringReader(yaml));
        if (stream.Documents.Count != 1
            || stream.Documents[0].RootNode is not YamlMappingNode root
            || root.Children.Count > 64 || Field(root, "PackageIdentifier") != PackageId
            || Field(root, "PackageVersion") != version)
            throw new IOException("The PowerShell manifest identity does not match the exact official offer.");
        // Any top-level key containing Agreements stops the offer.
        if (root.Children.Any(k => k.Key.ToString()!.Contains(
                "Agreements", StringComparison.Ordinal)))
            throw new IOException("The PowerShell manifest requires agreement review.");
        KeyValuePair<YamlNode, YamlNode> installers = root.Children.SingleOrDefault(
            k => k.Key.ToString() == "Installers");
        // A missing Installers key leaves Value null, which fails this type test and throws.
        if (installers.Value is not YamlSequenceNode sequence || sequence.Children.Count > 32)
            throw new IOException("Invalid PowerShell installer list.");
        var machine = sequence.Children.OfType<YamlMappingNode>()
            .Where(i => Field(i, "Architecture") == "x64"
                && Field(i, "Scope") == "machine"
                && Field(i, "InstallerType") == "wix").ToArray();
        // No machine-scope x64 MSI entry returns null, so InspectOffer moves on to the next
        // version.
        if (machine.Length == 0)
            return null;
        if (machine.Length != 1)
            throw new IOException("Ambiguous PowerShell MSI offer.");
        YamlMappingNode match = machine[0];
        Version release = Version.Parse(version);
        string releaseVersion = $"{release.Major}.{release.Minor}.{release.Build}";
        string expectedUrl = $"https://github.com/PowerShell/PowerShell/releases/download/v{releaseVersion}/PowerShell-{releaseVersion}-win-x64.msi";
        string sha = Field(match, "InstallerSha256");
        // The manifest URL must equal the URL built from the version, the digest must be exactly
        // 64 hex characters, and the product code must parse as a GUID.
        if (Field(match, "InstallerUrl") != expectedUrl
            || !System.Text.RegularExpressions.Regex.IsMatch(sha, "\\A[A-Fa-f0-9]{64}\\z")
            || !Guid.TryParse(Field(match, "ProductCode"), out _))
            throw new IOException(
                "Unexpected PowerShell MSI URL, digest or product identity.");
        // The digest is lowercased here so that Download can compare it with its own lowercase
        // hex.
        return new PowerShellServicingOffer(version, expectedUrl, sha.ToLowerInvariant(), installed);
    }

    private static string Field(YamlMappingNode mapping, string name)
    {
        YamlNode[] values = mapping.Children.Where(k => k.Key is YamlScalarNode scalar
            && scalar.Value == name).Select(k => k.Value).ToArray();
        // An absent key reads as an empty string, which fails every equality check against a real
        // value.
        if (values.Length == 0) return "";
        // A repeated key or a non-scalar value throws, and a null scalar reads as an empty string.
        if (values.Length != 1 || values[0] is not YamlScalarNode scalar)
            throw new IOException("Invalid PowerShell manifest field.");
        return scalar.Value ?? "";
    }
    private static async Task CopyBounded(Stream input, Stream output,
        long maximum, CancellationToken token)
    {
        byte[] buffer = new byte[128 << 10]; long total = 0;
        for (int r; (r = await input.ReadAsync(buffer, token)) > 0;)
        {
            // The check runs before each write, so a stream of exactly maximum bytes passes. With
            // a 128 KiB maximum, a 128 KiB read followed by a single byte throws on that second
            // read, leaving the earlier bytes in output.
            total += r; if (total > maximum) throw new IOException(
                "PowerShell download exceeded its safe size bound.");
            await output.WriteAsync(buffer.AsMemory(0, r), token);
        }
    }
}
