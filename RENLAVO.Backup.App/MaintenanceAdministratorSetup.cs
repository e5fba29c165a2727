using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using RENLAVO.Backup.Core;
using RENLAVO.Backup.DeviceMaintenance;

namespace RENLAVO.Backup.App;

internal enum MaintenanceSetupOutcome { None, Skipped, AlreadyReady, Unavailable, PreviouslyAttempted, Installed, Declined, Failed }

internal sealed record MaintenanceSetupReport(string Version, MaintenanceSetupOutcome Outcome, string Stage, string FailureKind, int? NativeErrorCode);

/// <summary>
/// Installs the protected maintenance component: the device broker, started elevated from the
/// app's DeviceUpdates folder, copies itself and the package worker to its program directory, registers
/// its scheduled task and enrols this account (OwnerSid).
/// </summary>
internal static class MaintenanceAdministratorSetup
{
    /// <summary>
    /// Holds the one install in flight. It starts completed, so IsInProgress is false until the
    /// first InstallAsync call.
    /// </summary>
    private static Task running = Task.CompletedTask;

    internal static bool IsInProgress => !running.IsCompleted;

    // The build ships the helpers in DeviceUpdates\ and PackageUpdates\ beside the app.
    private static string Broker => Path.Combine(AppContext.BaseDirectory, "DeviceUpdates", DeviceBrokerProtocol.BrokerFileName);

    internal static bool CanProvision() =>
        File.Exists(Broker) &&
        File.Exists(Path.Combine(AppContext.BaseDirectory, "PackageUpdates", DeviceBrokerProtocol.PackageWorkerFileName));

    internal static Task<bool> IsReadyAsync() => Task.Run(() => new MaintenanceDeviceBrokerClient().IsAvailable);

    internal static Task InstallAsync()
    {
        // A second request while the broker is still running gets the same task, so the user never
        // sees two elevation prompts at once.
        if (IsInProgress) return running;
        return running = Task.Run(async () =>
        {
            using var identity = WindowsIdentity.GetCurrent();
            // Verb "runas" only takes effect with UseShellExecute set to true. It makes Windows
            // ask for elevation before the broker starts.
            var start = new ProcessStartInfo(Broker)
            {
                UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Path.GetDirectoryName(Broker)
            };
            start.ArgumentList.Add("--install");
            // The broker enrols the account named by this SID, so it must be the unelevated user's
            // identity captured here, before elevation.
            start.ArgumentList.Add(identity.User?.Value ?? throw new UnauthorizedAccessException("The current account has no security identifier."));
            using var process = Process.Start(start) ?? throw new Win32Exception();
            await process.WaitForExitAsync();
            if (process.ExitCode != 0)
                throw new IOException(L.F("The protected maintenance component could not be installed ({0}).", process.ExitCode));
        });
    }

    internal static async Task WaitForCompletionAsync()
    {
        // Callers only need to know the attempt is over. Install failures are swallowed here, and
        // OutOfMemoryException still propagates.
        try { await running; }
        catch (Exception error) when (error is not OutOfMemoryException) { }
    }
}
