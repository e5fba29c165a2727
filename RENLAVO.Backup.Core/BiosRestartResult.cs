/*
 * Assigns each BIOS restart result a fixed integer: zero when accepted, 40 through 48 otherwise.
 */
namespace RENLAVO.Backup.Core;

internal enum BiosRestartResult
{
    Accepted = 0,
    UnsupportedFirmwareSetup = 40,
    Power = 41,
    Board = 42,
    EncryptionUnknown = 43,
    RecoveryKeyRequired = 44,
    SuspensionFailed = 45,
    RecoveryFailed = 46,
    Rejected = 47,
    Busy = 48,
}
