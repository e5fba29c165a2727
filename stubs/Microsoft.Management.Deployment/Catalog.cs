// Stand-in for the WinGet COM API (Microsoft.Management.Deployment): installed and available packages, versions and
// installers come from the JSON catalogue file that the RENLAVO_WINGET_CATALOG environment variable names; installer
// files are named relative to that file.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Windows.System;

namespace Microsoft.Management.Deployment;

internal sealed record CatalogFile(PackageCatalogInfo Source, List<PackageEntry> Packages);
internal sealed record PackageEntry(string Id, string Name, InstalledEntry? Installed, List<VersionEntry>? Versions);
internal sealed record InstalledEntry(string Version, string Scope = "", string InstallerType = "", string Location = "", string Publisher = "");
internal sealed record VersionEntry(string Version, List<InstallerEntry> Installers, string Channel = "", string Publisher = "", List<string>? Agreements = null);
internal sealed record InstallerEntry(PackageInstallerType InstallerType, ProcessorArchitecture Architecture, PackageInstallerScope Scope,
    ElevationRequirement ElevationRequirement, string File, string Sha256 = "")
{
    internal PackageInstallerInfo Info => new(InstallerType, Architecture, Scope, ElevationRequirement);
}

public sealed class PackageManager
{
    private readonly CatalogFile file;
    private readonly string folder;

    public PackageManager()
    {
        string path = Environment.GetEnvironmentVariable("RENLAVO_WINGET_CATALOG") is { Length: > 0 } named ? named
            : throw new InvalidOperationException("No WinGet catalogue: set RENLAVO_WINGET_CATALOG to a catalogue file.");
        folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        file = JsonSerializer.Deserialize<CatalogFile>(File.ReadAllBytes(path),
            new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } }) ?? throw new InvalidDataException("Empty WinGet catalogue.");
    }

    public PackageCatalogReference? GetPackageCatalogByName(string name)
        => name == file.Source.Name ? new(file.Source, file.Packages, false) : null;

    public PackageCatalogReference CreateCompositePackageCatalog(CreateCompositePackageCatalogOptions options)
        => new(file.Source, file.Packages, true, options);

    public AsyncOperation<DownloadResult> DownloadPackageAsync(CatalogPackage package, DownloadOptions options) => new(() =>
    {
        try
        {
            VersionEntry version = package.Entry.Versions!.Single(v => options.PackageVersionId is not { } key
                ? v.Version == package.DefaultInstallVersion?.Version : v.Version == key.Version && v.Channel == key.Channel);
            if (version.Agreements is { Count: > 0 } && !options.AcceptPackageAgreements)
                throw new InvalidOperationException("The package agreements were not accepted.");
            InstallerEntry installer = version.Installers.First(i => i.InstallerType == options.InstallerType
                && i.Architecture == options.Architecture && Catalogue.InScope(i.Scope, options.Scope));
            string target = Path.Combine(options.DownloadDirectory, Path.GetFileName(installer.File));
            File.Copy(Path.Combine(folder, installer.File), target);
            string sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(target)));
            if (installer.Sha256.Length > 0 && !sha.Equals(installer.Sha256, StringComparison.OrdinalIgnoreCase) && !options.AllowHashMismatch)
            {
                File.Delete(target);
                throw new InvalidDataException("The downloaded installer hash does not match the manifest.");
            }
            string scope = installer.Scope switch { PackageInstallerScope.User => "\n  Scope: user", PackageInstallerScope.System => "\n  Scope: machine", _ => "" };
            File.WriteAllText(Path.Combine(options.DownloadDirectory, package.Id + "_" + version.Version + ".yaml"),
                $"PackageIdentifier: {package.Id}\nPackageVersion: {version.Version}\nInstallers:\n- Architecture: {installer.Architecture.ToString().ToLowerInvariant()}"
                + $"\n  InstallerType: {installer.InstallerType.ToString().ToLowerInvariant()}{scope}\n  InstallerSha256: {sha}\nManifestType: merged\n");
            return new DownloadResult(DownloadResultStatus.Ok, null);
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or UnauthorizedAccessException)
        { return new DownloadResult(DownloadResultStatus.DownloadError, error); }
    });
}

public sealed class PackageCatalogReference
{
    private readonly List<PackageEntry> packages;
    private readonly bool composite;
    private readonly CreateCompositePackageCatalogOptions? options;

    internal PackageCatalogReference(PackageCatalogInfo info, List<PackageEntry> packages, bool composite, CreateCompositePackageCatalogOptions? options = null)
    { Info = info; this.packages = packages; this.composite = composite; this.options = options; }

    public PackageCatalogInfo Info { get; }
    /// <summary>
    /// Nothing here reads this flag, so the catalogue always connects, where WinGet can refuse a
    /// connection whose source agreements were not accepted.
    /// </summary>
    public bool AcceptSourceAgreements { get; set; }
    public TimeSpan PackageCatalogBackgroundUpdateInterval { get; set; }

    // A composite of local catalogues lists installed packages, correlated with the added remote source;
    // the remote source alone lists its available packages.
    public AsyncOperation<ConnectResult> ConnectAsync() => new(() => new ConnectResult(ConnectResultStatus.Ok, null, new PackageCatalog(composite
        ? packages.Where(p => p.Installed is { } i && Catalogue.InScope(i.Scope, options!.InstalledScope)).Select(p => new CatalogPackage(p, true, options!.Catalogs.Count > 0))
        : packages.Where(p => p.Versions is { Count: > 0 }).Select(p => new CatalogPackage(p, false, true)))));
}

public sealed class PackageCatalog
{
    private readonly List<CatalogPackage> packages;
    internal PackageCatalog(IEnumerable<CatalogPackage> packages) => this.packages = packages.ToList();

    public AsyncOperation<FindPackagesResult> FindPackagesAsync(FindPackagesOptions options) => new(() =>
    {
        var found = packages.Where(p => options.Filters.All(f => p.Id.Equals(f.Value, StringComparison.OrdinalIgnoreCase))).ToList();
        bool exceeded = options.ResultLimit > 0 && found.Count > options.ResultLimit;
        return new FindPackagesResult(FindPackagesResultStatus.Ok, null, exceeded,
            found.Take(exceeded ? (int)options.ResultLimit : found.Count).Select(p => new MatchResult(p)).ToList());
    });
}

public sealed class CatalogPackage
{
    internal readonly PackageEntry Entry;
    private readonly List<VersionEntry> versions;

    internal CatalogPackage(PackageEntry entry, bool installed, bool correlated)
    {
        Entry = entry;
        versions = correlated ? (entry.Versions ?? []).OrderByDescending(v => v.Version, Comparer<string>.Create(Catalogue.Compare)).ToList() : [];
        if (installed && entry.Installed is { } i)
            InstalledVersion = new(i.Version, "", i.Publisher, [], [], new()
            {
                [PackageVersionMetadataField.InstalledScope] = i.Scope,
                [PackageVersionMetadataField.InstallerType] = i.InstallerType,
                [PackageVersionMetadataField.InstalledLocation] = i.Location
            });
        if (versions.FirstOrDefault() is { } v)
            DefaultInstallVersion = new(v.Version, v.Channel, v.Publisher, v.Agreements ?? [], v.Installers, []);
    }

    public string Id => Entry.Id;
    public string Name => Entry.Name;
    public PackageVersionInfo? InstalledVersion { get; }
    public PackageVersionInfo? DefaultInstallVersion { get; }
    public IReadOnlyList<PackageVersionId> AvailableVersions => versions.Select(v => new PackageVersionId(v.Version, v.Channel)).ToList();

    // An update needs a newer version whose installer family matches the installed one.
    public bool IsUpdateAvailable => InstalledVersion is { } installed && versions.Any(v => Catalogue.Compare(v.Version, installed.Version) > 0
        && v.Installers.Any(i => Catalogue.SameFamily(i.InstallerType, installed.GetMetadata(PackageVersionMetadataField.InstallerType))));
}

public sealed class PackageVersionInfo
{
    private readonly string publisher;
    private readonly IReadOnlyList<string> agreements;
    private readonly IReadOnlyList<InstallerEntry> installers;
    private readonly Dictionary<PackageVersionMetadataField, string> metadata;

    internal PackageVersionInfo(string version, string channel, string publisher, IReadOnlyList<string> agreements,
        IReadOnlyList<InstallerEntry> installers, Dictionary<PackageVersionMetadataField, string> metadata)
    {
        Version = version; Channel = channel; this.publisher = publisher;
        this.agreements = agreements; this.installers = installers; this.metadata = metadata;
    }

    public string Version { get; }
    public string Channel { get; }
    public string GetMetadata(PackageVersionMetadataField field) => metadata.GetValueOrDefault(field, "");
    public CompareResult CompareToVersion(string version) => Catalogue.Compare(Version, version) switch
    { < 0 => CompareResult.Lesser, 0 => CompareResult.Equal, _ => CompareResult.Greater };
    public CatalogPackageMetadata GetCatalogPackageMetadata() => new(publisher, agreements);
    public bool HasApplicableInstaller(InstallOptions options) => GetApplicableInstaller(options) is not null;
    /// <summary>
    /// Only the install scope decides which installer applies here, so the first installer in the
    /// listed scope wins; the WinGet API also weighs the machine's architecture and the installer's
    /// other requirements when it picks one.
    /// </summary>
    public PackageInstallerInfo? GetApplicableInstaller(InstallOptions options)
        => installers.FirstOrDefault(i => Catalogue.InScope(i.Scope, options.PackageInstallScope))?.Info;
}

internal static class Catalogue
{
    // Dotted versions compare part by part, numerically where both parts are numbers; missing parts count as 0.
    internal static int Compare(string a, string b)
    {
        string[] x = a.Split('.'), y = b.Split('.');
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            string p = i < x.Length ? x[i] : "0", q = i < y.Length ? y[i] : "0";
            int c = long.TryParse(p, out long m) && long.TryParse(q, out long n) ? m.CompareTo(n) : string.Compare(p, q, StringComparison.OrdinalIgnoreCase);
            if (c != 0) return Math.Sign(c);
        }
        return 0;
    }

    internal static bool InScope(PackageInstallerScope scope, PackageInstallScope wanted) => wanted switch
    {
        PackageInstallScope.User => scope == PackageInstallerScope.User,
        PackageInstallScope.System => scope == PackageInstallerScope.System,
        PackageInstallScope.UserOrUnknown => scope != PackageInstallerScope.System,
        PackageInstallScope.SystemOrUnknown => scope != PackageInstallerScope.User,
        _ => true
    };

    internal static bool InScope(string installedScope, PackageInstallScope wanted)
        => InScope(installedScope.ToLowerInvariant() switch { "user" => PackageInstallerScope.User, "machine" or "system" => PackageInstallerScope.System, _ => PackageInstallerScope.Unknown }, wanted);

    internal static bool SameFamily(PackageInstallerType type, string installedType)
        => installedType.Length == 0 || Enum.TryParse(installedType, true, out PackageInstallerType installed)
            && (installed == type || installed is PackageInstallerType.Msi or PackageInstallerType.Wix && type is PackageInstallerType.Msi or PackageInstallerType.Wix);
}
