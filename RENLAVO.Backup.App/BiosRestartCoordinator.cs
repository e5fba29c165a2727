/*
 * Arms a prepared BIOS update, asks Windows to restart (optionally into firmware setup) and
 * registers a per-user RunOnce command that starts the app with --bios-result at the next sign-in.
 * RestartAsync holds an engine lease, moves the attempt forward, writes the RunOnce value and then
 * requests the restart; a failure before the restart is accepted returns the attempt to prepared,
 * releases the lease and removes the value. After acceptance, a detached task waits out the
 * shutdown and undoes the same state if the process is still running. CheckResultAsync runs after
 * sign-in and turns the recorded attempt into a message for the user.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using RENLAVO.Backup.Core;
using Microsoft.Win32;

namespace RENLAVO.Backup.App;

/// <summary>
/// Derives from IOException, so handlers for IOException also catch it; it wraps the original
/// restart error.
/// </summary>
internal sealed class BiosFirmwareSetupUnavailableException(string message, Exception inner)
    : IOException(message, inner);

internal static class BiosRestartCoordinator
{
    /// <summary>
    /// Values under this HKCU key are run by Windows once, at this user's next sign-in.
    /// </summary>
    const string RunOnce =
        @"Software\Microsoft\Windows\CurrentVersion\RunOnce";

    internal static Task<BiosRestartPreflight> PreflightAsync() =>
        BiosWindowsRestart.PreflightAsync();

    /// <summary>
    /// The armed, registered and accepted flags record how far the sequence got, so the finally
    /// block undoes only the steps that completed.
    /// </summary>
    internal static async Task RestartAsync(BackupEngine engine, Guid attemptId,
        bool firmwareSetup, bool recoveryKeyConfirmed)
    {
        var args = Environment.GetCommandLineArgs();
        var executable = Environment.ProcessPath ?? "";
        // The RunOnce command is built from this process's path, so only the installed executable
        // outside test and render modes may arm a restart.
        if (!string.Equals(Path.GetFileName(executable), "RENLAVO Backup.exe",
                StringComparison.OrdinalIgnoreCase)
            || args.Contains("--desktop-test") || args.Contains("--render"))
            throw new InvalidOperationException(
                "The restart action is available in the desktop application.");
        if (MaintenanceAdministratorSetup.IsInProgress)
            throw new InvalidOperationException(
                "Wait for administrator setup to finish before restarting.");
        var profile = engine.Store.DirectoryPath;
        // Computed before any state changes, so a path that is too long throws before the lease is
        // taken or anything is armed.
        var (name, command) = VerificationEntry(executable, profile);
        // Ownership of the lease passes to the detached watcher once the restart is accepted or
        // the session is ending; otherwise the finally block disposes it.
        var lease = engine.HoldForBiosRestart();
        var armed = false;
        var registered = false;
        var accepted = false;
        try
        {
            await engine.StartBiosUpdateAsync(attemptId, CancellationToken.None);
            armed = true;
            using (var key = Registry.CurrentUser.CreateSubKey(RunOnce))
            {
                key.SetValue(name, command);
                // Set before Flush, so a failing Flush still leads to the value being removed.
                registered = true;
                key.Flush();
            }
            await BiosWindowsRestart.RequestAsync(firmwareSetup, recoveryKeyConfirmed);
            accepted = true;
            _ = ReleaseIfRestartCancelledAsync(engine, attemptId, (name, command), lease);
            // The restart is already requested at this point, so a failure to record acceptance is
            // reported, not thrown.
            try { engine.MarkBiosRestartAccepted(attemptId); }
            catch (Exception error) when (error is not OutOfMemoryException)
            { engine.ReportSystemError(error); }
        }
        catch (BiosRestartException error) when (firmwareSetup && error.CanTryManualSetup)
        { throw new BiosFirmwareSetupUnavailableException(error.Message, error); }
        finally
        {
            // If Windows is already ending the session when the request fails, cleanup goes to the
            // watcher, so the armed state and RunOnce value survive if the shutdown goes through.
            // Otherwise the nested finally disposes the lease and removes the value even when
            // ReturnBiosToPrepared throws.
            if (!accepted && armed && registered && BiosWindowsRestart.SessionEnding)
                _ = ReleaseIfRestartCancelledAsync(engine, attemptId, (name, command), lease);
            else if (!accepted)
                try
                {
                    if (armed) engine.ReturnBiosToPrepared(attemptId);
                }
                finally
                {
                    lease.Dispose();
                    if (registered) ClearRegistration((name, command));
                }
        }
    }

    /// <summary>After the restart: compares the installed BIOS with the prepared update; null while nothing is to report.</summary>
    internal static async Task<string?> CheckResultAsync(BackupEngine engine, CancellationToken token = default)
    {
        // Only attempts awaiting a restart or scheduled are checked; any other state returns null
        // without calling the engine.
        if (engine.Store.Read().Maintenance.Suggestions.BiosAttempt is not { Status: BiosUpdateStatus.AwaitingRestart or BiosUpdateStatus.Scheduled } pending)
            return null;
        var attempt = (await engine.CheckBiosWorkflowAsync(pending.Package, L.Language, true, token)).Attempt;
        // A null attempt or any status other than Installed or NotInstalled yields null.
        return attempt?.Status switch
        {
            BiosUpdateStatus.Installed => BiosInstructions.Local(
                $"BIOS {attempt.ObservedVersion} is installed.",
                $"BIOS {attempt.ObservedVersion} jest zainstalowany.",
                $"BIOS {attempt.ObservedVersion} установлен."),
            BiosUpdateStatus.NotInstalled => BiosInstructions.Local(
                $"The BIOS was not updated. Version {attempt.ObservedVersion} is still installed. Open RENLAVO Backup to try again.",
                $"BIOS nie został zaktualizowany. Nadal zainstalowana jest wersja {attempt.ObservedVersion}. Otwórz RENLAVO Backup, aby spróbować ponownie.",
                $"BIOS не обновлён. Установлена прежняя версия {attempt.ObservedVersion}. Откройте RENLAVO Backup, чтобы повторить попытку."),
            _ => null
        };
    }

    internal static (string Name, string Command) VerificationEntry(
        string executable, string profile)
    {
        // Name hashing uses the full path, uppercased and without a trailing separator, so case or
        // a trailing slash give the same 20-hex-digit name, while different profiles get separate
        // RunOnce values.
        var normalizedProfile = Path.TrimEndingDirectorySeparator(Path.GetFullPath(profile));
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            normalizedProfile.ToUpperInvariant()))).Substring(0, 20);
        var defaultData = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "DD Backup");
        var command = $"\"{Path.GetFullPath(executable)}\" --bios-result";
        // --data-dir is added only when the profile is not the default LocalApplicationData\DD
        // Backup folder.
        if (!normalizedProfile.Equals(defaultData, StringComparison.OrdinalIgnoreCase))
            command += $" --data-dir \"{normalizedProfile}"
                + (normalizedProfile.EndsWith('\\') ? "\\" : "") + "\"";
        // RunOnce command strings are limited to 259 characters. An overlong command
        // would fail at the next Windows sign-in even though the firmware update itself
        // must proceed, so refuse it now, while the user is still at the prepare step.
        if (command.Length >= 260)
            throw new IOException("The path is too long for Windows to start the BIOS verification at sign-in.");
        return ("DD Backup BIOS " + hash, command);
    }

    static void ClearRegistration((string Name, string Command) entry)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunOnce, true);
        // Deletes only a value that still holds this exact command; a missing key or a changed
        // value is left alone.
        if (Equals(key?.GetValue(entry.Name), entry.Command))
            key.DeleteValue(entry.Name, false);
    }

    /// <summary>
    /// Runs detached; if the shutdown ends the process first, nothing here runs and the armed
    /// attempt waits for the check at sign-in. Every outcome disposes the lease, and errors are
    /// reported.
    /// </summary>
    static async Task ReleaseIfRestartCancelledAsync(BackupEngine engine, Guid attemptId,
        (string Name, string Command) entry, IDisposable lease)
    {
        try
        {
            // Wait 30 seconds, then keep waiting while Windows reports the session
            // is ending; if it is still running afterwards, the restart was cancelled.
            await Task.Delay(TimeSpan.FromSeconds(30)).ConfigureAwait(false);
            while (BiosWindowsRestart.SessionEnding)
                await Task.Delay(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
            // Reaching this line means the process outlived the restart, so the attempt is
            // returned to prepared and its RunOnce value removed.
            engine.ReturnBiosToPrepared(attemptId);
            ClearRegistration(entry);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        { engine.ReportSystemError(error); }
        finally { lease.Dispose(); }
    }
}
