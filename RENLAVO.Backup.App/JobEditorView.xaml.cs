/*
 * A WPF form for setting up a backup job. It collects a job name, source paths, and one
 * destination, which is either a local drive folder or an enabled cloud connection. It also
 * collects the job options, and keeps the summary panel current as inputs change. Drives are
 * loaded in the background after construction. The `ready` flag silences handlers until wiring is
 * done, and `detached` stops late updates after `Detach`. `Create_Click` validates the inputs,
 * builds `Draft`, and raises `Complete(true)`. Closing raises `Complete(false)`.
 */
using RENLAVO.Backup.Core;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RENLAVO.Backup.App;
public partial class JobEditorView : UserControl {
    private IReadOnlyList<CloudConnection> connections;
    /// <summary>
    /// Set only at the end of the constructor wiring, so handlers fired while `InitializeComponent`
    /// builds the controls do nothing.
    /// </summary>
    private bool ready;
    /// <summary>
    /// Checked after each await, so a view detached while background work runs never touches its
    /// controls.
    /// </summary>
    private bool detached;
    private IReadOnlyDictionary<string, (CloudQuota? Quota, string State)> quotas = new Dictionary<string, (CloudQuota?, string)>();
    /// <summary>
    /// The first eight hex characters of a GUID, fixed for this view. They are appended to the
    /// folder name, so two jobs with the same name get distinct destination folders.
    /// </summary>
    private readonly string suffix = Guid.NewGuid().ToString("N")[..8];
    internal string SubmissionId { get; } = Guid.NewGuid().ToString("N");
    private List<StorageItem> drives = [];
    private string targetParent = "";
    private string targetName = "";
    /// <summary>
    /// A non-empty value means a cloud target. The button handlers keep this and `targetParent`
    /// mutually exclusive: picking one clears the other.
    /// </summary>
    private string connectionId = "";
    /// <summary>
    /// The last parse result is kept so `RefreshLanguage` can re-render its feedback in the new
    /// language.
    /// </summary>
    private FolderListResult? folderListResult;

    public JobDraft? Draft { get; private set; }
    internal bool HasUnsavedChanges => JobName.Text.Length > 0 || SourceTree.SelectedPaths.Count > 0 || targetParent.Length > 0 || connectionId.Length > 0 || FolderListText.Text.Length > 0 || Options.HasDraftChanges;
    public event Action<bool>? Complete;
    public JobEditorView(IReadOnlyList<CloudConnection> connections) {
        this.connections = connections;
        InitializeComponent();
        SourceTree.SelectionEdited += RefreshSummary;
        TargetTree.FolderChosen += path => { targetParent = path; RefreshSummary(); };
        Options.Edited += RefreshSummary;
        Options.Error += message => ValidationMessage.Text = message;
        Options.JobName = () => JobName.Text.Trim();
        ready = true;
        L.Changed += RefreshLanguage;
        RefreshLanguage();
        // Not awaited, so the constructor returns before drives arrive and the target list starts
        // empty.
        LoadDrives();
    }
    /// <summary>
    /// For a local target, the icon comes from the drive whose `Location` matches the root of
    /// `targetParent`, ignoring case. For example, `D:\Data` matches a drive at `D:\`. No match
    /// gives "drive".
    /// </summary>
    internal string DetectedIcon => connectionId is not { Length: > 0 }
        ? drives.FirstOrDefault(drive => string.Equals(drive.Location, Path.GetPathRoot(targetParent), StringComparison.OrdinalIgnoreCase))?.JobIcon ?? "drive"
        : "cloud";
    public void Detach() {
        detached = true;
        // `L.Changed` is static, so unsubscribing stops it from holding this view and refreshing
        // it after removal.
        L.Changed -= RefreshLanguage;
        Options.Detach();
    }
    internal void ClearSubmittedDraft() {
        Draft = null;
        Options.RecoveryPassword.Clear();
    }
    private async Task LoadDrives() {
        // Enumeration runs on the thread pool and leaves out missing and optical drives.
        var found = await Task.Run(() => StorageInventory.Read(new()).Where(drive => !drive.Missing && drive.Kind != "Optical").ToList());
        drives = found;
        if (detached) return;
        SourceTree.OpenDrives(drives.Select(drive => (drive.Location, drive.Name + " · " + drive.Location)));
        Options.SetDrives(drives.Select(drive => drive.Location));
        BuildDrives();
        RefreshSummary();
    }
    public void UpdateConnections(IReadOnlyList<CloudConnection> value) { connections = value; BuildDrives(); }
    /// <summary>
    /// Copied, so later changes to the caller's dictionary do not alter the quotas shown.
    /// </summary>
    public void UpdateCloudCapacity(IReadOnlyDictionary<string, (CloudQuota? Quota, string State)> value) { quotas = new Dictionary<string, (CloudQuota? Quota, string State)>(value); BuildDrives(); }
    private void RefreshLanguage() {
        if (ready is false) return;
        SourceTree.RefreshLanguage();
        BuildDrives();
        RefreshSummary();
        RefreshFolderListFeedback();
    }
    /// <summary>
    /// Rebuilds every target button from scratch: local drives first, then enabled cloud accounts
    /// that have a protected config password.
    /// </summary>
    private void BuildDrives() {
        TargetDrives.Items.Clear();
        foreach (var drive in drives)
            TargetDrives.Items.Add(DriveButton(drive.Name, drive.Icon, drive.Capacity, drive.Tone, () => {
                // Shows only the location when the drive's name equals it, otherwise "location ·
                // name".
                connectionId = ""; targetName = drive.Name == drive.Location ? drive.Location : drive.Location + " · " + drive.Name; targetParent = drive.Location; Options.SetCloud(false); Options.SelectTriggerDrive(drive.Location); TargetTreePanel.Visibility = Visibility.Visible; CloudFolderInfo.Visibility = Visibility.Collapsed; TargetTree.OpenDrive(drive.Location); RefreshSummary();
            }, used: drive.UsedPercent, location: drive.Location));
        foreach (var account in connections.Where(c => c.Enabled && !string.IsNullOrEmpty(c.ProtectedConfigPassword))) {
            var quota = quotas.GetValueOrDefault(account.Id);
            // An account with no quota entry gets the default tuple, so it shows "Connected" and
            // has no capacity figures.
            var summary = new StorageItem(account.Name, "Cloud", account.Provider, quota.State ?? "Connected", quota.Quota?.Free, quota.Quota?.Total, "", false);
            TargetDrives.Items.Add(DriveButton(account.Name, "\uE753", summary.Capacity, summary.Tone, () => {
                connectionId = account.Id; targetName = account.Name; targetParent = ""; Options.SetCloud(true); TargetTreePanel.Visibility = Visibility.Collapsed; CloudFolderInfo.Visibility = Visibility.Visible; RefreshSummary();
            }, CloudProviders.Get(account.Provider).LogoKey, used: summary.UsedPercent));
        }
    }
    /// <summary>
    /// Builds a card with a provider logo or, without a logo, a glyph coloured by `tone`. It adds
    /// an optional 0–100 usage bar, a capacity line, and, for drives, a location line.
    /// </summary>
    private Button DriveButton(string name, string icon, string capacity, string tone, Action action, string? logo = null, double? used = null, string? location = null) {
        Button button = new() { Width = 180, MinHeight = 90, Background = new SolidColorBrush(Color.FromRgb(247, 249, 252)), Padding = new(10), Margin = new(0, 0, 8, 8), HorizontalContentAlignment = HorizontalAlignment.Stretch };
        StackPanel panel = new();
        DockPanel header = new();
        if (logo is not null)
            header.Children.Add(new Image { Source = (ImageSource)FindResource(logo), Width = 27, Height = 27, Margin = new(0, 0, 9, 0) });
        else header.Children.Add(new TextBlock { Text = icon, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 25, Foreground = (Brush?)new BrushConverter().ConvertFromString(tone), Margin = new(0, 0, 9, 0), VerticalAlignment = VerticalAlignment.Center });
        header.Children.Add(new TextBlock { Text = name, FontWeight = FontWeights.SemiBold, FontSize = 13, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(header);
        if (used is not null) panel.Children.Add(new ProgressBar { Value = used.Value, Maximum = 100, Height = 6, Margin = new(0, 7, 0, 0), Foreground = (Brush?)new BrushConverter().ConvertFromString(tone) });
        panel.Children.Add(new TextBlock { Text = capacity, FontSize = 11, FontWeight = FontWeights.Normal, Foreground = Brushes.SlateGray, Margin = new(0, 8, 0, 0) });
        if (location is not null) {
            panel.Children.Add(new TextBlock { Text = location, FontSize = 12, Margin = new(0, 3, 0, 0) });
            // Gives screen readers a name made of the location and the drive name.
            System.Windows.Automation.AutomationProperties.SetName(button, location + " " + name);
        }
        button.Content = panel;
        button.Click += (_, _) => action();
        return button;
    }
    /// <summary>
    /// Uses the trimmed job name, or "Backup" when it is empty. Invalid file-name characters and
    /// '/' become '-', trailing dots and spaces are trimmed, then the suffix is added. For example,
    /// "My:Docs." becomes "My-Docs-" followed by the suffix.
    /// </summary>
    private string FolderName => string.Concat((JobName.Text.Trim() is { Length: > 0 } ? JobName.Text.Trim() : "Backup").Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == '/' ? '-' : c)).TrimEnd('.', ' ') + "-" + suffix;
    /// <summary>
    /// A cloud target gets a relative path with forward slashes. A local target is combined under
    /// `targetParent`. With neither chosen the result is empty, which `Create_Click` rejects.
    /// </summary>
    private string Destination => connectionId.Length > 0 ? "RENLAVO Backup/" + FolderName : targetParent.Length == 0 ? "" : Path.Combine(targetParent, "RENLAVO Backup", FolderName);
    private void RefreshSummary() {
        if (!ready || detached) return;
        SelectedSources.ItemsSource = SourceTree.IncludedPaths;
        ExcludedSources.ItemsSource = SourceTree.ExcludedPaths;
        ExcludedSourcesPanel.Visibility = SourceTree.ExcludedPaths.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        SourceSummary.Text = SourceTree.SelectedPaths.Count == 0 ? L.T("Select at least one source file or folder.")
            : L.F("{0} source roots · {1} excluded folders", SourceTree.SelectedPaths.Count, SourceTree.ExcludedPaths.Count);
        DestinationSummary.Text = targetName.Length > 0 ? targetName : L.T("Choose a destination.");
        DestinationPath.Text = Destination;
        JobIconPreview.Source = JobIcons.Get(DetectedIcon);
        // The option readers throw on invalid numeric input. Only the schedule line then shows the
        // error, and the rule and size summaries keep their previous text.
        try {
            ScheduleSummary.Text = Options.ReadSchedule().Description;
            var retention = Options.ReadRetention();
            RulesSummary.Text = retention.Mode == "legacy" ? L.T("Keep every version")
                : L.F("Keep {0} versions · {1} days · {2} weeks · {3} months", retention.KeepLast, retention.KeepDays, retention.KeepWeekly, retention.KeepMonthly);
            FileSizeSummary.Text = Options.MaximumFileBytes == 0 ? L.T("No file size limit") : L.F("Files up to {0}", MainWindow.Bytes(Options.MaximumFileBytes));
        } catch (Exception error) when (error is ArgumentException or FormatException or OverflowException or IOException) {
            ScheduleSummary.Text = L.T("Enter valid numbers for the selected settings.");
        }
        // Index 2 is the last tab, so Next is hidden there.
        NextButton.Visibility = SetupTabs.SelectedIndex < 2 ? Visibility.Visible : Visibility.Collapsed;
    }
    private void Name_Changed(object sender, TextChangedEventArgs e) { if (ready) RefreshSummary(); }
    /// <summary>
    /// `SelectionChanged` bubbles up from nested selectors inside the tabs, so only events from
    /// `SetupTabs` itself count.
    /// </summary>
    private void Tab_Changed(object sender, SelectionChangedEventArgs e) { if (ready && ReferenceEquals(e.Source, SetupTabs)) RefreshSummary(); }
    private void AddFiles_Click(object sender, RoutedEventArgs e) {
        Microsoft.Win32.OpenFileDialog dialog = new() { Title = L.T("Select files to back up"), Multiselect = true, CheckFileExists = true };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true) SourceTree.AddPaths(dialog.FileNames);
    }
    /// <summary>
    /// The text is captured first and the button is disabled while parsing runs in the background,
    /// so parses cannot overlap.
    /// </summary>
    private async void AddFolders_Click(object sender, RoutedEventArgs e) {
        string requestedText = FolderListText.Text;
        AddFoldersButton.IsEnabled = false;
        try
        {
            FolderListResult result = await Task.Run(() => FolderListParser.Parse(requestedText));
            if (detached) return;
            folderListResult = result;
            SourceTree.AddPaths(result.Folders);
            // The box is cleared only when every line parsed, something was accepted, and the user
            // has not edited the text since the parse began.
            if (result.Issues.Count == 0 && result.Folders.Count > 0 && FolderListText.Text == requestedText) FolderListText.Clear();
            RefreshFolderListFeedback();
        }
        finally { AddFoldersButton.IsEnabled = true; }
    }
    private void RefreshFolderListFeedback() {
        if (folderListResult is null) return;
        FolderListResult result = folderListResult;
        List<string> lines = [];
        if (result.Folders.Count > 0) lines.Add(L.F("{0} folder paths accepted.", result.Folders.Count));
        foreach (var issue in result.Issues.Take(2)) {
            // Long paths keep their last 69 characters behind an ellipsis, 70 characters in all.
            string shown = issue.Path.Length <= 70 ? issue.Path : "…" + issue.Path[^69..];
            lines.Add(L.F("Line {0}: {1} · {2}", issue.Line, shown, L.T(issue.Message)));
        }
        // With 5 issues, two are listed and this line reports "3 more". The full list goes into
        // the help text below.
        if (result.Issues.Count > 2) lines.Add(L.F("…and {0} more invalid paths.", result.Issues.Count - 2));
        if (lines.Count == 0) lines.Add(L.T("Paste at least one folder path."));
        FolderListStatus.Text = string.Join("\n", lines);
        // Green only when at least one path was accepted and none failed.
        FolderListStatus.Foreground = result.Issues.Count == 0 && result.Folders.Count > 0 ? Brushes.SeaGreen : Brushes.DarkGoldenrod;
        ToolTipPolicy.SetHelpText(FolderListStatus, string.Join("\n", result.Issues.Select(issue => L.F("Line {0}: {1} · {2}", issue.Line, issue.Path, L.T(issue.Message)))));
    }
    private void RemoveSource_Click(object sender, RoutedEventArgs e) {
        // Each row button's `DataContext` is the path string it stands for.
        if (((Button)sender).DataContext is string path) SourceTree.RemovePath(path);
    }
    private void IncludeSource_Click(object sender, RoutedEventArgs e) {
        if (((Button)sender).DataContext is string path) SourceTree.AddPath(path);
    }
    private void Next_Click(object sender, RoutedEventArgs e) => SetupTabs.SelectedIndex = Math.Min(SetupTabs.SelectedIndex + 1, 2);
    private void Close_Click(object sender, RoutedEventArgs e) => Complete?.Invoke(false);
    /// <summary>
    /// Checks run in this order: recovery readiness, required fields, and the local layout check,
    /// which cloud targets skip. Any listed exception shows a localized message, and `Draft` stays
    /// unset.
    /// </summary>
    private void Create_Click(object sender, RoutedEventArgs e) {
        // Guards against clicks that still arrive while the control is disabled.
        if (!IsEnabled) return;
        try {
            if (Options.RecoveryReady is false) throw new InvalidOperationException(Options.RecoveryRequirement);
            if (JobName.Text.Trim().Length == 0 || SourceTree.SelectedPaths.Count == 0 || Destination.Length == 0) throw new ArgumentException("Choose a job name, source files or folders, and a destination.");
            if (connectionId.Length == 0) PathSafety.ValidateLayout(SourceTree.SelectedPaths, Destination);
            Draft = new(JobName.Text.Trim(), [.. SourceTree.SelectedPaths], Destination, Options.Password, Options.ReadSchedule().EveryMinutes, Options.ReadRetention(), Options.UseVss.IsChecked == true, [.. SourceTree.ExclusionPatterns.Concat(Options.Excludes)], connectionId, Options.MaximumFileBytes, 0, Options.ReadSchedule(), Options.RunImmediately, Options.MaximumStorageBytes, Options.SendRecoveryKeyToViber.IsChecked == true, Options.StorageBudgetMode, Options.ReadSecondaryFrequency());
            Complete?.Invoke(true);
        } catch (Exception error) when (error is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException or FormatException or OverflowException) { ValidationMessage.Text = L.Message(error.Message); }
    }
}
