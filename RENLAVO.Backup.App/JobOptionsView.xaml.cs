/*
 * Edits the schedule, retention, size limits, secondary frequency, snapshot and recovery-password
 * settings of one backup job. Show copies a BackupJob into the controls, and the Read methods and
 * properties build values back from them, parsing numbers with the invariant culture. Changed,
 * wired to the weekday check boxes, revalidates the whole form, raises Error with a message or an
 * empty string, then raises Edited. The loading flag is set around Show so that filling controls
 * is not taken as a user edit. Detach drops the language subscription made in the constructor.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using RENLAVO.Backup.Core;

namespace RENLAVO.Backup.App;

/// <summary>Schedule, retention, limits, snapshot and recovery-password options of one job.</summary>
public partial class JobOptionsView : UserControl
{
    /// <summary>
    /// One check box per weekday, stored as day number (i + 1) % 7 with 0 for Sunday, so index 0 is
    /// Monday and index 6 is Sunday.
    /// </summary>
    private readonly CheckBox[] days = new CheckBox[7];
    /// <summary>
    /// True while controls are being filled, so Changed ignores the events this causes; it starts
    /// true until the constructor finishes.
    /// </summary>
    private bool loading = true;
    private bool edited;
    private bool cloud;
    /// <summary>
    /// Job name and password for which the recovery key was last sent; renaming the job or changing
    /// the password makes RecoverySent false again.
    /// </summary>
    private (string Name, string Password)? sentFor;
    private BoundPath? shownDrive;
    public event Action? Edited;
    public event Action<string>? Error;
    public Func<string>? JobName { get; set; }

    public JobOptionsView()
    {
        InitializeComponent();
        for (var i = 0; i < 7; i++) Weekdays.Children.Add(days[i] = new CheckBox { Margin = new Thickness(0, 0, 6, 0) });
        foreach (var day in days) day.Click += Changed;
        // Fills the controls from a blank job to give a new-job form its defaults; any mode tag
        // that matches no item falls back to the first item in Select.
        Show(new BackupJob { Schedule = new(), Retention = new() { Mode = "files", Enabled = true } });
        SkipTemporary.IsChecked = RunNow.IsChecked = true;
        loading = false;
        L.Changed += RefreshLanguage;
        RefreshLanguage();
    }

    /// <summary>Shows a saved job; its password stays with the job.</summary>
    public void Load(BackupJob job)
    {
        loading = true;
        Show(job);
        // Run-now and password entry apply only to a new job here, so both are hidden for a saved
        // one.
        RunNow.Visibility = PasswordPanel.Visibility = Visibility.Collapsed;
        SkipTemporary.IsChecked = TemporaryFileFilter.IsEnabled(job.Excludes);
        // The temporary-file rule is shown as its own check box, so the remaining exclude patterns
        // are listed without it, separated by two spaces.
        ExistingFilters.Text = string.Join("  ", TemporaryFileFilter.WithEnabled(job.Excludes, false));
        SetCloud(job.IsCloud);
        loading = false;
        RefreshLanguage();
    }

    private void Show(BackupJob job)
    {
        // A job without a Schedule falls back to an interval schedule built from the older fields:
        // IntervalMinutes if set, otherwise IntervalHours times 60, so IntervalHours 6 gives 360
        // minutes.
        var schedule = job.Schedule ?? new BackupSchedule { Mode = "Interval", EveryMinutes = job.IntervalMinutes ?? job.IntervalHours * 60 };
        Select(ScheduleMode, schedule.Mode);
        ScheduleTime.Text = schedule.Time;
        MonthDay.Text = schedule.MonthDay.ToString(CultureInfo.InvariantCulture);
        EveryMinutes.Text = schedule.EveryMinutes.ToString(CultureInfo.InvariantCulture);
        MinimumDays.Text = schedule.MinimumDays.ToString(CultureInfo.InvariantCulture);
        // The saved drive is kept in shownDrive, and its path is added to the list when missing,
        // so an unplugged drive still appears selected.
        if ((shownDrive = schedule.TriggerDrive) is { } drive)
        {
            if (!TriggerDrive.Items.Contains(drive.OriginalPath)) TriggerDrive.Items.Add(drive.OriginalPath);
            TriggerDrive.SelectedItem = drive.OriginalPath;
        }
        for (var i = 0; i < 7; i++) days[i].IsChecked = schedule.Weekdays.Contains((i + 1) % 7);
        Select(RetentionMode, job.Retention.Mode);
        KeepLast.Text = job.Retention.KeepLast.ToString(CultureInfo.InvariantCulture);
        KeepDays.Text = job.Retention.KeepDays.ToString(CultureInfo.InvariantCulture);
        KeepWeekly.Text = job.Retention.KeepWeekly.ToString(CultureInfo.InvariantCulture);
        KeepMonthly.Text = job.Retention.KeepMonthly.ToString(CultureInfo.InvariantCulture);
        // Byte limits are shown in decimal units: 250000000 bytes shows as 250 in the megabyte
        // box, and 2000000000 bytes as 2 in the gigabyte box.
        MaximumFileSize.Text = (job.MaximumFileBytes / 1_000_000m).ToString(CultureInfo.InvariantCulture);
        StorageLimit.Text = (job.MaximumStorageBytes / 1_000_000_000m).ToString(CultureInfo.InvariantCulture);
        Select(BudgetMode, job.StorageBudgetMode);
        SecondaryEnabled.IsChecked = job.SecondaryFrequency.Enabled;
        SecondaryThreshold.Text = (job.SecondaryFrequency.ThresholdBytes / 1_000_000m).ToString(CultureInfo.InvariantCulture);
        Select(SecondaryMode, job.SecondaryFrequency.Schedule.Mode);
        SecondaryTime.Text = job.SecondaryFrequency.Schedule.Time;
        UseVss.IsChecked = job.UseVss;
    }

    /// <summary>
    /// An unknown saved tag selects the first item rather than leaving the box empty.
    /// </summary>
    private static void Select(ComboBox box, string tag) =>
        box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == tag) ?? box.Items[0];
    private static string Chosen(ComboBox box) => (string)((ComboBoxItem)box.SelectedItem).Tag;
    /// <summary>
    /// Throws FormatException for non-integer text and OverflowException outside Int32 range;
    /// Changed turns both into one message.
    /// </summary>
    private static int Number(TextBox box) => int.Parse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);

    public BackupSchedule ReadSchedule()
    {
        // Only Interval mode parses the minutes box with ParseInterval; in every other mode the
        // hidden box must still hold a plain integer, or the read throws.
        var mode = Chosen(ScheduleMode);
        return new BackupSchedule
        {
            Mode = mode, Time = ScheduleTime.Text.Trim(), MonthDay = Number(MonthDay),
            EveryMinutes = mode == "Interval" ? BackupLimits.ParseInterval(EveryMinutes.Text.Trim()) : Number(EveryMinutes),
            MinimumDays = Number(MinimumDays),
            Weekdays = [.. Enumerable.Range(0, 7).Where(i => days[i].IsChecked == true).Select(i => (i + 1) % 7)],
            TriggerDrive = mode == "DriveAvailable" && TriggerDrive.SelectedItem is string drive
                // The saved drive keeps its volume while it is unplugged or back under another letter.
                ? drive == shownDrive?.OriginalPath ? shownDrive : new WindowsVolumes().Capture(drive) : null
        };
    }

    /// <summary>
    /// Enabled is derived from the mode: only the legacy mode turns retention off.
    /// </summary>
    public RetentionPolicy ReadRetention() => new()
    {
        Mode = Chosen(RetentionMode), Enabled = Chosen(RetentionMode) != "legacy", KeepLast = Number(KeepLast),
        KeepDays = Number(KeepDays), KeepWeekly = Number(KeepWeekly), KeepMonthly = Number(KeepMonthly)
    };

    /// <summary>
    /// Only the mode and time of the secondary schedule come from the form, and its weekday is
    /// fixed at 5, which in this numbering is Friday; the threshold uses the same megabyte scale
    /// Show writes.
    /// </summary>
    public SecondaryFrequency ReadSecondaryFrequency() => new()
    {
        Enabled = SecondaryEnabled.IsChecked == true,
        ThresholdBytes = BackupLimits.ParseSize(SecondaryThreshold.Text, 1_000_000),
        Schedule = new BackupSchedule { Mode = Chosen(SecondaryMode), Time = SecondaryTime.Text.Trim(), Weekdays = [5] }
    };

    public long MaximumFileBytes => BackupLimits.ParseSize(MaximumFileSize.Text, 1_000_000);
    public long MaximumStorageBytes => BackupLimits.ParseSize(StorageLimit.Text, 1_000_000_000);
    public string StorageBudgetMode => Chosen(BudgetMode);
    public bool RunImmediately => RunNow.IsChecked == true;
    public string[] Excludes => TemporaryFileFilter.WithEnabled([], SkipTemporary.IsChecked == true);
    public string Password => RecoveryPassword.Password;
    /// <summary>
    /// Ready only at 12 or more characters with both boxes equal; RecoveryRequirement reports the
    /// length rule first, then the mismatch.
    /// </summary>
    public bool RecoveryReady => RecoveryPassword.Password.Length >= 12 && RecoveryPassword.Password == RepeatPassword.Password;
    public string RecoveryRequirement => RecoveryPassword.Password.Length < 12
        ? "Enter a recovery password of at least 12 characters." : "The recovery passwords do not match.";
    /// <summary>
    /// A missing JobName callback counts as an empty name, the same in both RecoverySent and
    /// MarkRecoverySent.
    /// </summary>
    public bool RecoverySent => sentFor == (JobName?.Invoke() ?? "", Password);
    public void MarkRecoverySent() => sentFor = (JobName?.Invoke() ?? "", Password);
    /// <summary>
    /// A typed recovery password counts as a draft change even if nothing set edited.
    /// </summary>
    internal bool HasDraftChanges => edited || RecoveryPassword.Password.Length > 0;

    public bool FileRulesValid
    {
        get
        {
            try
            {
                // The sum only forces both sizes to be parsed; an ArgumentException from either
                // marks the rules invalid.
                _ = MaximumFileBytes + MaximumStorageBytes;
                return true;
            }
            catch (ArgumentException) { return false; }
        }
    }

    public void SetDrives(IEnumerable<string> drives)
    {
        // The previous selection is reapplied after the list is rebuilt, so refreshing drives
        // keeps the user's choice.
        var selected = TriggerDrive.SelectedItem;
        TriggerDrive.Items.Clear();
        foreach (var drive in drives) TriggerDrive.Items.Add(drive);
        TriggerDrive.SelectedItem = selected;
    }

    public void SelectTriggerDrive(string location)
    {
        if (!TriggerDrive.Items.Contains(location)) TriggerDrive.Items.Add(location);
        TriggerDrive.SelectedItem = location;
    }

    /// <summary>Cloud jobs use a fixed storage reservation and have no drive trigger.</summary>
    public void SetCloud(bool value)
    {
        cloud = value;
        // Switching to cloud forces the fixed budget and moves a drive-triggered schedule to
        // daily; switching back changes no selection.
        if (cloud)
        {
            Select(BudgetMode, "fixed");
            if (Chosen(ScheduleMode) == "DriveAvailable") Select(ScheduleMode, "Daily");
        }
        RefreshLanguage();
    }

    public void SetViberSettings(ViberSettings settings)
    {
        SendRecoveryKeyToViber.IsEnabled = settings.Enabled;
        // Turning the feature off also clears the check, so the box does not stay checked while
        // disabled.
        if (!settings.Enabled) SendRecoveryKeyToViber.IsChecked = false;
    }

    public void Detach() => L.Changed -= RefreshLanguage;

    /// <summary>
    /// Besides relabelling weekdays, this shows only the controls the chosen schedule mode uses and
    /// applies the cloud and secondary enablement, which is why Changed and SetCloud call it too.
    /// </summary>
    private void RefreshLanguage()
    {
        var names = CultureInfo.GetCultureInfo(L.Language).DateTimeFormat.AbbreviatedDayNames;
        // AbbreviatedDayNames starts at Sunday, so days[0] gets names[1], Monday, and days[6] gets
        // names[0], Sunday.
        for (var i = 0; i < 7; i++) days[i].Content = names[(i + 1) % 7];
        var mode = Chosen(ScheduleMode);
        ScheduleTime.Visibility = mode is "Daily" or "Weekly" or "Monthly" ? Visibility.Visible : Visibility.Collapsed;
        Weekdays.Visibility = mode == "Weekly" ? Visibility.Visible : Visibility.Collapsed;
        MonthDay.Visibility = mode == "Monthly" ? Visibility.Visible : Visibility.Collapsed;
        EveryMinutes.Visibility = mode == "Interval" ? Visibility.Visible : Visibility.Collapsed;
        MinimumDays.Visibility = TriggerDrive.Visibility = mode == "DriveAvailable" ? Visibility.Visible : Visibility.Collapsed;
        ((ComboBoxItem)ScheduleMode.Items[4]).IsEnabled = !cloud;
        ((ComboBoxItem)BudgetMode.Items[1]).IsEnabled = !cloud;
        SecondaryPanel.IsEnabled = SecondaryEnabled.IsChecked == true;
    }

    private void Changed(object sender, RoutedEventArgs e)
    {
        // Filling controls in Show neither marks the form edited nor reports errors.
        if (loading) return;
        edited = true;
        RefreshLanguage();
        try
        {
            // Each reader runs only to see whether it throws; the results are discarded.
            ReadSchedule().Validate();
            ReadRetention().Validate();
            ReadSecondaryFrequency();
            _ = MaximumFileBytes + MaximumStorageBytes;
            // An empty string tells the listener the form is valid again.
            Error?.Invoke("");
        }
        catch (Exception error) when (error is ArgumentException or FormatException or OverflowException or System.IO.IOException)
        {
            // Number parsing failures share one general message; argument and IO errors pass their
            // own text through L.Message.
            Error?.Invoke(L.Message(error is FormatException or OverflowException ? "Enter valid numbers for the selected settings." : error.Message));
        }
        // Edited is raised after every user change, valid or not.
        Edited?.Invoke();
    }
}
