using System.ComponentModel;
using System.Runtime.InteropServices;
using RENLAVO.Backup.Core;

namespace RENLAVO.Backup.DeviceBroker;

internal sealed partial class BiosRestartHost {
    // Board, mains power and BitLocker are checked before anything changes; protection is
    // suspended for one boot only, with the recovery task armed first, and restored when Windows refuses.
    internal static BiosRestartResult Execute(IBiosRestartOperations host, bool firmware, bool confirmed) {
        // Every refusal up to the suspension returns before anything changes.
        if (!host.BoardMatches) return BiosRestartResult.Board;
        if (!host.PowerReady) return BiosRestartResult.Power;
        var (state, controlled) = host.Protection();
        if (state == BiosProtectionState.Unknown) return BiosRestartResult.EncryptionUnknown;
        // With encryption on, the caller must confirm that the recovery key is at hand.
        if (state == BiosProtectionState.On && !confirmed) return BiosRestartResult.RecoveryKeyRequired;
        if (controlled) {
            // Recovery is armed before suspending. If either step fails, any suspension is undone.
            try { host.ArmRecovery(); host.SuspendOnce(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or COMException) { return Restore(host, controlled, BiosRestartResult.SuspensionFailed); }
        }
        int code;
        try { code = host.RequestRestart(firmware); }
        catch (Exception e) when (e is IOException or Win32Exception) { return Restore(host, controlled, BiosRestartResult.Rejected); }
        // A nonzero code on a firmware restart means entering firmware setup is unsupported.
        return code == 0 ? BiosRestartResult.Accepted
            : Restore(host, controlled, firmware ? BiosRestartResult.UnsupportedFirmwareSetup : BiosRestartResult.Rejected);
    }

    // Only protection that this restart suspended is resumed.
    private static BiosRestartResult Restore(IBiosRestartOperations host, bool controlled, BiosRestartResult result) {
        if (!controlled) return result;
        // A failed restore overrides the original result, since protection may stay suspended.
        try { host.RestoreProtection(); return result; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or COMException) { return BiosRestartResult.RecoveryFailed; }
    }
}
