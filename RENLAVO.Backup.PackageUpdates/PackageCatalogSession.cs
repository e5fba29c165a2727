/*
 * Connects to the WinGet package manager's official pre-indexed source and turns the installed
 * packages it can match into update descriptors and installed-version proofs. OpenAsync builds a
 * composite catalogue of installed packages correlated with the winget source, and RemoteAsync
 * reuses the same manager to connect to the winget source alone. DiscoverAsync enumerates packages
 * through AllAsync and checks version order, installer applicability and Recipe for each one. It
 * collects one descriptor per package id, ignoring case. Per-package failures and caps mark the
 * report incomplete instead of aborting it, but a failed enumeration throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RENLAVO.Backup.PackageMaintenance;
using Microsoft.Management.Deployment;

namespace RENLAVO.Backup.PackageUpdates;

/// <summary>
/// Each instance pairs the manager that created a connection with the catalogue that connection
/// returned, so later searches and version lookups run against that one catalogue.
/// </summary>
internal sealed class PackageCatalogSession
{
    /// <summary>
    /// Kept so that RemoteAsync can open a second connection from the same manager instead of
    /// creating a new one.
    /// </summary>
    internal readonly PackageManager Manager;
    internal readonly PackageCatalog Catalog;
    private PackageCatalogSession(PackageManager manager, PackageCatalog catalog) { Manager = manager; Catalog = catalog; }

    /// <summary>
    /// Validates the registered winget source, then connects a composite catalogue of that source
    /// and the local installed packages. The connection honours the token, and any status other
    /// than Ok is thrown as a PackageCatalogueException.
    /// </summary>
    internal static async Task<PackageCatalogSession> OpenAsync(CancellationToken token)
    {
        var manager = PackageBackend.Create<PackageManager>();
        PackageCatalogReference reference = manager.GetPackageCatalogByName("winget");
        PackageCatalogInfo info = reference.Info;
        // Trailing slashes are trimmed before the URL comparison, so a source registered as the
        // cache URL with a final slash still passes.
        if (info.Name != "winget" || info.Type != "Microsoft.PreIndexed.Package" || info.Argument.TrimEnd('/') != "https://cdn.winget.microsoft.com/cache")
            throw new InvalidDataException("The registered winget source is not the official pre-indexed Microsoft catalogue.");
        // The connection never accepts source agreements on the user's behalf.
        reference.AcceptSourceAgreements = false;
        reference.PackageCatalogBackgroundUpdateInterval = TimeSpan.FromHours(24);
        CreateCompositePackageCatalogOptions options = PackageBackend.Create<CreateCompositePackageCatalogOptions>();
        // Searches start from installed packages, so each match can carry an InstalledVersion
        // alongside the source's available versions.
        options.CompositeSearchBehavior = CompositeSearchBehavior.LocalCatalogs;
        options.InstalledScope = PackageInstallScope.Any;
        options.Catalogs.Add(reference);
        // AsTask(token) ties the asynchronous connect operation to the caller's cancellation
        // token.
        ConnectResult result = await manager.CreateCompositePackageCatalog(options).ConnectAsync().AsTask(token);
        if (result.Status != ConnectResultStatus.Ok) throw new PackageCatalogueException("catalogue connection", result.Status.ToString(), result.ExtendedErrorCode);
        return new PackageCatalogSession(manager, result.PackageCatalog);
    }

    /// <summary>
    /// Connects the winget source by itself instead of as a composite, so its results are not
    /// limited to installed packages. The type and URL checks match OpenAsync except for the name
    /// check, and failures throw IOException or PackageCatalogueException.
    /// </summary>
    internal async Task<PackageCatalogSession> RemoteAsync(CancellationToken token)
    {
        PackageCatalogReference reference = Manager.GetPackageCatalogByName("winget");
        PackageCatalogInfo info = reference.Info;
        if (info.Type != "Microsoft.PreIndexed.Package" || info.Argument.TrimEnd('/') != "https://cdn.winget.microsoft.com/cache")
            throw new IOException("The PowerShell servicing source is not the official catalogue.");
        reference.AcceptSourceAgreements = false;
        ConnectResult result = await reference.ConnectAsync().AsTask(token);
        if (result.Status != ConnectResultStatus.Ok) throw new PackageCatalogueException("PowerShell servicing catalogue", result.Status.ToString(), result.ExtendedErrorCode);
        return new PackageCatalogSession(Manager, result.PackageCatalog);
    }

    /// <summary>
    /// Lists every package in the catalogue with no filter, capped at MaximumPackages. The caller
    /// must inspect Status and WasLimitExceeded itself.
    /// </summary>
    internal async Task<FindPackagesResult> AllAsync(CancellationToken token)
    {
        FindPackagesOptions options = PackageBackend.Create<FindPackagesOptions>();
        options.ResultLimit = PackageUpdateProtocol.MaximumPackages;
        return await Catalog.FindPackagesAsync(options).AsTask(token);
    }

    /// <summary>
    /// Returns the single package whose id equals the given id ignoring case, or null when none
    /// matches. The id must pass PackageId validation first.
    /// </summary>
    internal async Task<CatalogPackage?> FindAsync(string id, CancellationToken token)
    {
        if (!PackageUpdateProtocol.PackageId(id)) throw new InvalidDataException("Invalid package identity.");
        FindPackagesOptions options = PackageBackend.Create<FindPackagesOptions>();
        options.ResultLimit = 8; PackageMatchFilter f = PackageBackend.Create<PackageMatchFilter>(); f.Field = PackageMatchField.Id; f.Option = PackageFieldMatchOption.EqualsCaseInsensitive; f.Value = id; options.Filters.Add(f);
        FindPackagesResult result = await Catalog.FindPackagesAsync(options).AsTask(token);
        if (result.Status != FindPackagesResultStatus.Ok) throw new PackageCatalogueException("installed package search", result.Status.ToString(), result.ExtendedErrorCode);
        // With a result limit of 8, an exceeded limit means the match list is truncated, so the
        // method throws instead of choosing from a partial list.
        if (result.WasLimitExceeded) throw new IOException("Installed package identity could not be determined reliably.");
        // The results are filtered again in memory, so only exact case-insensitive id matches
        // count.
        CatalogPackage[] matches = result.Matches.Select(m => m.CatalogPackage).Where(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (matches.Length > 1) throw new IOException("Installed package identity is ambiguous.");
        return matches.SingleOrDefault();
    }

    /// <summary>
    /// Finds the one available version whose version and channel strings are exactly equal to the
    /// arguments. It returns null when none matches and throws when two entries match or the list
    /// has more than 2048 entries.
    /// </summary>
    internal static PackageVersionId? VersionKey(CatalogPackage package, string version, string channel)
    {
        var versions = package.AvailableVersions;
        if (versions.Count > 2048) throw new IOException("Package version metadata exceeded its safe bound.");
        PackageVersionId? selected = null;
        for (int i = 0; i < versions.Count; i++)
        {
            PackageVersionId candidate = versions[i];
            // The comparison is ordinal, so version "1.2.3" on channel "" does not match "1.2.3"
            // on any other channel.
            if (candidate.Version != version || candidate.Channel != channel) continue;
            if (selected is not null) throw new IOException("Package version identity is ambiguous.");
            selected = candidate;
        }
        return selected;
    }

    /// <summary>
    /// Truncates first and then replaces each control character with a space, so "a\nb" with max 2
    /// becomes "a ". Null becomes an empty string.
    /// </summary>
    internal static string Text(string? value, int max) => new((value ?? "").Take(max).Select(c => char.IsControl(c) ? ' ' : c).ToArray());
    /// <summary>
    /// Any exception from metadata lookup becomes an empty string, and the result never exceeds 512
    /// characters.
    /// </summary>
    internal static string Metadata(PackageVersionInfo version, PackageVersionMetadataField field)
    { try { return Text(version.GetMetadata(field), 512); } catch { return ""; } }
    internal static bool IsMachine(string scope)
        => PackageUpdateRecipes.IsMachine(scope);
    /// <summary>
    /// The user test runs first, so a scope matching both predicates maps to User. A scope matching
    /// neither maps to Any.
    /// </summary>
    internal static PackageInstallScope Scope(string scope)
        => PackageUpdateRecipes.IsUser(scope) ? PackageInstallScope.User : IsMachine(scope) ? PackageInstallScope.System : PackageInstallScope.Any;
    /// <summary>
    /// Reads the comparison result by its enum name, so the result is true only when the installed
    /// version is equal to or newer than the target. Any exception yields false.
    /// </summary>
    internal static bool TargetSatisfied(PackageVersionInfo version, string target)
    { try { string c = version.CompareToVersion(target).ToString(); return c == "Equal" || c == "Greater"; } catch { return false; } }
    /// <summary>
    /// Runs ordered gates and returns the first failing gate's reason. It returns (true, "") only
    /// when every gate passes.
    /// </summary>
    internal static (bool Supported, string Reason) Recipe(string id, string? installedScope, PackageInstallerInfo? installer, PackageVersionInfo installed, string target)
    {
        if (installer is null) return (false, "No applicable installer was found for the recorded package.");
        ReviewedPackageRecipe? recipe = PackageUpdateRecipes.Resolve(id, installer.InstallerType.ToString(), installedScope);
        if (recipe is null)
            return (false, PackageUpdateRecipes.UnsupportedReason(id, installer.InstallerType.ToString(), installedScope));
        // Recipes that carry an MSI upgrade code require the installed metadata to report MSI or
        // WIX, compared after upper-casing.
        if (recipe.MsiUpgradeCode is not null)
        {
            string installedType = Metadata(installed, PackageVersionMetadataField.InstallerType).ToUpperInvariant();
            if (installedType is not ("MSI" or "WIX"))
                return (false, "Automatic servicing requires an existing Windows Installer installation of this product.");
        }
        // An empty restriction string means the version pair is allowed.
        string versionRestriction = PackageUpdateRecipes.VersionRestriction(id, installed.Version, target);
        if (versionRestriction.Length > 0) return (false, versionRestriction);
        bool user = PackageUpdateRecipes.IsUser(installedScope);
        // A scope that is not user scope requires a System installer, so an unknown recorded scope
        // cannot match a User installer.
        if (installer.Scope != (user ? PackageInstallerScope.User : PackageInstallerScope.System))
            return (false, "The applicable installer does not match the recorded installed scope. The installation scope will not be changed.");
        // The architecture is compared by enum name, and only "X64" passes for native updaters.
        if (recipe.NativeUpdater && installer.Architecture.ToString() != "X64")
            return (false, "The reviewed native updater requires the exact supported x64 installation.");
        if (recipe.Installer == ReviewedPackageInstaller.VisualStudioServicing)
        {
            // A pin-policy IOException is turned into a blocked reason, truncated to 1024
            // characters, instead of propagating.
            try { NativeUpdatePinPolicy.DemandNoPins(); }
            catch (IOException error) { return (false, Text(error.Message, 1024)); }
        }
        // User-scope recipes that do not use a native updater pass only with an Inno installer
        // that explicitly prohibits elevation.
        if (user && !recipe.NativeUpdater && (installer.InstallerType is not PackageInstallerType.Inno || installer.ElevationRequirement is not ElevationRequirement.ElevationProhibited))
            return (false, "The user installer does not explicitly prohibit elevation. Use the vendor's non-elevated update workflow.");
        return (true, "");
    }
    /// <summary>
    /// Options are silent, use the scope mapped by Scope, disallow hash mismatches, unknown-version
    /// upgrades and force, accept no agreements, and skip dependencies.
    /// </summary>
    internal static InstallOptions InstallOptionsFor(string version, string installedScope = "System")
    { var options = PackageBackend.Create<InstallOptions>(); options.PackageInstallMode = PackageInstallMode.Silent; options.PackageInstallScope = Scope(installedScope); options.AllowHashMismatch = false; options.AllowUpgradeToUnknownVersion = false; options.Force = false; options.AcceptPackageAgreements = false; options.SkipDependencies = true; return options; }
    /// <summary>
    /// A known security update takes precedence. Otherwise the listed families match by
    /// case-insensitive prefix and the two exact ids match case-sensitively to give Important, and
    /// anything else is Recommended.
    /// </summary>
    internal static string Importance(string id, string installedVersion = "")
        => PackageUpdateRecipes.HasKnownSecurityUpdate(id, installedVersion) ? "Security" : id.StartsWith("Mozilla.Firefox", StringComparison.OrdinalIgnoreCase) || id.StartsWith("Google.Chrome", StringComparison.OrdinalIgnoreCase) || id.StartsWith("Microsoft.Edge", StringComparison.OrdinalIgnoreCase) || id.StartsWith("Microsoft.VCRedist", StringComparison.OrdinalIgnoreCase) || id.StartsWith("Microsoft.DotNet", StringComparison.OrdinalIgnoreCase) || id == "Microsoft.PowerShell" || id == "Git.Git" ? "Important" : "Recommended";
    /// <summary>
    /// Maps the importance tier computed by Importance to a fixed evidence text.
    /// </summary>
    internal static string ImportanceEvidence(string id, string installedVersion)
        => Importance(id, installedVersion) switch
        {
            "Security" => "Core Temp's vendor states that version 1.21 fixes legacy 64-bit-driver vulnerabilities (JVN#23328936). This older installed build requires review. Source: https://www.alcpu.com/CoreTemp/",
            "Important" => "Security-sensitive browser, runtime or development-tool family. No vendor advisory severity is asserted.",
            _ => "No vendor advisory severity is asserted by this catalogue check."
        };
    /// <summary>
    /// Gives the sort key used for report ordering, so Security (5) sorts before Critical (4), and
    /// any unrecognised label ranks 0, below Optional.
    /// </summary>
    internal static int ImportanceRank(string importance) => importance switch { "Security" => 5, "Critical" => 4, "Important" => 3, "Recommended" => 2, "Optional" => 1, _ => 0 };
    /// <summary>
    /// Machine-scope installations are first offered to PowerShellServicing.Proof, and a non-null
    /// result from it is returned as is. Otherwise the proof reports presence and a sanitised
    /// installed version. TargetSatisfied is set only when the inventory is complete, a version is
    /// present and that version is at least the target.
    /// </summary>
    internal static PackageInventoryProof Proof(PackageInventoryTarget target, CatalogPackage? package, bool complete)
    {
        PackageVersionInfo? first = package?.InstalledVersion;
        if (first is not null && IsMachine(Metadata(first, PackageVersionMetadataField.InstalledScope)))
        {
            PackageInventoryProof? powerShell = PowerShellServicing.Proof(target, complete);
            if (powerShell is not null) return powerShell;
        }
        PackageVersionInfo? version = package?.InstalledVersion;
        return new PackageInventoryProof {CandidateId=target.CandidateId,PackageId=target.PackageId,TargetVersion=target.TargetVersion,
            InventoryComplete=complete,ProductPresent=version is not null,InstalledVersion=Text(version?.Version,128),
            TargetSatisfied=complete&&version is not null&&TargetSatisfied(version,target.TargetVersion)};
    }

    /// <summary>
    /// Validates the request, enumerates the catalogue, and builds a descriptor for each installed
    /// package that has an update or a blocked update. It then adds one proof for each known target
    /// and validates the finished report.
    /// </summary>
    internal async Task<PackageInventoryReport> DiscoverAsync(PackageInventoryRequest request, CancellationToken token)
    {
        PackageUpdateProtocol.Validate(request);
        FindPackagesResult all = await AllAsync(token);
        var descriptors = new Dictionary<string, PackageUpdateDescriptor>(StringComparer.OrdinalIgnoreCase);
        var installed = new Dictionary<string, CatalogPackage>(StringComparer.OrdinalIgnoreCase);
        var ambiguous = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var issues = new List<string>();
        int uncorrelated = 0;
        // A truncated enumeration leaves the report incomplete, while a failed enumeration throws
        // on the next line.
        bool catalogComplete = all.Status == FindPackagesResultStatus.Ok && !all.WasLimitExceeded;
        if (all.Status != FindPackagesResultStatus.Ok) throw new IOException("Installed-package catalogue enumeration did not complete.");
        // Take enforces the package cap even if the catalogue returns more matches than were
        // requested.
        foreach (var match in all.Matches.Take(PackageUpdateProtocol.MaximumPackages))
        {
            token.ThrowIfCancellationRequested();
            // Once MaximumUpdates descriptors exist, the scan stops and the report is marked
            // incomplete.
            if (descriptors.Count >= PackageUpdateProtocol.MaximumUpdates) { catalogComplete = false; break; }
            try
            {
                CatalogPackage package = match.CatalogPackage;
                // Ids that fail validation are only counted, and they never reach the descriptors
                // or proofs.
                if (!PackageUpdateProtocol.PackageId(package.Id)) { uncorrelated++; continue; }
                if (package.InstalledVersion is null) continue;
                // A second installed entry with the same id marks that id ambiguous. It is still
                // processed, so its descriptor overwrites the earlier one until the ambiguity pass
                // below rewrites it.
                if (!installed.TryAdd(package.Id, package)) { ambiguous.Add(package.Id); catalogComplete = false; }
                // The index's own update flag is captured separately from the version comparison,
                // because the blocking rules below need both.
                bool indexUpdate = package.IsUpdateAvailable;
                // Machine-scope PowerShell with a detected installation takes a dedicated
                // servicing path and never reaches the generic recipe checks.
                if (package.Id.Equals("Microsoft.PowerShell", StringComparison.OrdinalIgnoreCase)
                    && IsMachine(Metadata(package.InstalledVersion, PackageVersionMetadataField.InstalledScope))
                    && PowerShellServicing.Installed() is PowerShellInstallation pwsh)
                {
                    PowerShellServicingOffer? offer = await PowerShellServicing.InspectOffer(this, pwsh, token);
                    // When there is no same-branch servicing offer, a migration descriptor is
                    // added only if MigrationOffer returns one.
                    if (offer is null)
                    {
                        PackageUpdateDescriptor? migration = PowerShellServicing.MigrationOffer(
                            pwsh.Version, package.DefaultInstallVersion?.Version);
                        if (migration is not null) descriptors[package.Id] = migration;
                    }
                    else
                    {
                        // A failed pin check does not hide the offer. The descriptor is still
                        // listed, but it is marked not silently installable and carries the pin
                        // reason.
                        string pinReason = "";
                        try { NativeUpdatePinPolicy.DemandNoPins(); }
                        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                        { pinReason = "PowerShell servicing requires a verified, empty WinGet pin list. Review the existing pins before updating."; }
                        descriptors[package.Id] = new PackageUpdateDescriptor {
                            PackageId = package.Id, Name = "PowerShell 7.6 servicing", Publisher = "Microsoft Corporation",
                            InstalledVersion = pwsh.Version, TargetVersion = offer.TargetVersion,
                            SourceUri = PackageUpdateProtocol.ManifestUri(package.Id, offer.TargetVersion), InstalledScope = "System",
                            InstallerType = "Wix", KnownSilentRecipe = pinReason.Length == 0, BlockedReason = pinReason,
                            Importance = Importance(package.Id), ImportanceEvidence = "Official same-branch MSI servicing for the existing PowerShell 7.6 machine installation. No MSIX migration is performed. Preparation rechecks pins, signed executable, cached MSI and identical product upgrade identity."
                        };
                    }
                    continue;
                }
                PackageVersionInfo? def = package.DefaultInstallVersion;
                string target = Text(def?.Version, 128), observed = Text(package.InstalledVersion.Version, 128);
                // A missing default version or an invalid version string skips the package and
                // marks the report incomplete.
                if (def is null || !PackageUpdateProtocol.Version(target)) { catalogComplete = false; continue; }
                CompareResult order = package.InstalledVersion.CompareToVersion(target);
                // Skips the package only when neither signal shows an update. For example,
                // installed 2.0 with target 2.0 and no index flag is skipped.
                if (!indexUpdate && order != CompareResult.Lesser) continue;
                CatalogPackageMetadata metadata = def.GetCatalogPackageMetadata();
                string installedScope = Metadata(package.InstalledVersion, PackageVersionMetadataField.InstalledScope);
                PackageInstallerInfo? installer = null;
                InstallOptions options = InstallOptionsFor(target, installedScope);
                // When exactly one available entry matches the target's version and channel, the
                // installer lookup is pinned to that entry.
                PackageVersionId? exactVersion = VersionKey(package, target, def.Channel);
                if (exactVersion is not null) options.PackageVersionId = exactVersion;
                try
                {
                    // The recorded scope is tried first, and then the matching "OrUnknown" scope
                    // is tried, so installers that declare no scope can still apply.
                    if (def.HasApplicableInstaller(options)) installer = def.GetApplicableInstaller(options);
                    else
                    {
                        options.PackageInstallScope = PackageUpdateRecipes.IsUser(installedScope) ? PackageInstallScope.UserOrUnknown
                            : IsMachine(installedScope) ? PackageInstallScope.SystemOrUnknown : PackageInstallScope.Any;
                        if (def.HasApplicableInstaller(options)) installer = def.GetApplicableInstaller(options);
                    }
                }
                catch { installer = null; }
                (bool supported, string why) = Recipe(package.Id, installedScope, installer, package.InstalledVersion, target);
                // For this package id, the updater's version check can veto a supported recipe,
                // and its IOException message becomes the reason.
                if (supported && package.Id.Equals("GitHub.GitHubDesktop", StringComparison.OrdinalIgnoreCase))
                {
                    try { GitHubDesktopUpdater.Versions(observed, target); }
                    catch (IOException error) { supported = false; why = Text(error.Message, 1024); }
                }
                // For example, observed 16.11.34 with target 16.11.35 stays supported, while an
                // unparsable version or any other major.minor pair is blocked.
                if (supported && package.Id.Equals("Microsoft.VisualStudio.2019.BuildTools", StringComparison.OrdinalIgnoreCase))
                {
                    if (!Version.TryParse(observed, out Version? current) || !Version.TryParse(target, out Version? next)
                        || current.Major != 16 || current.Minor != 11 || next.Major != 16 || next.Minor != 11)
                    {
                        supported = false;
                        why = "The reviewed Visual Studio native workflow supports only the same existing stable 2019 16.11 servicing branch.";
                    }
                }
                // These overrides win over the recipe result: without the index flag the
                // unavailable-upgrade reason is used, and with it a comparison other than Lesser
                // is blocked.
                if (!indexUpdate)
                    (supported, why) = (false, PackageUpdateRecipes.UnavailableUpgradeReason(package.Id, Metadata(package.InstalledVersion, PackageVersionMetadataField.InstallerType), installer?.InstallerType.ToString() ?? "", observed));
                else if (order != CompareResult.Lesser) (supported, why) = (false, "The installed and target versions could not be ordered reliably. No downgrade or unknown-version upgrade is allowed.");
                // An empty or "Unknown" installed version blocks the update last, overriding every
                // earlier reason.
                if (observed.Length == 0 || observed.Equals("Unknown", StringComparison.OrdinalIgnoreCase)) (supported, why) = (false, "The installed package version is unknown. Applicability must be reviewed before updating.");
                // Blocked packages are still stored, so the report lists them together with their
                // reason.
                descriptors[package.Id] = new PackageUpdateDescriptor {
                    PackageId = package.Id, Name = Text(package.Name, 200), Publisher = Text(metadata.Publisher, 200),
                    InstalledVersion = observed, TargetVersion = target, SourceUri = PackageUpdateProtocol.ManifestUri(package.Id, target),
                    InstalledScope = Text(installedScope, 40), InstallerType = Text(installer?.InstallerType.ToString(), 40),
                    InstallerElevationRequirement = Text(installer?.ElevationRequirement.ToString(), 40),
                    KnownSilentRecipe = supported, BlockedReason = why,
                    Importance = Importance(package.Id, observed), ImportanceEvidence = ImportanceEvidence(package.Id, observed)
                };
            }
            catch (Exception error) when (error is not OutOfMemoryException and not StackOverflowException and not OperationCanceledException)
            { catalogComplete = false; if (issues.Count < 16) issues.Add("An installed application could not be correlated with complete official package metadata."); }
        }
        // Ambiguous ids keep their descriptor, but it is made non-silent, its installed version is
        // cleared and it gets a review reason.
        foreach (string id in ambiguous) if (descriptors.TryGetValue(id, out PackageUpdateDescriptor? u)) descriptors[id] = u with { KnownSilentRecipe = false, InstalledVersion = "", BlockedReason = "Multiple installed scopes or versions match this package. Review the installed applications before updating." };
        if (ambiguous.Count > 0 && issues.Count < 16) issues.Add("Multiple installed scopes or versions match an application identity. Installed-version proofs remain incomplete.");
        // Each known target's proof is complete only when the whole catalogue is complete and its
        // id is not ambiguous. An id that was not found yields a proof with no product present.
        var verifications = request.Known.Select(target => Proof(target, installed.GetValueOrDefault(target.PackageId), catalogComplete && !ambiguous.Contains(target.PackageId))).ToList();
        // InstalledCount is capped like the enumeration, and updates are ordered by ImportanceRank
        // descending, then by id ignoring case.
        var report = new PackageInventoryReport {
            Completed = catalogComplete, Limited = true, CollectedUtc = DateTimeOffset.UtcNow,
            InstalledCount = Math.Min(all.Matches.Count, PackageUpdateProtocol.MaximumPackages), CorrelatedCount = installed.Count, UncorrelatedCount = uncorrelated,
            Scope = "Installed applications correlated to the official Microsoft pre-indexed WinGet source only. Portable software, unsupported registrations, custom sources and other user accounts remain outside coverage. Priority highlights security-sensitive application families, not unverified advisory severity.",
            Updates = descriptors.Values.OrderByDescending(u => ImportanceRank(u.Importance)).ThenBy(u => u.PackageId, StringComparer.OrdinalIgnoreCase).ToList(),
            Verifications = verifications, Issues = issues
        };
        // The report is validated before it is returned, so a report that fails protocol
        // validation causes an exception instead of being returned.
        PackageUpdateProtocol.Validate(report); return report;
    }

}
