/*
 * Describes removable USB drives for BIOS media: a BiosUsbDrive names one mounted volume by its
 * volume GUID path, while a BiosUsbChoice records a candidate's observed disk state and issues and
 * links to that drive only when it is eligible.
 */
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace RENLAVO.Backup.Core;

/// <summary>A mounted removable USB drive eligible to receive RENLAVO BIOS media.</summary>
public sealed record BiosUsbDrive(string VolumeId, string Root, string Label)
{
    /// <summary>
    /// Accepts only the whole form \\?\Volume{GUID}\ with the trailing backslash; null or any extra
    /// text fails.
    /// </summary>
    internal static bool ValidVolume(string? id) => id is not null &&
        Regex.IsMatch(id, @"\A\\\\\?\\Volume\{[0-9a-fA-F]{8}(-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}\}\\\z",
            RegexOptions.CultureInvariant);
}

/// <summary>A removable drive offered as a candidate for BIOS media, with its observed state.</summary>
public sealed record BiosUsbChoice(
    string Root,
    string Label,
    string DiskName,
    string FileSystem,
    string Health,
    string DiskHealth,
    int Partitions,
    BiosUsbDrive? EligibleDrive,
    IReadOnlyList<string> Issues)
{
    public string OperationalStatus { get; init; } = "";

    public int? DiskNumber { get; init; }

    public IReadOnlyList<BiosUsbPartition> OriginalPartitions { get; init; } = Array.Empty<BiosUsbPartition>();

    internal string ObservedSerial { get; init; } = "";

    public BiosUsbFormatTarget? DeviceIdentity { get; init; }

    /// <summary>
    /// Null whenever an eligible drive exists, so only ineligible drives expose a format target.
    /// </summary>
    public BiosUsbFormatTarget? FormatTarget => EligibleDrive is not null ? null : DeviceIdentity;
}
