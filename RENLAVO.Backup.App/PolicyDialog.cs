/*
 * Defines three dialogs built on FormDialog: a job settings editor, a form for connecting an
 * existing repository, and a read-only text viewer. PolicyDialog replaces the base layout with its
 * own header, two settings tabs, an error line and Save/Close buttons. A local Sync runs on every
 * edit in the options and sources views to keep Save's enabled state current. Saving validates by
 * reading the public settings properties, then awaits the optional SaveRequested callback before
 * completing. RecoveryDialog fills its public properties only when Connect is clicked, then
 * completes with true.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RENLAVO.Backup.Core;
using C = RENLAVO.Backup.Core.L;
using static RENLAVO.Backup.Core.L;

namespace RENLAVO.Backup.App;

public sealed class PolicyDialog : FormDialog
{
    /// <summary>
    /// True while SaveRequested runs; during that time Sync disables Save and Complete ignores
    /// every call.
    /// </summary>
    private bool saving;
    internal bool ReadOnly { get; }
    internal bool SourcesOnly { get; }
    internal ComboBox IconPicker { get; }
    /// <summary>
    /// The empty id stands for the automatic entry and is reported as null.
    /// </summary>
    public string? Icon
        => IconPicker.SelectedValue is string id && id.Length > 0 ? id : null;
    internal JobOptionsView Options { get; }
    internal JobSourcesView Sources { get; }
    internal TabControl SettingsTabs { get; }
    internal Button Save { get; }
    public Func<PolicyDialog, Task>? SaveRequested { get; set; }
    public string[] ChangedSourcePaths => Sources.ChangedSourcePaths;

    public PolicyDialog(BackupJob job, bool readOnly = false,
        IReadOnlyList<string>? sourcePaths = null, bool sourcesOnly = false) : base("Job settings")
    {
        TabControl settingsTabs = new() { Margin = new Thickness(0, 8, 0, 0) };
        SettingsTabs = settingsTabs;
        ReadOnly = readOnly;
        SourcesOnly = sourcesOnly;
        Options = new JobOptionsView();
        Options.Load(job);
        Options.ExistingFilters.Visibility = Visibility.Collapsed;
        Sources = new JobSourcesView(job, sourcePaths, readOnly);
        DockPanel root = new() { Margin = new Thickness(14) };
        TextBlock header = new()
        {
            Text = job.Name,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(10, 2, 10, 6)
        };
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        StackPanel actions = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(10) };
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        TextBlock error = new() { Foreground = System.Windows.Media.Brushes.Firebrick, Margin = new Thickness(10) };
        DockPanel.SetDock(error, Dock.Bottom);
        root.Children.Add(error);
        Button save = new() { Style = (Style)FindResource("Primary") };
        Save = save;
        Localize.Bind(Save, ContentControl.ContentProperty, "Save settings");
        void Sync()
        {
            // Save is enabled only when the dialog is editable, no save is running, sources are
            // valid and reviewed, and file rules are valid unless only sources are edited.
            Save.IsEnabled = !readOnly && !saving && (sourcesOnly || Options.FileRulesValid) && Sources.ValidSources && Sources.ReviewConfirmed;
            // Re-collapsed on each sync so the existing-filters panel stays hidden.
            Options.ExistingFilters.Visibility = Visibility.Collapsed;
        }
        Sync();
        Options.Edited += Sync;
        Sources.Edited += Sync;
        actions.Children.Add(Save);
        Button close = new();
        Localize.Bind(close, ContentControl.ContentProperty, "Close");
        close.Click += (_, _) => Complete(false);
        actions.Children.Add(close);
        save.Click += async (_, _) =>
        {
            // Ignores clicks while a save runs, in read-only mode, or before the sources review is
            // confirmed.
            if (saving || ReadOnly || !Sources.ReviewConfirmed) return;
            try
            {
                if (!Sources.ValidSources) throw new ArgumentException("Select at least one source file or folder.");
                if (!sourcesOnly)
                {
                    // Each getter reads from the options view anew; any exception lands in the
                    // error text before saving is set, so nothing has been disabled yet.
                    _ = Schedule;
                    _ = Policy;
                    _ = MaximumFileBytes;
                    _ = MaximumStorageBytes;
                    Options.ReadSecondaryFrequency();
                }
                _ = Excludes;
                // From here Save, Close and the tabs are disabled until finally re-enables them,
                // whether SaveRequested succeeds or throws.
                saving = true;
                Sync();
                close.IsEnabled = false;
                settingsTabs.IsEnabled = false;
                error.Text = "";
                if (SaveRequested != null) await SaveRequested(this);
                // Cleared before Complete(true) because Complete returns early while saving is
                // true.
                saving = false;
                Complete(true);
            }
            catch (Exception exception) { error.Text = Message(exception.Message); }
            finally
            {
                saving = false;
                close.IsEnabled = true;
                settingsTabs.IsEnabled = true;
                Sync();
            }
        };
        DockPanel general = new();
        StackPanel iconRow = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 8, 10, 4) };
        DockPanel.SetDock(iconRow, Dock.Top);
        general.Children.Add(iconRow);
        TextBlock iconLabel = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        Localize.Bind(iconLabel, TextBlock.TextProperty, "Job icon");
        iconRow.Children.Add(iconLabel);
        // Offers an Automatic entry with the empty id, followed only by icons compatible with the
        // automatically detected destination.
        string[] compatible = DestinationIcons.Compatible(DestinationIcons.Automatic(job));
        JobIconChoice[] iconChoices =
        [
            new JobIconChoice("", "Automatic (detected destination)", DestinationIcons.Automatic(job)),
            .. JobIcons.Choices.Where(c => compatible.Contains(c.Id))
        ];
        // An empty SelectedValue selects the Automatic entry; the stored icon is preselected only
        // when the job overrides it.
        ComboBox picker = new()
        {
            Width = 300,
            ItemTemplate = (DataTemplate)FindResource("JobIconTemplate"),
            ItemsSource = iconChoices.ToArray(),
            SelectedValuePath = "Id",
            SelectedValue = job.IconOverride ? job.Icon : ""
        };
        IconPicker = picker;
        Localize.Bind(IconPicker, System.Windows.Automation.AutomationProperties.NameProperty, "Job icon");
        iconRow.Children.Add(IconPicker);
        IconPicker.IsEnabled = !readOnly && !sourcesOnly;
        // The note shows the read-only sentence when readOnly, otherwise the next-run sentence,
        // which also appears when only sources are edited or the job already has NextRunSources.
        if (readOnly || sourcesOnly || job.NextRunSources != null)
        {
            if (readOnly || sourcesOnly) SetReadOnly(Options);
            TextBlock note = new()
            {
                Text = readOnly ? "This job's settings are read-only while it is in use or an update is pending."
                    : "Source changes apply to the next run. The current backup and its saved progress keep their original selection.",
                Margin = new Thickness(10),
                TextWrapping = TextWrapping.Wrap
            };
            // The chosen sentence is bound through Localize.Bind the same way literal labels are
            // elsewhere.
            Localize.Bind(note, TextBlock.TextProperty, note.Text);
            DockPanel.SetDock(note, Dock.Top);
            root.Children.Add(note);
        }
        general.Children.Add(Options);
        TabItem configurationTab = new() { Content = general };
        Localize.Bind(configurationTab, HeaderedContentControl.HeaderProperty, "Schedule & storage");
        SettingsTabs.Items.Add(configurationTab);
        TabItem sourcesTab = new() { Content = Sources };
        Localize.Bind(sourcesTab, HeaderedContentControl.HeaderProperty, "Sources & exclusions");
        SettingsTabs.Items.Add(sourcesTab);
        // Opens on the sources tab when only sources are edited or the sources view requires a
        // review.
        if (sourcesOnly || Sources.ReviewRequired) settingsTabs.SelectedItem = sourcesTab;
        root.Children.Add(SettingsTabs);
        Content = root;
        // RefreshReadOnly re-applies the read-only state whenever L.Changed is raised; Complete
        // unsubscribes it.
        L.Changed += RefreshReadOnly;
    }

    private void RefreshReadOnly()
    {
        Options.ExistingFilters.Visibility = Visibility.Collapsed;
        if (ReadOnly || SourcesOnly) SetReadOnly(Options);
    }

    /// <summary>
    /// Walks the logical tree from root: text boxes become read-only, while combo boxes, toggle
    /// buttons such as check boxes, buttons, password boxes and sliders are disabled.
    /// </summary>
    private static void SetReadOnly(System.Windows.DependencyObject root)
    {
        if (root is TextBox t) t.IsReadOnly = true;
        else if (root is ComboBox or System.Windows.Controls.Primitives.ToggleButton or Button or PasswordBox or Slider)
            ((Control)root).IsEnabled = false;
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<System.Windows.DependencyObject>())
            SetReadOnly(child);
    }

    public override void Complete(bool result)
    {
        // Ignored while saving, so Close or Escape cannot end the dialog during an awaited save;
        // otherwise the result becomes false when read-only, sources are invalid or the review is
        // unconfirmed.
        if (saving) return;
        L.Changed -= RefreshReadOnly;
        Sources.Detach(); Options.Detach();
        base.Complete(result && !ReadOnly && Sources.ValidSources && Sources.ReviewConfirmed);
    }
    /// <summary>
    /// Each property below recomputes from the views on every read; for example, Interval calls
    /// ReadSchedule again.
    /// </summary>
    public BackupSchedule Schedule => Options.ReadSchedule();
    public RetentionPolicy Policy => Options.ReadRetention();
    public int Interval => Schedule.EveryMinutes;
    public long MaximumFileBytes => Options.MaximumFileBytes;
    public long MaximumSnapshotBytes => 0;
    public long MaximumStorageBytes => Options.MaximumStorageBytes;
    /// <summary>
    /// When only sources are edited, the excludes are returned as entered; otherwise the
    /// temporary-file filter is switched according to the SkipTemporary checkbox.
    /// </summary>
    public string[] Excludes => SourcesOnly ? Sources.Excludes : TemporaryFileFilter.WithEnabled(Sources.Excludes, Options.SkipTemporary.IsChecked == true);
    public bool PreviewRequested => false;
}

public sealed class RecoveryDialog : FormDialog
{
    public RecoveryDialog(IReadOnlyList<RENLAVO.Backup.Core.CloudConnection> connections) : base("Connect an existing repository")
    {
        Note("Your recovery password unlocks an existing RENLAVO Backup repository for browsing and restore.");
        TextBox name = Field("Display name");
        TextBox path = Field("Repository folder");
        // The first entry, with an empty id, stands for a local or external drive and enabled
        // cloud connections follow, so SelectedIndex 0 always exists.
        ComboBox kind = new()
        {
            ItemsSource = new[] { new DestinationChoice("", T("Local / external drive")) }
                .Concat(connections.Where(c => c.Enabled).Select(c => new DestinationChoice(c.Id, c.Name))).ToArray(),
            DisplayMemberPath = "Label",
            SelectedIndex = 0
        };
        Fields.Children.Add(kind);
        ActionButton("Choose repository…", () =>
        {
            Microsoft.Win32.OpenFolderDialog chooser = new() { Title = C.T("Choose repository") };
            if (chooser.ShowDialog(ParentWindow) == true) path.Text = chooser.FolderName;
        });
        PasswordBox password = PasswordField("Original recovery password");
        // Values are copied into the properties only here; cancelling leaves them as empty
        // strings, and CloudConnectionId stays empty for the local choice.
        ActionButton("Connect for recovery", () =>
        {
            RepositoryName = name.Text.Trim();
            RepositoryPath = path.Text.Trim();
            Password = password.Password;
            CloudConnectionId = ((DestinationChoice) kind.SelectedItem).Id;
            Complete(true);
        }, true, true);
    }
    public string RepositoryName { get; private set; } = "";
    public string RepositoryPath { get; private set; } = "";
    public string Password { get; private set; } = "";
    public string CloudConnectionId { get; private set; } = "";
}

public sealed class TextDialog : FormDialog
{
    public TextDialog(string title, string text) : base(title)
    {
        // A single read-only, wrapping text box of fixed height 440 holds the whole text and
        // scrolls when it is longer.
        Fields.Children.Add(new TextBox
        {
            Text = text,
            IsReadOnly = true,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Height = 440
        });
    }
}
