/*
 * Drives the dashboard side of the main window. Refresh reads one state snapshot from the engine
 * store and rebuilds the job grid, activity list, pause button, Viber badge, cloud rows, storage
 * cards and, when shown, the maintenance page. Notify records a UI message, sends it to the
 * current page's feedback area and then calls Refresh. Execute lets only one user operation run at
 * a time through the shared uiBusy flag. The job buttons find their job id from the row's
 * DataContext and call the engine, mostly through Execute and ShowForm, which shows one modal form
 * at a time.
 */
using System.Diagnostics;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using WpfImage = System.Windows.Controls.Image;
using System.Windows.Forms;
using RENLAVO.Backup.Core;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using NotifyMenu = System.Windows.Forms.ContextMenuStrip;
using Path = System.IO.Path;
using WinRegistry = Microsoft.Win32.Registry;
using WinRegistryKey = Microsoft.Win32.RegistryKey;

namespace RENLAVO.Backup.App;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds every dashboard view from a single Store.Read snapshot. The out value read is
    /// passed on to the maintenance page. Notify, Execute, CreateNewJob and Navigate all call this
    /// after a change.
    /// </summary>
    void Refresh()
    {
        // Returns at once while the window is exiting. The single snapshot and the single now
        // value keep every job row consistent with the others.
        if (Exiting) return; long read; var state = engine.Store.Read(out read); var now = DateTimeOffset.UtcNow;
        JobsGrid.ItemsSource = state.Jobs.Select(job => CreateJobRow(job, state, now)).ToArray();
        // The scroll bar turns on only past nine jobs. New jobs are blocked while an update or an
        // automatic shutdown is pending.
        EmptyJobs.Visibility = state.Jobs.Count == 0 ? Visibility.Visible : Visibility.Collapsed; JobsScroll.VerticalScrollBarVisibility = state.Jobs.Count > 9 ? System.Windows.Controls.ScrollBarVisibility.Auto : System.Windows.Controls.ScrollBarVisibility.Disabled; NewJobButton.IsEnabled = !engine.UpdatePending && !engine.ShutdownPending;
        // Merges stored activity with the in-memory uiMessages, sorts newest first and keeps 100.
        // For example, 80 stored entries plus 30 UI messages show only the 100 newest, and the 10
        // oldest drop out.
        ActivityList.ItemsSource = state.Activity.Concat(uiMessages).OrderByDescending(a => a.Time).Take(100).Select(a => new { Time = a.Time.ToLocalTime().ToString("g"), Job = a.JobName, Module = L.Message(a.Operation), State = L.Message(a.Outcome), Message = L.Message(a.Message) }).ToArray();
        PauseButton.Content = L.T(state.Settings.Paused ? "Resume schedule" : "Pause schedule"); PauseButton.Tag = state.Settings.Paused;
        ToolTipPolicy.SetHelpText(PauseButton, L.T(state.Settings.Paused ? "Automatic starts are paused. Run / Resume still starts a job manually." : "Pause automatic starts. Active jobs continue; automatic shutdown is cancelled."));
        RefreshShutdownButton();
        // A failed delivery is found by an ordinal prefix match on the last status text. That
        // match, together with Enabled, picks one of three states: disabled, needs attention or
        // connected.
        var deliveryFailed = state.Settings.Viber.LastDeliveryStatus.StartsWith("Delivery failed", StringComparison.Ordinal);
        var viberColor = !state.Settings.Viber.Enabled ? "#727B89" : deliveryFailed ? "#C34232" : "#25805B";
        ViberStatus.Text = (!state.Settings.Viber.Enabled ? "○  " : deliveryFailed ? "!  " : "✓  ") + L.T(!state.Settings.Viber.Enabled ? "Disabled" : deliveryFailed ? "Attention required" : "Connected"); ViberBadge.Background = ViberStatusPanel.BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(viberColor); ViberStatusPanel.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(!state.Settings.Viber.Enabled ? "#F1F3F7" : deliveryFailed ? "#FFF0E8" : "#E7F4EC"); ViberDetail.Text = L.Message(state.Settings.Viber.LastDeliveryStatus);
        ToolTipPolicy.SetHelpText(ViberStatus, ViberDetail.Text);
        // Each saved connection becomes a row. Each provider that has no connection at all gets a
        // "setup-" placeholder row, so every known provider shows up in the grid.
        var cloudRows = state.CloudConnections.Select(ConnectionRow).ToList();
        foreach (var provider in CloudProviders.All)
        {
            if (state.CloudConnections.Any(connection => connection.Provider == provider.Id)) continue;
            cloudRows.Add(new CloudRow("setup-" + provider.Id, provider.Name, provider.Id, L.T("Not connected"), "#727B89", false) { BlockReason = L.T(ConnectionBlockReason(null)), DashboardVisible = !state.Settings.HiddenCloudProviders.Contains(provider.Id) });
        }
        // Groups rows in CloudProviders.All order. Within a provider, the rank is 0 for connected
        // and enabled, 1 for configured and 2 for the rest. OrderBy is stable, so rows with the
        // same rank keep their original order.
        CloudGrid.ItemsSource = CloudProviders.All.SelectMany(provider => cloudRows.Where(row => row.Provider == provider.Id).OrderBy(row => row.IsConnected && row.Enabled ? 0 : row.IsConfigured ? 1 : 2)).ToList();
        ApplyStorageCards(state); RefreshConnectionControls();
        if (page == "Maintenance")
        {
            // The maintenance page refreshes only while the window is visible, in an isolated
            // test, or when Navigate forces it.
            if (IsVisible || isolatedTest || forceMaintenanceRefresh)
                MaintenancePage?.Refresh(state, read, availableUpdate?.Version,
                    driveAvailability.IsAvailable, forceMaintenanceRefresh);
        }
        // Starts an automatic update check on every refresh and does not await it.
        _ = TryAutomaticApplicationUpdateAsync(state);
    }

    /// <summary>
    /// The in-memory message list keeps at most 50 entries, dropping the oldest first. The message
    /// is also copied to the feedback area of whichever page is open.
    /// </summary>
    public void Notify(string message, bool error = false)
    {
        uiMessages.Add(new ActivityEntry(DateTimeOffset.Now, "", "RENLAVO Backup", "Application", error ? "Error" : "Info", message)); if (uiMessages.Count > 50) uiMessages.RemoveAt(0);
        if (page == "NewJob" && NewJobEditor != null) NewJobEditor.ValidationMessage.Text = L.Message(message);
        if (page == "Restore") ShowRestoreFeedback(L.Message(message), error);
        if (page == "Settings" || connectionAction != null) ShowSettingsMessage(message, error);
        Refresh();
    }
    /// <summary>
    /// Runs action as the one active UI operation. If another operation, a connection setup or an
    /// update is pending, it reports the first matching reason and returns without running action.
    /// </summary>
    async Task Execute(Func<Task> action, string message = "Working…")
    {
        if (uiBusy || connectionAction != null || engine.UpdatePending)
        {
            Notify(engine.UpdatePending ? "The update is waiting for active operations to finish." : connectionAction != null ? "Connection setup is in progress." : "An operation is already running.", true); return;
        }
        // Set before the status and the await, so a second click that arrives during the await
        // hits the busy check above.
        uiBusy = true;
        SetOperationStatus(message);
        try
        {
            await action();
        }
        catch (OperationCanceledException)
        {
            if (!Exiting) Notify("Operation cancelled.", false);
        }
        catch (Exception caught)
        {
            // Errors are not shown during shutdown. FormatException and OverflowException become
            // one generic input message, and every other message is also written to the store's
            // activity log.
            if (!Exiting)
            {
                Notify(caught is FormatException or OverflowException ? "Enter valid numbers for the selected settings." : caught.Message, true); engine.Store.Record("", "RENLAVO Backup", "Operation", "Error", caught.Message);
            }
        }
        finally { uiBusy = false; if (!Exiting) Refresh(); }
    }
    /// <summary>
    /// Maps internal page keys to localized titles. Any unknown key falls back to the dashboard
    /// title.
    /// </summary>
    static string PageName(string name) => L.T(name switch { "Restore" => "Versions & restore", "Settings" => "Settings", "NewJob" => "New backup job", "Maintenance" => "Maintenance", _ => "Backup Dashboard" });
    internal void Navigate(string name)
    {
        // Opening the job editor cancels a pending automatic shutdown.
        if (name == "NewJob") engine.CancelShutdown();
        page = name;
        // The nav button whose string Tag equals the page key gets the highlight background, and
        // all others become transparent.
        if (page == "NewJob") OpenJobPage(); foreach (var button in new[] { OverviewNav, NewJobNav, RestoreNav, MaintenanceNav, SettingsNav }) button.Background = (string)button.Tag == page ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(61, 76, 95)) : System.Windows.Media.Brushes.Transparent;
        OverviewPage.Visibility = page == "Overview" ? Visibility.Visible : Visibility.Collapsed; RestorePage.Visibility = page == "Restore" ? Visibility.Visible : Visibility.Collapsed; SettingsPage.Visibility = page == "Settings" ? Visibility.Visible : Visibility.Collapsed; NewJobPage.Visibility = page == "NewJob" ? Visibility.Visible : Visibility.Collapsed;
        MaintenanceHost.Visibility = page == "Maintenance" ? Visibility.Visible : Visibility.Collapsed;
        if (page == "Maintenance")
        {
            // The flag lets Refresh update the maintenance page even when the window is not
            // visible. The finally block resets it even if Refresh throws.
            forceMaintenanceRefresh = true;
            try { Refresh(); } finally { forceMaintenanceRefresh = false; }
        }
        if (page == "Maintenance" && !Exiting) _ = engine.RefreshMaintenanceInstalledVersionsAsync(maintenanceVersionCheckCancellation.Token);
        // The settings page reloads its fields and refreshes the view. Other pages rely on the
        // refresh done elsewhere.
        PageTitle.Text = PageName(page); if (page == "Settings") { LoadSettings(); Refresh(); }
        // Leaving the restore page stops any restore read still running.
        if (page == "Restore") { BeginRestoreRefresh(); } else { CancelRestoreRead(); return; } }
    private void Navigate_Click(object sender, RoutedEventArgs e) => Navigate((string)((System.Windows.Controls.Button)sender).Tag!);

    /// <summary>
    /// Reads the job id from the clicked element's JobRow DataContext. The thrown exception is
    /// caught and passed to Notify by each handler or by Execute.
    /// </summary>
    static string ButtonJob(object sender) { var id = ((sender as System.Windows.FrameworkElement)?.DataContext as JobRow)?.Id; if (id == null) throw new InvalidOperationException("Choose a job action."); return id; }
    /// <summary>
    /// DueAt equal to MaxValue means no scheduled time. In DriveAvailable mode it shows the drive
    /// text, otherwise manual. A time in the past or now shows "Due now", and a future time shows
    /// local time.
    /// </summary>
    static string NextRun(BackupJob job) => job.Schedule?.Mode == "DriveAvailable" && job.DueAt == DateTimeOffset.MaxValue ? L.T("When drive is available") : job.DueAt == DateTimeOffset.MaxValue ? L.T("Run manually") : job.DueAt <= DateTimeOffset.UtcNow ? L.T("Due now") : job.DueAt.ToLocalTime().ToString("g");
    /// <summary>
    /// Flips the stored Paused flag and writes the whole settings object back through the engine.
    /// </summary>
    void Pause_Click(object sender, RoutedEventArgs e) { var settings = engine.Store.Read().Settings; settings.Paused = !settings.Paused; engine.UpdateSettings(settings); }
    internal async Task<bool> ShowForm(FormDialog form)
    {
        // Only one form can be open. A second request returns false without showing anything, and
        // callers treat that as cancelled.
        if (currentForm != null) return false;
        currentForm = form; FormHost.Content = form; FormPanel.Visibility = Visibility.Visible;
        // The finally block clears the host even when awaiting the result throws, so the next form
        // is not blocked.
        try { return await form.Result; }
        finally { FormPanel.Visibility = Visibility.Collapsed; FormHost.Content = null; currentForm = null; }
    }
    void NewJob_Click(object sender, RoutedEventArgs e) => Navigate("NewJob");
    /// <summary>
    /// Creates the editor once and keeps it across visits, so a half-filled draft survives
    /// navigation. Every visit pushes the latest connections, quotas and Viber settings into it.
    /// </summary>
    void OpenJobPage()
    {
        if (NewJobEditor == null)
        {
            NewJobEditor = new JobEditorView(engine.Store.Read().CloudConnections);
            NewJobHost.Content = NewJobEditor;
            NewJobEditor.Complete += async created =>
            {
                // On cancel, the editor is thrown away and a fresh one is built by calling this
                // method again.
                if (created) await CreateNewJob();
                else { NewJobEditor?.Detach(); NewJobEditor = null; NewJobHost.Content = null; OpenJobPage(); }
            };
        }
        var latestState = engine.Store.Read(); NewJobEditor.UpdateConnections(latestState.CloudConnections); NewJobEditor.UpdateCloudCapacity(quotas); NewJobEditor.Options.SetViberSettings(latestState.Settings.Viber);
    }
    async Task CreateNewJob()
    {
        // Guards against a second submit while one is still being saved. The local editor stays
        // valid after NewJobEditor is cleared on success.
        if (submittingNewJob) return;
        var editor = NewJobEditor; var draft = editor?.Draft; if (editor == null || draft == null) return;
        submittingNewJob = true; editor.IsEnabled = false;
        try
        {
            if (engine.UpdatePending) throw new InvalidOperationException("The update is waiting for active operations to finish.");
            // RecoverySent is set only after a successful send. If saving later fails and the user
            // retries, the key is not sent a second time.
            if (draft.SendRecoveryKeyToViber && !editor.Options.RecoverySent)
            {
                editor.ValidationMessage.Text = L.T("Sending recovery key to Viber…");
                await RecoveryKeyDelivery.SendAsync(engine.Store.Read().Settings.Viber, draft.Name, draft.Password, recoveryPublisher, CancellationToken.None);
                editor.Options.MarkRecoverySent();
            }
            editor.ValidationMessage.Text = L.T("Saving this job to the queue…");
            // The editor's SubmissionId is passed as requestId on both queue paths.
            var submissionId = editor.SubmissionId;
            // A non-empty connection id sends the draft to the cloud queue. Otherwise the local
            // queue call is used.
            if (draft.CloudConnectionId.Length > 0)
                await Task.Run(() => engine.QueueCloudJobAsync(draft.Name, draft.Sources, draft.CloudConnectionId, draft.Destination, draft.Password,
                    draft.IntervalMinutes, draft.MaximumFileBytes, draft.MaximumSnapshotBytes, draft.UseVss, draft.Excludes, CancellationToken.None,
                    schedule: draft.Schedule, runImmediately: draft.RunImmediately, maximumStorageBytes: draft.MaximumStorageBytes,
                    retention: draft.Retention, storageBudgetMode: draft.StorageBudgetMode, secondaryFrequency: draft.SecondaryFrequency,
                    requestId: submissionId));
            else
                await Task.Run(() => engine.QueueJobAsync(draft.Name, draft.Sources, draft.Destination, draft.Password, 24, draft.Retention, draft.UseVss, draft.Excludes, CancellationToken.None,
                    intervalMinutes: draft.IntervalMinutes, maximumFileBytes: draft.MaximumFileBytes, maximumSnapshotBytes: draft.MaximumSnapshotBytes,
                    schedule: draft.Schedule, runImmediately: draft.RunImmediately, maximumStorageBytes: draft.MaximumStorageBytes,
                    storageBudgetMode: draft.StorageBudgetMode, secondaryFrequency: draft.SecondaryFrequency, requestId: submissionId));
            // The draft is cleared and the editor dropped only after queueing succeeds. On failure
            // the draft stays for correction.
            editor.ClearSubmittedDraft(); editor.Detach(); NewJobEditor = null; NewJobHost.Content = null; Navigate("Overview");
            Notify("Backup job saved. Repository setup and backups run in queue order.");
        }
        catch (OperationCanceledException)
        {
            if (!Exiting) editor.ValidationMessage.Text = L.T("Operation cancelled.");
        }
        catch (Exception caught)
        {
            if (!Exiting)
            {
                // Errors are shown in red inside the editor rather than in the activity list.
                editor.ValidationMessage.Text = L.Message(caught is FormatException or OverflowException ? "Enter valid numbers for the selected settings." : caught.Message);
                editor.ValidationMessage.Foreground = System.Windows.Media.Brushes.Firebrick;
            }
        }
        finally { submittingNewJob = false; editor.IsEnabled = true; if (!Exiting) Refresh(); }
    }
    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        // Resumes the job first. A backup starts only when both the engine and the UI are idle, so
        // otherwise the click only resumes the job.
        try { var id = ButtonJob(sender); engine.ResumeJob(id); if (!engine.IsBusy && !uiBusy) await Execute(() => Task.Run(() => engine.RunBackupAsync(id))); }
        catch (Exception caught) { Notify(caught.Message, true); }
    }
    /// <summary>
    /// Pause and stop call the engine directly, without the Execute gate, so they still work while
    /// another operation runs.
    /// </summary>
    private void PauseJob_Click(object sender, RoutedEventArgs e) { try { engine.PauseJob(ButtonJob(sender)); } catch (Exception caught) { Notify(caught.Message, true); } }
    private void StopJob_Click(object sender, RoutedEventArgs e) { try { engine.StopJob(ButtonJob(sender)); } catch (Exception caught) { Notify(caught.Message, true); } }
    private async void Verify_Click(object sender, RoutedEventArgs e) => await Execute(async () => { var id = ButtonJob(sender); await Task.Run(() => engine.VerifyAsync(id, false, CancellationToken.None)); Notify("Repository structure verified."); }, "Checking repository structure and snapshot references.");
    /// <summary>
    /// Reads the current Enabled value fresh from the store and flips it. Single throws if the job
    /// has gone, and Execute reports that.
    /// </summary>
    private async void Enable_Click(object sender, RoutedEventArgs e) => await Execute(() => { var id = ButtonJob(sender); var job = engine.Store.Read().Jobs.Single(j => j.Id == id); engine.SetEnabled(id, !job.Enabled); return Task.CompletedTask; });
    private async void Policy_Click(object sender, RoutedEventArgs e)
    {
        // The editable path runs only when the UI is idle and the sources can be changed. The lock
        // flags come from the engine. All dialog values, including the WPF checkbox, are read on
        // the UI thread before the engine call moves to Task.Run. A sources-only save skips the
        // options change and the icon update.
        if (!uiBusy && engine.CanEditJobSources(ButtonJob(sender))) { await Execute(async () => { var id = ButtonJob(sender); var form = new PolicyDialog(engine.GetJobForEditing(id), !engine.CanEditJobSources(id), engine.GetJobSourcePaths(id), !engine.CanEditJobSettings(id)) {
                SaveRequested = async edited => { if (edited.SourcesOnly) { var paths = edited.ChangedSourcePaths; var patterns = edited.Excludes; await Task.Run(() => engine.ChangeJobSources(id, paths, patterns)); return; } var schedule = edited.Schedule; var policy = edited.Policy; var maximumFileBytes = edited.MaximumFileBytes; var maximumStorageBytes = edited.MaximumStorageBytes; var excludes = edited.Excludes; var useVss = edited.Options.UseVss.IsChecked == true; var budget = edited.Options.StorageBudgetMode; var secondary = edited.Options.ReadSecondaryFrequency(); var sources = edited.ChangedSourcePaths; await Task.Run(() => engine.ChangeJobOptions(id, schedule, policy, maximumFileBytes, maximumStorageBytes, excludes, useVss, budget, secondary, sources)); engine.SetJobIcon(id, edited.Icon); } }; if (await ShowForm(form)) Notify("Settings saved."); if (form.PreviewRequested) { var plan = await Task.Run(() => engine.PreviewRetentionAsync(id, CancellationToken.None)); await ShowForm(new TextDialog("Retention plan", plan)); } });
        // After the dialog closes, a retention preview request computes the plan and shows it in a
        // second form.
        return; }
        try
        {
            // The fallback opens with the sources flag set to true, outside Execute, with no
            // SaveRequested handler attached, so it can open while another operation is busy.
            var id = ButtonJob(sender); await ShowForm(new PolicyDialog(engine.GetJobForEditing(id), true, engine.GetJobSourcePaths(id), false));
        }
        catch (Exception caught) { Notify(caught.Message, true); }
    }
    private async void Recover_Click(object sender, RoutedEventArgs e)
    {
        // The recovery dialog is shown outside Execute. The busy gate applies only once the user
        // confirms.
        var form = new RecoveryDialog(engine.Store.Read().CloudConnections); if (!await ShowForm(form)) return;
        await Execute(() => RecoverRepositoryAsync(form));
    }
    private async void DeleteJob_Click(object sender, RoutedEventArgs e)
    {
        await Execute(async () =>
        {
            var id = ButtonJob(sender);
            var job = engine.Store.Read().Jobs.Single(observed => observed.Id == id);
            var choice = new JobDeletionChoiceDialog(job);
            if (!await ShowForm(choice)) return;
            // Preparing the deletion returns a plan whose token ties the confirmation to this one
            // request.
            var plan = await Task.Run(() => engine.PrepareJobDeletionAsync(id, choice.DeleteBackupData, CancellationToken.None));
            try
            {
                var confirmation = new JobDeletionConfirmationDialog(plan);
                // The confirmation carries the typed name and the data-loss acknowledgement that
                // the engine checks when deleting.
                if (!await ShowForm(confirmation)) return;
                await Task.Run(() => engine.DeleteJobAsync(plan.Token, confirmation.ConfirmationName, confirmation.DataLossAcknowledged, CancellationToken.None));
                Notify(plan.DeleteBackupData ? "Job and its backup repository deleted." : "Job removed. Existing backup data was retained.");
                // Refreshes restore data so deleted repositories disappear from the restore page.
                BeginRestoreRefresh();
            }
            finally { engine.CancelJobDeletion(plan.Token); }
        });
    }
    void RefreshStorageCards() { ApplyStorageCards(engine.Store.Read()); NewJobEditor?.UpdateCloudCapacity(quotas); }
    /// <summary>
    /// Starts from the drive cards and adds one card per cloud connection whose provider is not
    /// hidden. A connection counts as configured when its protected config password is non-empty.
    /// </summary>
    void ApplyStorageCards(AppState state)
    {
        var now = DateTimeOffset.UtcNow;
        var items = driveAvailability.ForDashboard(state, now);
        foreach (var connection in state.CloudConnections.Where(connection => !state.Settings.HiddenCloudProviders.Contains(connection.Provider)))
        {
            var quota = quotas.GetValueOrDefault(connection.Id);
            var owners = state.Jobs.Where(job => job.Enabled && job.CloudConnectionId == connection.Id).ToArray();
            // Lists enabled jobs on this connection, for example "Docs: <size> + reserve · Photos:
            // <size>". The reserve marker appears only when a storage limit is set.
            var usage = string.Join(" · ", owners.Select(job => $"{job.Name}: {Bytes(job.StoredBytes)}{(job.MaximumStorageBytes == 0 ? "" : " + reserve")}"));
            bool configured = connection.ProtectedConfigPassword.Length > 0;
            // Status is "Not connected" when unconfigured. When enabled, it is the quota error or
            // "Connected", and otherwise "Disabled". Capacity appears only when configured.
            items.Add(new StorageItem(connection.Name, "Cloud", CloudProviders.Get(connection.Provider).Name, !configured ? "Not connected" : connection.Enabled ? quota.error ?? "Connected" : "Disabled", configured ? quota.quota?.Free : null, configured ? quota.quota?.Total : null, usage, false) { CloudProvider = connection.Provider, CanHide = !configured || !connection.Enabled, CloudActive = configured && connection.Enabled });
        }
        foreach (var provider in CloudProviders.All)
        {
            // Providers with no connection and not hidden get a setup card.
            if (state.CloudConnections.Any(connection => connection.Provider == provider.Id) || state.Settings.HiddenCloudProviders.Contains(provider.Id)) continue;
            items.Add(new StorageItem(provider.Name, "Cloud", L.T("Set up in Settings"), "Not connected", null, null, "", false) { UnconfiguredProvider = provider.Id, CloudProvider = provider.Id });
        }
        // The dashboard shows at most ten cards.
        items = items.Take(10).ToList();
        // Rebinds only when the items differ or the language changed, so unchanged cards are not
        // rebuilt on every refresh.
        if (StorageCards.ItemsSource is not List<StorageItem> old || !items.SequenceEqual(old) || storageCardLanguage != L.Language)
        {
            storageCardLanguage = L.Language;
            StorageCards.ItemsSource = items;
        }
    }
    void HideCloud_Click(object sender, RoutedEventArgs e)
    {
        // Acts only on storage cards that carry a provider id.
        if (((System.Windows.Controls.Button)sender).DataContext is StorageItem { CloudProvider: { } provider })
            SetCloudDashboardVisibility(provider, false);
    }
    /// <summary>
    /// Rereads storage capacity through the Execute gate, passing true to RefreshStorage.
    /// </summary>
    private async void RefreshDrives_Click(object sender, RoutedEventArgs e) => await Execute(() => RefreshStorage(true), "Reading storage capacity…");
}
