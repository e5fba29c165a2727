/*
 * Records that carry the result of a device update scan: entries for installed drivers and
 * firmware, metadata for each update found, and an envelope that holds these lists along with
 * completion flags and error text. Defaults are empty strings and empty lists, so a new scan has
 * Completed false and no null collections.
 */
using System.IO.Pipes;
using Microsoft.Win32.SafeHandles;

namespace RENLAVO.Backup.DeviceMaintenance;

public sealed record DeviceDriverInventory
{
    public string HardwareId { get; init; } = "";
    public string Version { get; init; } = "";
    public string Name { get; init; } = "";
}

public sealed record DeviceFirmwareInventory
{
    public string Model { get; init; } = "";
    public string Version { get; init; } = "";
    /// <summary>
    /// LiveControllerObservation is a plain flag and is not read in this code.
    /// </summary>
    public bool LiveControllerObservation { get; init; }
}

public sealed record DeviceUpdateMetadata
{
    public string UpdateId { get; init; } = "";
    public int Revision { get; init; }
    public string HardwareId { get; init; } = "";
    public string Title { get; init; } = "";
    public string Vendor { get; init; } = "";
    public string DriverClass { get; init; } = "";
    public string TargetVersion { get; init; } = "";
    public string InstalledVersion { get; init; } = "";
    public bool LocalMatch { get; init; }
    public bool SilentEligible { get; init; }
    public string BlockedReason { get; init; } = "";
    public bool Firmware { get; init; }
    public int FirmwareType { get; init; }
    public string Severity { get; init; } = "";
    public bool Security { get; init; }
}

public sealed record DeviceUpdateScan
{
    public string Format { get; init; } = "dd-backup-device-scan-1";
    public bool Completed { get; init; }
    public bool Limited { get; init; }
    public bool InventoryComplete { get; init; }
    /// <summary>
    /// Inventory and Updates are separate lists, with no link here between an update and its
    /// inventory entry other than the matching HardwareId text.
    /// </summary>
    public List<DeviceDriverInventory> Inventory { get; init; } = [];
    public List<DeviceUpdateMetadata> Updates { get; init; } = [];
    public List<DeviceFirmwareInventory> FirmwareInventory { get; init; } = [];
    public bool FirmwareInventoryComplete { get; init; }
    /// <summary>
    /// If it is never set, this holds default(DateTimeOffset), not a real observation time.
    /// </summary>
    public DateTimeOffset FirmwareObservedUtc { get; init; }
    public string Error { get; init; } = "";
}
