/*
 * Drives the cloud-connection and settings controls of the main window and the paged file browser
 * on its Restore page. Every connection change goes through ConnectionBlockReason, and
 * ExecuteConnection holds connectionAction for the length of one action, so rows, buttons and
 * later requests all see that a setup is running. On the Restore page, navigation and search calls
 * first wait for any catalog refresh. They then load one page of entries on a worker thread.
 * Counters and a per-read CancellationTokenSource make older, slower loads give way to newer ones,
 * and a closed flag stops queued callbacks after the page is closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RENLAVO.Backup.Core;

namespace RENLAVO.Backup.App;

public partial class MainWindow : Window
{
    private bool checkingAutomaticUpdate;
    private DateTimeOffset nextAutomaticUpdateObservation;
    /// <summary>
    /// Key of the connection action in progress, or null. While it is set, ConnectionBlockReason
    /// refuses other connection changes and the matching row shows "Connecting…".
    /// </summary>
    private string? connectionAction;
    private bool settingsMessageIsError;
    /// <summary>
    /// Reads ask for one more entry than this, so the extra entry shows whether a next page exists
    /// without a separate count.
    /// </summary>
    private const int RestorePageSize = 200;
    private readonly RestoreCatalog restoreCatalog;
    private CancellationTokenSource? restoreRead;
    private int restoreListGeneration;
    /// <summary>
    /// Bumped by every new navigation, search or cancel. An awaiting folder selection compares its
    /// own snapshot with this value and stops if they differ.
    /// </summary>
    private int restoreNavigation;
    private int restoreOffset;
    private string? restoreJobId;
    private bool restoreTreeSync;
    /// <summary>
    /// Set once the page is closed. Dispatcher callbacks and finished reads check it so they do not
    /// refresh a closed page.
    /// </summary>
    private bool restoreClosed;
    private readonly Func<Task> shutdownAction;
    private Window? shutdownWarning;
    private TextBlock? shutdownCountdownText;
    private bool shutdownLaunching;
    private readonly BackupEngine engine;
    private readonly ViberClient viber;
    private readonly CloudService cloud;
    private readonly bool isolatedTest;
    private CancellationTokenSource? cloudSetupCancellation;
    private bool uiBusy;
    private bool loadingSettings;
    private bool refreshingStorage;
    private bool submittingNewJob;
    private bool forceMaintenanceRefresh;
    private DateTimeOffset lastQuotaRefresh;
    private FormDialog? currentForm;
    private readonly IChannelPublisher recoveryPublisher;
    private ReleaseInfo? availableUpdate;
    private DateTimeOffset lastUpdateCheck;
    private bool checkingUpdates;
    private bool updating;
    private int refreshQueued;

    /// <summary>
    /// A missing Applications entry in the automatic update queue reads as false, so both this and
    /// the settings flag must be on.
    /// </summary>
    private static bool AutomaticApplicationsEnabled(AppState state)
        => state.Settings.AutomaticallyUpdateApplication
            && state.Maintenance.UpdateQueue.Automatic.GetValueOrDefault(MaintenanceUpdateDomain.Applications);

    private bool CanonicalAutomaticUpdateInstallation
    {
        get
        {
            // The installation counts as canonical only when the executable is at
            // LocalAppData\Programs\RENLAVO Backup\RENLAVO Backup.exe and the resolved store
            // folder is LocalAppData\RENLAVO Backup, compared without regard to case.
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return string.Equals(Environment.ProcessPath,
                    Path.Combine(local, "Programs", "RENLAVO Backup", "RENLAVO Backup.exe"),
                    StringComparison.OrdinalIgnoreCase)
                && string.Equals(Path.GetFullPath(engine.Store.DirectoryPath),
                    Path.Combine(local, "RENLAVO Backup"), StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Any one of these conditions blocks an automatic update, including the window simply being
    /// visible.
    /// </summary>
    private bool AutomaticUpdateUiBlocked =>
        Exiting || IsVisible || uiBusy || submittingNewJob || connectionAction != null || currentForm != null
        || NewJobEditor?.HasUnsavedChanges == true || MaintenancePage.IsActionInFlight
        || engine.ShutdownPending || engine.ShutdownStatus != null
        || MaintenanceAdministratorSetup.IsInProgress;

    /// <summary>
    /// The checks run in order and the first match wins, so a pending update is reported even when
    /// the connection is also in use. An empty string means the change is allowed, and a null id
    /// skips the in-use check.
    /// </summary>
    private string ConnectionBlockReason(string? id = null)
    {
        if (engine.UpdatePending)
            return "The update is waiting for active operations to finish.";
        if (engine.ShutdownPending)
            return "Cancel the shutdown countdown before changing connections.";
        if (id != null && engine.IsCloudConnectionInUse(id))
            return "Job pending. This connection is in use; wait for its operation to finish.";
        if (connectionAction != null)
            return "Connection setup is in progress.";
        return "";
    }

    private CloudRow ConnectionRow(CloudConnection connection)
    {
        bool inUse = engine.IsCloudConnectionInUse(connection.Id);
        bool connected = connection.ProtectedConfigPassword.Length > 0;
        // The first matching case sets the status. A job in use outranks "Connecting…", and a
        // quota error only shows for a connection that is connected and enabled.
        string status = inUse ? "Job pending"
            : connectionAction == connection.Id ? "Connecting…"
            : !connected ? "Not connected"
            : !connection.Enabled ? "Disabled"
            : quotas.TryGetValue(connection.Id, out var quota) ? quota.error
            : connection.Status;
        // The color is chosen from the untranslated status, so the red color depends on the exact
        // text "Check connection" before L.T is applied.
        string color = inUse ? "#9B790C"
            : !connected || !connection.Enabled ? "#727B89"
            : status == "Check connection" ? "#C34232"
            : "#25805B";
        return new CloudRow(connection.Id, connection.Name, connection.Provider, L.T(status), color, connection.Enabled)
        {
            BlockReason = L.T(ConnectionBlockReason(connection.Id)),
            IsConnected = connected,
            DashboardVisible = connected && connection.Enabled
                && !engine.Store.Read().Settings.HiddenCloudProviders.Contains(connection.Provider)
        };
    }

    /// <summary>
    /// The finally block refreshes the cards and window even when the engine rejects the change.
    /// Only InvalidOperationException becomes a notification; other exceptions still propagate
    /// after the refresh.
    /// </summary>
    private void SetCloudDashboardVisibility(string provider, bool visible)
    {
        try
        {
            engine.SetCloudDashboardVisibility(provider, visible);
        }
        catch (InvalidOperationException exception)
        {
            Notify(exception.Message, true);
        }
        finally
        {
            RefreshStorageCards();
            Refresh();
        }
    }

    private void CloudDashboardVisibility_Click(object sender, RoutedEventArgs e)
    {
        // An indeterminate checkbox (IsChecked null) is treated as hiding the provider.
        if (sender is CheckBox box && box.DataContext is CloudRow row)
            SetCloudDashboardVisibility(row.Provider, box.IsChecked == true);
    }

    private void ShowSettingsMessage(string message, bool error = false)
    {
        settingsMessage = message;
        settingsMessageIsError = error;
        RefreshConnectionControls();
    }

    private void RefreshConnectionControls()
    {
        string reason = ConnectionBlockReason();
        bool available = reason.Length == 0;
        bool viberEnabled = engine.Store.Read().Settings.Viber.Enabled;
        // Saving and connecting only need the block reason to be empty. Disable and test also need
        // Viber enabled; the plain & still gives a bool result.
        SavePreferencesButton.IsEnabled = ViberConnectButton.IsEnabled = available;
        ViberDisableButton.IsEnabled = ViberTestButton.IsEnabled = available & viberEnabled;
        foreach (Button button in new[] { SavePreferencesButton, ViberConnectButton, ViberDisableButton, ViberTestButton })
            ToolTipPolicy.SetHelpText(button, L.T(reason.Length > 0 ? reason
                : !viberEnabled && (button == ViberDisableButton || button == ViberTestButton)
                    ? "Connect and enable Viber first." : ""));
        // While an update or shutdown is pending, its block reason replaces any settings message
        // and is never styled as an error.
        string message = engine.UpdatePending || engine.ShutdownPending ? reason : settingsMessage;
        SettingsNotice.Visibility = message.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        SettingsNoticeText.Text = L.Message(message);
        bool error = settingsMessageIsError && !engine.UpdatePending && !engine.ShutdownPending;
        SettingsNotice.Background = (Brush)new BrushConverter().ConvertFromString(error ? "#FFF0E8" : "#E7F1FB")!;
        SettingsNotice.BorderBrush = SettingsNoticeText.Foreground =
            (Brush)new BrushConverter().ConvertFromString(error ? "#AD3026" : "#1E6095")!;
        // The cancel button is shown only while a cloud setup holds a cancellation source.
        CancelConnectionButton.Visibility = cloudSetupCancellation == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private async Task ExecuteConnection(string key, Func<Task> action, string message = "Working…")
    {
        // The open-form check is added only when no other reason applies, so engine reasons take
        // priority.
        string reason = ConnectionBlockReason(key);
        if (reason.Length == 0 && currentForm != null)
            reason = "Finish the open form before changing connections.";
        if (reason.Length > 0)
        {
            Notify(reason, true);
            return;
        }
        // connectionAction is set before the first await, so a second call that arrives while this
        // action runs is refused by ConnectionBlockReason.
        connectionAction = key;
        ShowSettingsMessage(message);
        SetOperationStatus(message);
        Refresh();
        try
        {
            await action();
        }
        catch (OperationCanceledException)
        {
            // When the window is exiting, notifications are suppressed so no UI is touched during
            // shutdown. A cancellation is reported as information, not as an error.
            if (!Exiting)
                Notify("Operation cancelled.", false);
        }
        catch (Exception exception)
        {
            if (!Exiting)
            {
                Notify(exception.Message, true);
                // Failures are also written to the store's activity record under the "Connection"
                // category.
                engine.Store.Record("", "RENLAVO Backup", "Connection", "Error", exception.Message);
            }
        }
        finally
        {
            // The finally block clears the key even when the action throws, otherwise every later
            // connection change would stay blocked.
            connectionAction = null;
            if (!Exiting)
            {
                RefreshStorageCards();
                Refresh();
            }
        }
    }

    private void CancelConnection_Click(object sender, RoutedEventArgs e)
        => CancelCloudSetup();

    private void CloseRestorePage()
    {
        // Setting restoreClosed before unsubscribing lets callbacks that were already queued see
        // that the page is closed and do nothing.
        restoreClosed = true;
        engine.RestoreCatalogChanged -= RestoreCatalog_Changed;
        CancelRestoreRead();
        restoreLifetime.Cancel();
        restoreLifetime.Dispose();
    }

    private void CancelRestoreRead()
    {
        // Incrementing the counters makes any awaiting navigation see a mismatch with its snapshot
        // and stop.
        restoreNavigation++;
        restoreListGeneration++;
        restoreRead?.Cancel();
    }

    private void RestoreCatalog_Changed()
    {
        // The catalog event may be raised off the UI thread. The page check runs inside the
        // dispatched callback, so it sees the page as it is when the callback runs.
        if (Dispatcher.HasShutdownStarted) return;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (page == "Restore" && !restoreClosed)
                BeginRestoreRefresh();
        }));
    }

    private void BeginRestoreRefresh()
        => restoreRefresh = RefreshRestoreLibraryAsync();

    private async Task WaitForRestoreRefreshAsync()
    {
        Task pending;
        do
        {
            // The loop repeats if a new refresh replaced restoreRefresh while waiting, so callers
            // continue only after the latest refresh.
            pending = restoreRefresh;
            await pending;
        } while (pending != restoreRefresh);
    }

    internal async Task SelectRestoreFolderAsync(string jobId, string path)
    {
        await WaitForRestoreRefreshAsync();
        if (page != "Restore" || !restoreJobs.ContainsKey(jobId))
            return;
        // If another selection, a search or a cancel bumps restoreNavigation while the folder is
        // revealed, this selection is dropped.
        int navigation = ++restoreNavigation;
        if (!await RevealRestoreFolderAsync(jobId, path, navigation) || navigation != restoreNavigation)
            return;
        await OpenRestoreFolderAsync(jobId, path);
    }

    private async Task OpenRestoreFolderAsync(string jobId, string path)
    {
        // Opening a folder resets paging and clears any search, so the load lists folder contents
        // from the first entry.
        restoreJobId = jobId;
        restoreFolder = path;
        restoreOffset = 0;
        restoreQuery = "";
        SearchText.Text = "";
        await LoadRestoreRowsAsync();
    }

    internal async Task SearchRestoreAsync()
    {
        await WaitForRestoreRefreshAsync();
        if (page != "Restore")
            return;
        // Bumping the counter abandons any folder selection still awaiting its reveal.
        restoreNavigation++;
        restoreQuery = SearchText.Text.Trim();
        restoreOffset = 0;
        await LoadRestoreRowsAsync();
    }

    private async Task LoadRestoreRowsAsync()
    {
        // The previous read is cancelled before a new source is created. The using declaration
        // disposes this source when the method ends.
        restoreRead?.Cancel();
        using CancellationTokenSource read = new();
        restoreRead = read;
        CancellationToken token = read.Token;
        // Fields are copied into locals so the worker-thread query uses stable values even if the
        // user navigates meanwhile.
        bool searching = restoreQuery.Length > 0;
        bool allBackups = searching && RestoreAllBackups.IsChecked == true;
        string query = restoreQuery;
        string folder = restoreFolder;
        int offset = restoreOffset;
        bool hasJob = restoreJobs.TryGetValue(restoreJobId ?? "", out RestoreLibraryJob? selected);
        // "All backups" applies only to searches. Browsing uses only the selected job, and only
        // jobs that have a catalog are queried.
        RestoreLibraryJob[] jobs = allBackups ? restoreJobs.Values.ToArray() : hasJob ? [selected!] : [];
        BackupJob[] indexed = jobs.Where(item => item.Catalog != null).Select(item => item.Job).ToArray();
        // For a folder such as "/Docs/Reports" the title becomes "Reports". The root folder shows
        // the job name instead.
        string title = folder != "/"
            ? folder.Substring(folder.LastIndexOf('/') + 1)
            : selected?.Job.Name ?? L.T("Saved versions");
        FilesGrid.ItemsSource = null;
        RestoreOriginColumn.Visibility = searching ? Visibility.Visible : Visibility.Collapsed;
        RestoreReturn.Visibility = searching ? Visibility.Visible : Visibility.Collapsed;
        RestoreHeading.Text = searching ? L.T("Search results") : title;
        RestoreLocation.Text = searching
            ? (allBackups ? L.T("All backups") : selected?.Job.Name) + "   /   " + query
            : folder == "/" ? L.T("Backup folders")
            : selected?.Job.Name + "   /   " + folder.TrimStart('/').Replace("/", "  /  ");
        RestoreEmptyFiles.Visibility = Visibility.Collapsed;
        RestorePrevious.IsEnabled = RestoreNext.IsEnabled = false;
        RestorePageLabel.Text = "";
        UpdateRestoreNotice();
        UpdateRestoreSelection();
        try
        {
            IReadOnlyList<RestoreCatalogEntry> entries = await Task.Run<IReadOnlyList<RestoreCatalogEntry>>(() =>
            {
                if (indexed.Length == 0)
                    return Array.Empty<RestoreCatalogEntry>();
                return searching
                    ? restoreCatalog.Search(indexed, query, offset, RestorePageSize + 1, token)
                    : restoreCatalog.Entries(indexed[0], folder, offset, RestorePageSize + 1, token);
            }, token);
            // Results that arrive after cancellation, after the page is closed, or after leaving
            // the Restore page are discarded.
            if (token.IsCancellationRequested || restoreClosed || page != "Restore")
                return;
            // With offset 200 and 201 entries returned, 200 rows are shown, Next is enabled and
            // the label reads "Items 201–400".
            RestoreVersionRow[] rows = entries.Take(RestorePageSize)
                .Select(entry => new RestoreVersionRow(entry, RestoreCheckState(entry, false), !IsInherited(entry)))
                .ToArray();
            FilesGrid.ItemsSource = rows;
            RestoreNext.IsEnabled = entries.Count > RestorePageSize;
            RestorePrevious.IsEnabled = offset > 0;
            Visibility paging = RestoreNext.IsEnabled || RestorePrevious.IsEnabled
                ? Visibility.Visible : Visibility.Collapsed;
            RestoreNext.Visibility = RestorePrevious.Visibility = paging;
            RestoreEmptyFiles.Visibility = rows.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            RestoreEmptyFiles.Text = !hasJob ? L.T("Select a backup to browse its saved files.")
                : indexed.Length == 0 ? L.T("No local catalog is available yet.")
                : searching ? L.T("No matching file versions.")
                : L.T("This folder has no saved items.");
            string label = rows.Length == 0 ? ""
                : paging == Visibility.Visible ? L.F("Items {0}–{1}", offset + 1, offset + rows.Length)
                : L.F("{0} items", rows.Length);
            // When browsing, the catalog's update time is appended to the label. Empty parts are
            // dropped, so no separator dangles.
            if (!searching && selected?.Catalog is { } catalog)
                label = string.Join("   ·   ", new[]
                {
                    label,
                    L.F("Catalog updated {0}", catalog.Updated.ToLocalTime().ToString("g"))
                }.Where(value => value.Length != 0));
            RestorePageLabel.Text = label;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Errors are shown only if this read was not cancelled, so a superseded read stays
            // silent.
            if (!token.IsCancellationRequested)
                ShowRestoreFeedback(L.Message(exception.Message), true);
        }
        finally
        {
            // restoreRead is cleared only when it still refers to this read, because a newer call
            // may already have replaced it.
            if (restoreRead == read)
                restoreRead = null;
        }
    }
}
