/*
 * Records which BIOS update steps have been completed so far.
 */
namespace RENLAVO.Backup.Core;

public sealed record BiosStepProgress(
    BiosUpdateAttempt? Attempt,
    bool UsbPrepared,
    bool InstructionsPrinted,
    bool InstructionsEmailed,
    bool RestartCompleted);
