/*
 * Adapts Windows device driver and firmware updates to the maintenance update pipeline. Discovery
 * merges a reader's catalogue scan, qualifying storage-firmware suggestions from an app-state
 * snapshot and vendor-device results into candidates, removing duplicates by Id. Only driver
 * candidates whose product key encodes an update GUID, revision and hardware ID can become broker
 * requests. Prepare, commit, status and cancel each send one such request under a transaction id,
 * and commit also needs a preparation that passes the shared commit check. Verification prefers a
 * verified broker receipt and otherwise compares a fresh local inventory with the exact target
 * version.
 */
using System.Collections.Concurrent;
using RENLAVO.Backup.DeviceMaintenance;
using System.Text;

namespace RENLAVO.Backup.Core;

public sealed class WindowsDeviceUpdateAdapter : IMaintenanceUpdateAdapter
{
    public const string Adapter = "windows-device-v1";
    public const string Source = "https://support.microsoft.com/en-us/windows/hardware/drivers/update-drivers-through-device-manager-in-windows";
    private readonly IMaintenanceDeviceUpdateReader reader;
    private readonly IMaintenanceDeviceBroker broker;
    /// <summary>
    /// Optional; when null, no storage-firmware suggestions are added and null diagnostics go to
    /// vendor discovery and verification.
    /// </summary>
    private readonly Func<AppState>? snapshot;
    private readonly IMaintenanceVendorDeviceUpdates vendorDevices;
    /// <summary>
    /// DiscoverAsync accepts only these two domains and throws for any other.
    /// </summary>
    public IReadOnlyCollection<MaintenanceUpdateDomain> Domains { get; } = new[] { MaintenanceUpdateDomain.Drivers, MaintenanceUpdateDomain.Firmware };
    /// <summary>
    /// Each missing dependency gets a default implementation except the snapshot, which stays null.
    /// </summary>
    public WindowsDeviceUpdateAdapter(IMaintenanceDeviceUpdateReader? reader = null, IMaintenanceDeviceBroker? broker = null, Func<AppState>? snapshot = null, IMaintenanceVendorDeviceUpdates? vendorDevices = null)
    {
        this.reader = reader ?? new MaintenanceDeviceUpdateReader();
        this.broker = broker ?? new MaintenanceDeviceBrokerClient();
        this.snapshot = snapshot;
        this.vendorDevices = vendorDevices ?? new MaintenanceVendorDeviceUpdates();
    }
    public int DiscoveryRevision => 6;
    /// <summary>
    /// Reads one driver inventory and checks every item against it, firmware items included. The
    /// vendor verification is tried first, with no diagnostics, and the hardware-ID inventory
    /// comparison is the fallback.
    /// </summary>
    public async Task<IReadOnlyList<MaintenanceUpdateVerification>> RecheckInstalledAsync(IReadOnlyList<MaintenanceUpdateItem> known, CancellationToken token)
    {
        var inventory = await reader.InventoryAsync(token).ConfigureAwait(false);
        return known.Select(item => MaintenanceVendorDeviceUpdates.TryVerification(item, inventory, null, out var v) ? v : InventoryVerification(item, inventory)).ToArray();
    }
    /// <summary>
    /// Broker availability is read once, so every candidate in the batch sees the same value. A
    /// ready broker promotes a candidate blocked only on administrator setup to Silent and clears
    /// its blocker. An unavailable broker demotes a Silent candidate back to administrator setup.
    /// Every other combination is returned unchanged.
    /// </summary>
    public IReadOnlyList<MaintenanceUpdateCandidate> RefreshCapabilities(IReadOnlyList<MaintenanceUpdateCandidate> candidates)
    {
        var ready = broker.IsAvailable;
        return candidates.Select(candidate =>
        {
            // The throwaway transaction id only tests whether the candidate converts to a broker
            // request. Firmware, vendor and malformed candidates fail that test and pass through
            // untouched.
            if (!TryRequest(candidate, Guid.NewGuid().ToString("N"), DeviceBrokerOperation.Prepare, out _)) return candidate;
            if (ready && candidate.Capability == MaintenanceUpdateCapability.RequiresAdministrator && candidate.Resolution == MaintenanceUpdateResolution.AdministratorSetup)
                return candidate with { Capability = MaintenanceUpdateCapability.Silent, BlockedReason = "", Resolution = MaintenanceUpdateResolution.None, ResolutionLabel = "", ResolutionUri = "" };
            if (!ready && candidate.Capability == MaintenanceUpdateCapability.Silent && candidate.Resolution == MaintenanceUpdateResolution.None)
                return candidate with { Capability = MaintenanceUpdateCapability.RequiresAdministrator, BlockedReason = "The protected administrator maintenance component is unavailable. Existing device applicability evidence is retained.", Resolution = MaintenanceUpdateResolution.AdministratorSetup, ResolutionLabel = "Set up administrator maintenance", ResolutionUri = "" };
            return candidate;
        }).ToArray();
    }
    public async Task<MaintenanceUpdateDiscoveryReport> DiscoverAsync(MaintenanceUpdateDomain domain, IReadOnlyList<MaintenanceUpdateItem> known, CancellationToken token)
    {
        if (!Domains.Contains(domain)) throw new ArgumentOutOfRangeException(nameof(domain));
        DeviceUpdateScan scan;
        // IO, timeout and Win32 failures become an empty scan carrying the message, which the
        // catalogue issue below shows if the scan is not completed. Any other exception
        // propagates.
        try { scan = await reader.DiscoverAsync(token).ConfigureAwait(false); }
        catch (Exception exception) when (exception is IOException or TimeoutException or System.ComponentModel.Win32Exception) { scan = new DeviceUpdateScan { Error = exception.Message }; }
        var candidates = new List<MaintenanceUpdateCandidate>();
        var issues = new List<MaintenanceDiagnosticIssue>();
        var ready = broker.IsAvailable;
        if (!scan.Completed) issues.Add(new("DeviceUpdateCatalogue", "Incomplete", scan.Error.Length > 0 ? scan.Error : "The configured online device catalogue did not complete; no global current-version claim is made."));
        if (!scan.InventoryComplete) issues.Add(new("PresentDeviceInventory", "Incomplete", "Some local present-device versions could not be confirmed. Unknown targets remain pending."));
        // Firmware entries whose FirmwareType is 1 are excluded from every domain.
        foreach (var update in scan.Updates.Where(x => !x.Firmware || x.FirmwareType != 1))
        {
            // Each update lands in exactly one domain: firmware entries only in Firmware
            // discovery, all others only in Drivers.
            if (update.Firmware != (domain == MaintenanceUpdateDomain.Firmware)) continue;
            // Entries without a hyphenated GUID or with a revision of zero or less are dropped
            // without an issue.
            if (!Guid.TryParseExact(update.UpdateId, "D", out var id) || update.Revision <= 0) continue;
            var key = ProductKey(id, update.Revision, update.HardwareId);
            // With no target version, revision 3 yields "catalogue revision 3". That is not an
            // exact version, so the candidate cannot be silent and TryRequest later rejects it.
            var target = update.TargetVersion.Length > 0 ? update.TargetVersion : $"catalogue revision {update.Revision}";
            var silent = update.SilentEligible && !update.Firmware && scan.InventoryComplete && update.LocalMatch && ExactVersion(update.TargetVersion) && ExactVersion(update.InstalledVersion);
            // Silent-eligible updates still need the broker to be available, otherwise they
            // require administrator setup. Everything else is interactive.
            var capability = silent ? (ready ? MaintenanceUpdateCapability.Silent : MaintenanceUpdateCapability.RequiresAdministrator) : MaintenanceUpdateCapability.Interactive;
            var reason = silent ? (ready ? "" : "Install the optional administrator maintenance component once to permit verified unattended driver installation.") : update.BlockedReason;
            // Fallback reason for interactive offers whose catalogue entry gave none, chosen by
            // whether the inventory was complete.
            if (reason.Length == 0 && !silent) reason = scan.InventoryComplete ? "The device update has no verified unattended activation workflow." : "Complete present-device inventory is required before automatic driver installation.";
            // For firmware, this workflow's reason, label, URI and steps take precedence over the
            // generic values below.
            var workflow = update.Firmware ? MaintenanceDeviceWorkflows.FirmwarePackage(update.InstalledVersion, target) : null;
            candidates.Add(new()
            {
                Id = MaintenanceUpdateCandidate.Identity(domain, key, target), Domain = domain, ProductKey = key, Title = update.Title, Vendor = update.Vendor,
                InstalledVersion = update.Firmware ? "" : update.InstalledVersion, TargetVersion = target, SourceUri = Source, AdapterId = Adapter, ObservedUtc = DateTimeOffset.UtcNow,
                Importance = update.Security ? MaintenanceUpdateImportance.Critical : MaintenanceUpdateImportance.Recommended,
                ImportanceEvidence = update.Security ? "The signed Windows device-update catalogue includes CVE identifiers." : "Applicable driver offer from the configured Windows device-update catalogue.",
                Capability = capability, BlockedReason = workflow?.Reason ?? reason,
                Resolution = silent ? (ready ? MaintenanceUpdateResolution.None : MaintenanceUpdateResolution.AdministratorSetup) : MaintenanceUpdateResolution.VendorGuide,
                ResolutionLabel = silent ? (ready ? "" : "Set up administrator maintenance") : workflow?.Label ?? "Review device update guidance",
                ResolutionUri = silent ? "" : workflow?.Uri ?? Source,
                Detail = workflow?.Steps ?? "Exact signed device ID/revision and present hardware ID are matched locally. Operating-system updates are excluded."
            });
        }
        // Invoked once, so vendor discovery and the verifications below share the same
        // diagnostics.
        var snapshot = this.snapshot?.Invoke();
        var diagnostic = snapshot?.Maintenance.Diagnostics;
        // Adds suggestions only for Firmware discovery with a snapshot, and only storage-firmware
        // ones whose non-blank available version differs, ignoring case, from the installed
        // version.
        if (domain == MaintenanceUpdateDomain.Firmware && snapshot is not null)
            foreach (var suggestion in (snapshot.Maintenance.Suggestions.VendorReport?.Suggestions ?? []).Where(x => x.Type == MaintenanceSuggestionType.StorageFirmware && !string.IsNullOrWhiteSpace(x.AvailableVersion) && !string.Equals(x.AvailableVersion, x.InstalledVersion, StringComparison.OrdinalIgnoreCase)))
            {
                // Suggestions from sources the trust check rejects are skipped without an issue.
                if (!MaintenanceSuggestionSources.IsTrustedSource(suggestion.SourceUri)) continue;
                // The key is normalized from the product name so that FirmwareAction can rebuild
                // it from the candidate title.
                var key = VendorFirmwareProductKey(suggestion.Product);
                var workflow = MaintenanceDeviceWorkflows.Storage(suggestion.Vendor, suggestion.Product, suggestion.SourceUri);
                candidates.Add(new() { Id = MaintenanceUpdateCandidate.Identity(domain, key, suggestion.AvailableVersion), Domain = domain, ProductKey = key, Title = suggestion.Product, Vendor = suggestion.Vendor, InstalledVersion = suggestion.InstalledVersion, TargetVersion = suggestion.AvailableVersion, SourceUri = suggestion.SourceUri, AdapterId = Adapter, ObservedUtc = suggestion.ObservedUtc, Importance = MaintenanceUpdateImportance.Recommended, ImportanceEvidence = suggestion.Evidence, Capability = MaintenanceUpdateCapability.Interactive, BlockedReason = workflow.Reason, Resolution = MaintenanceUpdateResolution.VendorGuide, ResolutionLabel = workflow.Label, ResolutionUri = workflow.Uri, Detail = workflow.Steps });
            }
        var vendor = await vendorDevices.DiscoverAsync(domain, scan, diagnostic, token).ConfigureAwait(false);
        candidates.AddRange(vendor.Candidates);
        issues.AddRange(vendor.Issues);
        // Known items of this domain are checked against this same scan rather than a second
        // inventory read.
        var verifications = known.Where(x => x.Candidate.Domain == domain).Select(x => MaintenanceVendorDeviceUpdates.TryVerification(x, scan, diagnostic, out var v) ? v : InventoryVerification(x, scan)).ToList();
        // The report is completed only if both the catalogue and vendor passes completed, and
        // limited if either was limited or the inventory was partial. DistinctBy keeps the first
        // candidate per Id, so catalogue offers win over suggestion and vendor duplicates. Issues
        // are capped at 32.
        return new MaintenanceUpdateDiscoveryReport
        {
            Domain = domain,
            Completed = scan.Completed && vendor.Completed,
            Limited = scan.Limited || !scan.InventoryComplete || vendor.Limited,
            Scope = "Online applicable device-only Windows catalogue and present local hardware; manufacturer feeds supplement known SSD firmware. This scope cannot establish that every manufacturer's driver is current.\n" + vendor.Scope,
            Candidates = candidates.DistinctBy(x => x.Id).ToList(),
            Verifications = verifications,
            Issues = [.. issues.Take(32)]
        };
    }
    public async Task<MaintenanceUpdatePreparation> PrepareAsync(MaintenanceUpdateCandidate candidate, CancellationToken token)
    {
        var transaction = Guid.NewGuid().ToString("N");
        // Candidates that cannot form a request are refused without contacting the broker.
        if (!TryRequest(candidate, transaction, DeviceBrokerOperation.Prepare, out var request)) return MaintenanceDeviceWorkflows.Refuse(candidate, transaction);
        DeviceBrokerResponse response;
        try { response = await broker.SendAsync(request, token); }
        catch (OperationCanceledException)
        {
            using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            try { await broker.SendAsync(request with { Operation = DeviceBrokerOperation.CancelPreparation }, stop.Token); }
            catch (Exception exception) when (exception is IOException or OperationCanceledException or TimeoutException) { }
            throw;
        }
        // The response is checked against the request before any of its fields is read.
        DeviceBrokerProtocol.Validate(response, request);
        var ready = response.State == "Ready";
        var available = broker.IsAvailable;
        // Retryable only when not ready, the broker is available, the state is Blocked and the
        // error code is one of the four listed values.
        var retryable = !ready && available && response.State == "Blocked" && response.ErrorCode is -2145124343 or -2145124325 or -2145124321 or -2145124319;
        // A restart resolution needs both this error code and a blocked reason starting with
        // exactly this text.
        var restart = !ready && response.ErrorCode == -2145124330 && response.BlockedReason.StartsWith("Windows requires a user-controlled restart", StringComparison.Ordinal);
        // The signature, applicability, silent and handoff flags are forced false unless the state
        // is Ready, while the three No* flags pass through unchanged. Resolution precedence is:
        // ready or retryable gives None, then restart, then a missing broker gives administrator
        // setup, else the vendor guide.
        return new()
        {
            CandidateId = candidate.Id, AdapterId = Adapter, TransactionId = transaction,
            SignatureVerified = ready && response.SignatureVerified, ApplicabilityVerified = ready && response.ApplicabilityVerified, Silent = ready && response.Silent,
            NoForcedRestart = response.NoForcedRestart, NoApplicationTermination = response.NoApplicationTermination, NoElevationPrompt = response.NoElevationPrompt,
            DurableHandoff = ready && response.DurableHandoff, Retryable = retryable,
            BlockedReason = ready ? "" : response.BlockedReason.Length > 0 ? response.BlockedReason : "The exact protected driver preparation was refused.",
            Evidence = response.Evidence, Resolution = ready | retryable ? MaintenanceUpdateResolution.None : restart ? MaintenanceUpdateResolution.RestartWhenReady : !available ? MaintenanceUpdateResolution.AdministratorSetup : MaintenanceUpdateResolution.VendorGuide,
            ResolutionLabel = restart ? "Restart when ready" : !available ? "Set up administrator maintenance" : retryable ? "" : "Review driver update workflow", ResolutionUri = available && !retryable && !restart ? Source : ""
        };
    }
    public async Task<MaintenanceUpdateInstallResult> InstallAsync(MaintenanceUpdateCandidate candidate, MaintenanceUpdatePreparation preparation, CancellationToken token)
    {
        // The commit check is evaluated against the current time, and a failing preparation throws
        // instead of returning a result.
        if (!MaintenanceUpdates.CanCommit(candidate, preparation, DateTimeOffset.UtcNow)) throw new InvalidDataException("The exact protected driver preparation did not satisfy every unattended installation condition.");
        // The commit reuses the preparation's transaction id.
        if (!TryRequest(candidate, preparation.TransactionId, DeviceBrokerOperation.Commit, out var request)) return new() { InstallerState = MaintenanceInstallerState.NotStarted, TransactionId = preparation.TransactionId, Detail = "The device update identity is invalid." };
        // The caller's token is not passed, so cancellation cannot interrupt a commit already
        // sent.
        var response = await broker.SendAsync(request, CancellationToken.None);
        DeviceBrokerProtocol.Validate(response, request);
        return new()
        {
            TransactionId = preparation.TransactionId, TransactionVerified = response.TransactionVerified, InstallerState = InstallerState(response.State),
            Detail = response.Evidence + " " + response.BlockedReason
        };
    }
    public async Task<MaintenanceUpdateVerification> VerifyAsync(MaintenanceUpdateItem item, CancellationToken token)
    {
        DeviceBrokerResponse? receipt = null;
        // The broker is asked only when the stored transaction id passes the protocol check and
        // the candidate still converts to a request.
        if (DeviceBrokerProtocol.Transaction(item.TransactionId) && TryRequest(item.Candidate, item.TransactionId, DeviceBrokerOperation.Status, out var request))
        {
            // IO and timeout failures leave the receipt null, so verification falls back to local
            // inventory alone.
            try { receipt = await broker.SendAsync(request, token); DeviceBrokerProtocol.Validate(receipt, request); }
            catch (IOException) { }
            catch (TimeoutException) { }
        }
        // A verified receipt answers on its own. The target counts as satisfied only on Succeeded
        // with a complete inventory and the receipt's own target flag.
        if (receipt?.TransactionVerified == true)
            return new()
            {
                CandidateId = item.Candidate.Id, Domain = item.Candidate.Domain, ProductKey = item.Candidate.ProductKey, TargetVersion = item.Candidate.TargetVersion,
                InstallerState = InstallerState(receipt.State), TransactionVerified = true, TransactionId = item.TransactionId,
                TargetSatisfied = receipt.State == "Succeeded" && receipt.InventoryComplete && receipt.TargetSatisfied,
                InventoryComplete = receipt.InventoryComplete, ProductPresent = receipt.ProductPresent, InstalledVersion = receipt.InstalledVersion, Evidence = receipt.Evidence
            };
        // Firmware items read the firmware inventory, while drivers read the device inventory.
        var scan = await (item.Candidate.Domain == MaintenanceUpdateDomain.Firmware ? reader.FirmwareInventoryAsync(token) : reader.InventoryAsync(token));
        var verification = MaintenanceVendorDeviceUpdates.TryVerification(item, scan, snapshot?.Invoke().Maintenance.Diagnostics, out var vendorVerification)
            ? vendorVerification : InventoryVerification(item, scan);
        // Without a receipt, the local verification is the result.
        if (receipt is null) return verification;
        var transactionVerified = receipt.TransactionVerified;
        var targetSatisfied = receipt.State == "Succeeded" && receipt.InventoryComplete && receipt.TargetSatisfied;
        // An unverified receipt still overrides the installer state and target satisfaction.
        // Inventory completeness is true if either source is complete, a non-empty receipt version
        // is preferred, and both evidence texts are joined.
        return verification with { InstallerState = InstallerState(receipt.State), TransactionVerified = transactionVerified, TransactionId = item.TransactionId, TargetSatisfied = targetSatisfied, InventoryComplete = verification.InventoryComplete || receipt.InventoryComplete, InstalledVersion = receipt.InstalledVersion.Length > 0 ? receipt.InstalledVersion : verification.InstalledVersion, Evidence = verification.Evidence + " " + receipt.Evidence };
    }
    /// <summary>
    /// Does nothing without a preparation. Otherwise it sends a best-effort cancel limited to three
    /// seconds, ignores its failures, and offers no caller token.
    /// </summary>
    public async Task DiscardAsync(MaintenanceUpdateCandidate candidate, MaintenanceUpdatePreparation? preparation)
    {
        if (preparation is not null && TryRequest(candidate, preparation.TransactionId, DeviceBrokerOperation.CancelPreparation, out var request))
        {
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            try { await broker.SendAsync(request, deadline.Token); }
            catch (IOException) { }
            catch (TimeoutException) { }
            catch (OperationCanceledException) { }
        }
    }
    /// <summary>
    /// The hardware ID is Base64 of its UTF-8 bytes so the key always splits into exactly four
    /// colon-separated parts. For example, revision 5 and hardware "AB" give "wua:{guid}:5:QUI=".
    /// </summary>
    public static string ProductKey(Guid id, int revision, string hardware) => $"wua:{id:D}:{revision}:{Convert.ToBase64String(Encoding.UTF8.GetBytes(hardware))}";
    /// <summary>
    /// Keeps only ASCII letters and digits, uppercased, so "Model X-200 1TB" becomes
    /// "VENDORFIRMWARE:MODELX2001TB".
    /// </summary>
    public static string VendorFirmwareProductKey(string model) => "VENDORFIRMWARE:" + new string(model.Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
    /// <summary>
    /// Applies only to this adapter's firmware candidates with a vendor-guide resolution. Catalogue
    /// firmware opens the Windows Update settings page. A suggestion candidate gets a download
    /// action only if its title rebuilds its key and the workflows' drive check accepts the model,
    /// otherwise the result is null.
    /// </summary>
    public static (string Label, string Uri)? FirmwareAction(MaintenanceUpdateCandidate candidate)
    {
        if (candidate.Domain != MaintenanceUpdateDomain.Firmware || candidate.AdapterId != Adapter || candidate.Resolution != MaintenanceUpdateResolution.VendorGuide) return null;
        if (candidate.SourceUri == Source && candidate.ProductKey.StartsWith("wua:", StringComparison.Ordinal)) return ("Open Windows Update", "ms-settings:windowsupdate");
        var key = VendorFirmwareProductKey(candidate.Title);
        return candidate.ProductKey == key && MaintenanceDeviceWorkflows.IsSandiskDrive(candidate.Vendor, key["VENDORFIRMWARE:".Length..]) ? ("Download SANDISK Dashboard", "https://downloads.sandisk.com/wdDashboard/DashboardSetup.exe") : null;
    }
    public static bool TryRequest(MaintenanceUpdateCandidate candidate, string transaction, DeviceBrokerOperation operation, out DeviceBrokerRequest request)
    {
        request = new();
        var parts = candidate.ProductKey.Split(':');
        // Only Drivers candidates from this adapter qualify. The key must split into "wua", a
        // hyphenated GUID, an integer revision and the encoded hardware ID. The target must be an
        // exact four-part version, and the Id must equal the identity recomputed from domain, key
        // and target.
        if (candidate.AdapterId != Adapter || candidate.Domain != MaintenanceUpdateDomain.Drivers || parts.Length != 4 || parts[0] != "wua" || !Guid.TryParseExact(parts[1], "D", out var id) || !int.TryParse(parts[2], out var revision) || !ExactVersion(candidate.TargetVersion) || candidate.Id != MaintenanceUpdateCandidate.Identity(candidate.Domain, candidate.ProductKey, candidate.TargetVersion)) return false;
        try
        {
            // Invalid Base64 raises FormatException and a failed protocol check raises
            // InvalidDataException. Both return false, leaving the request at its default.
            request = new DeviceBrokerRequest { Operation = operation, Kind = DeviceBrokerKind.WindowsDevice, TransactionId = transaction, CandidateId = candidate.Id, Domain = candidate.Domain.ToString(), TargetVersion = candidate.TargetVersion, UpdateId = parts[1], UpdateRevision = revision, HardwareId = Encoding.UTF8.GetString(Convert.FromBase64String(parts[3])) };
            DeviceBrokerProtocol.Validate(request);
            return true;
        }
        catch (Exception exception) when (exception is FormatException or InvalidDataException) { return false; }
    }
    private static bool ExactVersion(string value) => Version.TryParse(value, out var version) && version.Revision >= 0 && version.ToString(4) == value;
    public static MaintenanceUpdateVerification InventoryVerification(MaintenanceUpdateItem item, DeviceUpdateScan scan)
    {
        var candidate = item.Candidate;
        var complete = scan.InventoryComplete;
        // Stays true when no request can be built, in which case completeness is forced false
        // instead.
        var present = true;
        var satisfied = false;
        var found = "";
        if (TryRequest(candidate, Guid.NewGuid().ToString("N"), DeviceBrokerOperation.Status, out var request))
        {
            var entries = scan.Inventory.Where(x => x.HardwareId.Equals(request.HardwareId, StringComparison.OrdinalIgnoreCase)).ToArray();
            present = entries.Length > 0;
            found = string.Join(", ", entries.Select(x => x.Version).Distinct());
            satisfied = complete && present && Version.TryParse(candidate.TargetVersion, out var target) && entries.All(x => Version.TryParse(x.Version, out var version) && version == target);
        }
        else complete = false;
        return new()
        {
            CandidateId = candidate.Id, Domain = candidate.Domain, ProductKey = candidate.ProductKey, TargetVersion = candidate.TargetVersion,
            InventoryComplete = complete, ProductPresent = present, TargetSatisfied = satisfied && item.Phase != MaintenanceUpdatePhase.AwaitingRestart,
            InstalledVersion = found.Length <= 128 ? found : found[..128],
            Evidence = "Fresh present-device inventory; neither catalogue absence nor installer exit alone proves target activation."
        };
    }
    /// <summary>
    /// Blocked and Cancelled both map to NotStarted, and any unrecognized state maps to Unknown.
    /// </summary>
    private static MaintenanceInstallerState InstallerState(string value) => value switch { "Running" => MaintenanceInstallerState.Running, "Succeeded" => MaintenanceInstallerState.Succeeded, "Failed" => MaintenanceInstallerState.Failed, "RestartRequired" => MaintenanceInstallerState.RestartRequired, "Blocked" or "Cancelled" => MaintenanceInstallerState.NotStarted, _ => MaintenanceInstallerState.Unknown };
}
