/*
 * Prepares, rechecks, launches and verifies a quiet in-place update of one Visual Studio 2019
 * Build Tools 16.11 instance. PrepareAsync reads the vswhere JSON inventory, ParseInventory turns
 * it into a VisualStudioServicingPlan, and the official channel manifest is fetched over HTTPS to
 * fill ChannelVersion. RevalidateAsync repeats both reads within a time window, and
 * DemandUnchangedForCommit requires the fresh plan to match the prepared one. StartInfo then
 * builds the setup.exe command. After the update, VerifyAsync rereads the inventory and
 * ProjectVerification maps it to a verification record instead of throwing, with Validate run on
 * the plan at every entry point.
 */
using System.Diagnostics;
using System.Text.Json;

namespace RENLAVO.Backup.PackageUpdates;

internal static class VisualStudioServicing
{
    /// <summary>
    /// PackageId is handed to every lease call. ProductId, ChannelId and ChannelUri must equal the
    /// plan's fields exactly, with ordinal comparison, in Validate.
    /// </summary>
    internal const string PackageId = "Microsoft.VisualStudio.2019.BuildTools";
    internal const string ProductId = "Microsoft.VisualStudio.Product.BuildTools";
    internal const string ChannelId = "VisualStudio.16.Release";
    internal const string ChannelUri = "https://aka.ms/vs/16/release/channel";
    /// <summary>
    /// Stamped into every parsed plan and required by Validate, so no plan carries another version
    /// policy.
    /// </summary>
    internal const string LatestUnpinnedSameChannel = "LatestUnpinnedSameChannel";
    /// <summary>
    /// A cap of 2 MiB in characters that applies to vswhere standard output and to both JSON inputs
    /// before parsing.
    /// </summary>
    private const int MaximumInventoryCharacters = 2 * 1024 * 1024;
    /// <summary>
    /// Installer process names. RelevantProcess counts one as active only when it runs from the
    /// installer folder or the instance, or when its path cannot be read.
    /// </summary>
    private static readonly string[] InstallerNames = ["setup", "vs_installer", "vs_installershell",
        "Microsoft.VisualStudio.Setup.Service", "VSIXInstaller", "VSIXAutoUpdate"];
    /// <summary>
    /// Build tool names that count as active wherever they run, with no path check.
    /// </summary>
    private static readonly string[] BuildNames = ["devenv", "MSBuild", "MSBuildTaskHost", "cl", "link", "csc", "vbc"];
    /// <summary>
    /// Build helper names that are subject to the same path rule as the installer names.
    /// </summary>
    private static readonly string[] InstanceBuildNames = ["VBCSCompiler", "mspdbsrv", "mspdbcmf", "mspdbst",
        "VCTIP", "vcpkgsrv"];

    /// <summary>
    /// The only setup path that Command accepts. Its directory is also the installer folder that
    /// RelevantProcess matches against.
    /// </summary>
    internal static string SetupPath => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ProgramFilesX86), "Microsoft Visual Studio", "Installer", "setup.exe");

    /// <summary>
    /// PrepareAsync checks the target before any process or network work. Both leases are taken
    /// with no expected hash, so their current Sha256 values are recorded in the plan for
    /// RevalidateAsync to pin.
    /// </summary>
    internal static async Task<VisualStudioServicingPlan> PrepareAsync(string targetVersion, CancellationToken token)
    {
        DemandTarget(targetVersion);
        NativeUpdatePinPolicy.DemandNoPins();
        using var installer = NativeUpdaterTrust.LeaseVisualStudioSetup(PackageId, null);
        using var discovery = NativeUpdaterTrust.LeaseVisualStudioWhere(PackageId, null);
        // The inventory is read while both leases are held, because the using declarations keep
        // them until the method returns.
        string json = await ReadInventoryAsync(discovery.FileName, token);
        // ParseInventory fills ChannelVersion with the target as a placeholder. The with
        // expression replaces it with the channel version, which ChannelVersionFromJson has
        // already required to be at least the target.
        VisualStudioServicingPlan current = ParseInventory(json, targetVersion, installer.Sha256, discovery.Sha256) with
        {
            ChannelVersion = await ReadChannelVersionAsync(targetVersion, token)
        };
        NativeUpdaterTrust.DemandMachineDirectory(current.InstallationPath);
        if (IsOperationActive(current.InstallationPath))
            throw new IOException("Close this application before updating. Finish Visual Studio build or installer operations; RENLAVO Backup never closes them.");
        // Example: installed 16.11.30 against target 16.11.30 compares as 0, so the plan is
        // refused because there is nothing to update.
        if (Compare(current.InstalledVersion, targetVersion) >= 0)
            throw new IOException("The registered Visual Studio instance already meets this target. Refresh installed-version evidence.");
        return current;
    }

    /// <summary>
    /// RevalidateAsync leases setup and vswhere with the hashes recorded at preparation. It then
    /// rebuilds a fresh plan from new inventory and channel reads and compares it with the prepared
    /// plan.
    /// </summary>
    internal static async Task RevalidateAsync(VisualStudioServicingPlan plan, CancellationToken token)
    {
        Validate(plan);
        NativeUpdatePinPolicy.DemandNoPins();
        // A PreparedUtc more than 30 seconds ahead of now, or older than 15 minutes, is refused.
        // For example, a plan prepared 16 minutes ago fails.
        if (plan.PreparedUtc > DateTimeOffset.UtcNow.AddSeconds(30) || DateTimeOffset.UtcNow - plan.PreparedUtc > TimeSpan.FromMinutes(15))
            throw new IOException("The Visual Studio servicing preparation expired.");
        using var installer = NativeUpdaterTrust.LeaseVisualStudioSetup(PackageId, plan.SetupSha256);
        using var discovery = NativeUpdaterTrust.LeaseVisualStudioWhere(PackageId, plan.VsWhereSha256);
        string json = await ReadInventoryAsync(discovery.FileName, token);
        VisualStudioServicingPlan fresh = ParseInventory(json, plan.TargetVersion,
            installer.Sha256, discovery.Sha256) with { ChannelVersion = await ReadChannelVersionAsync(plan.TargetVersion, token) };
        // ChannelVersion is not compared. A newer channel release published between preparation
        // and commit therefore still passes, as long as it meets the target.
        DemandUnchangedForCommit(plan, fresh);
        // The prepared path is used here because SameInstance inside DemandUnchangedForCommit has
        // already required the fresh path to resolve to it.
        NativeUpdaterTrust.DemandMachineDirectory(plan.InstallationPath);
        if (IsOperationActive(plan.InstallationPath))
            throw new IOException("Close this application before updating. Finish Visual Studio build or installer operations; RENLAVO Backup never closes them.");
    }

    /// <summary>
    /// The setup lease is pinned to the prepared hash and is disposed as the method returns, after
    /// the ProcessStartInfo has been built from its file name.
    /// </summary>
    internal static ProcessStartInfo StartInfo(VisualStudioServicingPlan plan)
    {
        Validate(plan);
        NativeUpdaterTrust.DemandMachineDirectory(plan.InstallationPath);
        NativeUpdatePinPolicy.DemandNoPins();
        using var setup = NativeUpdaterTrust.LeaseVisualStudioSetup(PackageId, plan.SetupSha256);
        return Command(plan, setup.FileName);
    }

    /// <summary>
    /// Any setupPath whose full path differs case-insensitively from SetupPath is refused.
    /// Arguments go through ArgumentList, so each entry, including an installation path with
    /// spaces, is passed as one argument.
    /// </summary>
    internal static ProcessStartInfo Command(VisualStudioServicingPlan plan, string setupPath)
    {
        Validate(plan);
        if (!string.Equals(Path.GetFullPath(setupPath), SetupPath, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Only the fixed installed Visual Studio servicing client is permitted.");
        var start = new ProcessStartInfo
        {
            FileName = setupPath,
            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System),
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // The installation path is the only variable argument. DemandInstancePath has already
        // excluded quotes and control characters from it.
        foreach (string argument in new[] {
            "update", "--installPath", plan.InstallationPath, "--quiet", "--norestart", "--noUpdateInstaller"})
            start.ArgumentList.Add(argument);
        return start;
    }

    /// <summary>
    /// vswhere is leased here with no expected hash. Its current hash becomes VsWhereSha256 of the
    /// parsed current plan, and the process check runs after the inventory has been read.
    /// </summary>
    internal static async Task<VisualStudioServicingVerification> VerifyAsync(
        VisualStudioServicingPlan plan, CancellationToken token)
    {
        Validate(plan);
        NativeUpdaterTrust.DemandMachineDirectory(plan.InstallationPath);
        using var discovery = NativeUpdaterTrust.LeaseVisualStudioWhere(PackageId, null);
        string json = await ReadInventoryAsync(discovery.FileName, token);
        bool active = IsOperationActive(plan.InstallationPath);
        return ProjectVerification(plan, json, active, discovery.Sha256);
    }

    internal static bool OperationActive(VisualStudioServicingPlan plan)
    {
        Validate(plan);
        return IsOperationActive(plan.InstallationPath);
    }

    /// <summary>
    /// The plan must carry the fixed format tag, constant product and channel values on both the
    /// current and installed sides, lowercase hashes and distinct identifier lists. ComponentIds
    /// must be non-empty, while WorkloadIds may be empty.
    /// </summary>
    internal static void Validate(VisualStudioServicingPlan plan)
    {
        if (plan is null || plan.Format != "dd-backup-vs2019-servicing-1"
            || !Identifier(plan.InstanceId, 64) || plan.ProductId != ProductId
            || plan.ChannelId != ChannelId || plan.InstalledChannelId != ChannelId
            || plan.ChannelUri != ChannelUri || plan.InstalledChannelUri != ChannelUri
            || plan.VersionPolicy != LatestUnpinnedSameChannel
            || !Sha(plan.SetupSha256) || !Sha(plan.VsWhereSha256)
            || !Ids(plan.WorkloadIds) || !Ids(plan.ComponentIds) || plan.ComponentIds.Length == 0)
            throw new InvalidDataException("The Visual Studio servicing plan is outside the reviewed instance contract.");
        // ChannelVersion must also have the 16.11.x form, so Compare below can parse all three
        // versions.
        DemandTarget(plan.TargetVersion); DemandTarget(plan.InstalledVersion); DemandTarget(plan.ChannelVersion);
        DemandInstancePath(plan.InstallationPath);
        // Example: channel 16.11.20 with target 16.11.25 compares below zero and is refused.
        if (Compare(plan.ChannelVersion, plan.TargetVersion) < 0)
            throw new InvalidDataException("The official same-channel release does not meet the reviewed minimum target.");
    }

    private static void DemandTarget(string? value)
    {
        if (value is null || value.Length > 32 || !Version.TryParse(value, out Version? version) || version.Major != 16
            || version.Minor != 11 || version.Build < 0 || version.Build > 99_999
            || version.Revision >= 0 || version.ToString(3) != value)
            throw new InvalidDataException("Only stable Visual Studio 2019 16.11 servicing versions are permitted.");
    }

    /// <summary>
    /// Requires exactly 64 lowercase hex characters, so an uppercase digest is rejected.
    /// </summary>
    private static bool Sha(string? value) => value is { Length: 64 } && value.All(static c =>
        c is >= '0' and <= '9' or >= 'a' and <= 'f');
    private static bool Identifier(string? value, int maximum) => value is { Length: > 0 }
        && value.Length <= maximum
        && value.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');
    /// <summary>
    /// A null array fails the pattern, while an empty array passes. Entries that differ only by
    /// case count as duplicates and are rejected.
    /// </summary>
    private static bool Ids(string[]? values) => values is { Length: <= 2048 }
        && values.All(static value => Identifier(value, 256))
        && values.Distinct(StringComparer.OrdinalIgnoreCase).Count() == values.Length;
    /// <summary>
    /// Version.Parse throws on bad input. Every caller passes strings that DemandTarget has already
    /// accepted.
    /// </summary>
    private static int Compare(string a, string b) => Version.Parse(a).CompareTo(Version.Parse(b));

    private static bool SamePath(string a, string b) => string.Equals(
        Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The path must be absolute and at most 512 characters, with no quote or control character. It
    /// may have no colon at index 2 or later, so "C:\a:b" is rejected while the drive colon is
    /// allowed.
    /// </summary>
    private static void DemandInstancePath(string path)
    {
        if (string.IsNullOrEmpty(path) || path.Length > 512 || !Path.IsPathFullyQualified(path)
            || path.Contains('"') || path.Any(char.IsControl) || path.IndexOf(':', 2) >= 0)
            throw new InvalidDataException("The Visual Studio instance path is invalid.");
        // The trailing separator is trimmed so that the prefix test below needs at least one
        // folder beneath 2019.
        string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        // The path must start with "Microsoft Visual Studio\2019\" under either Program Files
        // folder. For example, "...\2019\BuildTools" passes, but "...\2019" itself fails once
        // trimmed, and "...\2019x\..." fails as well.
        bool protectedPath = new[] {
            Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles
        }.Select(Environment.GetFolderPath).Where(static p => p.Length > 0).Select(static p =>
                Path.Combine(p, "Microsoft Visual Studio", "2019") + Path.DirectorySeparatorChar).Any(p =>
            full.StartsWith(p, StringComparison.OrdinalIgnoreCase));
        // Any "." or ".." segment is refused, and SamePath below also requires that normalising
        // the path leaves it unchanged.
        bool traversal = path.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar])
            .Any(static part => part is "." or "..");
        if (!protectedPath || !SamePath(full, path) || traversal)
            throw new InvalidDataException("The registered Visual Studio 2019 instance is outside protected Program Files.");
    }

    /// <summary>
    /// Text returns an empty string for a missing or non-string property. Validate at the end then
    /// rejects the empty value, so missing required fields surface as InvalidDataException.
    /// </summary>
    internal static VisualStudioServicingPlan ParseInventory(
        string json, string targetVersion, string setupSha256, string whereSha256)
    {
        static string Text(JsonElement element, string key) => element.TryGetProperty(key, out JsonElement value) &&
            value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
        DemandTarget(targetVersion);
        if (string.IsNullOrEmpty(json) || json.Length > MaximumInventoryCharacters)
            throw new InvalidDataException("Visual Studio inventory exceeds its bounded scope.");
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
        JsonElement root = document.RootElement;
        // Zero instances or more than one instance are both refused, because the plan binds to
        // exactly one instance.
        if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() != 1)
            throw new IOException("Exactly one complete Visual Studio 2019 Build Tools instance is required.");
        JsonElement item = root[0];
        bool True(string key) => item.TryGetProperty(key, out JsonElement value) &&
            value.ValueKind == JsonValueKind.True;
        // Duplicate property names are refused before any TryGetProperty lookup, so each key read
        // below has only one possible value.
        Unique(item);
        // The instance must be complete, launchable, not prerelease and not awaiting reboot, with
        // state equal to uint.MaxValue. It must also have a catalog object and a package array of
        // at most 8192 entries.
        if (!True("isComplete") || !True("isLaunchable")
            || !item.TryGetProperty("isPrerelease", out JsonElement pre)
            || pre.ValueKind != JsonValueKind.False
            || !item.TryGetProperty("isRebootRequired", out JsonElement reboot)
            || reboot.ValueKind != JsonValueKind.False
            || !item.TryGetProperty("state", out JsonElement state) || !state.TryGetUInt32(out uint stateValue)
            || stateValue != uint.MaxValue || !item.TryGetProperty("catalog", out JsonElement catalog)
            || catalog.ValueKind != JsonValueKind.Object || !item.TryGetProperty("packages", out JsonElement packages)
            || packages.ValueKind != JsonValueKind.Array || packages.GetArrayLength() > 8192)
            throw new IOException("The Visual Studio instance is incomplete, preview, awaiting restart or lacks complete package inventory.");
        Unique(catalog); var workloads = new List<string>(); var components = new List<string>();
        // Packages of any other type are ignored. A workload or component with no string id
        // contributes "", which Validate then rejects.
        foreach (JsonElement package in packages.EnumerateArray())
        {
            Unique(package);
            string type = Text(package, "type"); string id = Text(package, "id");
            if (type.Equals("Workload", StringComparison.OrdinalIgnoreCase)) workloads.Add(id);
            else if (type.Equals("Component", StringComparison.OrdinalIgnoreCase)) components.Add(id);
        }
        // ChannelVersion is set to the target only so that Validate can pass. Callers overwrite it
        // with the channel manifest version, and the id lists are sorted case-insensitively.
        var plan = new VisualStudioServicingPlan
        {
            InstanceId = Text(item, "instanceId"), InstallationPath = Text(item, "installationPath"),
            ProductId = Text(item, "productId"), ChannelId = Text(item, "channelId"),
            ChannelUri = Text(item, "channelUri"), InstalledChannelId = Text(item, "installedChannelId"),
            InstalledChannelUri = Text(item, "installedChannelUri"),
            InstalledVersion = Text(catalog, "productDisplayVersion"), TargetVersion = targetVersion,
            VersionPolicy = LatestUnpinnedSameChannel, ChannelVersion = targetVersion,
            WorkloadIds = workloads.Order(StringComparer.OrdinalIgnoreCase).ToArray(),
            ComponentIds = components.Order(StringComparer.OrdinalIgnoreCase).ToArray(),
            SetupSha256 = setupSha256, VsWhereSha256 = whereSha256
        };
        Validate(plan); return plan;
    }

    /// <summary>
    /// Names are compared ordinally, so "id" and "Id" count as distinct properties. A non-object
    /// element is also refused.
    /// </summary>
    private static void Unique(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object ||
            item.EnumerateObject().Select(p => p.Name).Distinct(StringComparer.Ordinal).Count() !=
            item.EnumerateObject().Count())
            throw new InvalidDataException("Ambiguous Visual Studio inventory properties are refused.");
    }

    /// <summary>
    /// Identity, installed version, target, both tool hashes and both id sets must match.
    /// ChannelVersion and PreparedUtc are deliberately outside the comparison.
    /// </summary>
    internal static void DemandUnchangedForCommit(VisualStudioServicingPlan prepared, VisualStudioServicingPlan current)
    {
        Validate(prepared); Validate(current);
        if (!SameInstance(prepared, current) || prepared.InstalledVersion != current.InstalledVersion ||
            prepared.TargetVersion != current.TargetVersion || prepared.SetupSha256 != current.SetupSha256 ||
            prepared.VsWhereSha256 != current.VsWhereSha256 || !SameIds(prepared.WorkloadIds, current.WorkloadIds) ||
            !SameIds(prepared.ComponentIds, current.ComponentIds))
            throw new IOException("The Visual Studio instance, version, servicing channel or selected workloads changed. A new preparation is required.");
    }

    /// <summary>
    /// Compares the lists ignoring order and case. Ids has already excluded duplicates, so equal
    /// sequences mean equal sets.
    /// </summary>
    private static bool SameIds(string[] a, string[] b) =>
        a.Order(StringComparer.OrdinalIgnoreCase).SequenceEqual(b.Order(StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Identifier and channel fields are compared ordinally. Paths are compared case-insensitively
    /// after normalisation.
    /// </summary>
    private static bool SameInstance(VisualStudioServicingPlan a, VisualStudioServicingPlan b) =>
        a.InstanceId == b.InstanceId && SamePath(a.InstallationPath, b.InstallationPath) &&
        a.ProductId == b.ProductId && a.ChannelId == b.ChannelId && a.ChannelUri == b.ChannelUri &&
        a.InstalledChannelId == b.InstalledChannelId && a.InstalledChannelUri == b.InstalledChannelUri;

    /// <summary>
    /// Apart from Validate on the plan, bad inventory becomes an Evidence message rather than an
    /// exception. The restart check runs first because ParseInventory rejects isRebootRequired
    /// true, so without it a pending restart would be reported as unavailable evidence.
    /// </summary>
    internal static VisualStudioServicingVerification ProjectVerification(VisualStudioServicingPlan plan,
        string json, bool operationActive, string whereSha256)
    {
        Validate(plan);
        if (string.IsNullOrEmpty(json) || json.Length > MaximumInventoryCharacters)
            return new VisualStudioServicingVerification
            {
                OperationActive = operationActive,
                Evidence = "Visual Studio inventory is missing or exceeds its bounded scope. No usable completion is inferred."
            };
        // Parse errors and duplicate names are swallowed here. Control then falls through to
        // ParseInventory, which reports them through its own catch.
        try
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
            if (document.RootElement.ValueKind == JsonValueKind.Array &&
                document.RootElement.GetArrayLength() == 1 &&
                document.RootElement[0].ValueKind == JsonValueKind.Object)
            {
                JsonElement item = document.RootElement[0];
                bool TextIs(string key, string value) => item.TryGetProperty(key, out JsonElement e) &&
                    e.ValueKind == JsonValueKind.String && e.GetString() == value;
                Unique(item);
                // productId is checked against the constant, while the instance and channel fields
                // are checked against the recorded plan.
                if (TextIs("instanceId", plan.InstanceId) && TextIs("productId", ProductId) &&
                    TextIs("channelId", plan.ChannelId) && TextIs("channelUri", plan.ChannelUri) &&
                    item.TryGetProperty("isRebootRequired", out JsonElement reboot) &&
                    reboot.ValueKind == JsonValueKind.True)
                    return new VisualStudioServicingVerification
                    {
                        OperationActive = operationActive, RestartRequired = true,
                        Evidence = "The signed Visual Studio inventory reports a required restart for the recorded instance. No restart is requested, and usable target verification is deferred until a later boot."
                    };
            }
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException)
        { }
        // No setup lease exists at this point, so the plan's setup hash is passed through. The
        // fresh vswhere hash from the caller is used for the other tool.
        VisualStudioServicingPlan current;
        try { current = ParseInventory(json, plan.TargetVersion, plan.SetupSha256, whereSha256); }
        catch (Exception exception) when (exception is IOException or JsonException or
            InvalidDataException or ArgumentException)
        {
            return new VisualStudioServicingVerification
            {
                OperationActive = operationActive,
                Evidence = "Fresh Visual Studio instance evidence is unavailable, incomplete or awaiting restart. The protected installer receipt remains authoritative; no success is inferred."
            };
        }
        // selected needs every previously recorded workload and component to still be present.
        // Newly added ids are allowed, so any superset passes.
        bool same = SameInstance(plan, current);
        bool selected = same && plan.WorkloadIds.All(id => current.WorkloadIds.Contains(id,
            StringComparer.OrdinalIgnoreCase)) &&
            plan.ComponentIds.All(id => current.ComponentIds.Contains(id, StringComparer.OrdinalIgnoreCase));
        // Example: target 16.11.30 with installed 16.11.34 compares as 1. It is satisfied only if
        // the ids were preserved and no relevant process is running.
        bool satisfied = selected && !operationActive && Compare(current.InstalledVersion, plan.TargetVersion) >= 0;
        // The Evidence text is chosen in this order: an active process, then a changed instance or
        // ids, then success, otherwise below target. InventoryComplete is true only on this path.
        return new VisualStudioServicingVerification
        {
            InventoryComplete = true, ProductPresent = same, TargetSatisfied = satisfied,
            OperationActive = operationActive, ConfigurationPreserved = selected,
            InstalledVersion = current.InstalledVersion,
            Evidence = operationActive
                ? "Visual Studio servicing or build processes are still active. Installed-version observation alone cannot release the committed installer exclusion."
                : !same || !selected
                    ? "The registered Visual Studio instance, channel or previously selected workloads/components changed. Completion requires review."
                    : satisfied
                        ? "Fresh signed vswhere inventory confirms the same complete 2019 Build Tools instance and servicing channel, preserved workloads/components, no required restart and no active setup/build process. The policy updates to the latest unpinned same-channel servicing release; the reviewed offer is a minimum, not an exact pinned version. A protected terminal exit receipt is still required to establish RENLAVO-managed completion."
                        : "The same complete Visual Studio instance remains below the requested servicing target. No successful update is inferred."
        };
    }

    /// <summary>
    /// Examples: "cl" returns true from any folder, and "setup" with an unreadable path returns
    /// true. "setup" from an unrelated folder returns false, and a name in no list returns false.
    /// </summary>
    internal static bool RelevantProcess(string name, string? path, string installationPath)
    {
        if (BuildNames.Contains(name, StringComparer.OrdinalIgnoreCase))
            return true;
        bool installer = InstallerNames.Contains(name, StringComparer.OrdinalIgnoreCase);
        bool build = InstanceBuildNames.Contains(name, StringComparer.OrdinalIgnoreCase);
        if (!installer && !build)
            return false;
        if (string.IsNullOrEmpty(path))
            return true;
        // A separator is appended to both prefixes so a match needs a folder boundary;
        // "...\BuildTools2\x" does not match an instance at "...\BuildTools".
        return path.StartsWith(Path.GetDirectoryName(SetupPath)! + Path.DirectorySeparatorChar,
                   StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith(installationPath.TrimEnd(Path.DirectorySeparatorChar) +
                       Path.DirectorySeparatorChar,
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any failure counts as active. A failed enumeration or an unreadable process name returns
    /// true, while a process that has already exited is skipped.
    /// </summary>
    private static bool IsOperationActive(string installationPath)
    {
        Process[] processes;
        try { processes = Process.GetProcesses(); }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        { return true; }
        try
        {
            foreach (Process process in processes)
            {
                string name;
                try { name = process.ProcessName; }
                catch (InvalidOperationException) { continue; }
                catch (System.ComponentModel.Win32Exception) { return true; }
                if (InstallerNames.Contains(name, StringComparer.OrdinalIgnoreCase) ||
                    BuildNames.Contains(name, StringComparer.OrdinalIgnoreCase) ||
                    InstanceBuildNames.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    // If the module path cannot be read, it stays null, and RelevantProcess then
                    // treats a listed name as relevant.
                    string? path = null;
                    try
                    {
                        if (process.HasExited) continue;
                        path = process.MainModule?.FileName;
                    }
                    catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or
                        InvalidOperationException or NotSupportedException)
                    { }
                    if (RelevantProcess(name, path, installationPath))
                        return true;
                }
            }
            return false;
        }
        finally
        {
            // Every Process object is disposed, including those skipped or left after an early
            // return.
            foreach (Process process in processes)
                process.Dispose();
        }
    }

    /// <summary>
    /// The caller's token is linked with a 45-second deadline. The arguments restrict output to the
    /// Build Tools product and ask for its package list as UTF-8 JSON.
    /// </summary>
    private static async Task<string> ReadInventoryAsync(string where, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(45));
        using var process = new Process();
        process.StartInfo = new ProcessStartInfo
        {
            FileName = where,
            Arguments = "-products Microsoft.VisualStudio.Product.BuildTools -legacy -include packages -format json -utf8 -nologo",
            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System),
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        if (!process.Start())
            throw new IOException("Could not start protected vswhere.exe.");
        try
        {
            // Both streams are drained at the same time as the wait for exit, so a full pipe
            // cannot stall vswhere. Standard error is capped at 64 KiB and then discarded.
            Task<string> stdoutTask = ReadBoundedAsync(process.StandardOutput, MaximumInventoryCharacters, deadline.Token);
            Task<string> stderrTask = ReadBoundedAsync(process.StandardError, 64 * 1024, deadline.Token);
            await process.WaitForExitAsync(deadline.Token);
            string stdout = await stdoutTask;
            await stderrTask;
            if (process.ExitCode != 0)
                throw new IOException("The protected Visual Studio inventory query failed.");
            return stdout;
        }
        catch
        {
            // On any failure, including a timeout or an exceeded output bound, the process tree is
            // killed. Kill errors are ignored so that the original exception is the one rethrown.
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
            throw;
        }
    }

    /// <summary>
    /// The root must be an object with info and signature objects and at most 64 channel items, all
    /// free of duplicate property names. The returned value is info.productDisplayVersion.
    /// </summary>
    internal static string ChannelVersionFromJson(string json, string minimumTarget)
    {
        static string Text(JsonElement item, string key) => item.TryGetProperty(key, out JsonElement v) &&
            v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
        DemandTarget(minimumTarget);
        if (string.IsNullOrEmpty(json) || json.Length > MaximumInventoryCharacters)
            throw new InvalidDataException("The Visual Studio channel metadata exceeds its bound.");
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
        JsonElement root = document.RootElement;
        Unique(root);
        if (!root.TryGetProperty("info", out JsonElement info) || info.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("signature", out JsonElement signature) || signature.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("channelItems", out JsonElement items) || items.ValueKind != JsonValueKind.Array ||
            items.GetArrayLength() > 64)
            throw new InvalidDataException("The official Visual Studio channel metadata is incomplete.");
        Unique(info); string version = Text(info, "productDisplayVersion"); DemandTarget(version);
        // Example: version 16.11.34 requires info.id to begin with
        // "VisualStudio.16.Release/16.11.34+". A version below the minimum target raises
        // IOException rather than InvalidDataException.
        if (Text(info, "manifestName") != ChannelId || Text(info, "manifestType") != "channel" ||
            Text(info, "productLine") != "Dev16" || Text(info, "productLineVersion") != "2019" ||
            Text(info, "buildBranch") != "d16.11" || Text(info, "productMilestone") != "RTW" ||
            Text(info, "productMilestoneIsPreRelease") != "False" ||
            !Text(info, "id").StartsWith("VisualStudio.16.Release/" + version + "+", StringComparison.Ordinal) ||
            Compare(version, minimumTarget) < 0)
            throw new IOException("The current official channel is not a stable matching Visual Studio 2019 16.11 servicing release.");
        // The manifest needs exactly one Build Tools ChannelProduct with a 16.11 version and
        // exactly one matching Channel entry. Only the major and minor parts of the product
        // version are checked.
        int products = 0; int channels = 0;
        foreach (JsonElement item in items.EnumerateArray())
        {
            Unique(item);
            if (Text(item, "id") == ProductId && Text(item, "type") == "ChannelProduct")
            {
                if (!Version.TryParse(Text(item, "version"), out Version? v) || v.Major != 16 || v.Minor != 11)
                    throw new InvalidDataException("The channel product belongs to another Visual Studio baseline.");
                products++;
            }
            if (Text(item, "id") == ChannelId && Text(item, "type") == "Channel") channels++;
        }
        if (products != 1 || channels != 1) throw new InvalidDataException("The current Visual Studio channel product is missing or ambiguous.");
        return version;
    }

    /// <summary>
    /// Cancellation by the caller propagates unchanged. Only the internal 20-second deadline and
    /// HTTP failures are wrapped, each with its own fixed HResult.
    /// </summary>
    private static async Task<string> ReadChannelVersionAsync(string minimumTarget, CancellationToken token)
    {
        try { return await ReadChannelVersionCoreAsync(minimumTarget, token); }
        catch (OperationCanceledException exception) when (!token.IsCancellationRequested)
        {
            throw new ChannelUnavailableException("The official Visual Studio channel check timed out. Installation was not started.",
                exception, unchecked((int)0x80072EE2));
        }
        catch (HttpRequestException exception)
        {
            throw new ChannelUnavailableException("The official Visual Studio channel is temporarily unavailable. Installation was not started.",
                exception, unchecked((int)0x80072EFD));
        }
    }

    private static async Task<string> ReadChannelVersionCoreAsync(string minimumTarget, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        // Redirects and cookies are handled off, and the client timeout is disabled, so the linked
        // deadline token alone bounds each request.
        using var http = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false
        }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        Uri next = new(ChannelUri);
        // Each pass sends one request, and a redirect target must be HTTPS on the one fixed host,
        // default port, with no user info, query or fragment, ending in the channel manifest name.
        // With three passes, at most two redirects are followed; a third redirect leaves the loop
        // and throws.
        for (int redirect = 0; redirect < 3; redirect++)
        {
            using var message = new HttpRequestMessage(HttpMethod.Get, next);
            message.Headers.UserAgent.ParseAdd("RENLAVO-Backup-Maintenance/1.8");
            using HttpResponseMessage response = await http.SendAsync(message,
                HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            int status = (int)response.StatusCode;
            if (status is >= 300 and < 400)
            {
                Uri? location = response.Headers.Location;
                if (location == null || !location.IsAbsoluteUri || location.Scheme != Uri.UriSchemeHttps ||
                    location.Host != "download.visualstudio.microsoft.com" || !location.IsDefaultPort ||
                    location.UserInfo.Length != 0 || location.Query.Length != 0 || location.Fragment.Length != 0 ||
                    !location.AbsolutePath.EndsWith("/VisualStudio.16.Release.chman", StringComparison.Ordinal))
                    throw new IOException("The official Visual Studio channel redirected outside its reviewed Microsoft source.");
                next = location;
                continue;
            }
            response.EnsureSuccessStatusCode();
            // A declared length above 2 MiB, or of zero or less, is refused. A missing length is
            // allowed, and the read loop below enforces the bound instead.
            if (response.Content.Headers.ContentLength is > 2 * 1024 * 1024L or <= 0L)
                throw new IOException("The official Visual Studio channel exceeded its metadata size bound.");
            await using Stream input = await response.Content.ReadAsStreamAsync(deadline.Token);
            using var memory = new MemoryStream(); var block = new byte[16 * 1024];
            int n;
            // The running total is checked before each write, so a body exactly 2 MiB long is
            // accepted while one byte more fails.
            while ((n = await input.ReadAsync(block, deadline.Token)) > 0)
            {
                if (memory.Length + n > 2 * 1024 * 1024L)
                    throw new IOException("The official Visual Studio channel exceeded its metadata size bound.");
                await memory.WriteAsync(block.AsMemory(0, n), deadline.Token);
            }
            return ChannelVersionFromJson(System.Text.Encoding.UTF8.GetString(memory.ToArray()), minimumTarget);
        }
        throw new IOException("The official Visual Studio channel exceeded its redirect limit.");
    }

    /// <summary>
    /// Output of exactly limit characters is accepted. The first read that would pass the limit
    /// throws, which causes ReadInventoryAsync to kill the process.
    /// </summary>
    private static async Task<string> ReadBoundedAsync(StreamReader reader, int limit, CancellationToken token)
    {
        var text = new System.Text.StringBuilder();
        char[] buffer = new char[4096];
        int n;
        while ((n = await reader.ReadAsync(buffer.AsMemory(), token)) > 0)
        {
            if (text.Length + n > limit) throw new IOException("The Visual Studio inventory query exceeded its output limit.");
            text.Append(buffer, 0, n);
        }
        return text.ToString();
    }

    /// <summary>
    /// An IOException subtype whose HResult is overwritten with the code given by
    /// ReadChannelVersionAsync, while the inner exception stays attached.
    /// </summary>
    private sealed class ChannelUnavailableException : IOException
    {
        public ChannelUnavailableException(string message, Exception inner, int code) : base(message, inner)
        { this.HResult = code; }
    }
}
