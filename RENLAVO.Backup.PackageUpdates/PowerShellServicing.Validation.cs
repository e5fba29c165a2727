/*
 * Decides whether a candidate MSI's properties describe the same installed product at the exact
 * requested version.
 */
namespace RENLAVO.Backup.PackageUpdates;
internal static partial class PowerShellServicing
{
    internal static void ValidateIdentity(
        IReadOnlyDictionary<string, string> installed,
        IReadOnlyDictionary<string, string> target, string version)
    {
        if (!Guid.TryParse(installed.GetValueOrDefault("UpgradeCode"), out Guid installedCode)
            || !Guid.TryParse(target.GetValueOrDefault("UpgradeCode"), out Guid targetCode)
            || installedCode != targetCode
            || target.GetValueOrDefault("ProductName") != "PowerShell 7-x64"
            || target.GetValueOrDefault("Manufacturer") != "Microsoft Corporation"
            || !Version.TryParse(target.GetValueOrDefault("ProductVersion"), out Version? product)
            || !Version.TryParse(version, out Version? wanted) || product != wanted)
            throw new IOException("The PowerShell MSI does not preserve the installed "
                + "product upgrade identity and exact target version.");
    }
}
