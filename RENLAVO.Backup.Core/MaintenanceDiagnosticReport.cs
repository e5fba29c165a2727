/*
 * Models a maintenance diagnostic snapshot: when and over what window it was collected, the OS,
 * CPU, GPU, firmware and memory inventory, storage devices, recent System log events and any probe
 * failures. Its members line up with the JSON object that WindowsMaintenanceDiagnosticRunner's
 * script prints.
 */
using System.Text.Json.Serialization;

namespace RENLAVO.Backup.Core;

public sealed record MaintenanceDiagnosticReport
{
    /// <summary>
    /// Same string the diagnostic script writes as its format value.
    /// </summary>
    public const string CurrentFormat = "dd-backup-diagnostics-1";

    public DateTimeOffset CollectedUtc { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// The seven-day lookback matches the script's event filter, but it reads the clock apart from
    /// CollectedUtc, so the defaults may differ slightly.
    /// </summary>
    public DateTimeOffset WindowStartUtc { get; init; } = DateTimeOffset.UtcNow.AddDays(-7);
    public string Provider { get; init; } = "Windows CIM, Storage and System event log";
    public bool CollectionCompleted { get; init; }
    public bool EventsLimited { get; init; }
    public int SystemInventoryVersion { get; init; }
    public MaintenanceDiagnosticOperatingSystem OperatingSystem { get; init; } = new();
    public List<MaintenanceDiagnosticGpu> Gpus { get; init; } = [];
    public string CpuModel { get; init; } = "";
    public MaintenanceDiagnosticBios Bios { get; init; } = new();
    public List<MaintenanceDiagnosticMemory> MemoryModules { get; init; } = [];
    public List<MaintenanceDiagnosticDevice> Devices { get; init; } = [];
    public List<MaintenanceDiagnosticEvent> Events { get; init; } = [];
    public List<MaintenanceDiagnosticIssue> Issues { get; init; } = [];
}
