namespace RENLAVO.Backup.Core;

/// <summary>
/// Encryption protection state checked around a BIOS update.
/// </summary>
public enum BiosProtectionState
{
    /// <summary>
    /// Unknown is kept apart from Off: the state could not be determined.
    /// </summary>
    Off,
    On,
    Unknown
}
