// Stand-in for the WinGet COM API (Microsoft.Management.Deployment): options, results and enums that the package worker uses.
using Windows.System;

namespace Microsoft.Management.Deployment;

public enum CompositeSearchBehavior { LocalCatalogs }
public enum PackageInstallScope { Any, User, System, UserOrUnknown, SystemOrUnknown }
public enum PackageInstallerScope { Unknown, User, System }
public enum PackageInstallerType { Unknown, Inno, Wix, Msi, Nullsoft, Zip, Msix, Exe, Burn, MSStore, Portable }
public enum ElevationRequirement { Unknown, ElevationRequired, ElevationProhibited, ElevatesSelf }
/// <summary>
/// Only Ok exists here, so a connection never reports failure; WinGet's own enum also has failure
/// states, such as a catalog error or source agreements that were not accepted.
/// </summary>
public enum ConnectResultStatus { Ok }
public enum FindPackagesResultStatus { Ok }
public enum DownloadResultStatus { Ok, DownloadError }
public enum PackageMatchField { Id }
public enum PackageFieldMatchOption { EqualsCaseInsensitive }
public enum PackageVersionMetadataField { InstalledScope, InstallerType, InstalledLocation }
public enum CompareResult { Lesser, Equal, Greater }
public enum PackageInstallMode { Silent }

// Awaited by the worker as .AsTask(token), like the WinRT IAsyncOperation it replaces.
public sealed class AsyncOperation<T>(Func<T> run)
{
    /// <summary>
    /// The token only stops the delegate from starting; once it runs, cancelling does not stop it,
    /// whereas AsTask on a WinRT operation asks the running operation itself to cancel.
    /// </summary>
    public Task<T> AsTask(CancellationToken token) => Task.Run(run, token);
}

public sealed class PackageCatalogInfo
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string Argument { get; set; } = "";
}

public sealed class CreateCompositePackageCatalogOptions
{
    public CompositeSearchBehavior CompositeSearchBehavior { get; set; }
    public PackageInstallScope InstalledScope { get; set; }
    public IList<PackageCatalogReference> Catalogs { get; } = [];
}

public sealed class PackageMatchFilter
{
    public PackageMatchField Field { get; set; }
    public PackageFieldMatchOption Option { get; set; }
    public string Value { get; set; } = "";
}

public sealed class FindPackagesOptions
{
    public uint ResultLimit { get; set; }
    public IList<PackageMatchFilter> Filters { get; } = [];
}

public sealed class InstallOptions
{
    public PackageInstallMode PackageInstallMode { get; set; }
    public PackageInstallScope PackageInstallScope { get; set; }
    public bool AllowHashMismatch { get; set; }
    public bool AllowUpgradeToUnknownVersion { get; set; }
    public bool Force { get; set; }
    public bool AcceptPackageAgreements { get; set; }
    public bool SkipDependencies { get; set; }
    public PackageVersionId? PackageVersionId { get; set; }
}

public sealed class DownloadOptions
{
    public string DownloadDirectory { get; set; } = "";
    public PackageVersionId? PackageVersionId { get; set; }
    public PackageInstallerType InstallerType { get; set; }
    public ProcessorArchitecture Architecture { get; set; }
    public PackageInstallScope Scope { get; set; }
    public bool AllowHashMismatch { get; set; }
    public bool AcceptPackageAgreements { get; set; }
    public bool SkipDependencies { get; set; }
    public bool SkipMicrosoftStoreLicense { get; set; }
}

public sealed record ConnectResult(ConnectResultStatus Status, Exception? ExtendedErrorCode, PackageCatalog PackageCatalog);
public sealed record MatchResult(CatalogPackage CatalogPackage);
public sealed record FindPackagesResult(FindPackagesResultStatus Status, Exception? ExtendedErrorCode, bool WasLimitExceeded, IReadOnlyList<MatchResult> Matches);
public sealed record DownloadResult(DownloadResultStatus Status, Exception? ExtendedErrorCode);
public sealed record PackageVersionId(string Version, string Channel);
public sealed record CatalogPackageMetadata(string Publisher, IReadOnlyList<string> Agreements);
public sealed record PackageInstallerInfo(PackageInstallerType InstallerType, ProcessorArchitecture Architecture,
    PackageInstallerScope Scope, ElevationRequirement ElevationRequirement);
