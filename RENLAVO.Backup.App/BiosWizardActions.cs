/*
 * Collects each operation of the BIOS wizard as a delegate, from listing USB drives through
 * preparing, checking, restarting, printing and emailing; For binds all of them to one
 * BackupEngine and the static helpers.
 */
using RENLAVO.Backup.Core;

namespace RENLAVO.Backup.App;

/// <summary>The user-controlled work on this side of an ASUS firmware flash.</summary>
internal sealed record BiosWizardActions(
    Func<CancellationToken, Task<IReadOnlyList<BiosUsbChoice>>> ListUsb,
    Func<MaintenanceBiosPackage, BiosUsbChoice, bool, CancellationToken,
        Task<BiosUpdateAttempt>> Prepare,
    Func<MaintenanceBiosPackage, string, bool, CancellationToken,
        Task<BiosStepProgress>> Check,
    Action<MaintenanceBiosPackage, string, bool, string> MarkInstructions,
    Func<Task<BiosRestartPreflight>> Preflight,
    Func<Guid, bool, bool, Task> Restart,
    Func<string, string, string, string, Task> Print,
    Func<string, string, string, string, string, Task> Email)
{
    /// <summary>
    /// Restart captures the engine, so callers pass only the attempt id, the firmware-setup flag
    /// and the recovery-key confirmation, in that order.
    /// </summary>
    internal static BiosWizardActions For(BackupEngine engine) =>
        new(engine.ListBiosUsbChoicesAsync, engine.PrepareSelectedBiosUsbAsync,
            engine.CheckBiosWorkflowAsync, engine.MarkBiosInstructions,
            BiosRestartCoordinator.PreflightAsync,
            (id, firmware, key) => BiosRestartCoordinator.RestartAsync(
                engine, id, firmware, key),
            BiosInstructions.PrintAsync, BiosInstructions.SendEmailAsync);
}

internal enum BiosCardAction { Prepare, Print, Email, Restart }
