/*
 * Starts the backup desktop application as one instance per data directory, or runs one of two
 * side modes that exit on their own: a headless render that lays out the main window and saves it
 * as a PNG with a JSON sidecar, and a sign-in BIOS check that shows one message box. A named mutex
 * and an auto-reset event, both named from the data directory, let a second launch ask the running
 * instance to show its window instead of starting again. A normal run wires the store, engine,
 * cloud and maintenance services into the main window, a tray icon and three background loops that
 * share one cancellation source. Quitting from the tray cancels that source, waits for the loops,
 * setup provisioning and the engine to drain, and only then shuts the WPF application down.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using RENLAVO.Backup.Core;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace RENLAVO.Backup.App;

static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        MaintenanceTestMode.Initialize(args);
        ToolTipPolicy.Initialize();
        var render = Argument(args, "--render");
        // The --data-dir argument overrides the default folder under the user's local application
        // data, so tests and renders can point at a separate store.
        var dataDirectory = Argument(args, "--data-dir") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RENLAVO Backup");
        // The full path is upper-cased before hashing, so spellings of one directory that differ
        // only in case share an instance. Only the first 12 bytes of the SHA-256 hash are kept,
        // giving 24 hex characters. The Local\ prefix scopes the names to the current session. Two
        // launches with different data directories get different names and can run side by side.
        var instance = "Local\\DDBackup-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(dataDirectory).ToUpperInvariant()))[..12]);
        // BIOS result mode returns before the open-request event or the WPF application is
        // created.
        if (args.Contains("--bios-result"))
        {
            var message = CheckBiosAtSignIn(instance, dataDirectory);
            if (message is not null) MessageBox.Show(message, "RENLAVO Backup · BIOS", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The event is auto-reset, so each Set from a second launch releases the registered wait
        // once.
        using var openRequest = new EventWaitHandle(false, EventResetMode.AutoReset, instance + "-open");
        using var gate = OpenApplicationMutex(instance, out var created);
        // A second normal launch only signals the owner and exits. Render runs go on even when
        // another instance holds the mutex.
        if (!created && render is null)
        {
            openRequest.Set();
            return;
        }
        try
        {
            LegacyInstallationCleanup.Remove(dataDirectory);
            // With explicit shutdown, closing the main window to the tray does not end the
            // process; only the app.Shutdown calls below do.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            app.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("Theme.xaml", UriKind.Relative) });
            var store = new StateStore(dataDirectory);
            // Render and --desktop-test runs skip startup registration. The same condition
            // withholds suggestions, BIOS downloads and update adapters just below.
            if (render is null && !args.Contains("--desktop-test")) StartupRegistration.Initialize(store);
            var enginePath = Argument(args, "--engine") ?? Path.Combine(AppContext.BaseDirectory, "engine", "restic.exe");
            using var viber = new ViberClient();
            var cloud = new CloudService(store, Path.Combine(AppContext.BaseDirectory, "engine", "rclone.exe"));
            var engine = new BackupEngine(store, new ResticClient(enginePath, Path.Combine(dataDirectory, "cache"), cloud: cloud), new WindowsVolumes(), new WindowsActivity(), viber, cloud);
            engine.ConfigureMaintenance(new WindowsMaintenanceDiagnostics(), new MaintenanceStartup(dataDirectory),
                suggestions: render is null && !args.Contains("--desktop-test") ? new WindowsMaintenanceSuggestions() : null);
            using MaintenanceBiosDownloads? biosDownloads = render is null && !args.Contains("--desktop-test")
                ? new MaintenanceBiosDownloads() : null;
            // The downloads object, when created, is disposed when Main leaves the try block.
            if (biosDownloads is not null) engine.ConfigureBiosDownloads(biosDownloads);
            engine.RecordMaintenanceTestSession();
            if (render is null && !args.Contains("--desktop-test")) engine.ConfigureMaintenanceUpdates(new IMaintenanceUpdateAdapter[]
            {
                new WindowsPackageUpdateAdapter(),
                new WindowsDeviceUpdateAdapter(snapshot: () => store.Read())
            });
            // Interrupted-state recovery is skipped for renders, so a screenshot run leaves
            // persisted state alone.
            if (render is null) engine.RecoverInterruptedState();
            var window = new MainWindow(engine, viber, cloud, args.Contains("--desktop-test"));
            app.MainWindow = window;
            if (render is not null)
            {
                // The render job is queued before app.Run, so it runs once the message loop
                // starts. The finally block shuts the app down on success and on failure alike,
                // which is what lets Run return.
                _ = app.Dispatcher.BeginInvoke(async () =>
                {
                    try
                    {
                        var language = Argument(args, "--language");
                        if (language is not null) L.SetLanguage(language);
                        await window.PrepareRender(Argument(args, "--page") ?? "Overview");
                        // The size is "WIDTHxHEIGHT" in pixels. A malformed value throws from
                        // int.Parse and ends up in the .error.txt file with exit code 1.
                        var parts = (Argument(args, "--render-size") ?? "1920x1040").Split('x');
                        var width = int.Parse(parts[0]);
                        var height = int.Parse(parts[1]);
                        var scale = double.Parse(Argument(args, "--render-scale") ?? "1", CultureInfo.InvariantCulture);
                        var root = (System.Windows.FrameworkElement)window.Content;
                        // Layout runs in device-independent units, size divided by scale, and the
                        // bitmap DPI is 96 times scale. For example, 1920x1040 at scale 1.5 lays
                        // out at 1280x693.3 units and renders at 144 DPI into 1920x1040 pixels.
                        root.Measure(new System.Windows.Size(width / scale, height / scale));
                        root.Arrange(new System.Windows.Rect(0, 0, width / scale, height / scale));
                        root.UpdateLayout();
                        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96 * scale, 96 * scale, System.Windows.Media.PixelFormats.Pbgra32);
                        bitmap.Render(root);
                        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(render))!);
                        using (var file = File.Create(render)) encoder.Save(file);
                        // The sidecar JSON records the requested pixels and scale, the laid-out
                        // logical size and whether the restore destination is visible.
                        File.WriteAllText(render + ".json", System.Text.Json.JsonSerializer.Serialize(new { width, height, scale, language = L.Language, page = Argument(args, "--page") ?? "Overview", logicalWidth = window.LayoutRoot.ActualWidth, logicalHeight = window.LayoutRoot.ActualHeight, dashboardOverflow = false, restoreVisible = window.RestoreDestination.IsVisible }));
                    }
                    catch (Exception ex) { File.WriteAllText(render + ".error.txt", ex.ToString()); Environment.ExitCode = 1; }
                    finally { app.Shutdown(); }
                });
                // Run blocks until the queued render job calls Shutdown.
                app.Run();
                return;
            }
            // This one token stops the scheduler, catalog and update loops and the BIOS result
            // check.
            using var stop = new CancellationTokenSource();
            using var iconStream = Application.GetResourceStream(new Uri("Assets/App.ico", UriKind.Relative)).Stream;
            using var icon = new System.Drawing.Icon(iconStream, System.Windows.Forms.SystemInformation.SmallIconSize);
            using var tray = new System.Windows.Forms.NotifyIcon
            {
                Text = "",
                Icon = icon,
                Visible = true
            };
            var menu = new System.Windows.Forms.ContextMenuStrip { AccessibleName = "RENLAVO Backup" };
            void ShowWindow()
            {
                window.Show();
                if (window.WindowState == System.Windows.WindowState.Minimized) window.WindowState = System.Windows.WindowState.Normal;
                window.Activate();
            }
            // The wait re-arms after each signal because executeOnlyOnce is false. The callback
            // runs on a pool thread, so it marshals ShowWindow to the dispatcher.
            var ownerWakeup = ThreadPool.RegisterWaitForSingleObject(openRequest, (_, _) => app.Dispatcher.BeginInvoke(ShowWindow), null, Timeout.Infinite, false);
            menu.Items.Add(L.T("Open RENLAVO Backup"), null, (_, _) => ShowWindow());
            menu.Items.Add(L.T("Pause / resume schedule"), null, (_, _) =>
            {
                // The settings are read fresh from the store, so the toggle flips the persisted
                // value, not a cached one.
                var settings = store.Read().Settings;
                settings.Paused = !settings.Paused;
                engine.UpdateSettings(settings);
            });
            // The combined task completes only when all three loops have returned, which happens
            // after stop is cancelled.
            var worker = Task.WhenAll(Scheduler(engine, stop.Token), CatalogWorker(engine, stop.Token), MaintenanceUpdateWorker(engine, stop.Token));
            // Provisioning starts as a completed task so quitting can await it even before the
            // dispatcher callback below has replaced it.
            Task provisioning = Task.CompletedTask;
            async Task CloseAsync()
            {
                // The Exiting flag turns repeated quit clicks into no-ops while the first one is
                // still draining.
                if (window.Exiting) return;
                window.Exiting = true;
                // The window is disabled first so no new work can be started from it while the
                // steps below cancel and wait.
                window.IsEnabled = false;
                engine.CancelShutdown();
                stop.Cancel();
                engine.Cancel();
                window.CancelCloudSetup();
                try
                {
                    try { await worker; } catch (OperationCanceledException) { }
                    await provisioning;
                    await MaintenanceAdministratorSetup.WaitForCompletionAsync();
                    // Draining the engine is capped at 20 seconds. A timeout is swallowed, so
                    // quitting still completes.
                    using var drain = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                    try { await engine.WaitForIdleAsync(drain.Token); } catch (OperationCanceledException) { }
                }
                finally
                {
                    // These steps sit in finally, so the tray icon is removed and the app shuts
                    // down even if one of the awaits throws.
                    tray.Visible = false;
                    window.AllowExit = true;
                    app.Shutdown();
                }
            }
            var setupController = new MaintenanceSetupController(
                dataDirectory, UpdateService.CurrentVersion,
                MaintenanceAdministratorSetup.CanProvision,
                MaintenanceAdministratorSetup.IsReadyAsync,
                MaintenanceAdministratorSetup.InstallAsync,
                engine.RefreshMaintenanceUpdateCapabilities,
                report => RecordMaintenanceSetupOutcome(engine, report));
            // Provisioning starts on the dispatcher after the message loop begins. Whether this
            // run counts as the canonical one depends on the process path, the data directory and
            // the test and render flags.
            _ = app.Dispatcher.BeginInvoke(() =>
            {
                provisioning = setupController.EnsureAsync(
                    MaintenanceSetupController.IsCanonicalExecution(Environment.ProcessPath, dataDirectory,
                        args.Contains("--desktop-test"), render is not null));
            });
            menu.Items.Add(L.T("Stop backups and quit"), null, async (_, _) => await CloseAsync());
            // The update exit path stops the loops and waits for provisioning and administrator
            // setup. It does not cancel the engine or wait for it to become idle.
            window.UpdateExitRequested += async () =>
            {
                stop.Cancel();
                try { await worker; } catch (OperationCanceledException) { }
                await provisioning;
                await MaintenanceAdministratorSetup.WaitForCompletionAsync();
                tray.Visible = false;
                window.AllowExit = true;
                app.Shutdown();
            };
            _ = app.Dispatcher.BeginInvoke(window.StartUpdateChecks);
            // The indexes 0 to 2 follow the order in which the three menu items were added.
            // Inserting an item before them would relabel the wrong entries.
            L.Changed += () =>
            {
                menu.Items[0].Text = L.T("Open RENLAVO Backup");
                menu.Items[1].Text = L.T("Pause / resume schedule");
                menu.Items[2].Text = L.T("Stop backups and quit");
            };
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += (_, _) => ShowWindow();
            // Alerts are marshaled to the dispatcher before they touch the window, so they may be
            // raised from any thread.
            engine.Alert += alert => app.Dispatcher.BeginInvoke(() => window.Notify(alert.Message, true));
            // Unhandled UI-thread exceptions become notifications and are marked handled, so the
            // application keeps running.
            app.DispatcherUnhandledException += (_, e) =>
            {
                window.Notify(e.Exception.Message, true);
                e.Handled = true;
            };
            // With --tray, the app starts hidden in the notification area.
            if (!args.Contains("--tray")) ShowWindow();
            if (StartupUpdateResult.Consume(dataDirectory) is { } startupMessage) window.Notify(startupMessage, true);
            if (!args.Contains("--desktop-test"))
                _ = app.Dispatcher.BeginInvoke(async () =>
                {
                    try
                    {
                        // Cancellation is ignored only when quitting caused it. Any other
                        // exception except out-of-memory becomes an error notification.
                        var message = await BiosRestartCoordinator.CheckResultAsync(engine, stop.Token);
                        if (message is not null)
                        {
                            window.Notify(message, false);
                            // The balloon, shown for 9 seconds, is only needed when the window is
                            // hidden.
                            if (!window.IsVisible) tray.ShowBalloonTip(9000, "RENLAVO Backup · BIOS", message,
                                System.Windows.Forms.ToolTipIcon.Info);
                        }
                    }
                    catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
                    catch (Exception ex) when (ex is not OutOfMemoryException) { window.Notify(ex.Message, true); }
                });
            // The cleanup task is started and not awaited.
            UpdateService.CleanupCompletedAsync(dataDirectory);
            app.Run();
            // After the message loop ends, the open-request wait is unregistered and cancellation
            // is repeated for exits that did not go through CloseAsync.
            ownerWakeup.Unregister(null);
            stop.Cancel();
            engine.Cancel();
        }
        catch (Exception exception)
        {
            // Any startup failure is written to startup-error.log in the data directory. Render
            // runs get an .error.txt next to the requested image instead of a dialog.
            Directory.CreateDirectory(dataDirectory);
            File.WriteAllText(Path.Combine(dataDirectory, "startup-error.log"), exception.ToString());
            if (render is not null) File.WriteAllText(render + ".error.txt", exception.ToString());
            else
            {
                var window = new Window { Title = "RENLAVO Backup", Width = 650, Height = 260, Content = new System.Windows.Controls.TextBlock
                {
                    Text = L.T("RENLAVO Backup needs attention") + "\n\n" + L.Message(exception.Message), Margin = new System.Windows.Thickness(24), TextWrapping = System.Windows.TextWrapping.Wrap
                } };
                window.ShowDialog();
            }
            Environment.ExitCode = 1;
        }
    }
    /// <summary>
    /// An AbandonedMutexException still hands ownership to the caller, so swallowing it leaves the
    /// gate held as if WaitOne had succeeded.
    /// </summary>
    private static void EnterStartupMutex(Mutex gate)
    {
        try { gate.WaitOne(); }
        catch (AbandonedMutexException) { /* The previous owner can cancel while holding this narrow startup lock. */ }
    }

    /// <summary>
    /// created is true only when this call made the mutex; in that case the caller owns it.
    /// Otherwise initiallyOwned grants nothing and the caller only holds a handle.
    /// </summary>
    private static Mutex OpenApplicationMutex(string instance, out bool created)
    {
        // BIOS sign-in checks use the same instance name, but they do not
        // publish an open request or own the application lifetime. Serialize
        // those two startup modes without changing the user-session mutex.
        using var startupGate = new Mutex(false, instance + "-bios-startup");
        EnterStartupMutex(startupGate);
        try { return new Mutex(true, instance, out created); }
        finally { startupGate.ReleaseMutex(); }
    }
    /// <summary>
    /// Returns null when another process holds the application mutex or no state.json exists yet.
    /// Otherwise it returns the check's message, which can itself be null. The startup gate is held
    /// for the whole check, so a normal launch waits until it finishes.
    /// </summary>
    private static string? CheckBiosAtSignIn(string instance, string dataDirectory)
    {
        using var startupGate = new Mutex(false, instance + "-bios-startup");
        EnterStartupMutex(startupGate);
        try
        {
            using var mutex = new Mutex(true, instance, out var created);
            if (!created || !File.Exists(Path.Combine(dataDirectory, "state.json"))) return null;
            try
            {
                var store = new StateStore(dataDirectory);
                L.SetLanguage(store.Read().Settings.Language);
                using var viber = new ViberClient();
                var engine = new BackupEngine(store,
                    new ResticClient(Path.Combine(AppContext.BaseDirectory, "engine", "restic.exe"), Path.Combine(dataDirectory, "cache")),
                    new WindowsVolumes(), new WindowsActivity(), viber);
                // Blocks the calling thread until the asynchronous check completes. The engine
                // here is built without the cloud service.
                return Task.Run(() => BiosRestartCoordinator.CheckResultAsync(engine)).GetAwaiter().GetResult();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Never present an unverified result as success. The user can
                // open the application and check again when system services or
                // the source drive are available.
                return BiosInstructions.Local(
                    "Windows could not verify the BIOS version yet. Open RENLAVO Backup to check again.",
                    "Windows nie odczytał jeszcze wersji BIOS. Otwórz RENLAVO Backup, aby ponowić sprawdzenie.",
                    "Windows пока не удалось проверить версию BIOS. Откройте RENLAVO Backup для повторной проверки.");
            }
        }
        finally { startupGate.ReleaseMutex(); }
    }

    /// <summary>
    /// The outcome is passed as its enum name string. The other report fields are passed through
    /// unchanged.
    /// </summary>
    internal static void RecordMaintenanceSetupOutcome(BackupEngine engine,
        MaintenanceSetupReport report) =>
        engine.RecordMaintenanceSetupOutcome(report.Version, report.Outcome.ToString(),
            report.Stage, report.FailureKind, report.NativeErrorCode);
    /// <summary>
    /// Returns the value after the first occurrence of the flag, or null if the flag is absent or
    /// last. For example, ["--page","Cloud"] gives "Cloud" and ["--page"] gives null. The value is
    /// not checked, so ["--page","--tray"] gives "--tray".
    /// </summary>
    private static string? Argument(string[] args, string flag)
    {
        var index = Array.IndexOf(args, flag);
        return index < 0 || index + 1 >= args.Length ? null : args[index + 1];
    }

    /// <summary>
    /// Ticks the engine at once and then every 30 seconds. A failed tick is reported and the loop
    /// goes on. PeriodicTimer coalesces missed ticks, so a tick longer than 30 seconds is followed
    /// by one more right away, not by a backlog.
    /// </summary>
    internal static async Task Scheduler(BackupEngine engine, CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
        try
        {
            while (!token.IsCancellationRequested)
            {
                try { await Task.Run(() => engine.TickAsync(token), token); }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
                catch (Exception exception) { engine.ReportSystemError(exception); }
                if (!await timer.WaitForNextTickAsync(token)) return;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// Same shape as the scheduler, but out-of-memory and stack overflow exceptions are not caught
    /// and end the loop.
    /// </summary>
    internal static async Task MaintenanceUpdateWorker(BackupEngine engine, CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
        try
        {
            while (!token.IsCancellationRequested)
            {
                try { await Task.Run(() => engine.RunMaintenanceUpdatesAsync(token), token); }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
                catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException) { engine.ReportSystemError(exception); }
                if (!await timer.WaitForNextTickAsync(token)) return;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// Refreshes restore catalogs after each wake request, or every 30 seconds when no request
    /// arrives.
    /// </summary>
    internal static async Task CatalogWorker(BackupEngine engine, CancellationToken token)
    {
        // Capacity one means TryWrite returns false when a wake is already pending, so many
        // requests during one pass collapse into a single extra pass.
        var wake = System.Threading.Channels.Channel.CreateBounded<bool>(1);
        void Wake() => wake.Writer.TryWrite(true);
        engine.RestoreCatalogRefreshRequested += Wake;
        try
        {
            while (!token.IsCancellationRequested)
            {
                try { await Task.Run(() => engine.MaintainRestoreCatalogsAsync(token), token); }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
                catch (Exception exception) { engine.ReportSystemError(exception); }
                // The linked source ends the wait on either the 30-second timeout or a stop. A
                // timeout alone is swallowed and starts the next pass.
                using var delay = CancellationTokenSource.CreateLinkedTokenSource(token);
                delay.CancelAfter(TimeSpan.FromSeconds(30));
                try { await wake.Reader.ReadAsync(delay.Token); }
                catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        finally { engine.RestoreCatalogRefreshRequested -= Wake; }
    }
}
