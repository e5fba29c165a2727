/*
 * Keeps the current user's Windows Run entry in step with the startup settings. Initialize acts
 * only when the state store is the default LocalAppData profile. On the first such run it writes
 * or removes the entry through Apply and sets StartupConfigured, so later launches don't reapply
 * it. After that it only repoints an existing entry from another RENLAVO Backup.exe to the
 * installed executable, and only while running from that install.
 */
namespace RENLAVO.Backup.App;

using System.IO;
using Microsoft.Win32;

internal static class StartupRegistration {
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Produces the quoted executable path, plus " --tray" when the dashboard should not open at
    /// login, e.g. "C:\App\RENLAVO Backup.exe" --tray.
    /// </summary>
    private static string Command(RENLAVO.Backup.Core.AppSettings settings, string executable) =>
        @"""" + executable + @""""
        + (settings.OpenDashboardAtLogin ? "" : " --tray");

    public static void Apply(RENLAVO.Backup.Core.AppSettings settings) {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        var executable = Path.Combine(AppContext.BaseDirectory, "RENLAVO Backup.exe");
        // The delete passes throwOnMissingValue false, so disabling startup works when no entry
        // exists.
        if (settings.StartBackgroundAtLogin) key.SetValue("RENLAVO Backup", Command(settings, executable));
        else key.DeleteValue("RENLAVO Backup", throwOnMissingValue: false);
    }

    /// <summary>
    /// Returns the replacement command, or null when the existing entry should be left alone.
    /// </summary>
    internal static string? RelocatedCommand(
        RENLAVO.Backup.Core.AppSettings settings, string profile, string defaultProfile,
        string executable, string installedExecutable, object? existing) {
        if (!settings.StartupConfigured || !settings.StartBackgroundAtLogin
            || existing is not string value
            || !Path.GetFullPath(profile).Equals(
                Path.GetFullPath(defaultProfile), StringComparison.OrdinalIgnoreCase)
            || !Path.GetFullPath(executable).Equals(
                Path.GetFullPath(installedExecutable), StringComparison.OrdinalIgnoreCase)
            || value.Length < 2 || value[0] != '"') return null;
        // A result of -1 (no closing quote) or 1 (an empty quoted path) both fail the check below.
        var trustedEnd = value.IndexOf('"', 1);
        // The text after the quoted path must be exactly what Command would append now, so an
        // entry with any other arguments is kept.
        if (trustedEnd <= 1
            || value[(trustedEnd + 1)..] != (settings.OpenDashboardAtLogin ? "" : " --tray")) return null;
        var trusted = value[1..trustedEnd];
        try {
            // An entry that already names the current executable needs no rewrite; malformed paths
            // make the path calls throw and also yield null.
            if (!Path.IsPathFullyQualified(trusted)
                || !Path.GetFileName(trusted).Equals(
                    "RENLAVO Backup.exe", StringComparison.OrdinalIgnoreCase)
                || Path.GetFullPath(trusted).Equals(
                    Path.GetFullPath(executable), StringComparison.OrdinalIgnoreCase)) return null;
        } catch (Exception error) when (error is ArgumentException
            or NotSupportedException or PathTooLongException) {
            return null;
        }
        return Command(settings, executable);
    }

    public static void Initialize(RENLAVO.Backup.Core.StateStore store) {
        var installedProfile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RENLAVO Backup");
        // Other profiles never touch the Run key.
        if (!store.DirectoryPath.Equals(installedProfile, StringComparison.OrdinalIgnoreCase)) return;
        var settings = store.Read().Settings;
        if (settings.StartupConfigured) {
            var executable = Path.Combine(AppContext.BaseDirectory, "RENLAVO Backup.exe");
            var installed = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
                "Programs", "RENLAVO Backup", "RENLAVO Backup.exe");
            if (!settings.StartBackgroundAtLogin || !executable.Equals(
                    installed, StringComparison.OrdinalIgnoreCase)) return;
            try {
                using var read = Registry.CurrentUser.OpenSubKey(RunKey);
                // DoNotExpandEnvironmentNames compares the raw stored string rather than an
                // expanded one.
                var existing = read?.GetValue(
                    "RENLAVO Backup", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                var updated = RelocatedCommand(
                    settings, store.DirectoryPath, installedProfile,
                    executable, installed, existing);
                if (updated == null) return;
                using var write = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
                // Re-reads the value and writes only if it still equals the first read, so a
                // change made in between is not overwritten; registry errors leave the entry
                // unchanged.
                if (write != null && Equals(write.GetValue(
                    "RENLAVO Backup", null,
                    RegistryValueOptions.DoNotExpandEnvironmentNames), existing))
                    write.SetValue("RENLAVO Backup", updated);
            } catch (Exception error) when (error is IOException or UnauthorizedAccessException
                or System.Security.SecurityException) { }
            return;
        }
        // First run in this profile: apply the settings once and remember that it was done.
        Apply(settings);
        store.Update(s => s.Settings.StartupConfigured = true);
    }
}
