/*
 * Edits a backup job's source selection and exclusion patterns in a WPF user control. The
 * constructor snapshots the job's excludes and resolved source paths, loads them into SourceTree,
 * and records the tree patterns, selected roots and leftover patterns as a baseline. The public
 * getters compare the current state with that baseline, so untouched sources or excludes come back
 * exactly as they were. Tree edits, pattern text edits and review checkbox changes raise Edited,
 * and selection or pattern edits also clear the review confirmation. Detach stops a pending drive
 * load from reaching the tree and removes Refresh from L.Changed.
 */
using RENLAVO.Backup.Core;

namespace RENLAVO.Backup.App;

public partial class JobSourcesView : System.Windows.Controls.UserControl
{
    private readonly string[] originalExcludes;
    private readonly string[] originalPaths;
    public bool Editable { get; }
    /// <summary>
    /// Baseline captured once in the constructor. Excludes compares against initialTree and
    /// initialAdditional, and RootsChanged compares against initialRoots.
    /// </summary>
    private string[] initialTree = System.Array.Empty<string>(), initialRoots = System.Array.Empty<string>(), initialAdditional = System.Array.Empty<string>();
    /// <summary>
    /// Stays false until the constructor finishes. Setting AdditionalPatterns.Text during setup
    /// raises TextChanged, and this flag keeps that from clearing the review confirmation or
    /// raising Edited early.
    /// </summary>
    private bool ready;
    private bool detached;
    public event System.Action Edited;

    internal bool ReviewRequired => ReviewPanel.Visibility == System.Windows.Visibility.Visible;
    internal bool ReviewConfirmed => !ReviewRequired || ReviewConfirmation.IsChecked == true;

    public JobSourcesView(BackupJob job, System.Collections.Generic.IReadOnlyList<string> paths = null, bool readOnly = false)
    {
        Editable = !readOnly;
        originalExcludes = job.Excludes.ToArray();
        // A supplied paths list takes precedence over resolving the job's bound sources. Either
        // way, the result is copied into a fresh array.
        originalPaths = (paths ?? job.Sources.Select(ResolvePath).ToArray()).ToArray();
        InitializeComponent();
        ReviewRules.ItemsSource = job.SourceRulesForReview;
        ReviewPanel.Visibility = job.SourceRulesForReview.Count > 0
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        ReviewConfirmation.IsEnabled = Editable;
        // The temporary-file filter is switched off before loading. The patterns LoadSelection
        // returns become the text in the additional patterns box and the additionalpatterns
        // baseline.
        var excludes = SourceTree.LoadSelection(originalPaths,
            TemporaryFileFilter.WithEnabled(originalExcludes, false));
        initialTree = SourceTree.ExclusionPatterns;
        initialRoots = SourceTree.SelectedPaths.ToArray();
        initialAdditional = excludes;
        AdditionalPatterns.Text = string.Join(System.Environment.NewLine, excludes);
        AdditionalPatterns.IsReadOnly = readOnly;
        AddFolderButton.IsEnabled = AddFilesButton.IsEnabled = Editable;
        SourceTree.ReadOnly = readOnly;
        SourceTree.SelectionEdited += SelectionChanged;
        L.Changed += Refresh;
        ready = true;
        Refresh();
        // Fire-and-forget, so the constructor returns before any drive is queried.
        _ = LoadDrives();
    }

    private static string ResolvePath(BoundPath binding)
    {
        // If the volume lookup throws IOException, the path recorded in the binding is used
        // unchanged.
        try { return new WindowsVolumes().Resolve(binding); }
        catch (System.IO.IOException) { return binding.OriginalPath; }
    }

    private async System.Threading.Tasks.Task LoadDrives()
    {
        // Enumerating drives and reading IsReady can be slow, so this runs off the calling thread.
        // CD-ROM drives are skipped, and each drive name is passed as both tuple parts.
        var drives = await System.Threading.Tasks.Task.Run(() =>
            System.IO.DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType != System.IO.DriveType.CDRom)
                .Select(d => (d.Name, d.Name)).ToArray());
        // The view may have been detached while drives were being listed. In that case the result
        // is dropped.
        if (!detached) SourceTree.OpenDrives(drives);
    }

    private void Refresh()
    {
        if (!ready) return;
        SourceTree.RefreshLanguage();
        SelectedSources.ItemsSource = SourceTree.IncludedPaths;
        ExcludedSources.ItemsSource = SourceTree.ExcludedPaths;
        ExcludedSourcesPanel.Visibility = SourceTree.ExcludedPaths.Count == 0
            ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        SourceSummary.Text = SourceTree.ExcludedPaths.Count == 0
            ? L.F("{0} selected folders / files", SourceTree.SelectedPaths.Count)
            : L.F("{0} source roots · {1} excluded folders", SourceTree.SelectedPaths.Count, SourceTree.ExcludedPaths.Count);
        // An invalid selection replaces whichever count summary was just set.
        if (!ValidSources)
            SourceSummary.Text = L.T("Select at least one source file or folder.");
        Edited?.Invoke();
    }
    private void SelectionChanged()
    {
        // Any selection change clears the confirmation, so the user has to confirm the listed
        // rules again after editing.
        if (ReviewRequired) ReviewConfirmation.IsChecked = false;
        Refresh();
    }
    private void Patterns_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (!ready) return;
        if (ReviewRequired) ReviewConfirmation.IsChecked = false;
        Edited?.Invoke();
    }
    private void ReviewChanged(object sender, System.Windows.RoutedEventArgs e) { if (ready) Edited?.Invoke(); }

    public bool RootsChanged => !System.Linq.Enumerable.SequenceEqual(initialRoots,
        SourceTree.SelectedPaths, System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// An empty selection counts as valid only for a job that started with no sources and whose
    /// roots still equal the initial ones. Once a job had sources, clearing them all is invalid.
    /// </summary>
    public bool ValidSources => SourceTree.SelectedPaths.Count > 0
        || (originalPaths.Length == 0 && !RootsChanged);
    /// <summary>
    /// Null signals that the roots are unchanged, case-insensitively, so callers keep the job's
    /// stored sources.
    /// </summary>
    public string[] ChangedSourcePaths => RootsChanged ? SourceTree.SelectedPaths.ToArray() : null;

    /// <summary>
    /// Splitting on both CR and LF with RemoveEmptyEntries handles CRLF line endings.
    /// Whitespace-only lines are then dropped.
    /// </summary>
    private string[] Additional => AdditionalPatterns.Text.Split(new[] { '\r', '\n' },
            System.StringSplitOptions.RemoveEmptyEntries)
        .Where(p => !string.IsNullOrWhiteSpace(p)).ToArray();
    public string[] Excludes
    {
        get
        {
            var tree = SourceTree.ExclusionPatterns;
            var addition = Additional;
            // If neither the tree patterns nor the typed patterns differ from the baseline, a copy
            // of the original excludes is returned. This keeps their order and filter state
            // exactly.
            if (System.MemoryExtensions.SequenceEqual<string>(initialTree, tree)
                && System.MemoryExtensions.SequenceEqual<string>(initialAdditional, addition))
                return originalExcludes.ToArray();
            // Tree patterns come first, then typed ones, and the original temporary-file filter
            // state is reapplied. For example, tree ["a"] plus typed ["b"], with the filter
            // originally on, gives WithEnabled(["a","b"], true).
            var sources = tree.Concat(addition).ToArray();
            return TemporaryFileFilter.WithEnabled(sources,
                TemporaryFileFilter.IsEnabled(originalExcludes));
        }
    }

    private void AddFolder_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Guards against the handler firing on a read-only view, even though the buttons are
        // disabled there.
        if (!Editable) return;
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = L.T("Select folders to back up"), Multiselect = true };
        if (dialog.ShowDialog(System.Windows.Window.GetWindow(this)) == true)
            SourceTree.AddPaths(dialog.FolderNames);
    }

    private void AddFiles_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!Editable) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = L.T("Select files to back up"),
            Multiselect = true, CheckFileExists = true };
        if (dialog.ShowDialog(System.Windows.Window.GetWindow(this)) == true)
            SourceTree.AddPaths(dialog.FileNames);
    }

    private void RemoveSource_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!Editable) return;
        // The clicked element's DataContext is the list entry's path. Any other DataContext is
        // ignored.
        if (((System.Windows.FrameworkElement)sender).DataContext is string path)
            SourceTree.RemovePath(path);
    }
    private void IncludeSource_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!Editable) return;
        if (((System.Windows.FrameworkElement)sender).DataContext is string path)
            SourceTree.AddPath(path);
    }

    public void Detach()
    {
        detached = true;
        L.Changed -= Refresh;
    }
}
