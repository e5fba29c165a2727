/*
 * Finds, checks and reports driver updates for devices on this machine. It combines a registry
 * inventory of present devices and their installed driver versions with Windows Update Agent
 * searches, which are reached through COM late binding. ScanAsync searches the catalogue and
 * attaches an eligibility verdict to each result. ExactAsync finds one approved revision again
 * just before it is installed. The remaining helpers configure the installer, read the download
 * and install results, and compare inventory before and after. Inventory is rebuilt on every call,
 * so each check sees the registry as it is at that moment.
 */
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;
using RENLAVO.Backup.DeviceMaintenance;
namespace RENLAVO.Backup.DeviceBroker;
internal static class WindowsDevices
{
    /// <summary>
    /// Search filter shared by ScanAsync and ExactAsync. ExactAsync appends an UpdateID clause to
    /// it.
    /// </summary>
    public const string Criteria = "IsInstalled=0 and IsHidden=0 and Type='Driver'";
    /// <summary>
    /// CM_Locate_DevNodeW returns zero only when it finds the device instance ID. Inventory uses it
    /// with flags 0 to skip instances whose registry keys remain after the device is gone.
    /// </summary>
    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Locate_DevNodeW", CharSet = CharSet.Unicode)]
    private static extern uint Locate(out uint device, string id, uint flags);
    /// <summary>
    /// Starts an asynchronous download through the downloader's IUpdateDownloader interface. It
    /// passes both callbacks and null state, and returns the job object so the caller can poll or
    /// abort it.
    /// </summary>
    public static object BeginDownload(
        object downloader,
        DownloadProgressChanged progress,
        DownloadCompleted completed)
    {
        ArgumentNullException.ThrowIfNull(downloader);
        ArgumentNullException.ThrowIfNull(progress);
        ArgumentNullException.ThrowIfNull(completed);
        return ((IUpdateDownloader)downloader).BeginDownload(progress, completed, null);
    }
    /// <summary>
    /// Walks Enum bus, device and instance keys and emits one item per distinct hardware or
    /// compatible ID of each present instance. Complete turns false whenever a key cannot be
    /// opened, a Driver value has an unexpected shape, or the walk stops early. Callers then treat
    /// any missing match as unverified, not absent.
    /// </summary>
    public static (List<DeviceDriverInventory> Items, bool Complete) Inventory()
    {
        List<DeviceDriverInventory> items = [];
        bool complete = true;
        int visited = 0;
        using RegistryKey? enumRoot =
            Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum");
        // Without the Enum root there is nothing to list, so the result is empty and marked
        // incomplete.
        if (enumRoot is null) return (items, false);
        foreach (string bus in enumRoot.GetSubKeyNames())
        {
            using RegistryKey? busKey = enumRoot.OpenSubKey(bus);
            if (busKey is null) { complete = false; continue; }
            foreach (string device in busKey.GetSubKeyNames())
            {
                using RegistryKey? deviceKey = busKey.OpenSubKey(device);
                if (deviceKey is null) { complete = false; continue; }
                foreach (string instanceName in deviceKey.GetSubKeyNames())
                {
                    // Caps the walk at 4096 instances. Reaching the cap returns the items gathered
                    // so far, flagged incomplete.
                    if (++visited > 4096) return (items, false);
                    // A nonzero result from the locator means the instance is not present. It is
                    // skipped without lowering completeness.
                    if (Locate(out uint _, $"{bus}\\{device}\\{instanceName}", 0) != 0)
                        continue;
                    using RegistryKey? instance =
                        deviceKey.OpenSubKey(instanceName);
                    if (instance is null) { complete = false; continue; }
                    // Instances with no string Driver value have no driver bound, so they are
                    // skipped and completeness is not affected.
                    if (instance.GetValue("Driver") is not string driver) continue;
                    // Accepts only a braced 36-character GUID, a backslash and exactly four
                    // digits, for example {4d36e972-e325-11ce-bfc1-08002be10318}\0003. Only this
                    // form is appended to the Class key path.
                    if (!Regex.IsMatch(driver,
                        @"\A\{[a-fA-F0-9-]{36}\}\\[0-9]{4}\z"))
                    {
                        complete = false;
                        continue;
                    }
                    using RegistryKey? properties = Registry.LocalMachine.OpenSubKey(
                        @"SYSTEM\CurrentControlSet\Control\Class\" + driver);
                    // A missing class key or version gives an empty version.
                    // MatchedInstalledVersion later rejects that as unparsable.
                    string version = properties?.GetValue("DriverVersion")
                        as string ?? "";
                    // Merges both ID lists and removes case-insensitive duplicates. It drops empty
                    // IDs, IDs longer than 512 characters and IDs that contain control characters.
                    string[] ids =
                        (instance.GetValue("HardwareID") as string[] ??
                        [])
                        .Concat(instance.GetValue("CompatibleIDs") as
                        string[] ?? [])
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Where(id => id.Length>0 && id.Length<=512 &&
                        !id.Any(char.IsControl)).ToArray();
                    // Every surviving ID becomes its own item carrying the same version and
                    // description. Several items can therefore describe one device.
                    foreach (string hardwareId in ids)
                        items.Add(new DeviceDriverInventory
                        {
                            HardwareId=hardwareId,
                            Version=version,
                            Name=properties?.GetValue("DriverDesc")
                                as string ?? ""
                        });
                }
            }
        }
        return (items, complete);
    }
    /// <summary>
    /// Classifies a UEFI resource hardware ID and returns 0 when it cannot. It first trusts a
    /// registry FirmwareType value of 1 to 3. Otherwise it infers 1 or 2 from the device
    /// description's INF string prefix.
    /// </summary>
    public static int FirmwareType(string hardwareId)
    {
        var match = Regex.Match(hardwareId,
            @"\AUEFI\\RES_\{(?<id>[a-fA-F0-9-]{36})\}",
            RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
        // Reformatting the parsed GUID with "B" gives braced lowercase text, so the registry
        // lookups do not depend on how the ID was written.
        if (!match.Success || !Guid.TryParse(match.Groups["id"].Value,
            out Guid guid)) return 0;
        using RegistryKey? firmware = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Control\FirmwareResources\"+
            guid.ToString("B"));
        if (firmware?.GetValue("FirmwareType") is int type &&
            type is >=1 and <=3) return type;
        using RegistryKey? device=Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Enum\UEFI\RES_"+guid.ToString("B")+@"\0");
        string desc=device?.GetValue("DeviceDesc") as string??"";
        if (desc.StartsWith("@c_firmware.inf,%systemfirmwaredesc%;",
            StringComparison.OrdinalIgnoreCase)) return 1;
        if (desc.StartsWith("@c_firmware.inf,%devicefirmwaredesc%;",
            StringComparison.OrdinalIgnoreCase)) return 2;
        return 0;
    }
    /// <summary>
    /// Extracts the target driver version from an update title. It returns "" unless exactly one
    /// four-part version appears.
    /// </summary>
    public static string Target(string title)
    {
        MatchCollection versions = Regex.Matches(title,
            @"(?<![\d.])(?<v>\d{1,5}\.\d{1,5}\.\d{1,5}\.\d{1,5})(?![\d.])",
            RegexOptions.CultureInvariant);
        return versions.Count == 1 && Version.TryParse(
            versions[0].Groups["v"].Value, out Version? parsed)
            ? parsed.ToString() : "";
    }
    /// <summary>
    /// Inventories devices, then polls an asynchronous catalogue search. It returns at most 256
    /// updates, each marked with whether it may be installed silently and why not. Expected COM,
    /// I/O, access, timeout and binding failures become an error scan that still carries the
    /// inventory. Cancellation propagates to the caller.
    /// </summary>
    public static async Task<DeviceUpdateScan> ScanAsync(
        bool online,
        CancellationToken token)
    {
        var inventory = Inventory();
        dynamic? operation = null;
        dynamic? searcher = null;
        // The completion callback must stay reachable while COM can still call it. That is why the
        // finally block keeps it alive.
        SearchCompleted completion = new();
        try
        {
            dynamic session = Activator.CreateInstance(
                Type.GetTypeFromProgID("Microsoft.Update.Session", true)!)!;
            session.ClientApplicationID =
                "DD Backup device-only maintenance discovery";
            searcher = session.CreateUpdateSearcher();
            searcher.Online = online;
            searcher.CanAutomaticallyUpgradeService = false;
            operation = searcher.BeginSearch(Criteria, completion, null);
            Stopwatch started = Stopwatch.StartNew();
            // Polls the search every 200 ms. It checks cancellation and the three-minute limit on
            // each pass.
            while (!(bool)operation.IsCompleted)
            {
                token.ThrowIfCancellationRequested();
                if (started.Elapsed > TimeSpan.FromMinutes(3))
                    throw new TimeoutException(
                        "Device catalogue search reached its three-minute limit.");
                await Task.Delay(200, token).ConfigureAwait(false);
            }
            dynamic result = searcher.EndSearch(operation);
            int total = (int)result.Updates.Count;
            // Processes only the first 256 results. Limited reports the truncation, and Completed
            // stays false when results were dropped.
            int count = Math.Min(total, 256);
            List<DeviceUpdateMetadata> updates = [];
            for (int index = 0; index < count; index++)
            {
                token.ThrowIfCancellationRequested();
                dynamic update = result.Updates.Item(index);
                // Treats any non-driver result as a broken filter and aborts the whole scan
                // instead of skipping the result.
                if ((int)update.Type != 2)
                    throw new InvalidDataException(
                        "A non-device update escaped the device-only catalogue.");
                string title = (string)update.Title;
                string hardware = (string)update.DriverHardwareID;
                string driverClass = (string)update.DriverClass;
                // Firmware is recognised by its driver class or by a UEFI resource hardware ID.
                // Either marks the update as blocked in Eligibility.
                bool firmware =
                    driverClass.Equals("Firmware", StringComparison.OrdinalIgnoreCase) ||
                    hardware.StartsWith(@"UEFI\RES_",
                        StringComparison.OrdinalIgnoreCase);
                var target = inventory.Items.Where(x =>
                    x.HardwareId.Equals(hardware,
                    StringComparison.OrdinalIgnoreCase)).ToArray();
                string targetVersion = Target(title);
                // Yields a version only when every matching inventory item agrees on one parsable
                // four-part version.
                string installed = MatchedInstalledVersion(target);
                string blocked = Eligibility(update, firmware, targetVersion,
                    target.Length > 0, installed);
                string severity = "";
                bool security = false;
                // Severity and CVE data are optional. If reading them fails, the defaults of ""
                // and false remain.
                try
                {
                    severity = (string?)update.MsrcSeverity ?? "";
                    security = (int)update.CveIDs.Count > 0;
                }
                catch (COMException) { }
                catch (RuntimeBinderException) { }
                updates.Add(new DeviceUpdateMetadata
                {
                    UpdateId = (string)update.Identity.UpdateID,
                    Revision = (int)update.Identity.RevisionNumber,
                    HardwareId = hardware,
                    Title = Bound(title, 512),
                    Vendor = Bound((string)update.DriverManufacturer, 160),
                    DriverClass = Bound(driverClass, 80),
                    TargetVersion = targetVersion,
                    InstalledVersion = installed,
                    LocalMatch = target.Length > 0,
                    SilentEligible = blocked.Length==0,
                    BlockedReason = blocked,
                    Firmware = firmware,
                    FirmwareType = firmware
                        ? FirmwareType(hardware)
                        : 0,
                    Severity=severity,
                    Security=security
                });
            }
            return new DeviceUpdateScan
            {
                Completed = (int)result.ResultCode == 2 && total <= 256,
                Limited = total > 256,
                InventoryComplete = inventory.Complete,
                Inventory = inventory.Items,
                Updates = updates
            };
        }
        catch (Exception ex) when (ex is
            COMException or IOException or UnauthorizedAccessException or
            TimeoutException or RuntimeBinderException)
        {
            return new DeviceUpdateScan
            {
                Inventory = inventory.Items,
                InventoryComplete = inventory.Complete,
                Error = Bound(ex.Message, 1024)
            };
        }
        finally
        {
            // Aborts a search that is still running, for example after a timeout or cancellation,
            // and otherwise releases it. COM errors here are swallowed so they do not hide the
            // main outcome.
            if (operation is not null)
                try
                {
                    if (!(bool)operation.IsCompleted) operation.RequestAbort();
                    else operation.CleanUp();
                }
                catch (COMException) { }
            GC.KeepAlive(completion);
        }
    }
    /// <summary>
    /// Cuts text to at most max characters. Shorter strings are returned unchanged.
    /// </summary>
    private static string Bound(string value, int max) =>
        value.Length <= max ? value : value[..max];
    /// <summary>
    /// Returns the first reason that blocks unattended installation, or "" when the update may
    /// install silently. The checks run in order: update type, firmware, beta, license, known
    /// target version, verified installed version, installation impact, then restart behaviour.
    /// </summary>
    public static string Eligibility(
        dynamic update,
        bool firmware,
        string target,
        bool local,
        string installed)
    {
        if ((int)update.Type != 2) return "Operating-system updates are outside DD Backup maintenance.";
        if (firmware) return
            "The device firmware's active target version and non-interactive activation are not verified. Use the manufacturer's maintenance workflow.";
        if ((bool)update.IsBeta) return "A beta driver is not installed automatically. Review the manufacturer release channel.";
        if (!(bool)update.EulaAccepted)
            return "The driver license requires explicit review in the vendor or Windows device-update interface.";
        if (target.Length == 0)
            return "The signed catalogue did not expose an unambiguous target driver version.";
        // Requires both a local hardware ID match and a parsable installed version. An unknown
        // baseline blocks the install.
        if (!local || !Version.TryParse(installed, out Version? current))
            return "The exact present device and installed driver version could not be verified.";
        int impact=(int)update.InstallationBehavior.Impact;
        // Only impact values 0 and 1 pass.
        if (impact is < 0 or > 1) return
            "This driver requires exclusive or unknown-impact installation.";
        int reboot=(int)update.InstallationBehavior.RebootBehavior;
        // Only restart behaviour values 0 and 2 pass. Any other value, including one not listed
        // here, blocks.
        if (reboot!=0 && reboot !=2) return
            "The vendor declares a mandatory or unknown restart requirement. Review it in a maintenance window.";
        return "";
    }
    public static string MatchedInstalledVersion(
        IReadOnlyList<DeviceDriverInventory> matches)
    {
        if (matches.Count == 0 || matches.Any(item =>
            !Version.TryParse(item.Version, out Version? parsed) ||
            parsed.Revision < 0)) return "";
        var installed = matches
            .Select(item => Version.Parse(item.Version))
            .Distinct().ToArray();
        return installed.Length == 1 ? installed[0].ToString(4) : "";
    }
    /// <summary>
    /// Applies the no-prompt settings, then reads them back. If the COM object did not keep them,
    /// it throws before installing. It also refuses while another installation is busy or a restart
    /// is pending. Both of those refusals carry a fixed HRESULT.
    /// </summary>
    public static void ConfigureQuietInstaller(object installer,
        object collection)
    {
        dynamic typed = installer;
        typed.Updates = collection;
        typed.ForceQuiet = true;
        typed.AllowSourcePrompts = false;
        typed.IsForced = false;
        if (!(bool)typed.ForceQuiet || (bool)typed.AllowSourcePrompts ||
            (bool)typed.IsForced)
            throw new IOException(
                "Windows could not enforce the no-prompt device-install contract.");
        if ((bool)typed.IsBusy)
            throw new PreflightException(
                "Another Windows update installation is active. The driver update remains deferred.",
                unchecked((int)0x80240009));
        if ((bool)typed.RebootRequiredBeforeInstallation)
            throw new PreflightException(
                "Windows requires a user-controlled restart before installing this device update.",
                unchecked((int)0x80240016));
    }
    /// <summary>
    /// Success requires result code 2 and a non-negative HRESULT on both the job result and the
    /// first update's result. The update must also report itself as downloaded.
    /// </summary>
    public static bool DownloadSucceeded(object result, object update)
    {
        dynamic typedResult = result;
        dynamic typedUpdate = update;
        dynamic overall = typedResult.GetUpdateResult(0);
        return (int)typedResult.ResultCode == 2 &&
            (int)typedResult.HResult >= 0 &&
            (int)overall.ResultCode == 2 &&
            (int)overall.HResult >= 0 &&
            (bool)typedUpdate.IsDownloaded;
    }
    /// <summary>
    /// When either HRESULT is negative, it returns a PreflightException carrying that code,
    /// preferring the first update's code. Otherwise it returns a plain IOException.
    /// </summary>
    public static IOException DownloadFailure(object result)
    {
        dynamic typed = result;
        int overallHResult = (int)typed.GetUpdateResult(0).HResult;
        int hresult = (int)typed.HResult;
        return hresult < 0 || overallHResult < 0
            ? new PreflightException(
                "Windows could not verify and cache the exact signed driver package.",
                overallHResult < 0 ? overallHResult : hresult)
            : new IOException("Windows could not verify and cache the exact signed driver package.");
    }
    /// <summary>
    /// Builds the broker response for a finished install. A pending restart takes priority over
    /// both success and failure. ErrorCode prefers the first update's negative HRESULT, then the
    /// job's, and is otherwise 0.
    /// </summary>
    public static DeviceBrokerResponse InstallationResult(
        DeviceBrokerRequest request,
        object result)
    {
        dynamic typed = result;
        dynamic overall = typed.GetUpdateResult(0);
        int itemState = (int)typed.ResultCode;
        int overallState = (int)overall.ResultCode;
        int itemHr = (int)typed.HResult;
        int overallHr = (int)overall.HResult;
        bool reboot = (bool)typed.RebootRequired || (bool)overall.RebootRequired;
        bool succeeded = itemState == 2 && overallState == 2 &&
            itemHr >= 0 && overallHr >= 0;
        int code = overallHr < 0 ? overallHr :
            itemHr < 0 ? itemHr : 0;
        return new DeviceBrokerResponse
        {
            TransactionId = request.TransactionId,
            CandidateId = request.CandidateId,
            State = reboot ? "RestartRequired" :
                succeeded ? "Succeeded" : "Failed",
            ErrorCode = code,
            BlockedReason = unchecked((uint)code) switch
            {
                0x80242004U or 0x8024200AU =>
                    "The signed device-update handler cannot install without user interaction. Review the update in a maintenance window.",
                _ => ""
            },
            Evidence =
                $"Protected Windows device-only transaction finished. Overall result {itemState}, driver result {overallState}; HRESULTs 0x{itemHr:X8}/0x{overallHr:X8}. DD Backup never requests a reboot or closes user applications."
        };
    }
    /// <summary>
    /// Searches again, offline, for the single revision named in the request. It returns the COM
    /// update only if the ID, revision, hardware ID and title-derived target version all still
    /// match. The match must also pass Eligibility against a fresh, complete inventory. Every other
    /// outcome throws.
    /// </summary>
    public static async Task<object> ExactAsync(
        DeviceBrokerRequest request,
        CancellationToken token)
    {
        if (request.Kind != DeviceBrokerKind.WindowsDevice ||
            request.Domain != "Drivers")
            throw new InvalidDataException(
                "Firmware activation has no approved autonomous adapter.");
        // Only an ID that parses as a GUID is spliced into the search filter.
        if (!Guid.TryParse(request.UpdateId, out _))
            throw new IOException("The exact signed device revision is no longer applicable.");
        dynamic session = Activator.CreateInstance(
            Type.GetTypeFromProgID("Microsoft.Update.Session", true)!)!;
        session.ClientApplicationID =
            "DD Backup protected device-only maintenance";
        dynamic searcher = session.CreateUpdateSearcher();
        searcher.Online = false;
        searcher.CanAutomaticallyUpgradeService = false;
        SearchCompleted completed = new();
        dynamic operation = searcher.BeginSearch(
            Criteria + " and UpdateID='" + request.UpdateId + "'",
            completed, null);
        try
        {
            Stopwatch started = Stopwatch.StartNew();
            // Polls every 100 ms under a two-minute limit.
            while (!(bool)operation.IsCompleted)
            {
                token.ThrowIfCancellationRequested();
                if (started.Elapsed > TimeSpan.FromMinutes(2))
                    throw new TimeoutException(
                        "Exact device applicability review timed out.");
                await Task.Delay(100, token).ConfigureAwait(false);
            }
            dynamic result = searcher.EndSearch(operation);
            if ((int)result.ResultCode != 2)
                throw new IOException(
                    "Exact device applicability review was incomplete.");
            for (int index=0;index<(int)result.Updates.Count;index++)
            {
                dynamic update = result.Updates.Item(index);
                if ((string)update.Identity.UpdateID==request.UpdateId &&
                    (int)update.Identity.RevisionNumber==request.UpdateRevision &&
                    string.Equals((string)update.DriverHardwareID,request.HardwareId,
                    StringComparison.OrdinalIgnoreCase) &&
                    Target((string)update.Title)==request.TargetVersion)
                {
                    // Here a hardware ID that starts with any UEFI prefix counts as firmware,
                    // which is broader than the prefix ScanAsync uses.
                    bool firmware=string.Equals((string)update.DriverClass,
                        "Firmware",StringComparison.OrdinalIgnoreCase) ||
                        request.HardwareId.StartsWith(@"UEFI\",
                            StringComparison.OrdinalIgnoreCase);
                    var inventory=WindowsDevices.Inventory();
                    DeviceDriverInventory[] target=inventory.Items.Where(x=>
                        x.HardwareId.Equals(request.HardwareId,
                            StringComparison.OrdinalIgnoreCase)).ToArray();
                    string reason=WindowsDevices.Eligibility(update,firmware,
                        request.TargetVersion,target.Length>0,
                        WindowsDevices.MatchedInstalledVersion(target));
                    // An incomplete inventory blocks the install even when Eligibility found no
                    // reason.
                    if (!inventory.Complete || reason.Length>0)
                        throw new IOException(reason.Length>0 ? reason :
                            "Local present-device inventory is incomplete.");
                    return update;
                }
            }
            // Reached when no returned update matches all four identity checks.
            throw new IOException("The exact signed device revision is no longer applicable.");
        }
        finally
        {
            // Runs on every exit path. A search that is still running is aborted, and a finished
            // one is cleaned up.
            try
            {
                if (!(bool)operation.IsCompleted) operation.RequestAbort();
                else operation.CleanUp();
            }
            catch (COMException) { }
            GC.KeepAlive(completed);
        }
    }
    /// <summary>
    /// Re-inventories after installation and copies the prior response with updated presence and
    /// version facts. TargetSatisfied needs a complete inventory and at least one match, with every
    /// matching item parsing equal to the target. A pending restart forces it to false.
    /// </summary>
    public static DeviceBrokerResponse Verify(
        DeviceBrokerRequest request,
        DeviceBrokerResponse prior)
    {
        var inventory = Inventory();
        DeviceDriverInventory[] matches = inventory.Items.Where(x =>
            x.HardwareId.Equals(request.HardwareId,
                StringComparison.OrdinalIgnoreCase)).ToArray();
        bool satisfied = inventory.Complete && matches.Length > 0 &&
            Version.TryParse(request.TargetVersion, out Version? target) &&
            matches.All(x => Version.TryParse(x.Version, out Version? current) &&
                current == target);
        if (prior.State == "RestartRequired") satisfied = false;
        return prior with
        {
            InventoryComplete = inventory.Complete,
            ProductPresent = matches.Length > 0,
            TargetSatisfied = satisfied,
            InstalledVersion = Truncate(string.Join(", ",
                matches.Select(x => x.Version).Distinct()), 128)
        };
    }
    private static string Truncate(this string value, int max) =>
        value.Length <= max ? value : value[..max];
    /// <summary>
    /// An IOException that carries a specific HRESULT, so callers can report the exact code.
    /// </summary>
    private sealed class PreflightException : IOException
    {
        internal PreflightException(string message, int code) : base(message) =>
            HResult = code;
    }
}
