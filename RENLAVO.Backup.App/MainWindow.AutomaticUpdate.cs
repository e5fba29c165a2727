/*
 * Restores catalog entries, shows a cancellable automatic-shutdown warning, refreshes drive
 * availability and cloud quotas, and installs an offered application release unattended.
 * TryAutomaticApplicationUpdateAsync checks a series of gates, then hands UpdateWorkflow.RunAsync
 * callbacks to prepare the release, wait for idle, hand off to the installer, request the app's
 * exit and show each phase. A watcher polls the maintenance workload every 3 seconds and cancels
 * the shared token when the update should stop. The flags refreshingStorage,
 * checkingAutomaticUpdate and updating, plus shutdownWarning and nextAutomaticUpdateObservation,
 * keep these paths from overlapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RENLAVO.Backup.Core;
namespace RENLAVO.Backup.App;

public partial class MainWindow
{
    private async Task RestoreAndRefreshAsync(IReadOnlyList<RestoreCatalogEntry> selected, string target)
    {
        // The button is disabled before the awaited restore, so it cannot start a second restore
        // while one is running.
        RestoreAction.IsEnabled = false;
        // The engine call runs on a worker thread and cannot be cancelled. If it throws, the
        // exception reaches the caller and Notify is skipped.
        string restored = await Task.Run(() => engine.RestoreSelectionAsync(selected, target, CancellationToken.None));
        Notify(L.F("Restore completed and verified: {0}", restored));
    }

    private void ShowShutdownWarning(DateTimeOffset deadline)
    {
        // Only one warning dialog exists at a time, and none is shown once the app is exiting.
        if (shutdownWarning != null || Exiting)
        {
            return;
        }
        // The main window stays disabled until the Closed handler below re-enables it.
        base.IsEnabled = false;
        TextBlock content = new TextBlock
        {
            Text = L.T("Shutdown begins in 10 minutes. Press Cancel to keep the computer on."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0.0, 0.0, 0.0, 14.0)
        };
        Button button = new Button
        {
            Content = L.T("Cancel shutdown"),
            Width = 160.0,
            Height = 32.0
        };
        Window window = new Window
        {
            Owner = this,
            Title = L.T("Automatic shutdown"),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Width = 460.0,
            SizeToContent = SizeToContent.Height,
            Content = new StackPanel
            {
                Margin = new Thickness(18.0),
                Children = { content, button }
            }
        };
        // The field is assigned before the handlers are attached, so the Closed check can tell
        // whether this window is still the current warning.
        shutdownWarning = window;
        button.Click += delegate
        {
            engine.CancelShutdown();
            CloseShutdownWarning();
            Notify(L.T("Automatic shutdown cancelled."));
        };
        window.KeyDown += delegate (object _, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                engine.CancelShutdown();
                CloseShutdownWarning();
                Notify(L.T("Automatic shutdown cancelled."));
            }
        };
        window.Closed += delegate
        {
            // Closing the window any other way, such as with the title bar, also cancels the
            // shutdown. The identity check stops an older window from clearing a newer warning.
            if (shutdownWarning == window)
            {
                shutdownWarning = null;
                engine.CancelShutdown();
                base.IsEnabled = true;
            }
        };
        // Show is non-modal, so this method returns while the countdown continues.
        window.Show();
        button.Focus();
    }

    private async Task RefreshStorage(bool cloudCapacity)
    {
        if (refreshingStorage || Exiting)
        {
            return;
        }
        refreshingStorage = true;
        try
        {
            // Icons are refreshed first, then the drive snapshot is taken on a worker thread. The
            // first Refresh shows drives before the slower cloud calls.
            await Task.Run(engine.RefreshDestinationIcons);
            AppState state = engine.Store.Read();
            DriveAvailabilitySnapshot driveAvailabilitySnapshot = await Task.Run(() => StorageInventory.Observe(state));
            driveAvailability = driveAvailabilitySnapshot;
            Refresh();
            // Quotas are fetched when forced or when the last fetch is over 5 minutes old. For
            // example, with a last fetch at 10:00, an unforced call at 10:03 skips the fetch and
            // one at 10:06 runs it.
            if (cloudCapacity || DateTimeOffset.UtcNow - lastQuotaRefresh > TimeSpan.FromMinutes(5.0))
            {
                foreach (CloudConnection connection in state.CloudConnections.Where((CloudConnection c) => c.Enabled))
                {
                    try
                    {
                        // Connections are queried one after another. A listed error marks only
                        // that connection, while any other exception type leaves the method, and
                        // finally still clears the flag.
                        quotas[connection.Id] = (await cloud.GetQuotaAsync(connection.Id, CancellationToken.None), "Connected");
                    }
                    catch (Exception ex) when (ex is IOException || ex is OperationCanceledException || ex is InvalidOperationException)
                    {
                        quotas[connection.Id] = (null, "Check connection");
                    }
                }
            }
            if (cloudCapacity || DateTimeOffset.UtcNow - lastQuotaRefresh > TimeSpan.FromMinutes(5.0))
            {
                lastQuotaRefresh = DateTimeOffset.UtcNow;
            }
            RefreshStorageCards();
            Refresh();
        }
        finally
        {
            refreshingStorage = false;
        }
    }

    /// <summary>Installs an offered release unattended while the window is hidden and the PC has no foreground work.</summary>
    private async Task TryAutomaticApplicationUpdateAsync(AppState state = null)
    {
        if (checkingAutomaticUpdate || updating || isolatedTest || availableUpdate is not { } release || !CanonicalAutomaticUpdateInstallation
            || AutomaticUpdateUiBlocked || DateTimeOffset.UtcNow < nextAutomaticUpdateObservation
            || !AutomaticApplicationsEnabled(state ?? engine.Store.Read())) return;
        // The next observation is set before the busy checks, so a busy engine is looked at again
        // one minute later rather than on every call.
        nextAutomaticUpdateObservation = DateTimeOffset.UtcNow.AddMinutes(1);
        if (engine.IsBusy || engine.GetMaintenanceWorkloadStatus().ShouldYield
            || !engine.TryBeginAutomaticApplicationUpdateAttempt(DateTimeOffset.UtcNow)) return;
        // After a successful run, updating stays true. Only the catch block resets it.
        checkingAutomaticUpdate = updating = true;
        using CancellationTokenSource watch = new();
        // When the watcher task ends for any reason, the continuation cancels the token shared by
        // the workflow and the handoff.
        Task watcher = WatchForAutomaticUpdateShutdownAsync(watch.Token).ContinueWith(_ => watch.Cancel(), TaskScheduler.Default);
        try
        {
            await UpdateWorkflow.RunAsync(engine, token => PrepareAutomaticUpdateAsync(release, token), WaitForAutomaticUpdateIdleAsync,
                prepared => HandoffAutomaticUpdateAsync(prepared, watch.Token), RequestAutomaticUpdateMainAppExitAsync, ShowUpdatePhase, watch.Token);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // On failure the hint goes back to the release version. Cancellations, and failures
            // while exiting, are not recorded as update failures.
            updating = false;
            UpdateHint.Text = release.Version;
            if (exception is not OperationCanceledException && !Exiting)
                engine.RecordAutomaticApplicationUpdateFailure(DateTimeOffset.UtcNow, exception.Message);
        }
        finally
        {
            checkingAutomaticUpdate = false;
            watch.Cancel();
            // The token is cancelled first so the watcher stops before the method returns.
            try { await watcher; } catch (OperationCanceledException) { }
        }
    }

    private async Task WatchForAutomaticUpdateShutdownAsync(CancellationToken token)
    {
        MaintenanceWorkloadStatus result;
        do
        {
            // If the token is cancelled, the delay throws and the loop exits without calling
            // CancelBeforeHandoff.
            await Task.Delay(TimeSpan.FromSeconds(3.0), token);
            result = await Task.Run(engine.ObserveAutomaticApplicationUpdateWorkload, token);
        }
        while (!result.ShouldYield && AutomaticApplicationsEnabled(engine.Store.Read()) && !engine.ShutdownPending && engine.ShutdownStatus == null && !Exiting);
        // This point is reached only when work should yield, automatic updates are disabled, a
        // shutdown is pending or reported, or the app is exiting.
        automaticUpdate.CancelBeforeHandoff();
    }

    private Task<PreparedUpdate> PrepareAutomaticUpdateAsync(ReleaseInfo release, CancellationToken cancellation)
    {
        return UpdateService.PrepareAsync(release, engine.Store.DirectoryPath, cancellation, true);
    }

    private async Task WaitForAutomaticUpdateIdleAsync(CancellationToken cancellation)
    {
        // Polls every 500 ms until the engine is idle and the UI no longer blocks the update.
        while (engine.IsBusy || AutomaticUpdateUiBlocked)
        {
            cancellation.ThrowIfCancellationRequested();
            await Task.Delay(500, cancellation);
        }
        cancellation.ThrowIfCancellationRequested();
        // The setting is read again after waiting, because it may have changed.
        // OperationCanceledException makes the caller treat this as a cancellation, not a failure.
        if (!AutomaticApplicationsEnabled(engine.Store.Read()))
        {
            throw new OperationCanceledException(cancellation);
        }
    }

    private async Task HandoffAutomaticUpdateAsync(PreparedUpdate prepared, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (AutomaticUpdateUiBlocked || !AutomaticApplicationsEnabled(engine.Store.Read()))
        {
            throw new OperationCanceledException(token);
        }
        // This is set only after the installer has started, so the cancel callback can tell
        // whether a helper is already running.
        bool helperReady = false;
        await automaticUpdate.HandoffAsync(async () =>
        {
            await UpdateService.StartInstallerAsync(prepared, engine.Store.DirectoryPath, Environment.ProcessPath, null, token, true);
            helperReady = true;
        }, AutomaticUpdateCanContinueUpdater, () => UpdateService.CancelHandoffAsync(prepared, engine.Store.DirectoryPath, helperReady), delegate
        {
            UpdateService.CommitAutomaticHandoff(prepared, engine.Store.DirectoryPath);
        });
    }

    private bool AutomaticUpdateCanContinueUpdater()
    {
        // Updating continues only while the UI is unblocked, the workload does not ask to yield
        // and automatic updates stay enabled.
        if (!AutomaticUpdateUiBlocked && !engine.GetMaintenanceWorkloadStatus().ShouldYield)
        {
            return AutomaticApplicationsEnabled(engine.Store.Read());
        }
        return false;
    }

    private async Task RequestAutomaticUpdateMainAppExitAsync()
    {
        if (UpdateExitRequested == null)
        {
            // A missing exit handler surfaces as an IOException, which the catch in
            // TryAutomaticApplicationUpdateAsync records as a failure.
            throw new IOException("The automatic update handoff is unavailable.");
        }
        await UpdateExitRequested();
    }

    private void ShowUpdatePhase(UpdatePhase phase)
    {
        // Only Preparing and Waiting have their own text, and every other phase shows the
        // installing message. The untranslated text is stored, and the hint shows the L.T
        // translation.
        updatePhase = phase switch
        {
            UpdatePhase.Preparing => "Downloading update. Backup jobs continue to run.",
            UpdatePhase.Waiting => "Update ready. Waiting for the active operation to finish.",
            _ => "Installing update…",
        };
        UpdateHint.Text = L.T(updatePhase);
        Refresh();
    }
}
