/*
 * Settings-page half of the main window: it copies stored settings into the controls and back,
 * connects, tests and disables Viber notifications, manages cloud connections and drives update
 * checks and installation. Stored data is always read through engine.Store; most button actions
 * run inside ExecuteConnection with a key and a busy message. The loadingSettings flag must be set
 * while controls are filled, so change handlers ignore the programmatic changes. The updating,
 * checkingUpdates and availableUpdate fields are shared between the update timer path and the
 * update button, so only one check or install runs at a time.
 */
using System.IO;
using System.Net.Http;
using System.Runtime;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using RENLAVO.Backup.Core;

namespace RENLAVO.Backup.App;

public partial class MainWindow : Window
{
    void PopulateNotificationChoices()
    {
        // Current choices are captured before the lists are rebuilt and reapplied afterwards; an
        // index of -1 (nothing chosen yet) becomes the first entry.
        var messageChoice = MessageType.SelectedIndex;
        var frequencyChoice = MessageFrequency.SelectedIndex; var hourChoice = MessageHour.SelectedIndex;
        MessageType.ItemsSource = new[] { L.T("Issues only"), L.T("Summary and issues") };
        MessageType.SelectedIndex = Math.Max(0, messageChoice);
        MessageFrequency.ItemsSource = new[]
        {
            L.T("Daily"),
            L.T("Every 3 days"),
            L.T("Weekly")
        };
        MessageFrequency.SelectedIndex = Math.Max(0, frequencyChoice);
        // Entry i is hour i, from "00:00" to "23:00", so an index is the same number as the hour;
        // an unset hour falls back to 18, which is "18:00".
        MessageHour.ItemsSource = Enumerable.Range(0, 24).Select(h => $"{h:00}:00").ToArray();
        MessageHour.SelectedIndex = hourChoice < 0 ? 18 : hourChoice;
    }
    void LoadSettings()
    {
        // Set before any control changes so Webhook_Changed returns early; finally clears it even
        // if reading the store throws.
        loadingSettings = true;
        try
        {
            var settings = engine.Store.Read().Settings;
            DeferActive.IsChecked = settings.DeferWhileActive;
            DeferBattery.IsEnabled = new WindowsActivity().HasBattery;
            // Stays unchecked on a machine without a battery, whatever is stored.
            DeferBattery.IsChecked = DeferBattery.IsEnabled && settings.DeferOnBattery;
            BatteryHint.Text = DeferBattery.IsEnabled ? "" : L.T("No battery detected · this desktop runs on AC power.");
            StartAtLogin.IsChecked = settings.StartBackgroundAtLogin;
            OpenAtLogin.IsChecked = settings.OpenDashboardAtLogin;
            // The list entries must exist before the stored indices below are applied.
            OpenAtLogin.IsEnabled = !isolatedTest && settings.StartBackgroundAtLogin; PopulateNotificationChoices();
            MessageType.SelectedIndex = settings.Viber.DailySummary ? 1 : 0;
            // Any stored interval of 7 or more shows as Weekly and 3 to 6 as every 3 days; for
            // example 5 shows index 1 and is saved back as 3 on the next connect.
            MessageFrequency.SelectedIndex = settings.Viber.IntervalDays >= 7 ? 2 : settings.Viber.IntervalDays >= 3 ? 1 : 0;
            MessageHour.SelectedIndex = settings.Viber.SummaryHour;
            // The custom URL is kept here so toggling the radio buttons can restore it without
            // rereading the store.
            customWebhook = settings.Viber.UseCustomWebhook ? settings.Viber.WebhookUrl : "";
            CustomWebhook.IsChecked = settings.Viber.UseCustomWebhook;
            DdWebhook.IsChecked = !settings.Viber.UseCustomWebhook;
            WebhookUrl.Text = customWebhook;
            WebhookUrl.Visibility = settings.Viber.UseCustomWebhook ? Visibility.Visible : Visibility.Collapsed;
            ViberConsent.IsChecked = settings.Viber.Enabled;
        }
        finally { loadingSettings = false; }
    }
    void Webhook_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        // WebhookUrl is tested for null because the handler can fire before the text box exists.
        if (loadingSettings || WebhookUrl == null) { return; }
        // Switching to the default webhook stashes the typed URL in customWebhook before clearing
        // the box; choosing custom again puts it back.
        if (DdWebhook.IsChecked == true) { customWebhook = WebhookUrl.Text; WebhookUrl.Clear(); WebhookUrl.Visibility = Visibility.Collapsed; }
        else { WebhookUrl.Text = customWebhook; WebhookUrl.Visibility = Visibility.Visible; }
    }
    void Startup_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        if (OpenAtLogin != null)
        {
            // Opening the dashboard at login depends on background start, so clearing that box
            // also clears and locks this one.
            OpenAtLogin.IsEnabled = !isolatedTest && StartAtLogin.IsChecked == true;
            if (StartAtLogin.IsChecked != true) { OpenAtLogin.IsChecked = false; }
        }
    }
    async void SaveSettings_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        await ExecuteConnection("settings", () =>
        {
            // Only the startup and deferral fields are overwritten; the Viber block read here is
            // written back unchanged.
            var settings = engine.Store.Read().Settings;
            settings.AutomaticPerformance = true;
            settings.DeferWhileActive = DeferActive.IsChecked == true;
            settings.DeferOnBattery = DeferBattery.IsEnabled && DeferBattery.IsChecked == true;
            settings.StartBackgroundAtLogin = StartAtLogin.IsChecked == true;
            settings.OpenDashboardAtLogin = settings.StartBackgroundAtLogin && OpenAtLogin.IsChecked == true; settings.StartupConfigured = true;
            // Registration comes before UpdateSettings, so if Apply throws the new values are not
            // stored.
            if (!isolatedTest) { StartupRegistration.Apply(settings); }
            engine.UpdateSettings(settings);
            Notify("Settings saved.", false);
            return Task.CompletedTask;
        }, "Working…");
    }
    async void ConnectViber_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        await ExecuteConnection("viber", async () =>
        {
            if (ViberConsent.IsChecked != true) { throw new InvalidOperationException("Enable Viber notifications before connecting."); }
            var saved = engine.Store.Read().Settings.Viber;
            // A newly typed token takes priority; otherwise the stored protected token is
            // unprotected, and with neither an empty token is sent.
            var token = ViberToken.Password.Length > 0 ? ViberToken.Password : saved.ProtectedToken.Length > 0 ? SecretProtection.Unprotect(saved.ProtectedToken) : "";
            var custom = CustomWebhook.IsChecked == true;
            var url = custom ? WebhookUrl.Text.Trim() : "https://vendor.example/backup/viber/webhook";
            // The boolean is true when "Summary and issues" is selected.
            var connected = await viber.ConnectAsync(token, url,
                MessageType.SelectedIndex == 1,
                CancellationToken.None);
            // The returned settings carry only what the connect call sets, so the schedule comes
            // from the controls and both delivery history fields from the stored block, keeping
            // them across a reconnect.
            connected.UseCustomWebhook = custom;
            connected.IntervalDays = MessageFrequency.SelectedIndex == 2 ? 7 : MessageFrequency.SelectedIndex == 1 ? 3 : 1;
            connected.SummaryHour = MessageHour.SelectedIndex;
            connected.LastDeliveryAttempt = saved.LastDeliveryAttempt;
            connected.LastSummaryDate = saved.LastSummaryDate;
            engine.Store.Update(s => s.Settings.Viber = connected);
            // The token box is cleared only after the store update, so a failure leaves the typed
            // token in place.
            ViberToken.Clear();
            Notify("Viber connected. The notification schedule is saved.", false);
        }, "Connecting Viber…");
    }
    async void DisableViber_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        await ExecuteConnection("viber", () =>
        {
            // Only Enabled and the status change; the token, webhook and schedule stay stored for
            // a later connect.
            engine.Store.Update(s => { s.Settings.Viber.Enabled = false; s.Settings.Viber.LastDeliveryStatus = "Disabled"; });
            ViberConsent.IsChecked = false; Notify("Viber disabled.", false);
            return Task.CompletedTask;
        }, "Working…");
    }

    async void TestViber_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        await ExecuteConnection("viber", async () =>
        {
            // The test uses stored settings, so unsaved changes on the page have no effect until
            // Connect is pressed.
            var settings = engine.Store.Read().Settings.Viber;
            if (!settings.Enabled) { throw new InvalidOperationException("Connect and enable Viber first."); }
            await viber.SendAsync(settings, L.T("RENLAVO Backup connection test."), CancellationToken.None);
            engine.Store.Update(s => s.Settings.Viber.LastDeliveryStatus = "Test message sent");
            Notify("Test message sent", false);
        }, "Working…");
    }
    void SaveLogo_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { FileName = "RENLAVO Backup Viber.png", Filter = "PNG|*.png", Title = L.T("Save RENLAVO Backup logo") };
        if (dialog.ShowDialog(this) == true) { SaveViberChannelLogo(dialog.FileName); Notify("Logo saved. Select it as the channel photo in Viber.", false); }
    }
    internal static void SaveViberChannelLogo(string path)
    {
        // Copies a PNG embedded in the application assembly; File.Create replaces an existing file
        // at the chosen path.
        using var resource = System.Windows.Application.GetResourceStream(new Uri(
            "/RENLAVO Backup;component/Assets/ViberChannelLogo.png", UriKind.Relative)).Stream;
        using var output = File.Create(path); resource.CopyTo(output);
    }
    async void ConnectOrDisconnectCloud_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (((Button)sender).DataContext is not CloudRow row) { return; }
        // A row id starting with "setup-" has no stored connection yet; the text after those six
        // characters is passed as the provider, with no existing connection.
        if (row.Id.StartsWith("setup-", StringComparison.Ordinal)) { await ExecuteConnection(row.Id, () => ConnectCloud(row.Id[6..], null), "Complete sign-in in your browser. You can cancel the connection here."); return; }
        // Single throws if the id matches no stored connection or more than one.
        var connection = engine.Store.Read().CloudConnections.Single(c => c.Id == row.Id);
        // A configured but disconnected row signs in again, reusing its stored connection.
        if (!row.IsConnected) { await ExecuteConnection(connection.Id, () => ConnectCloud(connection.Provider, connection), "Complete sign-in in your browser. You can cancel the connection here."); return; }
        await ExecuteConnection(row.Id, () =>
        {
            engine.DisconnectCloudConnection(row.Id);
            // The cached quota for the row is dropped so the storage cards stop showing it.
            quotas.Remove(row.Id); RefreshStorageCards();
            Notify("Cloud disconnected. Backup jobs and cloud files are kept.", false);
            return Task.CompletedTask;
        }, "Working…");
    }

    async void RepairCloud_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Repair reruns browser sign-in for a row that is already connected, keeping the same
        // connection record.
        if (((Button)sender).DataContext is not CloudRow row || !row.IsConnected) { return; }
        var connection = engine.Store.Read().CloudConnections.Single(c => c.Id == row.Id);
        await ExecuteConnection(connection.Id, () => ConnectCloud(connection.Provider, connection), "Complete sign-in in your browser. You can cancel the connection here.");
    }
    async void ToggleCloud_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (((Button)sender).DataContext is not CloudRow row || !row.IsConfigured) { return; }
        await ExecuteConnection(row.Id, () =>
        {
            // Read inside the action so the flip uses the current Enabled value; the message
            // reflects the old value, so true before becomes "disabled".
            var connection = engine.Store.Read().CloudConnections.Single(c => c.Id == row.Id);
            engine.SetCloudConnectionEnabled(connection.Id, !connection.Enabled); RefreshStorageCards();
            Notify(connection.Enabled ? "Cloud connection disabled." : "Cloud connection enabled.", false);
            return Task.CompletedTask;
        }, "Working…");
    }
    void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // A pending cloud sign-in is cancelled in preference to the engine's own operation; the
        // open form is then completed with false in both cases.
        if (cloudSetupCancellation != null) { cloudSetupCancellation.Cancel(); }
        else { engine.Cancel(); }
        currentForm?.Complete(false);
    }
    public void CancelCloudSetup() => cloudSetupCancellation?.Cancel();
    void Exit_Click(object sender, System.Windows.RoutedEventArgs e) => Hide();
    internal void StartUpdateChecks()
    {
        // A running updateTimer means checks were already started, so a second call does nothing.
        if (isolatedTest || updateTimer.IsEnabled) { return; }
        refreshTimer.Start(); updateTimer.Start(); _ = CheckUpdates();
    }
    internal void OfferUpdate(ReleaseInfo release)
    {
        // While an install is running, newly found releases are ignored and the button state is
        // left alone.
        if (updating) { return; }
        availableUpdate = release;
        // A null release hides the button and empties the hint.
        UpdateButton.Visibility = release == null ? Visibility.Collapsed : Visibility.Visible;
        UpdateHint.Text = release?.Version ?? "";
        _ = TryAutomaticApplicationUpdateAsync(null);
    }
    async Task CheckUpdates()
    {
        if (checkingUpdates || updating || Exiting) { return; }
        // lastUpdateCheck is set before the request, so a failed attempt also counts as a check.
        checkingUpdates = true; lastUpdateCheck = DateTimeOffset.UtcNow;
        // Network, timeout and JSON errors are silently dropped so a background check never
        // reports to the user; other exceptions still propagate.
        try { OfferUpdate(await UpdateService.CheckAsync(CancellationToken.None)); }
        catch (Exception exception) when (exception is IOException or HttpRequestException or TaskCanceledException or JsonException) { }
        finally { checkingUpdates = false; }
    }
    async void Update_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (availableUpdate == null || updating || engine.UpdatePending || Exiting) { return; }
        // Unsaved job edits block the update and send the user to the job editor.
        if (NewJobEditor?.HasUnsavedChanges == true || submittingNewJob) { Navigate("NewJob"); Notify("Save this backup job, or use Reset job, before installing the update.", false); return; }
        engine.CancelShutdown(); CloseShutdownWarning();
        // The release is copied to a local so the install and the error path use the same release
        // even if availableUpdate changes.
        ReleaseInfo release = availableUpdate; updating = true; UpdateButton.IsEnabled = false;
        try
        {
            // RunAsync receives five callbacks in order: prepare the download, wait for idle,
            // start the installer, request exit and report each phase.
            await UpdateWorkflow.RunAsync(engine,
                token => UpdateService.PrepareAsync(release, engine.Store.DirectoryPath, token),
                async token =>
                {
                    // Polls every 500 ms until no UI action, job submission, connection action,
                    // form or maintenance task is running; the token cancels the wait.
                    while (uiBusy || submittingNewJob || connectionAction != null || currentForm != null
                           || MaintenancePage.IsActionInFlight
                           || MaintenanceAdministratorSetup.IsInProgress)
                        await Task.Delay(500, token);
                    // Edits made during the wait are checked again before the installer starts.
                    if (NewJobEditor?.HasUnsavedChanges == true)
                        throw new InvalidOperationException("Save this backup job, or use Reset job, before installing the update.");
                },
                installable => UpdateService.StartInstallerAsync(installable,
                    engine.Store.DirectoryPath, Environment.ProcessPath),
                async () => { if (UpdateExitRequested == null) { throw new InvalidOperationException("The update installer could not start."); } await UpdateExitRequested(); },
                phase =>
                {
                    // A third check at the install phase stops the update if edits appeared in the
                    // meantime.
                    if (phase == UpdatePhase.Installing && NewJobEditor?.HasUnsavedChanges == true) throw new InvalidOperationException(
                        "Save this backup job, or use Reset job, before installing the update.");
                    // Each phase maps to a fixed status message; any phase other than preparing or
                    // waiting shows "Installing update…".
                    updatePhase = phase == UpdatePhase.Preparing ? "Downloading update. Backup jobs continue to run."
                        : phase == UpdatePhase.Waiting ? "Update ready. Waiting for the active operation to finish." : "Installing update…";
                    UpdateHint.Text = L.T(updatePhase); Refresh();
                });
        }
        catch (Exception exception) { updating = false; UpdateButton.IsEnabled = !engine.UpdatePending; UpdateHint.Text = release.Version; Notify(exception.Message, true); }
    }
    internal async Task PrepareRender(string targetPage)
    {
        // Drive observation runs on a worker thread so the window stays responsive; the result is
        // in place before Refresh reads it.
        driveAvailability = await Task.Run(() => StorageInventory.Observe(engine.Store.Read()));
        Refresh(); Navigate(targetPage); UpdateLayout();
        // For the Restore page the method also waits for the restore refresh task before
        // returning.
        if (targetPage == "Restore") { await restoreRefresh; }
    }
}
