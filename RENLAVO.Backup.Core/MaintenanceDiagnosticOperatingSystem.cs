/*
 * Immutable records that hold a GPU's model and driver version, and a snapshot of the operating
 * system's identity, servicing and system-drive state. Text members default to an empty string.
 * Numeric, time and flag members stay null when the value is unknown, so "unknown" is never
 * confused with zero or false.
 */
namespace RENLAVO.Backup.Core;

public sealed record MaintenanceDiagnosticGpu
{
    public string Model { get; init; } = "";
    public string DriverVersion { get; init; } = "";
}

public sealed record MaintenanceDiagnosticOperatingSystem
{
    public string Caption { get; init; } = "";
    public string Edition { get; init; } = "";
    public string DisplayVersion { get; init; } = "";
    public string Version { get; init; } = "";
    public int? BuildNumber { get; init; }
    public int? Revision { get; init; }
    public string Architecture { get; init; } = "";
    public int? ProductType { get; init; }
    public int? ServicePackMajor { get; init; }
    public int? ServicePackMinor { get; init; }
    public DateTimeOffset? LastBootUtc { get; init; }
    public bool? RestartPending { get; init; }
    public long? SystemDriveFreeBytes { get; init; }
    public long? SystemDriveTotalBytes { get; init; }
    /// <summary>
    /// Starts as a new instance, so readers see a non-null release report unless one is set to null
    /// explicitly.
    /// </summary>
    public MaintenanceWindowsReleaseReport Release { get; init; } = new();
}
