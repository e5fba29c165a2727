using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using RENLAVO.Backup.Core;

namespace RENLAVO.Backup.App;

public partial class MainWindow : Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
{
    void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
    {
        switch (connectionId)
        {
            case 3:
                this.LayoutRoot = ((System.Windows.Controls.Grid)(target));
                return;
            case 4:
                this.BrandLogo = ((System.Windows.Controls.Image)(target));
                return;

            case 5:
                this.LanguagePicker = ((System.Windows.Controls.ComboBox)(target));
                this.LanguagePicker.SelectionChanged += Language_Changed;
                return;
            case 6:
                this.AppVersion = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 7:
                {
                    System.Windows.Controls.Button NavigationButton = (System.Windows.Controls.Button)target;
                    NavigationButton.Click += Exit_Click;
                }
                return;
            case 8:
                {
                    System.Windows.Controls.Button NavigationButton = (System.Windows.Controls.Button)target;
                    this.OverviewNav = NavigationButton;
                    NavigationButton.Click += Navigate_Click;
                }
                return;
            case 9:
                {
                    System.Windows.Controls.Button NavigationButton = (System.Windows.Controls.Button)target;
                    this.NewJobNav = NavigationButton;
                    NavigationButton.Click += Navigate_Click;
                }
                return;
            case 10:
                {
                    System.Windows.Controls.Button NavigationButton = (System.Windows.Controls.Button)target;
                    this.RestoreNav = NavigationButton;
                    NavigationButton.Click += Navigate_Click;
                }
                return;
            case 11:
                {
                    System.Windows.Controls.Button NavigationButton = (System.Windows.Controls.Button)target;
                    this.MaintenanceNav = NavigationButton;
                    NavigationButton.Click += Navigate_Click;
                }
                return;
            case 12:
                {
                    System.Windows.Controls.Button NavigationButton = (System.Windows.Controls.Button)target;
                    this.SettingsNav = NavigationButton;
                    NavigationButton.Click += Navigate_Click;
                }
                return;
            case 13:
                {
                    System.Windows.Controls.Button UpdateButton = (System.Windows.Controls.Button)target;
                    this.UpdateButton = UpdateButton;
                    UpdateButton.Click += Update_Click;
                }
                return;
            case 14:
                this.UpdateLabel = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 15:
                this.UpdateHint = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 16:
                this.PageTitle = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 17:
                this.OverviewPage = ((System.Windows.Controls.Grid)(target));
                return;
            case 18:
                {
                    System.Windows.Controls.Button OverviewButton = (System.Windows.Controls.Button)target;
                    OverviewButton.Click += RefreshDrives_Click;
                }
                return;
            case 19:
                this.StorageStripScroll = ((System.Windows.Controls.ScrollViewer)(target));
                return;
            case 20:
                this.StorageCards = ((System.Windows.Controls.ItemsControl)(target));
                return;
            case 21:
                {
                    System.Windows.Controls.Button OverviewButton = (System.Windows.Controls.Button)target;
                    this.ShutdownButton = OverviewButton;
                    OverviewButton.Click += Shutdown_Click;
                }
                return;
            case 22:
                this.PauseButton = ((System.Windows.Controls.Button)(target));
                this.PauseButton.Click += Pause_Click;
                return;
            case 23:
                this.NewJobButton = ((System.Windows.Controls.Button)(target));
                this.NewJobButton.Click += NewJob_Click;
                return;
            case 24:
                this.JobsScroll = ((System.Windows.Controls.ScrollViewer)(target));
                return;
            case 25:
                this.JobsGrid = ((System.Windows.Controls.ItemsControl)(target));
                return;
            case 34:
                this.EmptyJobs = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 35:
                this.ActivityList = ((System.Windows.Controls.ListBox)(target));
                return;
            case 36:
                this.RestorePage = ((System.Windows.Controls.Grid)(target));
                return;
            case 37:
                {
                    System.Windows.Controls.Button RestoreButton = (System.Windows.Controls.Button)target;
                    RestoreButton.Click += Recover_Click;
                }
                return;
            case 38:
                this.FolderTree = ((System.Windows.Controls.TreeView)(target));
                this.FolderTree.SelectedItemChanged += RestoreTree_Selected;
                return;
            case 39:
                this.RestoreEmptyTree = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 40:
                this.SearchText = ((System.Windows.Controls.TextBox)(target));
                this.SearchText.KeyDown += RestoreSearch_KeyDown;
                this.SearchText.TextChanged += RestoreSearch_Changed;
                return;
            case 41:
                this.RestoreAllBackups = ((System.Windows.Controls.CheckBox)(target));
                this.RestoreAllBackups.Click += RestoreSearchScope_Click;
                return;
            case 42:
                {
                    System.Windows.Controls.Button RestoreButton = (System.Windows.Controls.Button)target;
                    RestoreButton.Click += RestoreSearch_Click;
                }
                return;
            case 43:
                this.RestoreHeading = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 44:
                this.RestoreLocation = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 45:
                {
                    System.Windows.Controls.Button RestoreButton = (System.Windows.Controls.Button)target;
                    this.RestoreReturn = RestoreButton;
                    RestoreButton.Click += RestoreReturn_Click;
                }
                return;
            case 46:
                this.RestoreNotice = ((System.Windows.Controls.Border)(target));
                return;
            case 47:
                this.RestoreNoticeText = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 48:
                this.FilesGrid = ((System.Windows.Controls.DataGrid)(target));
                this.FilesGrid.SelectionChanged += RestoreFile_SelectionChanged;
                this.FilesGrid.MouseDoubleClick += RestoreFile_DoubleClick;
                return;
            case 50:
                this.RestoreOriginColumn = ((System.Windows.Controls.DataGridTextColumn)(target));
                return;
            case 51:
                this.RestoreEmptyFiles = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 52:
                {
                    System.Windows.Controls.Button RestoreButton = (System.Windows.Controls.Button)target;
                    this.RestorePrevious = RestoreButton;
                    RestoreButton.Click += RestorePrevious_Click;
                }
                return;
            case 53:
                {
                    System.Windows.Controls.Button RestoreButton = (System.Windows.Controls.Button)target;
                    this.RestoreNext = RestoreButton;
                    RestoreButton.Click += RestoreNext_Click;
                }
                return;
            case 54:
                this.RestorePageLabel = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 55:
                this.RestoreDestination = ((System.Windows.Controls.Border)(target));
                return;
            case 56:
                {
                    System.Windows.Controls.Button ClearButton = (System.Windows.Controls.Button)target;
                    this.RestoreClear = ClearButton;
                    ClearButton.Click += RestoreClear_Click;
                }
                return;
            case 57:
                this.SelectedFileLabel = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 58:
                {
                    System.Windows.Controls.Button RestoreButton = (System.Windows.Controls.Button)target;
                    this.RestoreAction = RestoreButton;
                    RestoreButton.Click += Restore_Click;
                }
                return;
            case 59:
                {
                    System.Windows.Controls.Button RestoreButton = (System.Windows.Controls.Button)target;
                    RestoreButton.Click += RestoreParent_Click;
                }
                return;
            case 60:
                this.RestoreTarget = ((System.Windows.Controls.TextBox)(target));
                return;
            case 61:
                this.SettingsPage = ((System.Windows.Controls.Grid)(target));
                return;
            case 62:
                this.SettingsNotice = ((System.Windows.Controls.Border)(target));
                return;
            case 63:
                this.CancelConnectionButton = ((System.Windows.Controls.Button)(target));
                this.CancelConnectionButton.Click += CancelConnection_Click;
                return;
            case 64:
                this.SettingsNoticeText = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 65:
                this.CloudGrid = ((System.Windows.Controls.ItemsControl)(target));
                return;
            case 70:
                this.DeferActive = ((System.Windows.Controls.CheckBox)(target));
                return;
            case 71:
                this.DeferBattery = ((System.Windows.Controls.CheckBox)(target));
                return;
            case 72:
                this.BatteryHint = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 73:
                {
                    System.Windows.Controls.CheckBox SettingsToggle = (System.Windows.Controls.CheckBox)target;
                    this.StartAtLogin = SettingsToggle;
                    SettingsToggle.Checked += Startup_Changed;
                    SettingsToggle.Unchecked += Startup_Changed;
                }
                return;
            case 74:
                this.OpenAtLogin = ((System.Windows.Controls.CheckBox)(target));
                return;
            case 75:
                {
                    System.Windows.Controls.Button SettingsButton = (System.Windows.Controls.Button)target;
                    this.SavePreferencesButton = SettingsButton;
                    SettingsButton.Click += SaveSettings_Click;
                }
                return;
            case 76:
                this.ViberStatusPanel = ((System.Windows.Controls.Border)(target));
                return;
            case 77:
                this.ViberBadge = ((System.Windows.Controls.Border)(target));
                return;
            case 78:
                this.ViberStatus = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 79:
                this.ViberDetail = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 80:
                this.ViberToken = ((System.Windows.Controls.PasswordBox)(target));
                return;
            case 81:
                {
                    System.Windows.Controls.RadioButton SettingsToggle = (System.Windows.Controls.RadioButton)target;
                    this.DdWebhook = SettingsToggle;
                    SettingsToggle.Checked += Webhook_Changed;
                }
                return;
            case 82:
                {
                    System.Windows.Controls.RadioButton SettingsToggle = (System.Windows.Controls.RadioButton)target;
                    this.CustomWebhook = SettingsToggle;
                    SettingsToggle.Checked += Webhook_Changed;
                }
                return;
            case 83:
                this.WebhookUrl = ((System.Windows.Controls.TextBox)(target));
                return;
            case 84:
                this.MessageType = ((System.Windows.Controls.ComboBox)(target));
                return;
            case 85:
                this.MessageFrequency = ((System.Windows.Controls.ComboBox)(target));
                return;
            case 86:
                this.MessageHour = ((System.Windows.Controls.ComboBox)(target));
                return;
            case 87:
                this.ViberConsent = ((System.Windows.Controls.CheckBox)(target));
                return;
            case 88:
                {
                    System.Windows.Controls.Button SettingsButton = (System.Windows.Controls.Button)target;
                    this.ViberConnectButton = SettingsButton;
                    SettingsButton.Click += ConnectViber_Click;
                }
                return;
            case 89:
                {
                    System.Windows.Controls.Button SettingsButton = (System.Windows.Controls.Button)target;
                    this.ViberDisableButton = SettingsButton;
                    SettingsButton.Click += DisableViber_Click;
                }
                return;
            case 90:
                {
                    System.Windows.Controls.Button SettingsButton = (System.Windows.Controls.Button)target;
                    this.ViberTestButton = SettingsButton;
                    SettingsButton.Click += TestViber_Click;
                }
                return;
            case 91:
                {
                    System.Windows.Controls.Button MaintenanceCommand = (System.Windows.Controls.Button)target;
                    MaintenanceCommand.Click += SaveLogo_Click;
                }
                return;
            case 92:
                this.NewJobPage = ((System.Windows.Controls.Border)(target));
                return;
            case 93:
                this.NewJobHost = ((System.Windows.Controls.ContentControl)(target));
                return;
            case 94:
                this.MaintenanceHost = ((System.Windows.Controls.ContentControl)(target));
                return;
            case 95:
                this.FormPanel = ((System.Windows.Controls.Border)(target));
                return;
            case 96:
                this.FormHost = ((System.Windows.Controls.ContentControl)(target));
                return;
        }
        this._contentLoaded = true;
    }

    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.15.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
    void System.Windows.Markup.IStyleConnector.Connect(int connectionId, object target)
    {
        switch (connectionId)
        {
            case 1:
                {
                    System.Windows.Controls.Button UpdateButton = (System.Windows.Controls.Button)target;
                    UpdateButton.Click += HideCloud_Click;
                }

                break;
            case 2:
                {
                    System.Windows.Controls.Button UpdateButton = (System.Windows.Controls.Button)target;
                    UpdateButton.Click += HideCloud_Click;
                }

                break;
            case 26:
                {
                    System.Windows.Controls.Button CommandButton = (System.Windows.Controls.Button)target;
                    CommandButton.Click += Run_Click;
                }
                break;
            case 27:
                {
                    System.Windows.Controls.Button CommandButton = (System.Windows.Controls.Button)target;
                    CommandButton.Click += PauseJob_Click;
                }
                break;
            case 28:
                {
                    System.Windows.Controls.Button CommandButton = (System.Windows.Controls.Button)target;
                    CommandButton.Click += StopJob_Click;
                }
                break;
            case 29:
                {
                    System.Windows.Controls.Button CommandButton = (System.Windows.Controls.Button)target;
                    CommandButton.Click += Verify_Click;
                }
                break;
            case 30:
                {
                    System.Windows.Controls.Button CommandButton = (System.Windows.Controls.Button)target;
                    CommandButton.Click += Policy_Click;
                }
                break;
            case 31:
                {
                    System.Windows.Controls.Button CommandButton = (System.Windows.Controls.Button)target;
                    CommandButton.Click += Enable_Click;
                }
                break;
            case 32:
                {
                    System.Windows.Controls.Button CommandButton = (System.Windows.Controls.Button)target;
                    CommandButton.Click += Versions_Click;
                }
                break;
            case 33:
                {
                    System.Windows.Controls.Button CommandButton = (System.Windows.Controls.Button)target;
                    CommandButton.Click += DeleteJob_Click;
                }
                break;
            case 49:
                {
                    System.Windows.Controls.CheckBox RestoreToggle = (System.Windows.Controls.CheckBox)target;
                    RestoreToggle.Click += RestoreRowCheck_Click;
                }
                break;
            case 66:
                {
                    System.Windows.Controls.Button SettingsButton = (System.Windows.Controls.Button)target;
                    SettingsButton.Click += RepairCloud_Click;
                }
                break;
            case 67:
                {
                    System.Windows.Controls.Button SettingsButton = (System.Windows.Controls.Button)target;
                    SettingsButton.Click += ConnectOrDisconnectCloud_Click;
                }
                break;
            case 68:
                {
                    System.Windows.Controls.Button SettingsButton = (System.Windows.Controls.Button)target;
                    SettingsButton.Click += ToggleCloud_Click;
                }
                break;
            case 69:
                {
                    System.Windows.Controls.CheckBox SettingsToggle = (System.Windows.Controls.CheckBox)target;
                    SettingsToggle.Click += CloudDashboardVisibility_Click;
                }
                break;
        }
    }

    private sealed record RestoreLibraryJob(RestoreRepositoryInfo Repository, RestoreCatalogInfo Catalog, RestoreCatalogEntry Root, bool CacheError)
    {
        internal BackupJob Job => Repository.Job;
    }

    private sealed class RestoreVersionRow
    {
        private readonly RestoreCatalogEntry _entry;

        public RestoreVersionRow(RestoreCatalogEntry entry, bool? isChecked, bool canCheck)
        {
            _entry = entry;
            Checked = isChecked;
            CanCheck = canCheck;
        }

        public RestoreCatalogEntry Entry => _entry;
        public string Name => _entry.Name;
        public string Kind => L.T(_entry.IsFolder ? "Folder" : "File");
        public string Size => _entry.IsFolder ? "—" : Bytes(_entry.Size);
        public string Time => _entry.Captured.ToLocalTime().ToString("g");
        public string Origin => _entry.JobName + "  ·  " + ParentFolder(_entry.Path);
        public bool? Checked { get; set; }
        public bool CanCheck { get; set; }
    }

    private sealed class RestoreTreeBranch
    {
        public RestoreTreeBranch(string jobId, string path, RestoreCatalogEntry entry)
        {
            JobId = jobId;
            Path = path;
            Entry = entry;
        }

        public string JobId { get; }
        public string Path { get; }
        public RestoreCatalogEntry Entry { get; }
        public int Loaded { get; set; }
        public bool Started { get; set; }
        public Task? Pending { get; set; }
        public FolderSelectionCheckBox? Check { get; set; }
    }

    private sealed record Choice(string Code, string Name);

    private sealed partial record JobRow(
        string Id,
        string Name,
        string Destination,
        string DestinationPath,
        string Status,
        string LastSuccess,
        string Tone,
        double Progress,
        bool Indeterminate,
        string NextRun,
        string Size,
        string Files,
        string Schedule) : INotifyPropertyChanged;
}
