namespace RENLAVO.Backup.Core;

/// <summary>Lifecycle state of a BIOS update.</summary>
public enum BiosUpdateStatus
{
    /// <summary>
    /// Validate rejects any stored value not defined in this enum.
    /// </summary>
    UsbPrepared,
    AwaitingRestart,
    Installed,
    NotInstalled,
    Cancelled,
    Scheduled
}
