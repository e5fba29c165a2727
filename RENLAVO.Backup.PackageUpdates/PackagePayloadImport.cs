/*
 * Reads a downloaded YAML manifest to find the SHA-256 of one exact installer, then copies the
 * installer into an imported folder and checks the copy against that hash. ReadExpectedHashAsync
 * returns lowercase hex, which is the form ImportAsync compares its own hash in, so the hash must
 * be read before the import.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using RENLAVO.Backup.DeviceMaintenance;
using RENLAVO.Backup.PackageMaintenance;
using YamlDotNet.RepresentationModel;

namespace RENLAVO.Backup.PackageUpdates;

/// <summary>
/// Path of the installer copy whose hash matched the manifest.
/// </summary>
internal sealed record ImportedPackagePayload(string Path);

// The downloaded manifest's hash for the exact installer, and the installer's copy into a folder the worker created.
internal static class PackagePayloadImport
{
    internal static async Task<string> ReadExpectedHashAsync(string manifest, string id, string version, string type,
        string scope, string architecture, CancellationToken token)
    {
        ProtectedMaintenanceFiles.DemandProtected(manifest, false);
        // 1 << 20 is 1,048,576 bytes; a larger manifest is refused before any of its text is read.
        if (new FileInfo(manifest).Length > 1 << 20) throw new IOException("The downloaded manifest exceeded its bounded size.");
        YamlStream yaml = new();
        yaml.Load(new StringReader(await File.ReadAllTextAsync(manifest, token)));
        // The manifest must hold exactly one YAML document whose root is a mapping. Its identifier
        // must match ignoring case, its version must match exactly, and its Installers entry must
        // be a sequence.
        if (yaml.Documents.Count != 1 || yaml.Documents[0].RootNode is not YamlMappingNode root
            || !Field(root, "PackageIdentifier", "").Equals(id, StringComparison.OrdinalIgnoreCase) || Field(root, "PackageVersion", "") != version
            || !root.Children.TryGetValue(new YamlScalarNode("Installers"), out YamlNode? list) || list is not YamlSequenceNode installers)
            throw new IOException("The downloaded manifest does not describe the exact package version.");
        string manifestScope = PackageUpdateRecipes.IsUser(scope) ? "user" : "machine";
        // InstallerType and Scope fall back to the root's values, and Scope then falls back to the
        // requested scope, so an entry with no scope anywhere matches either scope. Architecture
        // has no fallback. For type exe and x64, an entry with only Architecture: x64 under a root
        // InstallerType: exe is chosen.
        string[] hashes = installers.Children.OfType<YamlMappingNode>()
            .Where(i => Field(i, "InstallerType", Field(root, "InstallerType", "")).Equals(type, StringComparison.OrdinalIgnoreCase)
                && Field(i, "Architecture", "").Equals(architecture, StringComparison.OrdinalIgnoreCase)
                && Field(i, "Scope", Field(root, "Scope", manifestScope)).Equals(manifestScope, StringComparison.OrdinalIgnoreCase))
            .Select(i => Field(i, "InstallerSha256", "").ToLowerInvariant()).ToArray();
        // Two matching entries are refused even if their hashes agree, and \z also refuses a
        // trailing newline.
        if (hashes.Length != 1 || !Regex.IsMatch(hashes[0], @"\A[a-f0-9]{64}\z"))
            throw new IOException("The downloaded manifest has no single hash for the exact installer.");
        return hashes[0];
    }

    internal static async Task<ImportedPackagePayload> ImportAsync(string payload, string installer, string expectedHash, CancellationToken token)
    {
        string folder = Path.Combine(payload, "imported");
        ProtectedMaintenanceFiles.CreateJobDirectory(folder);
        string target = Path.Combine(folder, Path.GetFileName(installer));
        await using (FileStream input = new(installer, FileMode.Open, FileAccess.Read, FileShare.Read))
        await using (FileStream output = new(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, FileOptions.WriteThrough))
            await input.CopyToAsync(output, token);
        // The copy is hashed, not the source, so the check covers the bytes that stay. A mismatch
        // throws before the original is deleted.
        await using (FileStream copy = new(target, FileMode.Open, FileAccess.Read, FileShare.Read))
            if (Convert.ToHexString(await SHA256.HashDataAsync(copy, token)).ToLowerInvariant() != expectedHash)
                throw new IOException("The imported installer does not match the manifest hash.");
        ProtectedMaintenanceFiles.DemandProtected(target, false);
        File.Delete(installer);
        return new ImportedPackagePayload(target);
    }

    private static string Field(YamlMappingNode node, string name, string fallback)
        => node.Children.TryGetValue(new YamlScalarNode(name), out YamlNode? value) && value is YamlScalarNode scalar ? scalar.Value ?? "" : fallback;
}
