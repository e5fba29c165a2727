/*
 * Runs the main window's restore folder tree, its shutdown-after-queue workflow, and the wiring
 * between the window and the backup engine. Restore folders are read a page at a time on the
 * thread pool under restoreLifetime's token. After each await, results are dropped if the tree
 * node was rebuilt or a newer selection bumped restoreNavigation. restoreJobs and restoreRoots are
 * rebuilt together and checked together, so a node counts as live only while its job root is still
 * registered. The shutdown countdown is advanced by the one-second progress timer through
 * UpdateShutdownAsync, which opens a warning window and finally runs shutdownAction. The
 * constructor connects engine events, three timers, language changes and window lifetime events.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using RENLAVO.Backup.Core;
using RENLAVO.Backup.Security;

namespace RENLAVO.Backup.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Keyed by job Id with ordinal comparison. It is cleared and refilled together with
    /// restoreRoots on each library refresh, so lookups on either map match the current tree.
    /// </summary>
    private readonly Dictionary<string, RestoreLibraryJob> restoreJobs = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the top-level tree item for each job. IsCurrentRestoreBranch walks up to this item to
    /// decide whether a node still belongs to the live tree.
    /// </summary>
    private readonly Dictionary<string, TreeViewItem> restoreRoots = new(StringComparer.Ordinal);
    /// <summary>
    /// Every background catalog read uses this token. Cancellation exceptions are swallowed
    /// silently only when restoreClosed is set; otherwise they reach the general error handlers.
    /// </summary>
    private readonly CancellationTokenSource restoreLifetime = new();
    private Task restoreRefresh = Task.CompletedTask;
    private string restoreFolder = "/";
    private string restoreQuery = "";
    private string restoreLanguage = "";
    /// <summary>
    /// On each library refresh, entries whose JobId is no longer in restoreJobs are removed, so
    /// checked items never point at a job that has gone.
    /// </summary>
    private readonly List<RestoreCatalogEntry> checkedRestoreEntries = [];
    /// <summary>
    /// Passed to the installed-version check started when the window becomes visible on the
    /// Maintenance page. It is cancelled and disposed when the window closes.
    /// </summary>
    private readonly CancellationTokenSource maintenanceVersionCheckCancellation = new();
    /// <summary>
    /// Reads the next page of child folders for one branch. It asks for RestorePageSize + 1 rows so
    /// one query also shows whether more exist. With a page size of 100 and 101 rows returned, 100
    /// nodes are added, Loaded grows by 100, and a "More folders" row is appended.
    /// </summary>
    private async Task ReadRestoreChildrenAsync(TreeViewItem node, RestoreTreeBranch branch)
    {
        var job = restoreJobs[branch.JobId].Job;
        try
        {
            var token = restoreLifetime.Token;
            // The catalog query runs off the UI thread. The same token goes to Task.Run and to the
            // query, so closing the restore page stops both.
            var folders = await Task.Run(() =>
            {
                return restoreCatalog.Folders(
                    job, branch.Path, branch.Loaded, RestorePageSize + 1,
                    token);
            }, token);
            // While awaiting, the tree may have been rebuilt or the node retagged. Results for a
            // node that is no longer current are dropped, so nothing is written into a detached
            // subtree.
            if (!IsCurrentRestoreBranch(node, branch)) return;
            // The loading placeholder and the earlier "More folders" row both have a null Tag.
            // Removing the last such item clears whichever one ended the previous page before new
            // rows are appended.
            var loading = node.Items.OfType<TreeViewItem>()
                .LastOrDefault(item => item.Tag is null);
            if (loading is not null) node.Items.Remove(loading);
            // Paths already shown are collected so that a folder is not added twice.
            // RevealRestoreFolderAsync can insert a node at the top before the page containing it
            // has loaded.
            var existing = node.Items.OfType<TreeViewItem>()
                .Select(item => item.Tag).OfType<RestoreTreeBranch>()
                .Select(existing => existing.Path).ToHashSet(StringComparer.Ordinal);
            foreach (var folder in folders.Take(RestorePageSize))
                if (existing.Add(folder.Path))
                    node.Items.Add(MakeRestoreNode(branch.JobId, folder.Path, folder));
            // The offset grows by the rows read, not the rows added. Skipped duplicates still
            // advance paging, which keeps the next query aligned with the catalog.
            branch.Loaded += Math.Min(folders.Count, RestorePageSize);
            branch.Started = true;
            if (folders.Count > RestorePageSize)
            {
                var more = new Button
                {
                    Content = L.T("More folders…"), Padding = new(5, 2, 5, 2),
                    Margin = new(0)
                };
                // The click is marked handled before loading so the routed event goes no further
                // up the tree.
                more.Click += async (_, e) =>
                {
                    e.Handled = true;
                    await LoadRestoreChildrenAsync(node, true);
                };
                node.Items.Add(new TreeViewItem { Header = more, Focusable = false });
            }
        }
        catch (OperationCanceledException) when (restoreClosed) { }
        catch (Exception e)
        {
            if (IsCurrentRestoreBranch(node, branch))
                ShowRestoreFeedback(L.Message(e.Message), true);
        }
        finally { branch.Pending = null; }
    }

    /// <summary>
    /// Returns true only when the node still carries this exact branch object and climbing item
    /// containers reaches the job's registered root. Nodes left over from an earlier tree reach a
    /// different root, or none, and fail. At the top level the parent is the TreeView, which ends
    /// the loop.
    /// </summary>
    private bool IsCurrentRestoreBranch(
        TreeViewItem node, RestoreTreeBranch branch)
    {
        if (restoreClosed || !ReferenceEquals(node.Tag, branch) ||
            !restoreRoots.TryGetValue(branch.JobId, out var root)) return false;
        DependencyObject current = node;
        while (current is TreeViewItem item)
        {
            if (ReferenceEquals(item, root)) return true;
            current = ItemsControl.ItemsControlFromItemContainer(item);
        }
        return false;
    }

    /// <summary>
    /// Walks the path one component at a time, for example "/a/b" becomes "/a" then "/a/b". At each
    /// level it expands and loads the children, then moves into the matching child. The result is
    /// false as soon as restoreNavigation no longer equals the navigation number passed in.
    /// </summary>
    private async Task<bool> RevealRestoreFolderAsync(
        string jobId, string path, int navigation)
    {
        if (!restoreRoots.TryGetValue(jobId, out var current) ||
            !restoreJobs.TryGetValue(jobId, out var library)) return false;
        try
        {
            string walked = "";
            foreach (var component in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                walked += "/" + component;
                current.IsExpanded = true;
                await LoadRestoreChildrenAsync(current, false);
                // A newer selection has started its own navigation, so this walk stops and leaves
                // the tree to it.
                if (navigation != restoreNavigation) return false;
                var exact = current.Items.OfType<TreeViewItem>().FirstOrDefault(i =>
                    i.Tag is RestoreTreeBranch item && item.Path == walked);
                RestoreCatalogEntry folder;
                // The folder is not in the pages loaded so far. It is fetched on its own and
                // placed at index 0, and the duplicate check in ReadRestoreChildrenAsync later
                // skips it in the paged list.
                if (exact is null)
                {
                    var token = restoreLifetime.Token;
                    folder = await Task.Run(() =>
                    {
                        return restoreCatalog.GetFolder(
                            library.Job, walked, token);
                    }, token);
                    // A folder missing from the catalog ends the walk with false.
                    if (folder is null || navigation != restoreNavigation) return false;
                    exact = MakeRestoreNode(jobId, walked, folder);
                    current.Items.Insert(0, exact);
                }
                current = exact;
            }
            // restoreTreeSync makes RestoreTree_Selected ignore this selection by code. Without it
            // the handler would bump restoreNavigation and cancel this same walk.
            restoreTreeSync = true;
            try
            {
                current.IsSelected = true;
                current.IsExpanded = true;
                current.BringIntoView();
            }
            finally { restoreTreeSync = false; }
            // The target's children load after selection. The result is true only if no newer
            // navigation began meanwhile.
            await LoadRestoreChildrenAsync(current, false);
            return navigation == restoreNavigation;
        }
        catch (OperationCanceledException) when (restoreClosed) { }
        catch (Exception e)
        {
            if (navigation == restoreNavigation)
                ShowRestoreFeedback(L.Message(e.Message), true);
        }
        return false;
    }

    /// <summary>
    /// Increments restoreNavigation before opening, so any reveal or load still running sees a
    /// mismatch at its next check and stops.
    /// </summary>
    private async void RestoreTree_Selected(
        object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (restoreTreeSync || page != "Restore" ||
            e.NewValue is not TreeViewItem node ||
            node.Tag is not RestoreTreeBranch branch) return;
        Interlocked.Increment(ref restoreNavigation);
        node.IsExpanded = true;
        await OpenRestoreFolderAsync(branch.JobId, branch.Path);
    }

    /// <summary>Rebuilds the backup roots of the folder tree from the restore catalogs.</summary>
    private async Task RefreshRestoreLibraryAsync()
    {
        var token = restoreLifetime.Token;
        RestoreLibraryJob[] jobs;
        // The job list is loaded on the thread pool. A load error shows feedback and leaves the
        // existing tree as it was.
        try { jobs = await Task.Run(() => LoadRestoreLibraryJobs(token), token); }
        catch (OperationCanceledException) when (restoreClosed) { return; }
        catch (Exception e)
        {
            ShowRestoreFeedback(L.Message(e.Message), true);
            return;
        }
        // The user may have left the Restore page while jobs were loading. The tree is then not
        // rebuilt.
        if (restoreClosed || page != "Restore") return;
        restoreLanguage = L.Language;
        restoreJobs.Clear();
        restoreRoots.Clear();
        // All existing nodes are discarded. Any load still running for them fails
        // IsCurrentRestoreBranch, because restoreRoots now holds new root items.
        FolderTree.Items.Clear();
        foreach (var library in jobs)
        {
            restoreJobs[library.Job.Id] = library;
            FolderTree.Items.Add(restoreRoots[library.Job.Id] = MakeRestoreNode(library.Job.Id, "/", library.Root));
        }
        checkedRestoreEntries.RemoveAll(entry => !restoreJobs.ContainsKey(entry.JobId));
        RestoreEmptyTree.Visibility = jobs.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // If the selected job has gone, selection falls back to the first job at the root folder.
        // With no jobs, restoreJobId becomes null.
        if (restoreJobId is null || !restoreJobs.ContainsKey(restoreJobId))
        {
            restoreJobId = jobs.FirstOrDefault()?.Job.Id;
            restoreFolder = "/";
        }
        await LoadRestoreRowsAsync();
    }

    /// <summary>
    /// Lazily yields branches depth-first, each parent before its children. Items without a
    /// RestoreTreeBranch tag, such as placeholders and "More folders" rows, are skipped along with
    /// anything under them.
    /// </summary>
    private static IEnumerable<RestoreTreeBranch> LoadedRestoreBranches(
        ItemsControl parent)
    {
        foreach (var item in parent.Items.OfType<TreeViewItem>())
            if (item.Tag is RestoreTreeBranch branch)
            {
                yield return branch;
                foreach (var child in LoadedRestoreBranches(item))
                    yield return child;
            }
    }

    public event Func<Task> UpdateExitRequested;

    private readonly AutomaticUpdateController automaticUpdate = new();
    private string settingsMessage = "";
    internal JobEditorView NewJobEditor { get; private set; }
    internal MaintenanceView MaintenancePage { get; private set; }
    public bool AllowExit { get; set; }
    public bool Exiting { get; set; }

    private void RefreshShutdownButton()
    {
        var shutdown = engine.ShutdownStatus;
        // The Tag is true while a shutdown is armed. The button is disabled while an update is
        // pending or the shutdown helper is launching.
        ShutdownButton.Tag = shutdown is not null;
        ShutdownButton.IsEnabled = !engine.UpdatePending && !shutdownLaunching;
        ToolTipPolicy.SetHelpText(ShutdownButton, shutdown is null
            ? L.T("Shut down after the current queue, with up to 3 attempts per job. Future scheduled runs are excluded. A 10-second warning lets you cancel. Save other work before enabling.")
            : L.F("Shutdown armed · {0} of {1} jobs left. Click to cancel.",
                shutdown.Remaining, shutdown.Total));
    }

    /// <summary>
    /// Runs every progress tick. A countdown starts only when no warning is open, the UI is idle,
    /// no connection action, form or update is active, and the engine agrees to begin. If opening
    /// the warning throws, the shutdown is cancelled so it never stays armed without a visible
    /// window. When the remaining seconds reach 0, shutdownAction runs; if it fails, the window is
    /// re-enabled and the shutdown cancelled.
    /// </summary>
    private async Task UpdateShutdownAsync()
    {
        if (Exiting || shutdownLaunching) return;
        if (engine.ShutdownStatus is null)
        {
            CloseShutdownWarning();
            RefreshShutdownButton();
            return;
        }
        RefreshShutdownButton();
        if (shutdownWarning is null && !uiBusy && connectionAction is null &&
            currentForm is null && !updating &&
            engine.TryBeginShutdownCountdown())
        {
            try
            {
                ShowShutdownWarning();
                Refresh();
            }
            catch
            {
                engine.CancelShutdown();
                CloseShutdownWarning();
                throw;
            }
        }
        if (shutdownWarning is null) return;
        var seconds = engine.ShutdownSecondsRemaining;
        // A null remainder means the countdown is no longer running, so the warning is closed.
        if (seconds is null)
        {
            CloseShutdownWarning();
            return;
        }
        shutdownCountdownText!.Text = L.F("Shutdown starts in {0} seconds", seconds);
        if (seconds > 0) return;
        // shutdownLaunching is set before the warning closes, so CloseShutdownWarning does not
        // re-enable the window and a second tick returns early.
        shutdownLaunching = true;
        CloseShutdownWarning();
        IsEnabled = false;
        try { await shutdownAction(); }
        catch (Exception e)
        {
            shutdownLaunching = false;
            engine.CancelShutdown();
            IsEnabled = true;
            Notify(L.F("Shutdown could not start: {0}", e.Message), true);
        }
    }

    /// <summary>
    /// Toggles the shutdown: arms it when none is set, otherwise cancels it and closes any open
    /// warning. Errors from the engine become a notification.
    /// </summary>
    private void Shutdown_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (engine.ShutdownStatus is null)
            {
                engine.ArmShutdown();
                Notify("Shutdown armed for the current queue. Save other work. Applications get up to 30 seconds to close before Windows forces shutdown.", false);
            }
            else
            {
                engine.CancelShutdown();
                CloseShutdownWarning();
                Notify("Automatic shutdown cancelled.", false);
            }
            RefreshShutdownButton();
        }
        catch (Exception ex) { Notify(ex.Message, true); }
    }

    /// <summary>
    /// Builds the countdown window. The first text shows 10 seconds, and later ticks overwrite it
    /// through shutdownCountdownText. IsDefault and IsCancel let both Enter and Escape cancel.
    /// </summary>
    private void ShowShutdownWarning()
    {
        var shutdown = engine.ShutdownStatus;
        var countdown = new TextBlock()
        {
            Text = L.F("Shutdown starts in {0} seconds", 10),
            FontSize = 27, FontWeight = FontWeights.Bold,
            Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(155, 101, 13)),
            Margin = new(0, 18, 0, 12)
        };
        shutdownCountdownText = countdown;
        var cancel = new Button {
            Content = L.T("Cancel shutdown"), IsDefault = true, IsCancel = true,
            Height = 42, Margin = new(0, 22, 0, 0),
            Style = (Style)FindResource("Primary")
        };
        var content = new StackPanel { Margin = new(28) };
        content.Children.Add(new TextBlock {
            Text = L.T("The backup queue has finished"), FontSize = 23,
            FontWeight = FontWeights.SemiBold
        });
        content.Children.Add(countdown);
        content.Children.Add(new TextBlock
        {
            Text = L.F("{0} failed · {1} cancelled", shutdown.Failed, shutdown.Cancelled),
            Margin = new(0, 0, 0, 8)
        });
        content.Children.Add(new TextBlock
        {
            Text = L.T("This is your last chance to cancel. Applications get up to 30 seconds to close; remaining applications will then be forced to close. Save any open work."),
            TextWrapping = TextWrapping.Wrap
        });
        content.Children.Add(cancel);
        var warning = new Window
        {
            Title = "RENLAVO Backup · " + L.T("Shutdown PC"), Width = 550,
            SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Topmost = true,
            ShowInTaskbar = true, Content = new Border
            { Background = System.Windows.Media.Brushes.White, Child = content }
        };
        shutdownWarning = warning;
        cancel.Click += (_, _) => CancelShutdownFromWarning();
        // Closing the window by hand counts as cancelling. Closes started by CloseShutdownWarning
        // do not, because that method clears shutdownWarning before calling Close.
        warning.Closed += (_, _) =>
        {
            if (ReferenceEquals(shutdownWarning, warning))
                CancelShutdownFromWarning();
        };
        // The main window stays disabled while the warning exists. In isolated tests the window is
        // built but never shown.
        IsEnabled = false;
        if (!isolatedTest)
        {
            warning.Show();
            warning.Activate();
            cancel.Focus();
        }
    }

    private void CancelShutdownFromWarning()
    {
        engine.CancelShutdown();
        CloseShutdownWarning();
        Notify("Automatic shutdown cancelled.", false);
    }

    /// <summary>
    /// Clears both fields before Close, so the Closed handler finds no matching warning and does
    /// not cancel again. The main window is re-enabled unless a shutdown is launching or the app is
    /// exiting.
    /// </summary>
    private void CloseShutdownWarning()
    {
        var warning = shutdownWarning;
        shutdownWarning = null;
        shutdownCountdownText = null;
        warning?.Close();
        if (!shutdownLaunching && !Exiting) IsEnabled = true;
    }

    /// <summary>
    /// Starts the helper beside the executable only after TrustedPublisher.Verify passes, and hands
    /// it this process id. Reading stderr starts before the wait, so a full pipe cannot block the
    /// helper. A non-zero exit code raises IOException with the helper's stderr text.
    /// </summary>
    private static async Task RunWindowsShutdownAsync()
    {
        var helper = Path.Combine(AppContext.BaseDirectory, "RENLAVO Backup Updater.exe");
        TrustedPublisher.Verify(helper);
        var start = new System.Diagnostics.ProcessStartInfo(helper)
        {
            UseShellExecute = false, CreateNoWindow = true,
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
            RedirectStandardError = true
        };
        start.ArgumentList.Add("--shutdown-after-jobs");
        start.ArgumentList.Add(Environment.ProcessId.ToString());
        using var process = System.Diagnostics.Process.Start(start) ??
            throw new IOException("The shutdown helper could not start.");
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        if (process.ExitCode != 0) throw new IOException(await error);
    }

    /// <summary>
    /// Shows a status message on the New Job editor or the Restore page, whichever is open. On any
    /// other page the message is not shown.
    /// </summary>
    private void SetOperationStatus(string message)
    {
        if (page == "NewJob" && NewJobEditor is not null)
            NewJobEditor.ValidationMessage.Text = L.T(message);
        if (page == "Restore") ShowRestoreFeedback(L.T(message), false);
    }

    private string page = "Overview";
    private string customWebhook = "";
    private DriveAvailabilitySnapshot driveAvailability = new();
    private string storageCardLanguage = "";
    private readonly Dictionary<string, (CloudQuota quota, string error)> quotas = new();
    private readonly DispatcherTimer refreshTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private readonly DispatcherTimer updateTimer = new() { Interval = TimeSpan.FromMinutes(30) };
    private string updatePhase = "";
    private readonly Dictionary<string, JobProgress> jobProgress = [];
    /// <summary>
    /// The Progress event writes the latest update per job here. progressTimer moves the entries
    /// into jobProgress on the UI thread, so only the newest value for each job is kept.
    /// </summary>
    private readonly ConcurrentDictionary<string, JobProgress> pendingProgress = new();
    private readonly DispatcherTimer progressTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly List<ActivityEntry> uiMessages = [];
    public MainWindow(BackupEngine engine, ViberClient viber, CloudService cloud,
        bool isolatedTest = false, IChannelPublisher recoveryPublisher = null,
        Func<Task> shutdownAction = null,
        Func<string, Task> maintenancePreparationOpener = null,
        Func<Task> maintenanceAdministratorInstaller = null)
    {
        // Without an injected action, isolated tests get a task that always fails, and normal runs
        // use the Windows helper.
        this.shutdownAction = shutdownAction ?? (isolatedTest
            ? () => Task.FromException(new InvalidOperationException("System shutdown is disabled in isolated tests."))
            : RunWindowsShutdownAsync);
        this.engine = engine;
        this.viber = viber;
        this.cloud = cloud;
        this.isolatedTest = isolatedTest;
        // Recovery messages go through viber unless another publisher is supplied.
        this.recoveryPublisher = recoveryPublisher ?? viber;
        restoreCatalog = engine.RestoreCatalog;
        L.SetLanguage(engine.Store.Read().Settings.Language);
        InitializeComponent();
        MaintenancePage = new MaintenanceView(engine, Refresh,
            maintenancePreparationOpener, maintenanceAdministratorInstaller);
        MaintenanceHost.Content = MaintenancePage;
        engine.RestoreCatalogChanged += RestoreCatalog_Changed;
        LanguagePicker.ItemsSource = new[]
        {
            new Choice("en", "English"), new Choice("pl", "Polski"),
            new Choice("ru", "Русский")
        };
        LanguagePicker.SelectedValue = L.Language;
        AppVersion.Text = "RENLAVO Backup " + UpdateService.CurrentVersion;
        StartAtLogin.IsEnabled = !isolatedTest;
        // refreshQueued allows at most one pending dispatcher refresh. The flag is reset before
        // Refresh runs, so a change raised during the refresh queues another one.
        engine.Changed += () =>
        {
            if (Interlocked.Exchange(ref refreshQueued, 1) == 0)
                Dispatcher.BeginInvoke(() =>
                {
                    Interlocked.Exchange(ref refreshQueued, 0);
                    Refresh();
                });
        };
        engine.Progress += p => pendingProgress[p.JobId] = p;
        // Each second this advances the shutdown countdown, moves pending progress into
        // jobProgress, and then updates running rows, but only while the window is visible and not
        // exiting.
        progressTimer.Tick += async (_, _) =>
        {
            await UpdateShutdownAsync();
            foreach (var item in pendingProgress.ToArray())
                if (pendingProgress.TryRemove(item.Key, out var progress))
                    jobProgress[progress.JobId] = progress;
            if (!IsVisible || Exiting) return;
            foreach (var row in JobsGrid.Items.OfType<JobRow>())
                if (row.Running) row.Update(jobProgress.GetValueOrDefault(row.Id),
                    L.T("Estimating…"));
        };
        progressTimer.Start();
        L.Changed += OnLanguageChanged;
        // Unless AllowExit is set, closing only hides the window, and the handlers in Closed do
        // not run.
        Closing += (_, args) =>
        {
            if (!AllowExit)
            {
                args.Cancel = true;
                Hide();
            }
        };
        // Cancels version checks and any armed shutdown, closes the restore page and warning,
        // detaches maintenance, and stops all three timers.
        Closed += (_, _) =>
        {
            maintenanceVersionCheckCancellation.Cancel();
            maintenanceVersionCheckCancellation.Dispose();
            CloseRestorePage();
            engine.CancelShutdown();
            CloseShutdownWarning();
            MaintenancePage.Detach();
            refreshTimer.Stop(); progressTimer.Stop(); updateTimer.Stop();
            L.Changed -= OnLanguageChanged;
        };
        SourceInitialized += (_, _) => DisplayPlacement.Place(this, false);
        Loaded += async (_, _) =>
        {
            DisplayPlacement.Place(this, true);
            await RefreshStorage(true);
            refreshTimer.Start();
        };
        IsVisibleChanged += (_, args) =>
        {
            if (args.NewValue is true && page == "Maintenance" && !Exiting)
                _ = engine.RefreshMaintenanceInstalledVersionsAsync(
                    maintenanceVersionCheckCancellation.Token);
        };
        refreshTimer.Tick += async (_, _) =>
        {
            if (IsVisible && !Exiting) { Refresh(); await RefreshStorage(false); }
            if (!Exiting) await TryAutomaticApplicationUpdateAsync();
        };
        updateTimer.Tick += async (_, _) =>
        {
            if (!isolatedTest && !Exiting) await CheckUpdates();
        };
        // Each activation checks for updates when at least five minutes have passed since
        // lastUpdateCheck.
        Activated += async (_, _) =>
        {
            if (!isolatedTest && DateTimeOffset.UtcNow - lastUpdateCheck >= TimeSpan.FromMinutes(5))
                await CheckUpdates();
        };
        Refresh();
        LoadSettings();
        Navigate("Overview");
    }

    private void OnLanguageChanged()
    {
        Refresh();
        PageTitle.Text = PageName(page);
        PopulateNotificationChoices();
        BatteryHint.Text = DeferBattery.IsEnabled ? ""
            : L.T("No battery detected · this desktop runs on AC power.");
        if (updating) UpdateHint.Text = L.T(updatePhase);
        if (page == "Restore") BeginRestoreRefresh();
    }

    private void Language_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Skips selections that match the current language, such as the value set from code during
        // construction, so settings are not rewritten for no change.
        if (LanguagePicker.SelectedValue is not string language || language == L.Language) return;
        engine.Store.Update(s => s.Settings.Language = language);
        L.SetLanguage(language);
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or has reached TiB. For example, 1536 gives
    /// "1.5 KiB", and 2048 TiB stays "2048 TiB". Negative input skips the loop and prints bytes.
    /// </summary>
    internal static string Bytes(long value)
    {
        string[] units = ["B", "KiB", "MiB", "GiB", "TiB"];
        double amount = value; int unit = 0;
        while (amount >= 1024 && unit < 4) { amount /= 1024; unit++; }
        return $"{amount:0.#} {units[unit]}";
    }

    /// <summary>
    /// Maps each status string to a hex colour by group. Any status not listed falls back to the
    /// last colour.
    /// </summary>
    private static string Tone(string status) => status switch
    {
        "Error" or "Failed" or "Deletion incomplete" => "#C34232",
        "Waiting for drive" or "Missing drive" => "#CF7D18",
        "Warning" => "#C68018",
        "Success" or "Protected" or "Available" => "#25805B",
        "Verifying" or "Restoring" or "Preparing repository" or "Backing up"
            or "Checking limits" or "Maintaining" => "#2878BE",
        "Ready" or "Paused" or "Queued" or "Waiting for power"
            or "Overdue" or "Interrupted" or "Waiting for idle" => "#9B790C",
        _ => "#727B89"
    };
}
