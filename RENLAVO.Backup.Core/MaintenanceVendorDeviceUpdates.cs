/*
 * Builds vendor update findings from a device scan and diagnostics, and later checks queued
 * findings against newer inventory. DiscoverAsync handles two domains. For Drivers it reads the
 * NvidiaCatalogue feed, and ParseNvidia compares that single release with the registered driver of
 * the exact RTX 4090 matched by NvidiaDevices. For Firmware it reads SamsungSource once, through
 * TrySamsungQvo, for all matching 870 QVO drives, and adds fixed guidance for SN850X drives.
 * TryVerification reuses NvidiaDevices, NvidiaVersion and the VENDORFIRMWARE product keys to
 * decide whether a candidate's target is now installed.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using RENLAVO.Backup.DeviceMaintenance;
namespace RENLAVO.Backup.Core;
public sealed class MaintenanceVendorDeviceUpdates : IMaintenanceVendorDeviceUpdates
{
    public const string NvidiaProductKey = "NVIDIA:GEFORCERTX4090"; public const string NvidiaModel = "NVIDIA GeForce RTX 4090"; public const string NvidiaHardwarePrefix = @"PCI\VEN_10DE&DEV_2684"; public const string NvidiaCatalogue = "https://gfwsl.geforce.com/services_toolkit/services/com/nvidia/services/AjaxDriverService.php?func=DriverManualLookup&psid=120&pfid=942&osID=135&languageCode=1033&isWHQL=1&beta=0&dch=1&upCRD=0&sort1=1&numberOfResults=1"; public const string NvidiaGuide = "https://www.nvidia.com/en-us/geforce/drivers/"; public const string SamsungSource = "https://semiconductor.samsung.com/consumer-storage/support/tools/"; public const string SandiskSource = "https://support-en.sandisk.com/app/answers/detailweb/a_id/50745";
    /// <summary>
    /// The default NVIDIA reader is capped at 128 KiB, the same limit ParseNvidia checks again on
    /// the text it receives.
    /// </summary>
    private static readonly MaintenanceVendorContent SharedNvidiaContent = new(maximumBytes: 131_072);
    private static readonly MaintenanceVendorContent SharedStorageContent = new(maximumBytes: 1_048_576);
    /// <summary>
    /// When a reader is injected through the constructor, one instance serves both fields.
    /// Otherwise each field gets its own shared static reader with its own byte cap.
    /// </summary>
    readonly IMaintenanceVendorContent nvidia, storage;
    readonly Func<DateTimeOffset> clock;
    /// <summary>
    /// The clock stamps Samsung candidates and is passed to ParseNvidia as its notion of now. Tests
    /// can inject a fixed clock.
    /// </summary>
    public MaintenanceVendorDeviceUpdates(IMaintenanceVendorContent? content = null, Func<DateTimeOffset>? clock = null) { nvidia = content ?? SharedNvidiaContent; storage = content ?? SharedStorageContent; this.clock = clock ?? (() => DateTimeOffset.UtcNow); }
    /// <summary>
    /// A device matches only if its name equals NvidiaModel, ignoring case, and its hardware ID
    /// continues with '&amp;' after the prefix. The '&amp;' keeps a longer device ID that merely
    /// shares the prefix, such as one ending DEV_26841, from matching.
    /// </summary>
    static DeviceDriverInventory[] NvidiaDevices(DeviceUpdateScan scan) => scan.Inventory.Where(d => d.Name.Equals(NvidiaModel, StringComparison.OrdinalIgnoreCase) && d.HardwareId.StartsWith(NvidiaHardwarePrefix + "&", StringComparison.OrdinalIgnoreCase)).ToArray();
    public async Task<MaintenanceVendorDeviceReport> DiscoverAsync(MaintenanceUpdateDomain domain, DeviceUpdateScan inventory, MaintenanceDiagnosticReport? diagnostics, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The driver path returns from every branch, so it never reaches the firmware checks
        // below.
        if (domain == MaintenanceUpdateDomain.Drivers)
        {
            if (NvidiaDevices(inventory).Length == 0) return new() { Scope = "No exact present RTX 4090 was found; other non-Windows driver catalogues remain outside verified vendor coverage." };
            // A missing diagnostics report or OS record fails the pattern. The pattern requires
            // BuildNumber of at least 22000 and ProductType 1, which the message reports as
            // Windows 11 client identity.
            if (!inventory.InventoryComplete || diagnostics?.OperatingSystem is not { BuildNumber: >= 22000, ProductType: 1 }) return new() { Limited = true, Scope = "NVIDIA vendor matching requires complete present-device inventory and recorded Windows 11 client identity.", Issues = [new("NvidiaDriverCatalogue", "Unknown", "The exact current OS/device scope could not be confirmed. No graphics update target was inferred.")] };
            // The linked source adds a 25-second limit on top of the caller's token. The first
            // catch rethrows only when the caller itself cancelled. A timeout from the deadline
            // alone falls through to the second catch and becomes an Unavailable issue.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token); deadline.CancelAfter(TimeSpan.FromSeconds(25));
            // Parse failures arrive as InvalidDataException or JsonException and are reported the
            // same way as network failures. A regex timeout in the reader would likewise arrive as
            // a TimeoutException.
            try { return ParseNvidia(await nvidia.ReadAsync(NvidiaCatalogue, deadline.Token), inventory, clock()); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception exception) when (exception is IOException or HttpRequestException or OperationCanceledException or TimeoutException or JsonException or InvalidDataException) { return new() { Completed = false, Limited = true, Scope = "The fixed official NVIDIA catalogue could not be reviewed. Earlier dated findings remain unresolved.", Issues = [new("NvidiaDriverCatalogue", "Unavailable", "No graphics version or unattended capability was guessed after the bounded official metadata review failed.")] }; }
        }
        // Domains other than Drivers and Firmware get an empty report.
        if (domain is not MaintenanceUpdateDomain.Firmware) return new();
        // Firmware identity comes only from the earlier diagnostic observation. Without
        // diagnostics the device list is empty and no vendor page is read.
        var devicesSnapshot = diagnostics?.Devices ?? [];
        var scopes = new List<string>(); var issues = new List<MaintenanceDiagnosticIssue>();
        var candidates = new List<MaintenanceUpdateCandidate>(); var complete = true;
        // Normalize keeps ASCII letters and digits and upper-cases them. For example, "Samsung SSD
        // 870 QVO 1TB" becomes "SAMSUNGSSD870QVO1TB", which matches the prefix.
        var samsung = devicesSnapshot.Where(d => Normalize(d.Model).StartsWith("SAMSUNGSSD870QVO", StringComparison.Ordinal)).ToArray();
        if (samsung.Length != 0)
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token); deadline.CancelAfter(TimeSpan.FromSeconds(25));
            try
            {
                // The page is fetched once, and its single release value is compared with every
                // matching drive. Returning false here, for an oversized page, no match or
                // conflicting versions, becomes an Unavailable issue through the catch.
                if (!TrySamsungQvo(await storage.ReadAsync(SamsungSource, deadline.Token), out var latest)) throw new InvalidDataException("No exact Samsung 870 QVO firmware section was found.");
                foreach (var device in samsung)
                {
                    var current = device.Firmware;
                    // An equal value, ignoring case, only adds a scope line.
                    if (string.Equals(current, latest, StringComparison.OrdinalIgnoreCase)) { scopes.Add($"{device.Model}: recorded firmware {current} matches the exact public Samsung 870 QVO release; no update queued."); continue; }
                    // The revision is the two digits between SVQ and B6Q, for example SVQ02B6Q
                    // gives 2. Only a strictly newer published revision yields a candidate. An
                    // unparseable recorded value, or one newer than the page, records an Unknown
                    // issue instead.
                    if (TrySamsungRevision(current, out var installed) && TrySamsungRevision(latest, out var available) && available > installed)
                    {
                        var key = WindowsDeviceUpdateAdapter.VendorFirmwareProductKey(device.Model);
                        var resolution = MaintenanceDeviceWorkflows.Storage("Samsung", device.Model, SamsungSource);
                        // Candidates are interactive vendor-guide items. BlockedReason, label,
                        // link and steps all come from the storage workflow built for this drive.
                        candidates.Add(new() { Id = MaintenanceUpdateCandidate.Identity(domain, key, latest), Domain = domain, ProductKey = key, Title = device.Model, Vendor = "Samsung", InstalledVersion = current, TargetVersion = latest, SourceUri = SamsungSource, AdapterId = "windows-device-v1", ObservedUtc = clock(), Importance = MaintenanceUpdateImportance.Recommended, ImportanceEvidence = "Exact 870 QVO model section in Samsung's public firmware catalogue.", Capability = MaintenanceUpdateCapability.Interactive, BlockedReason = resolution.Reason, Resolution = MaintenanceUpdateResolution.VendorGuide, ResolutionLabel = resolution.Label, ResolutionUri = resolution.Uri, Detail = resolution.Steps });
                    }
                    else issues.Add(new("SamsungFirmwareCatalogue", "Unknown", "Recorded 870 QVO firmware could not be ordered within the exact published SVQ/B6Q family; no update was inferred."));
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception exception) when (exception is IOException or HttpRequestException or OperationCanceledException or TimeoutException or InvalidDataException) { complete = false; issues.Add(new("SamsungFirmwareCatalogue", "Unavailable", "Samsung's bounded public metadata could not establish the exact 870 QVO release. No outdated-firmware finding was inferred.")); }
        }
        // No catalogue is read for SN850X drives. Their presence always adds both a scope line and
        // an Unknown issue pointing to the vendor dashboard.
        if (devicesSnapshot.Any(d => Normalize(d.Model).StartsWith("WDBLACKSN850X", StringComparison.Ordinal)))
        {
            var r = MaintenanceDeviceWorkflows.Storage("Western Digital", "WD_BLACK SN850X", SandiskSource);
            scopes.Add($"WD_BLACK SN850X: current release remains unknown; the manufacturer requires the per-device SANDISK Dashboard catalogue and warns that the same model can legitimately have different firmware branches. {r.Steps}");
            issues.Add(new("SandiskFirmwareCatalogue", "Unknown", $"Use SANDISK Dashboard to check the exact drive and complete the vendor's power-cycle procedure. Download SANDISK Dashboard: {r.Uri}"));
        }
        // The timestamp uses the round-trip "O" format so the reused observation time is exact and
        // culture-independent.
        if (diagnostics is not null && samsung.Length > 0) scopes.Add($"Storage identity/installed firmware reused from the existing local diagnostic observation at {diagnostics.CollectedUtc.ToString("O", CultureInfo.InvariantCulture)}; no additional CIM inventory was started.");
        // Limited follows from any issue, including the fixed SN850X issue. Scope lines are joined
        // with newlines.
        return new() { Completed = complete, Limited = issues.Count > 0, Scope = string.Join('\n', scopes), Candidates = candidates, Issues = issues };
    }
    public static MaintenanceVendorDeviceReport ParseNvidia(string json, DeviceUpdateScan inventory, DateTimeOffset now)
    {
        // The size check counts UTF-8 bytes, not characters, so multi-byte text cannot slip past
        // the cap.
        if (Encoding.UTF8.GetByteCount(json) > 131_072) throw new InvalidDataException("NVIDIA catalogue metadata exceeded 128 KiB.");
        // MaxDepth 10 makes deeper JSON fail with JsonException.
        using var document = JsonDocument.Parse(json, new() { MaxDepth = 10 }); var root = document.RootElement;
        // ReadString throws InvalidDataException for a missing, non-string, over-length or
        // control-character field. Every check below therefore rejects the whole release rather
        // than guessing.
        if (ReadString(root, "Success") != "1" || !root.TryGetProperty("IDS", out var ids) || ids.ValueKind != JsonValueKind.Array || ids.GetArrayLength() != 1) throw new InvalidDataException("NVIDIA catalogue did not return one complete release.");
        var release = ids[0];
        if (!release.TryGetProperty("downloadInfo", out var info) || info.ValueKind != JsonValueKind.Object) throw new InvalidDataException("NVIDIA release metadata is missing.");
        // All six flags must hold exactly as strings. A numeric or boolean JSON value fails
        // ReadString.
        if (ReadString(info, "Success") != "1" || ReadString(info, "IsWHQL") != "1" || ReadString(info, "IsBeta") != "0" || ReadString(info, "IsActive") != "1" || ReadString(info, "Is64Bit") != "1" || ReadString(info, "IsCRD") != "0") throw new InvalidDataException("NVIDIA release is not the reviewed stable Windows WHQL channel.");
        var id = ReadString(info, "ID", 16); var version = ReadString(info, "Version", 16); var name = Uri.UnescapeDataString(ReadString(info, "Name", 128));
        // The version must look like "552.22": a first digit from 1 to 9, two more digits, a dot,
        // then two digits. The name is compared after URL-unescaping.
        if (!Regex.IsMatch(id, "\\A[0-9]{1,12}\\z", RegexOptions.CultureInvariant) || !Regex.IsMatch(version, @"\A[1-9][0-9]{2}\.[0-9]{2}\z", RegexOptions.CultureInvariant) || name != "GeForce Game Ready Driver") throw new InvalidDataException("NVIDIA release identity is ambiguous.");
        var source = "https://www.nvidia.com/en-us/drivers/details/" + id + "/";
        // The details link must equal the path rebuilt from the release ID. The date is parsed in
        // a form such as "Tue Jan 07, 2025" as UTC, and may be at most one day after now to allow
        // for time-zone skew.
        if (ReadString(info, "DetailsURL", 2048) != source) throw new InvalidDataException("NVIDIA release guidance is outside the fixed official details path."); if (!DateTimeOffset.TryParseExact(ReadString(info, "ReleaseDateTime", 64), "ddd MMM dd, yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var released) || released > now.AddDays(1)) throw new InvalidDataException("NVIDIA release date is missing or in the future.");
        if (!info.TryGetProperty("OSList", out var systems) || systems.ValueKind != JsonValueKind.Array || systems.GetArrayLength() > 16 || !systems.EnumerateArray().Any(os => Uri.UnescapeDataString(ReadString(os, "OSName", 128)) == "Windows 11")) throw new InvalidDataException("The exact NVIDIA release does not list Windows 11.");
        // Every series entry must carry a bounded products array. One malformed entry rejects the
        // release even if another entry lists the model.
        if (!info.TryGetProperty("series", out var series) || series.ValueKind != JsonValueKind.Array || series.GetArrayLength() > 32) throw new InvalidDataException("NVIDIA supported-product metadata is incomplete."); var listed = false;
        foreach (var item in series.EnumerateArray()) { if (!item.TryGetProperty("products", out var products) || products.ValueKind != JsonValueKind.Array || products.GetArrayLength() > 128) throw new InvalidDataException("NVIDIA supported-product metadata is incomplete."); if (products.EnumerateArray().Any(product => Uri.UnescapeDataString(ReadString(product, "productName", 128)) == NvidiaModel)) listed = true; }
        if (!listed) throw new InvalidDataException("The exact RTX 4090 is not listed by this driver release.");
        var installed = NvidiaDevices(inventory); var versions = installed.Select(d => NvidiaVersion(d.Version)).Distinct().ToArray();
        // Several matching GPUs must all map to one non-empty public version. Mixed drivers or an
        // unmappable string count as ambiguous.
        if (!inventory.InventoryComplete || installed.Length == 0 || versions.Length != 1 || versions[0].Length == 0) throw new InvalidDataException("The exact present NVIDIA driver version is unknown or ambiguous.");
        var currentVersion = versions[0]; var windowsVersion = installed[0].Version;
        var basis = "Official public Windows 11 Game Ready WHQL feed matched against the exact present RTX 4090 hardware ID/model and registered driver. Public NVIDIA metadata only; no hardware identity, serial number or installed version was sent. This is a listed compatible release, not a review of every vendor/channel.";
        // Both strings have the "NNN.NN" form, so Version.Parse compares them as major.minor, for
        // example 552.22 against 560.94.
        if (Version.Parse(currentVersion) >= Version.Parse(version)) return new() { Scope = basis + " The recorded registered NVIDIA release already meets this catalogue target." };
        var resolution = MaintenanceDeviceWorkflows.Nvidia(source);
        // The candidate Id comes from domain, product key and target version, so the same release
        // always yields the same Id.
        var candidate = new MaintenanceUpdateCandidate { Id = MaintenanceUpdateCandidate.Identity(MaintenanceUpdateDomain.Drivers, NvidiaProductKey, version), Domain = MaintenanceUpdateDomain.Drivers, ProductKey = NvidiaProductKey, Title = "NVIDIA GeForce RTX 4090 graphics driver", Vendor = "NVIDIA", InstalledVersion = currentVersion, TargetVersion = version, SourceUri = source, AdapterId = "windows-device-v1", ObservedUtc = now, Importance = MaintenanceUpdateImportance.Important, ImportanceEvidence = "Security-sensitive graphics-driver family. Official WHQL release and exact hardware applicability verified; no unverified CVE severity is asserted.", Capability = MaintenanceUpdateCapability.Interactive, BlockedReason = resolution.Reason, Resolution = MaintenanceUpdateResolution.VendorGuide, ResolutionLabel = resolution.Label, ResolutionUri = source, Detail = $"Registered Windows driver {windowsVersion} corresponds to NVIDIA {currentVersion}. Official compatible Game Ready WHQL release {version} dated {released.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}. Studio is a separate channel to review for creative workloads. {resolution.Steps}" };
        return new() { Scope = basis, Candidates = [candidate] };
    }
    /// <summary>Converts Windows' four-segment NVIDIA driver version to NVIDIA's public release number.</summary>
    public static string NvidiaVersion(string windowsVersion)
    {
        // Only versions with Major of at least 20, Minor 0, Build from 14 to 19 and Revision up to
        // 9999 map. Anything else returns "", which callers treat as unknown.
        if (!Version.TryParse(windowsVersion, out var value) || value.Major < 20 || value.Minor != 0 || value.Build is < 14 or > 19 || value.Revision is < 0 or > 9_999) return "";
        // The public number is the last digit of Build followed by the four-digit Revision. For
        // example, 31.0.15.5222 gives 5 * 10000 + 5222 = 55222, which formats as "552.22". Build
        // 14 to 19 keeps the leading part from 400 to 999.
        var full = value.Build % 10 * 10_000 + value.Revision; return (full / 100).ToString("D3", CultureInfo.InvariantCulture) + "." + (full % 100).ToString("D2", CultureInfo.InvariantCulture);
    }
    /// <summary>Extracts Samsung's one exact firmware value from the maintained Firmware ISO section.</summary>
    public static bool TrySamsungQvo(string html, out string target)
    {
        // Oversized input returns false before any regex runs. Each regex has a 250 ms limit and
        // throws RegexMatchTimeoutException, a TimeoutException, when it runs over.
        target = ""; if (Encoding.UTF8.GetByteCount(html) > 1_048_576) return false;
        // Tags become spaces so text from neighbouring elements cannot join into one token.
        // Entities are decoded after tag removal and whitespace is collapsed, so the pattern sees
        // plain single-spaced text.
        var text = Regex.Replace(html, "<[^>]*>", " ", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
        var decoded = Regex.Replace(WebUtility.HtmlDecode(text), @"\s+", " ", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
        var matches = Regex.Matches(decoded, @"SATA\s+SSD[-\s]*870\s+QVO\s+Firmware\s+ISO\s+(?<version>SVQ[0-9]{2}B6Q)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250)).Select(m => m.Groups["version"].Value.ToUpperInvariant()).Distinct().ToArray();
        // Repeated mentions of the same version count once after upper-casing. Two different
        // versions on the page return false rather than picking one.
        if (matches.Length != 1) return false; target = matches[0]; return true;
    }
    static bool TrySamsungRevision(string value, out int revision)
    {
        revision = 0;
        var match = Regex.Match(value, @"\ASVQ(?<revision>[0-9]{2})B6Q\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        // The anchored pattern rejects any extra text around the version, and matching ignores
        // case.
        return match.Success && int.TryParse(match.Groups["revision"].Value, CultureInfo.InvariantCulture, out revision);
    }
    /// <summary>
    /// The method returns true only for the NVIDIA key or a VENDORFIRMWARE key and then always
    /// fills proof. For any other candidate it returns false with an empty proof.
    /// </summary>
    public static bool TryVerification(MaintenanceUpdateItem item, DeviceUpdateScan scan, MaintenanceDiagnosticReport? diagnostics, out MaintenanceUpdateVerification proof, DateTimeOffset? observedNow = null)
    {
        var candidate = item.Candidate; proof = new();
        if (candidate.ProductKey == NvidiaProductKey)
        {
            var installed = NvidiaDevices(scan); var versions = installed.Select(d => NvidiaVersion(d.Version)).Distinct().ToArray();
            // A one-time hardware unknown remains unknown; a known-present RTX 4090
            // requires one complete, unambiguous registered driver string to verify.
            var inventoryComplete = scan.InventoryComplete && (installed.Length == 0 || versions.Length == 1 && versions[0].Length > 0);
            // Present checks the hardware prefix alone, ignoring the name, so a renamed or garbled
            // GPU entry still counts as present.
            var present = scan.Inventory.Any(d => d.HardwareId.StartsWith(NvidiaHardwarePrefix + "&", StringComparison.OrdinalIgnoreCase));
            // Retroactive corroboration: the exact GPU was present but reported as unknown/garbled.
            if (present && installed.Length == 0) inventoryComplete = false;
            var current = versions.Length == 1 ? versions[0] : "";
            // The target is met only with complete inventory, at least one exact GPU, and a mapped
            // version not lower than the target. A candidate waiting for restart is never reported
            // as satisfied.
            var satisfied = inventoryComplete && installed.Length > 0 && Version.TryParse(candidate.TargetVersion, out var target) && Version.TryParse(current, out var actual) && actual >= target;
            proof = new() { CandidateId = candidate.Id, Domain = candidate.Domain, ProductKey = candidate.ProductKey, TargetVersion = candidate.TargetVersion, InventoryComplete = inventoryComplete, ProductPresent = present, TargetSatisfied = satisfied && item.Phase != MaintenanceUpdatePhase.AwaitingRestart, InstalledVersion = current, Evidence = "Fresh exact present RTX 4090 identity and registered NVIDIA driver version. This does not assert that an externally installed pending-restart driver is active." }; return true;
        }
        if (candidate.Domain == MaintenanceUpdateDomain.Firmware && candidate.ProductKey.StartsWith("VENDORFIRMWARE:", StringComparison.Ordinal))
        {
            var now = observedNow ?? DateTimeOffset.UtcNow;
            // A default FirmwareObservedUtc means the scan carries no firmware pass. In that case
            // the older diagnostic devices and their collection time are used instead.
            var fresh = scan.FirmwareObservedUtc != default;
            var devices = (fresh ? scan.FirmwareInventory.Select(d => (d.Model, d.Version)) : (diagnostics?.Devices ?? []).Select(d => (d.Model, d.Firmware))).Where(d => WindowsDeviceUpdateAdapter.VendorFirmwareProductKey(d.Model) == candidate.ProductKey).ToArray();
            var proofTime = fresh ? scan.FirmwareObservedUtc : diagnostics?.CollectedUtc ?? now;
            // Proof must be newer than the candidate, at most one day old and at most five minutes
            // ahead of now. It also needs at least one matching drive, every drive with a
            // non-empty version, and a source without Storage or Inventory probe issues.
            var complete = (fresh ? scan.FirmwareInventoryComplete : diagnostics is { CollectionCompleted: true } && !diagnostics.Issues.Any(i => i.Probe is "Storage" or "Inventory")) && proofTime > candidate.ObservedUtc && proofTime >= now.AddDays(-1) && proofTime <= now.AddMinutes(5) && devices.Length > 0 && devices.All(d => d.Item2.Length > 0);
            // With no matching drives, All returns true, but complete is then false, so
            // TargetSatisfied stays false.
            var latest = devices.All(d => d.Item2.Equals(candidate.TargetVersion, StringComparison.OrdinalIgnoreCase));
            // Reading devices[0] is reached only when complete, which already requires a drive.
            // For KC3000 drives the plain equality is replaced by revision ordering, and any
            // revision that cannot be compared marks the proof incomplete.
            if (complete && WindowsMaintenanceSuggestions.IsKingstonKc3000(devices[0].Item1)) { var revisions = devices.Select(d => WindowsMaintenanceSuggestions.CompareKingstonRevisions(d.Item2, candidate.TargetVersion)).ToArray(); complete = revisions.All(r => r.HasValue); latest = revisions.All(r => r >= 0); }
            var versions = string.Join(", ", devices.Select(d => d.Item2).Distinct());
            // The distinct installed versions are joined with commas and cut to 128 characters.
            proof = new() { CandidateId = candidate.Id, Domain = candidate.Domain, ProductKey = candidate.ProductKey, TargetVersion = candidate.TargetVersion, ObservedUtc = proofTime, InventoryComplete = complete, ProductPresent = devices.Length > 0, TargetSatisfied = complete && latest, InstalledVersion = versions.Length <= 128 ? versions : versions[..128], Evidence = "Verification uses the firmware reported by every matching physical drive in the local hardware inventory." }; return true; }
        return false;
    }
    static string Normalize(string value) => new(value.Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
    /// <summary>
    /// The default 512-character bound applies where a caller gives no tighter limit.
    /// </summary>
    internal static string ReadString(JsonElement owner, string name, int bound = 512) { if (!owner.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String) throw new InvalidDataException("NVIDIA metadata field is missing."); var text = value.GetString()!; if (text.Length > bound || text.Any(char.IsControl)) throw new InvalidDataException("NVIDIA metadata field is invalid."); return text; }
}
