/*
 * Runs a local diagnostic probe under a time limit, parses its JSON output into a bounded,
 * cleaned-up MaintenanceDiagnosticReport, and can fill in device firmware versions and Windows
 * release details afterwards. CollectAsync owns the flow: it runs the runner, passes the output to
 * Parse, then enriches only reports whose CollectionCompleted flag is set. Parse checks the header
 * and the required sections, limits item counts and string lengths, and filters events to a fixed
 * provider list and the reported time window. Timeouts, access errors and malformed data come back
 * as a report holding a single "Collection" issue. Cancellation by the caller is rethrown instead.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Text.Json;

namespace RENLAVO.Backup.Core;
/// <summary>
/// The optional constructor arguments let callers inject collaborators. Any argument left null gets
/// a default, except the firmware reader (see its field).
/// </summary>
public sealed class WindowsMaintenanceDiagnostics(IMaintenanceDiagnosticRunner? runner = null, TimeSpan? timeout = null, IMaintenanceWindowsReleaseReader? releases = null, IMaintenanceDeviceUpdateReader? firmware = null) : IMaintenanceDiagnostics {
    public const int MaximumEvents = 80;
    public const int MaximumDevices = 64;
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(45);
    private readonly IMaintenanceDiagnosticRunner runner = runner ?? new WindowsMaintenanceDiagnosticRunner();
    /// <summary>
    /// Accepts a timeout only if it is greater than zero and at most two minutes; for example, 3
    /// minutes throws ArgumentOutOfRangeException during construction. Null means 45 seconds.
    /// </summary>
    private readonly TimeSpan timeout = (timeout ?? DefaultTimeout) is var value && value > TimeSpan.Zero && value <= TimeSpan.FromMinutes(2) ? value : throw new ArgumentOutOfRangeException(nameof(timeout));
    private readonly IMaintenanceWindowsReleaseReader releases = releases ?? new MaintenanceWindowsReleaseReader();
    /// <summary>
    /// A default firmware reader is created only when the runner was also defaulted. If a custom
    /// runner is injected without a firmware reader, the field stays null and firmware enrichment
    /// is skipped.
    /// </summary>
    private readonly IMaintenanceDeviceUpdateReader? firmware = firmware ?? (runner is null ? new MaintenanceDeviceUpdateReader() : null);
    /// <summary>
    /// Events from providers outside this case-insensitive set are dropped in Parse, and
    /// EventSummary only has texts for these providers.
    /// </summary>
    private static readonly HashSet<string> EventProviders = new(StringComparer.OrdinalIgnoreCase) {
        "Microsoft-Windows-WHEA-Logger", "disk", "stornvme", "storahci", "storport", "Microsoft-Windows-StorPort", "Ntfs", "Microsoft-Windows-Ntfs"
    };
    /// <summary>
    /// Two is also the minimum SystemInventoryVersion at which CollectAsync adds release details
    /// and Parse runs the operating-system and GPU checks.
    /// </summary>
    public int InventoryVersion => 2;

    /// <summary>
    /// One linked token bounds the runner, the firmware read and the release lookup together, so
    /// the time limit covers the whole collection rather than each step.
    /// </summary>
    public async Task<MaintenanceDiagnosticReport> CollectAsync(CancellationToken token) {
        token.ThrowIfCancellationRequested();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        linked.CancelAfter(timeout);
        try {
            // WaitAsync stops waiting once the linked token fires, even if the runner ignores its
            // token.
            var result = await runner.RunAsync(linked.Token).WaitAsync(linked.Token);
            // If the caller cancelled while the run was finishing, this throws instead of
            // returning a partial report.
            token.ThrowIfCancellationRequested();
            if (result.ExitCode != 0) return Failure("CollectionFailed", "The local diagnostic provider did not complete. Hardware health is unknown.");
            var report = Parse(result.Output);
            if (report.CollectionCompleted && firmware is not null) {
                // Firmware is optional: I/O, access and invalid-data errors from the reader are
                // ignored, and the parsed firmware values are kept.
                try {
                    var observation = await firmware.FirmwareInventoryAsync(linked.Token);
                    // Accepts the firmware observation only if it is complete and was observed no
                    // earlier than the report's collection time and no more than five minutes into
                    // the future. This rejects stale or future-dated data.
                    if (observation.FirmwareInventoryComplete && observation.FirmwareObservedUtc >= report.CollectedUtc && observation.FirmwareObservedUtc <= DateTimeOffset.UtcNow.AddMinutes(5)) {
                        report = report with { Devices = [.. report.Devices.Select(device => {
                            // Devices are matched by the vendor product key of their model, using
                            // only live controller observations.
                            var matches = observation.FirmwareInventory.Where(item => item.LiveControllerObservation && WindowsDeviceUpdateAdapter.VendorFirmwareProductKey(item.Model) == WindowsDeviceUpdateAdapter.VendorFirmwareProductKey(device.Model)).ToArray();
                            var versions = matches.Select(item => item.Version).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                            // Firmware is replaced only when the matches agree on exactly one
                            // version, compared case-insensitively. For example, "1.0" and "1.0"
                            // give one version, which is applied; "1.0" and "2.0" leave the device
                            // unchanged.
                            return versions.Length == 1 ? device with { Firmware = versions[0] } : device;
                        })] };
                    }
                } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) {
                }
            }
            // Exceptions from the release lookup are not caught here. They reach the outer
            // handlers and become a failure report.
            if (report.CollectionCompleted && report.SystemInventoryVersion >= 2) {
                var os = report.OperatingSystem with { Release = await releases.ReadAsync(report.OperatingSystem, linked.Token) };
                var enriched = report with { OperatingSystem = os };
                report = enriched;
            }
            token.ThrowIfCancellationRequested();
            return report;
        } catch (OperationCanceledException) when (!token.IsCancellationRequested) {
            return Failure("TimedOut", "The diagnostic time limit was reached. Hardware health is unknown.");
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception or InvalidOperationException) {
            return Failure(ex is UnauthorizedAccessException ? "AccessDenied" : "Unavailable", "Local diagnostics are unavailable under this account. Hardware health is unknown.");
        }
    }
    /// <summary>
    /// Sets only the Issues list; every other report property keeps its initializer.
    /// </summary>
    private static MaintenanceDiagnosticReport Failure(string status, string message) => new() { Issues = [new MaintenanceDiagnosticIssue("Collection", status, message)] };
    /// <summary>
    /// Public so the output can be parsed without running the probe. JSON errors and validation
    /// errors become InvalidResponse failures instead of exceptions.
    /// </summary>
    public static MaintenanceDiagnosticReport Parse(string output) {
        // The size limit is checked in UTF-16 characters before any parsing takes place.
        if (output.Length > WindowsMaintenanceDiagnosticRunner.OutputLimit) return Failure("InvalidResponse", "The diagnostic response exceeded its safe size limit. Hardware health is unknown.");
        try {
            // Nesting deeper than 16 levels raises JsonException, which is caught below.
            using var document = JsonDocument.Parse(output, new JsonDocumentOptions { MaxDepth = 16 });
            var root = document.RootElement;
            // The window must not start after the collection time and must span at most eight
            // days. For example, a start nine days before collectedUtc is rejected.
            if (root.ValueKind != JsonValueKind.Object || Text(root, "format", 64) != "dd-backup-diagnostics-1" || !Date(root, "collectedUtc", out var collected) || !Date(root, "windowStartUtc", out var start) || start > collected || collected - start > TimeSpan.FromDays(8))
                return Failure("InvalidResponse", "The diagnostic provider returned an unrecognized report. Hardware health is unknown.");
            // Each required section must exist with exactly this JSON kind. An empty array passes,
            // and is reported later as an unavailable issue.
            if (!HasKind(root, "cpuModel", JsonValueKind.String) || !HasKind(root, "bios", JsonValueKind.Object) || !HasKind(root, "memoryModules", JsonValueKind.Array) || !HasKind(root, "devices", JsonValueKind.Array) || !HasKind(root, "events", JsonValueKind.Array) || !HasKind(root, "issues", JsonValueKind.Array))
                return Failure("InvalidResponse", "The diagnostic provider returned an incomplete report. Hardware health is unknown.");
            var issues = new List<MaintenanceDiagnosticIssue>();
            var memory = new List<MaintenanceDiagnosticMemory>();
            // Only the first 64 modules are kept. The oversized raw array is flagged as truncated
            // further down.
            foreach (var item in Array(root, "memoryModules").Take(MaximumDevices)) memory.Add(new MaintenanceDiagnosticMemory { Slot = Text(item, "slot", 80), Manufacturer = Text(item, "manufacturer", 100), PartNumber = Text(item, "partNumber", 100), CapacityBytes = Number(item, "capacityBytes"), ConfiguredMHz = Number(item, "configuredMHz") });
            var devices = new List<MaintenanceDiagnosticDevice>();
            foreach (var device in Array(root, "devices").Take(MaximumDevices)) {
                var temperature = Number(device, "temperatureC");
                // Readings of zero, above 150 °C, or missing are treated as absent rather than as
                // real temperatures.
                if (temperature is <= 0 or > 150) temperature = null;
                // ReliabilityStatus is reduced to two values: anything other than exactly
                // "Available" becomes "Unknown".
                devices.Add(new MaintenanceDiagnosticDevice { DeviceId = Text(device, "deviceId", 100), UniqueId = Text(device, "uniqueId", 256), Model = Text(device, "model", 160), Firmware = Text(device, "firmware", 100), BusType = Text(device, "busType", 40), ProviderHealthStatus = Text(device, "providerHealthStatus", 80), ProviderOperationalStatus = Text(device, "providerOperationalStatus", 100), ReliabilityStatus = Text(device, "reliabilityStatus", 40) == "Available" ? "Available" : "Unknown", TemperatureC = temperature, ReadErrors = Number(device, "readErrors"), WriteErrors = Number(device, "writeErrors"), PowerOnHours = Number(device, "powerOnHours") });
            }
            var events = new List<MaintenanceDiagnosticEvent>();
            // The array is not pre-limited. Rejected entries are skipped, and the loop stops after
            // 80 accepted events, so valid events later in the array can still be reached.
            foreach (var item in Array(root, "events")) {
                var provider = Text(item, "provider", 100);
                // An event is kept only if its time lies between windowStartUtc and one minute
                // after collectedUtc.
                if (!EventProviders.Contains(provider) || !Date(item, "timeUtc", out var time) || time < start || time > collected.AddMinutes(1)) continue;
                var id = Number(item, "eventId");
                var level = Number(item, "level");
                // Number already drops negative values. Event IDs above 65535 and levels outside
                // 1–3 are rejected, and the remaining levels map as 1 to Critical, 2 to Error and
                // 3 to Warning.
                if (id is null or > ushort.MaxValue || level is null or < 1 or > 3) continue;
                events.Add(new MaintenanceDiagnosticEvent { TimeUtc = time, Provider = provider, EventId = (int)id.Value, RecordId = Number(item, "recordId"), Level = level == 1 ? "Critical" : level == 2 ? "Error" : "Warning", DeviceContext = Text(item, "deviceContext", 512), Summary = EventSummary(provider, (int)id.Value) });
                if (events.Count >= MaximumEvents) break;
            }
            // At most 128 provider issues are kept. Status is normalized to AccessDenied or
            // Unavailable, and the message is replaced by fixed text, while the probe name is kept
            // as sent.
            foreach (var item in Array(root, "issues").Take(128)) {
                var probe = Text(item, "probe", 100);
                var status = Text(item, "status", 40) == "AccessDenied" ? "AccessDenied" : "Unavailable";
                issues.Add(new MaintenanceDiagnosticIssue(probe, status, status == "AccessDenied" ? "This diagnostic query requires access not available to the current account." : "This diagnostic query is unavailable. Its result is unknown."));
            }
            // Counts the raw array, including rejected entries. For example, 90 raw events of
            // which only 10 passed the filter still mark the report as truncated.
            var truncated = True(root, "eventsLimited") || Array(root, "events").Count() > MaximumEvents;
            if (truncated) issues.Add(new MaintenanceDiagnosticIssue("SystemEvents", "Truncated", "Only the newest matching hardware and storage events are included."));
            if (Array(root, "devices").Count() > MaximumDevices || Array(root, "memoryModules").Count() > MaximumDevices) issues.Add(new MaintenanceDiagnosticIssue("Inventory", "Truncated", "The device inventory exceeded its safe item limit."));
            if (devices.Any(d => d.ReliabilityStatus == "Unknown" || d.ReadErrors is null || d.WriteErrors is null || d.PowerOnHours is null)) issues.Add(new MaintenanceDiagnosticIssue("ReliabilityCounters", "Partial", "Some storage counters are unsupported or unavailable. Missing counters do not establish healthy hardware."));
            // The three fallback issues below are added only when the provider did not already
            // report an issue under the same probe name.
            if (devices.Count == 0 && !issues.Any(i => i.Probe == "Storage")) issues.Add(new MaintenanceDiagnosticIssue("Storage", "Unavailable", "No physical-device inventory was returned. Storage health is unknown."));
            if (memory.Count == 0 && !issues.Any(i => i.Probe == "Memory")) issues.Add(new MaintenanceDiagnosticIssue("Memory", "Unavailable", "No memory-module inventory was returned. Memory health is unknown."));
            if (Text(root, "cpuModel", 512).Length == 0 && !issues.Any(i => i.Probe == "CPU")) issues.Add(new MaintenanceDiagnosticIssue("CPU", "Unavailable", "The processor identity is unavailable. Processor health is unknown."));
            // A missing or negative version counts as 0. Rejecting anything above 10,000 keeps the
            // cast below from overflowing.
            long parsedInventoryVersion = Number(root, "systemInventoryVersion") ?? 0;
            if (parsedInventoryVersion > 10_000)
                return Failure("InvalidResponse", "The diagnostic provider returned an unsupported inventory version.");
            int version = (int)parsedInventoryVersion;
            // When the section is absent, a default JsonElement is used; its Undefined kind makes
            // every helper return empty text or null.
            var os = root.TryGetProperty("operatingSystem", out var osElem) ? osElem : default;
            // Values that do not fit in int become null instead of wrapping.
            static int? Int(string key, ref readonly JsonElement os) {
                var raw = Number(os, key);
                return raw is not null and <= int.MaxValue ? (int)raw : null;
            }
            // Only literal JSON booleans count; any other value leaves RestartPending null.
            var restart = os.ValueKind == JsonValueKind.Object && os.TryGetProperty("restartPending", out var restartElem) && restartElem.ValueKind is JsonValueKind.True or JsonValueKind.False ? restartElem.GetBoolean() : (bool?)null;
            var operating = new MaintenanceDiagnosticOperatingSystem { Caption = Text(os, "caption", 200), Edition = Text(os, "edition", 100), DisplayVersion = Text(os, "displayVersion", 40), Version = Text(os, "version", 80), BuildNumber = Int("buildNumber", ref os), Revision = Int("revision", ref os), Architecture = Text(os, "architecture", 40), ProductType = Int("productType", ref os), ServicePackMajor = Int("servicePackMajor", ref os), ServicePackMinor = Int("servicePackMinor", ref os), LastBootUtc = Date(os, "lastBootUtc", out var boot) ? boot : null, RestartPending = restart, SystemDriveFreeBytes = Number(os, "systemDriveFreeBytes"), SystemDriveTotalBytes = Number(os, "systemDriveTotalBytes") };
            var gpus = Array(root, "gpus").Take(16).Select(g => new MaintenanceDiagnosticGpu { Model = Text(g, "model", 200), DriverVersion = Text(g, "driverVersion", 100) }).ToList();
            // Version 2 and later treat the operating-system and GPU sections as expected, so gaps
            // in them are reported as issues.
            if (version >= 2) {
                if (operating.Caption.Length == 0 || operating.BuildNumber is null || operating.Revision is null) issues.Add(new MaintenanceDiagnosticIssue("OperatingSystem", "Unavailable", "Installed Windows version details are incomplete."));
                if (gpus.Count == 0 && !issues.Any(i => i.Probe == "GPU")) issues.Add(new MaintenanceDiagnosticIssue("GPU", "Unavailable", "No display-adapter inventory was returned."));
                if (Array(root, "gpus").Count() > 16) issues.Add(new MaintenanceDiagnosticIssue("GPU", "Truncated", "Only the bounded display-adapter inventory is included."));
            }
            var bios = root.TryGetProperty("bios", out var biosElem) ? biosElem : default;
            // This is the only place that sets CollectionCompleted, and events are stored newest
            // first.
            var report = new MaintenanceDiagnosticReport { CollectedUtc = collected, WindowStartUtc = start, CollectionCompleted = true, EventsLimited = truncated, SystemInventoryVersion = version, OperatingSystem = operating, Gpus = gpus, CpuModel = Text(root, "cpuModel", 512), Bios = new MaintenanceDiagnosticBios { Manufacturer = Text(bios, "manufacturer", 100), BoardModel = Text(bios, "boardModel", 160), Version = Text(bios, "version", 100), ReleaseDate = Text(bios, "releaseDate", 40) }, MemoryModules = memory, Devices = devices, Events = [.. events.OrderByDescending(e => e.TimeUtc)], Issues = issues };
            // Validation failures surface as InvalidDataException, which the handler below turns
            // into an InvalidResponse report.
            MaintenanceSystemInventory.Validate(report);
            return report;
        } catch (InvalidDataException) {
            return Failure("InvalidResponse", "The diagnostic provider returned invalid system inventory.");
        } catch (JsonException) {
        }
        return Failure("InvalidResponse", "The diagnostic provider returned invalid data. Hardware health is unknown.");
    }
    /// <summary>
    /// Maps a provider and event ID to fixed user-facing text. Unrecognized pairs fall back to a
    /// generic storage message.
    /// </summary>
    private static string EventSummary(string provider, int id) {
        if (provider.Equals("Microsoft-Windows-WHEA-Logger", StringComparison.OrdinalIgnoreCase))
            return id switch { 17 => "A corrected PCIe hardware error was recorded. The affected component needs separate diagnosis.", 19 => "A corrected machine-check hardware error was recorded. Its cause has not been confirmed.", _ => "Windows recorded a hardware error. Its cause has not been confirmed." };
        if (provider.Equals("disk", StringComparison.OrdinalIgnoreCase))
            return id switch { 153 => "Windows retried a storage I/O operation.", 7 => "Windows reported an unreadable disk block.", 11 => "Windows reported a storage controller error.", 51 => "Windows reported a storage I/O error.", 157 => "Windows reported an unexpected disk removal.", _ => "Windows recorded a storage warning or error. Its cause has not been confirmed." };
        if ((provider.Equals("Ntfs", StringComparison.OrdinalIgnoreCase) || provider.Equals("Microsoft-Windows-Ntfs", StringComparison.OrdinalIgnoreCase)) && id == 55) return "Windows reported a filesystem consistency error.";
        // Event 129 gets the controller-reset text only for the four storage driver providers; for
        // any other provider it falls through to the generic text.
        if (id == 129 && (provider.Equals("stornvme", StringComparison.OrdinalIgnoreCase) || provider.Equals("storahci", StringComparison.OrdinalIgnoreCase) || provider.Equals("storport", StringComparison.OrdinalIgnoreCase) || provider.Equals("Microsoft-Windows-StorPort", StringComparison.OrdinalIgnoreCase))) return "Windows reset a storage controller after a timeout. The affected device needs separate diagnosis.";
        return "Windows recorded a storage warning or error. Its cause has not been confirmed.";
    }
    /// <summary>
    /// Accepts only a JSON string in a format TryGetDateTimeOffset recognizes; on failure, result
    /// stays default.
    /// </summary>
    private static bool Date(JsonElement parent, string key, out DateTimeOffset result) {
        result = default;
        return parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String && value.TryGetDateTimeOffset(out result);
    }
    /// <summary>
    /// Returns only non-negative integers that fit in long; for example, 1.5, -1 or "5" all give
    /// null.
    /// </summary>
    private static long? Number(JsonElement parent, string key) => parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var result) && result >= 0 ? result : null;
    private static bool True(JsonElement parent, string key) => parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Unlike the other helpers, this does not check that the parent is an object. It is called
    /// only after the root has been verified as one.
    /// </summary>
    private static bool HasKind(JsonElement parent, string key, JsonValueKind kind) => parent.TryGetProperty(key, out var value) && value.ValueKind == kind;
    /// <summary>
    /// Each call enumerates the array again, which the later Count() calls rely on to measure the
    /// raw length.
    /// </summary>
    private static IEnumerable<JsonElement> Array(JsonElement parent, string key) => parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Array ? value.EnumerateArray() : [];
    /// <summary>
    /// Truncates to the maximum before replacing control characters and trimming, so results can be
    /// shorter than the maximum. For example, "\tAB " with a maximum of 3 becomes " AB" and then
    /// "AB".
    /// </summary>
    private static string Text(JsonElement parent, string key, int maximum) {
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.String) return "";
        return new string(((value.GetString() ?? "").Take(maximum).Select(c => char.IsControl(c) ? ' ' : c)).ToArray()).Trim();
    }
}
