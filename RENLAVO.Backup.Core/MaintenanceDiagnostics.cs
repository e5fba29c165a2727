/*
 * Holds plain data records for maintenance diagnostics: an issue raised by a named probe, one
 * storage device's identity, health and counters, and one logged event. Being records with
 * init-only properties, they compare by value and are fixed once built, so changes need a `with`
 * copy.
 */
using System;

namespace RENLAVO.Backup.Core;

public sealed record MaintenanceDiagnosticIssue(string Probe, string Status, string Message);

public sealed record MaintenanceDiagnosticDevice
{
    public string DeviceId { get; init; } = string.Empty;
    public string UniqueId { get; init; } = string.Empty;
    public string Model { get; init; } = string.Empty;
    public string Firmware { get; init; } = string.Empty;
    public string BusType { get; init; } = string.Empty;
    public string ProviderHealthStatus { get; init; } = string.Empty;
    public string ProviderOperationalStatus { get; init; } = string.Empty;
    /// <summary>
    /// Unlike the other strings, this defaults to "Unknown" rather than empty.
    /// </summary>
    public string ReliabilityStatus { get; init; } = "Unknown";
    /// <summary>
    /// Nullable, so a missing reading stays distinct from a real zero.
    /// </summary>
    public long? TemperatureC { get; init; }
    public long? ReadErrors { get; init; }
    public long? WriteErrors { get; init; }
    public long? PowerOnHours { get; init; }
}

public sealed record MaintenanceDiagnosticEvent
{
    public DateTimeOffset TimeUtc { get; init; }
    public string Provider { get; init; } = string.Empty;
    public int EventId { get; init; }
    /// <summary>
    /// Nullable, so an event can exist without a record number.
    /// </summary>
    public long? RecordId { get; init; }
    public string Level { get; init; } = string.Empty;
    public string DeviceContext { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
}
