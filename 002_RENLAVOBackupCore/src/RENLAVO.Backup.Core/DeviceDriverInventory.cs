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
    public bool LiveControllerObservation { get; init; }
}
