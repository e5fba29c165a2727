/*
 * Restarts Windows, optionally into firmware setup, around a BitLocker suspension, and arms a
 * scheduled recovery task that puts protection back if that restart never happens. Restart admits
 * only an interactive caller whose SID matches the enrolled owner, takes the commit section and
 * hands off to Execute. ArmRecovery registers a hidden SYSTEM task and records the current boot
 * under OwnedBoot. Recover, run by that task, compares the recorded boot with the current one and
 * resumes protection when they differ from a later full boot. RestoreProtection and Recover both
 * end in ClearRecovery, which removes the marker and the task.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Threading;
using RENLAVO.Backup.Core;
using RENLAVO.Backup.DeviceMaintenance;
using Microsoft.Win32;

namespace RENLAVO.Backup.DeviceBroker;

internal sealed partial class BiosRestartHost : IBiosRestartOperations {
    /// <summary>
    /// Opened on first use, so BoardMatches, PowerReady and RequestRestart do not touch the volume.
    /// </summary>
    private readonly Lazy<BiosOsVolume> volume = new(BiosOsVolume.Open);
    private const string Watchdog = "RENLAVO Backup BIOS protection recovery";
    /// <summary>
    /// Registry value name; while it exists, RecoveryPending reports true and Restart refuses to
    /// run.
    /// </summary>
    private const string OwnedBoot = "BiosProtectionBoot";

    public bool BoardMatches => BiosWindowsRestart.SupportedBoard();
    public bool PowerReady => BiosWindowsRestart.PowerReady();
    public (BiosProtectionState State, bool CurrentBootUsesController) Protection() => volume.Value.Status();
    public void SuspendOnce() => volume.Value.SuspendOnce();

    internal static int Restart(bool firmware, bool confirmed) {
        // If the process is still running after 90 seconds, it exits with code 47, whatever step
        // it is in.
        using var deadline = new Timer(static _ => Environment.Exit(47), null, TimeSpan.FromSeconds(90), Timeout.InfiniteTimeSpan);
        using var identity = WindowsIdentity.GetCurrent();
        using var maintenance = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Ixrerex Design\RENLAVO Backup Maintenance");
        // Session 0 rules out service callers, and the user SID must equal the stored OwnerSid
        // string.
        if (Process.GetCurrentProcess().SessionId == 0 || identity.User?.Value != maintenance?.GetValue("OwnerSid") as string)
            throw new UnauthorizedAccessException("An interactive request by the enrolled administrator is required.");
        using var section = CommitControl.Enter();
        // Returns 48 without restarting when commits are quiescing, a recovery marker is already
        // set, or the session is ending. A running installer in the ledger also gives 48.
        if (CommitControl.Quiescing || RecoveryPending() || BiosWindowsRestart.SessionEnding) return 48;
        try { CommittedInstallerLedger.DemandNoRunning(DeviceBrokerProtocol.DataDirectory); } catch (System.IO.IOException) { return 48; }
        return (int)Execute(new BiosRestartHost(), firmware, confirmed);
    }

    public int RequestRestart(bool firmwareSetup) {
        using var process = Process.Start(RestartCommand(firmwareSetup))
                            ?? throw new System.IO.IOException("Windows restart did not start.");
        // After 30 seconds without an exit, this throws rather than reporting an exit code.
        if (!process.WaitForExit(30000))
            throw new System.IO.IOException("Windows did not acknowledge the restart.");
        return process.ExitCode;
    }

    internal static System.Diagnostics.ProcessStartInfo RestartCommand(bool firmwareSetup) {
        var startInfo = new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "shutdown.exe")) {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        startInfo.ArgumentList.Add("/r");
        // For example, firmwareSetup true builds "shutdown.exe /r /fw /t 0": an immediate reboot
        // into firmware setup.
        if (firmwareSetup) startInfo.ArgumentList.Add("/fw");
        startInfo.ArgumentList.Add("/t");
        startInfo.ArgumentList.Add("0");
        return startInfo;
    }

    internal static bool RecoveryPending() {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Ixrerex Design\RENLAVO Backup Maintenance");
        return key?.GetValue(OwnedBoot) != null;
    }

    internal static dynamic Scheduler() {
        // The ProgID must resolve, because the true argument makes GetTypeFromProgID throw instead
        // of returning null.
        dynamic scheduler = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true)!)!;
        scheduler.Connect();
        return scheduler;
    }

    public void ArmRecovery() {
        var boot = BootEvidence.Current();
        // An empty boot identity would leave Recover nothing to compare, so arming stops before
        // anything is registered.
        if (boot.Length == 0) throw new IOException("The current boot could not be identified.");
        dynamic scheduler = Scheduler();
        dynamic folder = scheduler.GetFolder("\\Ixrerex Design");
        dynamic definition = scheduler.NewTask(0);
        definition.RegistrationInfo.Description = @"Restores BitLocker protection if a BIOS restart is cancelled.";
        definition.Principal.UserId = "S-1-5-18"; definition.Principal.LogonType = 5; // LOCAL_SYSTEM task
        definition.Settings.Hidden = true; definition.Settings.StartWhenAvailable = true;
        definition.Settings.AllowDemandStart = false;
        definition.Settings.DisallowStartIfOnBatteries = false;
        definition.Settings.StopIfGoingOnBatteries = false;
        definition.Settings.ExecutionTimeLimit = "PT1M";
        dynamic trigger = definition.Triggers.Create(2);
        // The first run comes two minutes from now, formatted with the invariant culture. It then
        // repeats every two minutes for a day.
        trigger.StartBoundary = DateTimeOffset.Now.AddMinutes(2).ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
        trigger.DaysInterval = 1;
        trigger.Repetition.Interval = "PT2M";
        trigger.Repetition.Duration = "P1D";
        dynamic action = definition.Actions.Create(0);
        action.Path = Path.Combine(DeviceBrokerProtocol.ProgramDirectory, "RENLAVO Backup Device Broker.exe");
        action.WorkingDirectory = DeviceBrokerProtocol.ProgramDirectory;
        action.Arguments = "--bios-recover-protection";
        dynamic registered = folder.RegisterTaskDefinition(Watchdog, definition, 54, "S-1-5-18", null, 5, "O:BAG:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)");
        // The registered task's security descriptor is checked before the boot marker is written.
        TaskProtection.Validate((string)registered.GetSecurityDescriptor(7));
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Ixrerex Design\RENLAVO Backup Maintenance", true)
                        ?? throw new IOException("Missing maintenance enrollment.");
        // The marker is written last and flushed, so it is on disk once arming succeeds.
        key.SetValue(OwnedBoot, boot, RegistryValueKind.String);
        key.Flush();
    }

    public void RestoreProtection() { volume.Value.Resume(); ClearRecovery(); }

    internal static int Recover() {
        using var identity = WindowsIdentity.GetCurrent();
        // Only LocalSystem, the account the watchdog task runs as, may recover.
        if (identity.User?.IsWellKnown(WellKnownSidType.LocalSystemSid) != true)
            throw new UnauthorizedAccessException("Scheduled system recovery is required.");
        using var section = CommitControl.Enter();
        using var maintenance = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Ixrerex Design\RENLAVO Backup Maintenance");
        var owner = maintenance?.GetValue(OwnedBoot) as string;
        if (owner != null) {
            var current = BootEvidence.Current();
            if (current.Length == 0) throw new IOException("The current boot could not be identified.");
            // For example, if the restart was cancelled and the same boot is still running, this
            // is not a later full boot, so protection resumes here.
            if (!BootEvidence.IsSubsequentFullBoot(owner, current)) new BiosRestartHost().volume.Value.Resume();
        }
        // This runs even without a marker, so a leftover task is still removed.
        ClearRecovery();
        return 0;
    }

    private static void ClearRecovery() {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Ixrerex Design\RENLAVO Backup Maintenance", true);
        // The false argument makes a missing value a no-op, and a missing key is skipped.
        key?.DeleteValue(OwnedBoot, false);
        dynamic scheduler = Scheduler();
        dynamic folder = scheduler.GetFolder("\\Ixrerex Design");
        // A missing folder is tolerated; other failures while deleting the task propagate.
        try { folder.DeleteTask(Watchdog, 0); }
        catch (Exception exception) when (TaskProtection.IsMissingFolder(exception)) { }
    }
}
