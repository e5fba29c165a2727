/*
 * Two private row records give the main window display-ready values for backup jobs and cloud
 * services, deriving labels, hints, colors and action flags from a few stored fields. Job rows
 * combine fixed init data with live progress: Update filters incoming progress by running state
 * and run id, recomputes the progress and estimate text, then raises one change notification for
 * every binding. Cloud rows have no setters or notifications, and their computed members rest on
 * IsConnected, Enabled, BlockReason, Provider and Tone, so a changed state means building a new
 * row.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using RENLAVO.Backup.Core;

namespace RENLAVO.Backup.App;

public partial class MainWindow : Window
{
    private sealed record JobRow(string Id, string Name, string Destination, string DestinationPath, string Status, string LastSuccess, string Tone, double Progress, bool Indeterminate, string NextRun, string Size, string Files, string Schedule) : INotifyPropertyChanged
    {
        public string Background { get; init; } = "White";
        public string CardBorder => CardAppearance.Border(Background);
        public ImageSource? Icon { get; init; }
        public string Detail { get; init; } = "";
        public bool CanRun { get; set; }
        public bool CanPause { get; set; }
        public bool CanInspect { get; set; }
        public bool CanStop { get; set; }
        public bool CanManage { get; set; }
        public bool CanDelete { get; set; }
        public bool Paused { get; init; }
        public bool Running { get; init; }
        public string RunId { get; set; } = "";
        public string RunHint => Paused ? L.T("Resume job") : L.T("Run now");
        public string PauseHint => L.T("Pause job");
        public string EnableHint { get; set; } = "";
        public string EnableTone { get; set; } = "";
        public string EnableBackground { get; set; } = "";
        public double LiveProgress { get; private set; }
        public string Estimate { get; private set; } = "";
        public JobProgress? DataProgress { get; private set; }
        public string ProgressText => LiveProgress.ToString("P0");
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Progress is dropped when the job is not running or belongs to another run than RunId; an
        /// empty RunId accepts any run. LiveProgress never falls below the stored Progress, so
        /// Progress 0.4 with a fraction of 0.25 still shows 40%.
        /// </summary>
        public void Update(JobProgress? progress, string fallback)
        {
            if (!Running) progress = null;
            if (progress != null && RunId.Length > 0 && progress.RunId != RunId) progress = null;
            LiveProgress = Math.Max(Progress, progress?.Fraction ?? Progress);
            DataProgress = Paused ? null : progress;
            // Remaining seconds are capped at one year before being added to the current time,
            // keeping the finish time in range. Zero, negative or missing values use the fallback
            // text. For example, 5400 s yields "~1 h 30 min left".
            Estimate = Paused ? L.T("Paused · estimate resumes with job") : (progress?.RemainingSeconds is { } remaining and > 0 ? L.F("~{0} left · finishes {1}", Duration(remaining), DateTimeOffset.Now.AddSeconds(Math.Min(remaining, 31_536_000)).ToString("t")) : fallback);
            // A null property name tells WPF bindings that all properties changed, which covers
            // the values refreshed above.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }
        private static string Duration(double seconds)
        {
            // Under an hour, minutes round up, so 61 s gives "2 min". Longer spans truncate, so
            // 3725 s gives "1 h 2 min".
            return seconds < 60 ? L.T("<1 min") : seconds < 3600 ? L.F("{0} min", (int)Math.Ceiling(seconds / 60)) : L.F("{0} h {1} min", (int)(seconds / 3600), (int)((seconds % 3600) / 60));
        }
    }
    private sealed record CloudRow(string Id, string Name, string Provider, string Status, string Tone, bool Enabled = false)
    {
        /// <summary>
        /// An id prefixed "setup-" marks a placeholder row for a service not yet configured.
        /// </summary>
        public bool IsConfigured => !Id.StartsWith("setup-", StringComparison.Ordinal);
        public bool IsConnected { get; init; }
        /// <summary>Whether Dashboard shows this configured service. Scheduled use is governed by Enabled.</summary>
        public bool DashboardVisible { get; init; } = true;
        /// <summary>
        /// Hiding from Dashboard is refused only while the service is both connected and enabled.
        /// </summary>
        public bool CanChangeDashboardVisibility => !IsConnected || !Enabled;
        public string DashboardVisibilityHint => L.T(CanChangeDashboardVisibility ? "Dashboard visibility does not change backup jobs or the connection." : "Disable this service before hiding it from Dashboard.");
        public string BlockReason { get; init; } = "";
        public bool CanConnect => BlockReason.Length == 0;
        /// <summary>
        /// The connect or disconnect button works only with no block reason and not while the
        /// service is connected and enabled, matching the order of messages in ConnectHint.
        /// </summary>
        public bool CanUseConnectionAction => CanConnect && (!IsConnected || !Enabled);
        public bool CanToggle => IsConnected && CanConnect;
        public string ToggleHint => BlockReason.Length > 0 ? BlockReason : !IsConnected ? L.T("Connect this service before enabling it.") : "";
        public string ConnectLabel => L.T(IsConnected ? "Disconnect" : "Connect");
        public string ConnectTone => IsConnected ? "#C34232" : "#2878BE";
        public string ConnectHint => BlockReason.Length > 0 ? BlockReason : IsConnected && Enabled ? L.T("Disable this service before disconnecting it.") : !IsConnected ? L.T("Sign in to this cloud service.") : L.T("Remove this device's sign-in. Backup jobs and cloud files are kept.");
        public Visibility RepairVisibility => IsConnected ? Visibility.Visible : Visibility.Collapsed;
        public string RepairHint => BlockReason.Length > 0 ? BlockReason : L.T("Sign in again to repair the connection or choose its drive.");
        public string ToggleLabel => L.T(Enabled ? "Disable" : "Enable");
        public string ToggleTone => Enabled ? "#C34232" : "#25805B";
        public string ToggleBackground => Enabled ? "White" : "#25805B";
        public string ToggleForeground => Enabled ? "#C34232" : "White";
        /// <summary>
        /// The prefix symbol is chosen by tone color: green gets a check, red an exclamation mark,
        /// amber a clock, and anything else an open circle.
        /// </summary>
        public string Badge => (Tone == "#25805B" ? "✓  " : Tone == "#C34232" ? "!  " : Tone == "#9B790C" ? "◷  " : "○  ") + Status;
        public string PaleTone => CardAppearance.CloudBackground(IsConnected && Enabled, Tone == "#C34232");
        public string ProviderName => CloudProviders.Get(Provider).Name;
        public ImageSource? Logo => (ImageSource?)Application.Current.FindResource(CloudProviders.Get(Provider).LogoKey);
    }
}
