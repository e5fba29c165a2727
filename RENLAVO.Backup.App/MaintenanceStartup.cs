/*
 * Checks, and on request restores, the current user's sign-in Run entry for the app. Inspect reads
 * the Run value and the StartupApproved value without expanding environment names, then passes
 * them with the install check to Evaluate, which picks exactly one assessment. Only a missing
 * entry is offered as repairable; disabled settings, a non-default install, a restricted approval
 * state and a customized command are all left alone. Repair re-inspects after opening the key for
 * writing, then writes the expected command.
 */
using System;
using System.IO;
using System.Runtime.Versioning;
using RENLAVO.Backup.Core;
using Microsoft.Win32;

namespace RENLAVO.Backup.App;
/// <summary>
/// Repairs only the exact installed per-user sign-in entry for the default profile.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class MaintenanceStartup(string profile) : IMaintenanceStartup
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovalKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

    private static string Executable => Path.Combine(AppContext.BaseDirectory, "RENLAVO Backup.exe");

    /// <summary>
    /// With OpenDashboardAtLogin false this gives "\"&lt;base&gt;\RENLAVO Backup.exe\" --tray".
    /// Evaluate compares exactly, so any other quoting or flags count as customized.
    /// </summary>
    private static string ExpectedCommand(AppSettings settings)
        => "\"" + Executable + "\"" + (settings.OpenDashboardAtLogin ? "" : " --tray");

    private bool CanonicalInstallation => Path.GetFullPath(profile)
            .Equals(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RENLAVO Backup"), StringComparison.OrdinalIgnoreCase)
        && Executable.Equals(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "RENLAVO Backup", "RENLAVO Backup.exe"), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checks run in a fixed order: settings, install location, approval state, exact match, then
    /// customized or missing. The first check that applies wins.
    /// </summary>
    internal static MaintenanceStartupAssessment Evaluate(
        AppSettings settings, bool canonical, object? command, object? approval, string expectedCommand)
    {
        if (!settings.StartupConfigured || !settings.StartBackgroundAtLogin)
        {
            return new MaintenanceStartupAssessment(false, "Starting RENLAVO Backup at sign-in is disabled in Settings. Maintenance will not enable it.")
            { Status = "Disabled" };
        }
        if (!canonical)
        {
            return new MaintenanceStartupAssessment(false, "Automatic startup repair is available only for the installed app and its default profile.")
            { Status = "Manual review" };
        }
        // A missing approval value is accepted. A present one must be a byte array of at least 12
        // bytes whose first four bytes equal the checked values; anything else blocks repair.
        if (approval is not null && (approval is not byte[] state || state.Length < 12 || state[0] != 0x02 || state[1] != 0 || state[2] != 0 || state[3] != 0))
        {
            return new MaintenanceStartupAssessment(false, "Windows has disabled or restricted this startup entry. Review Startup apps in Windows Settings.")
            { Status = "Manual review" };
        }
        if (command is string text && text == expectedCommand)
        {
            return new MaintenanceStartupAssessment(false, "RENLAVO Backup's sign-in startup entry matches the configured installed app.")
            { Verified = true, Status = "Healthy within checked scope" };
        }
        // A non-string value also counts as customized; only a null command yields RepairAvailable
        // true.
        return command is not null
            ? new MaintenanceStartupAssessment(false, "The startup command was customized. Maintenance will not replace it.")
            { Status = "Manual review" }
            : new MaintenanceStartupAssessment(true, "The configured sign-in startup entry is missing. Approved maintenance can restore it.")
            { Status = "Recoverable issue" };
    }

    public MaintenanceStartupAssessment Inspect(AppSettings settings)
    {
        // OpenSubKey returns null for an absent key, so the null-conditional passes null and the
        // entry counts as missing.
        using var run = Registry.CurrentUser.OpenSubKey(RunKey);
        using var approval = Registry.CurrentUser.OpenSubKey(ApprovalKey);
        return Evaluate(settings, CanonicalInstallation,
            run?.GetValue("RENLAVO Backup", null, RegistryValueOptions.DoNotExpandEnvironmentNames),
            approval?.GetValue("RENLAVO Backup", null, RegistryValueOptions.DoNotExpandEnvironmentNames),
            ExpectedCommand(settings));
    }

    public void Repair(AppSettings settings)
    {
        if (!Inspect(settings).RepairAvailable)
        {
            throw new InvalidOperationException("Startup repair is unavailable. Review the startup finding and Windows Settings.");
        }
        // CreateSubKey opens the key for writing and creates it if absent.
        using var run = Registry.CurrentUser.CreateSubKey(RunKey);
        // Close the inspection to write interval by revalidating the exact live owner.
        if (!Inspect(settings).RepairAvailable)
        {
            throw new InvalidOperationException("Startup repair is unavailable. Review the startup finding and Windows Settings.");
        }
        run.SetValue("RENLAVO Backup", ExpectedCommand(settings), RegistryValueKind.String);
    }
}
