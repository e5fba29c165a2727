/*
 * Holds fixed install data for one package: installer kind, accepted publishers, process names,
 * extra arguments and an optional MSI upgrade code. Only the assembly can construct it, and the
 * object cannot be changed after construction. Further flags and the file extension are derived
 * from the installer kind.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RENLAVO.Backup.PackageMaintenance;

public sealed class ReviewedPackageRecipe
{
    public string PackageId { get; }
    public ReviewedPackageInstaller Installer { get; }
    public IReadOnlyList<string> Publishers { get; }
    public IReadOnlyList<string> Processes { get; }
    public IReadOnlyList<string> ExtraArguments { get; }
    public Guid? MsiUpgradeCode { get; }
    public bool UserInnoAllowed { get; }
    public bool NativeUpdater => Installer is ReviewedPackageInstaller.VisualStudioServicing or ReviewedPackageInstaller.GitHubDesktopUpdater;
    /// <summary>
    /// User scope is permitted either for an Inno Setup recipe built with the user flag or for the
    /// GitHub Desktop updater.
    /// </summary>
    public bool UserScopeAllowed => UserInnoAllowed || Installer == ReviewedPackageInstaller.GitHubDesktopUpdater;
    public string ReviewSource { get; }

    internal ReviewedPackageRecipe(string id, ReviewedPackageInstaller installer,
        string[] publishers, string[] processes, string reviewSource, bool user = false,
        string[]? extra = null, string? upgradeCode = null)
    {
        PackageId = id;
        Installer = installer;
        // Array.AsReadOnly wraps the caller's array rather than copying it, so later changes to
        // that array show through.
        Publishers = Array.AsReadOnly(publishers);
        Processes = Array.AsReadOnly(processes);
        ReviewSource = reviewSource;
        // The user flag is dropped for every installer kind except InnoSetup.
        UserInnoAllowed = user && installer == ReviewedPackageInstaller.InnoSetup;
        ExtraArguments = Array.AsReadOnly(extra ?? Array.Empty<string>());
        // Guid.Parse throws FormatException on a malformed string; null means no upgrade code.
        MsiUpgradeCode = upgradeCode is null ? null : Guid.Parse(upgradeCode);
    }

    /// <summary>
    /// Publisher matching is exact and case-sensitive.
    /// </summary>
    public bool AcceptsPublisher(string publisher) => Publishers.Contains(publisher, StringComparer.Ordinal);
    public string Extension => Installer == ReviewedPackageInstaller.WindowsMsi ? ".msi" : ".exe";
}
