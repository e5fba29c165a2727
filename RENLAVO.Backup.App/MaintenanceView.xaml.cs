/*
 * Drives a WPF maintenance panel with three parts: backup job cards shown in pages of nine, an
 * app-health panel, and system cards for the OS, the BIOS and the applications/drivers/firmware
 * update queues. Refresh is the entry point. It stores the AppState and works out drive and cloud
 * availability. It returns early when the revision, minute, update version and availability are
 * unchanged. Otherwise it serialises every displayed input into a key and renders only when that
 * key differs. Button handlers run through Act or through their own busy flags, write per-card
 * text into the shared feedback dictionary, and call Invalidate so the host refreshes again. Each
 * injected callback falls back to a default when it is omitted.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RENLAVO.Backup.Core;

namespace RENLAVO.Backup.App;

public partial class MaintenanceView : UserControl {
  /// <summary>
  /// Pairs a value with display text for the job group picker; JobGroupChanged reads the picker's
  /// SelectedValue as an int page index.
  /// </summary>
  sealed record Choice<T>(T Code, string Name);
  /// <summary>
  /// View model for one backup job card, filled by JobSlot: Tone is the tint colour text, Metric1
  /// to Metric3 hold duration, bytes and rate, Scope holds the full multi-line detail, and
  /// Description holds the availability line.
  /// </summary>
  sealed record Slot(string Id, string Name, string Status, string Tone, string Background, ImageSource? Icon, string Metric1, string Metric2, string Metric3, string Scope, bool Compact, string Description, string Success, string Structure, string FullRead, string Maintenance) {
    /// <summary>
    /// Derives the card border from the background colour text through CardAppearance, so both
    /// colours follow the job's health colour.
    /// </summary>
    public string CardBorder => CardAppearance.Border(Background);
  }
  sealed record AppFact(string Label, string Value);
  /// <summary>
  /// Content of AppSlot built in Refresh; Facts are label/value pairs already localised.
  /// </summary>
  sealed record AppHealthSlot(string Status, string Tone, string Description, string Scope, AppFact[] Facts);
  /// <summary>
  /// One queued update candidate; Versions reads "installed → target", CanResolve enables the
  /// action button, and ShowResolution drives ResolutionVisibility.
  /// </summary>
  sealed record UpdateRow(string Id, string Title, string Versions, string Tone, string Hint, string ResolutionLabel, bool CanResolve, bool ShowResolution) {
    public Visibility ResolutionVisibility => ShowResolution ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Set with an object initialiser after construction in RenderSystem to a localised phase label
    /// such as "Verifying" or "Auto paused".
    /// </summary>
    public string Handling { get; init; } = "";
  }
  /// <summary>
  /// Available is computed by Step in RenderSystem; BiosActionClicked runs an action only when
  /// Available is true.
  /// </summary>
  sealed record BiosActionState(BiosCardAction Action, string Label, bool Required, bool Available, bool Complete);
  /// <summary>
  /// One row per system card. Code selects which of IsSystem, IsBios or IsQueue applies, and only
  /// the properties for that kind are filled; the BIOS step properties stay null on other rows.
  /// </summary>
  sealed record SystemCardRow {
    public string Code { get; init; } = "";
    public string Title { get; init; } = "";
    public string Status { get; init; } = "";
    public string Tone { get; init; } = "";
    public string Scope { get; init; } = "";
    public bool IsSystem => Code == "system";
    public bool IsBios => Code == "bios";
    public bool IsQueue => Code is "applications" or "drivers" or "firmware";
    public bool Automatic { get; init; }
    /// <summary>
    /// A queue card offers the keep-up-to-date button when automation is off and the stop button
    /// when it is on, so exactly one of the two is true for queue rows and neither for the system
    /// or BIOS rows.
    /// </summary>
    public bool CanKeep => IsQueue && !Automatic;
    public bool CanStop => IsQueue && Automatic;
    public string AutomationHint { get; init; } = "";
    public IReadOnlyList<UpdateRow> Updates { get; init; } = Array.Empty<UpdateRow>();
    public string EmptyQueue { get; init; } = "";
    public string SystemInfo { get; init; } = "";
    public string Cpu { get; init; } = "";
    public string Gpu { get; init; } = "";
    public string Board { get; init; } = "";
    public string Memory { get; init; } = "";
    public string Servicing { get; init; } = "";
    public string BiosVersions { get; init; } = "";
    public string BiosMinimum { get; init; } = "";
    public string BiosNote { get; init; } = "";
    public bool CanOpenBiosProcedure { get; init; }
    public bool GuidedBios { get; init; }
    public BiosActionState Prepare { get; init; }
    public BiosActionState Print { get; init; }
    public BiosActionState Email { get; init; }
    public BiosActionState Restart { get; init; }
    public string BiosFeedback { get; init; } = "";
  }
  /// <summary>
  /// Identifies which BIOS offer the wizard is working on. Refresh, RefreshBiosProgressAsync and
  /// RunBiosActionAsync compare these with record equality to notice that the state has moved on.
  /// Language is part of it, so a language switch produces a different context and a fresh check.
  /// </summary>
  sealed record BiosContext(MaintenanceBiosPackage Package, BiosUpdateAttempt? Attempt,
    BiosInstructionReceipt? Instructions, string Installed, string Language);
  /// <summary>
  /// Matches ISO 8601 timestamps with a Z or ±hh:mm offset that are not glued to letters or digits,
  /// so DisplayMessage can reformat them in the display culture. A match that runs past 100 ms
  /// throws RegexMatchTimeoutException.
  /// </summary>
  static readonly Regex IsoTimestamp = new(
    @"(?<![\p{L}\p{N}])[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}(?:\.[0-9]{1,7})?(?:Z|[+-][0-9]{2}:[0-9]{2})(?![\p{L}\p{N}])",
    RegexOptions.CultureInvariant,
    TimeSpan.FromMilliseconds(100));
  /// <summary>
  /// Injected collaborators; the constructor substitutes defaults for the optional delegates.
  /// </summary>
  readonly BackupEngine engine;
  readonly Action requestRefresh;
  readonly Func<string, Task> openOfficialSource;
  readonly Func<Task> installAdministratorComponent;
  readonly Func<Task> openKingstonManager;
  readonly Func<string, bool> confirmApplicationClosed;
  /// <summary>
  /// True while the SSD manager delegate runs; it greys out that row's button and blocks other
  /// resolutions and BIOS steps through IsActionInFlight.
  /// </summary>
  bool kingstonManagerBusy;
  /// <summary>
  /// checkedBios is the context whose result sits in biosProgress; checkingBios is the context with
  /// a Check still in flight, which stops Refresh from starting a duplicate.
  /// </summary>
  BiosContext? checkedBios; BiosContext? checkingBios; BiosStepProgress? biosProgress;
  /// <summary>
  /// Time of the last completed BIOS progress check; Refresh starts another one once 15 seconds
  /// have passed.
  /// </summary>
  DateTimeOffset checkedBiosUtc = DateTimeOffset.MinValue;
  bool biosActionBusy;
  /// <summary>
  /// Candidate id and untranslated status text for the SSD manager row; RenderSystem puts the
  /// status above that row's description.
  /// </summary>
  string? kingstonCandidateId;
  string? kingstonStatus;
  /// <summary>
  /// RefreshBiosProgressAsync and RunBiosActionAsync both call the BIOS wizard through this
  /// property.
  /// </summary>
  internal BiosWizardActions BiosActions { get; set; }
  internal bool IsActionInFlight => submitting || biosActionBusy || kingstonManagerBusy;
  /// <summary>
  /// Counts the full renders in Refresh; it grows only when the content key changes.
  /// </summary>
  internal int ContentRenderCount { get; private set; }
  /// <summary>
  /// A value of -1 never equals a real revision or minute, so the next Refresh cannot take its
  /// early return.
  /// </summary>
  long renderedRevision = -1, renderedMinute = -1;
  AppState? current;
  MaintenanceJobHealth[] jobs = Array.Empty<MaintenanceJobHealth>();
  Dictionary<string, MaintenanceJobMetrics> metrics = new();
  Dictionary<string, DateTimeOffset> lastMaintenance = new();
  Dictionary<string, BackupJob> jobDefinitions = new();
  /// <summary>
  /// cachedAvailability maps a job id to an untranslated reason; feedback maps a card code to a
  /// message that is already localised and shown in that card's scope.
  /// </summary>
  readonly Dictionary<string, string> cachedAvailability = new(), feedback = new();
  MaintenanceSystemHealthCard[] systemCards = Array.Empty<MaintenanceSystemHealthCard>();
  /// <summary>
  /// contentKey holds the last Key string; null forces the next key comparison to fail and so
  /// forces a render.
  /// </summary>
  string? contentKey, renderedUpdateVersion;
  /// <summary>
  /// rendering is true while ItemsSource and SelectedValue are being set, so the picker's
  /// SelectionChanged is ignored; submitting marks an Act in progress and disables the system
  /// cards.
  /// </summary>
  bool submitting, rendering;
  /// <summary>
  /// Zero-based page index of the nine-job pages; RenderJobGroup clamps it when the job count
  /// shrinks.
  /// </summary>
  int jobGroup;

  /// <summary>
  /// Null delegates fall back to defaults: a shell launch, the administrator setup installer, the
  /// SSD manager run on the thread pool, and a message-box confirmation. The subscription to
  /// L.Changed stays until Detach is called.
  /// </summary>
  public MaintenanceView(BackupEngine engine, Action requestRefresh, Func<string, Task>? openOfficialSource = null, Func<Task>? installAdministratorComponent = null, Func<Task>? openKingstonManager = null, Func<string, bool>? confirmApplicationClosed = null) {
    this.engine = engine; this.requestRefresh = requestRefresh;
    this.openOfficialSource = openOfficialSource ?? OpenOfficialSource;
    this.installAdministratorComponent = installAdministratorComponent ?? MaintenanceAdministratorSetup.InstallAsync;
    this.openKingstonManager = openKingstonManager ?? (() => Task.Run(KingstonSsdManager.OpenAsync));
    this.confirmApplicationClosed = confirmApplicationClosed ?? ConfirmApplicationClosed;
    BiosActions = BiosWizardActions.For(engine);
    InitializeComponent(); L.Changed += LanguageChanged;
  }

  internal void Detach() => L.Changed -= LanguageChanged;

  /// <summary>
  /// Resets both render gates so the next Refresh renders again in the new language, and runs each
  /// stored feedback message through DisplayMessage again so its timestamps use the new culture.
  /// </summary>
  void LanguageChanged() {
    renderedRevision = -1; contentKey = null;
    foreach (string key in feedback.Keys.ToArray()) feedback[key] = DisplayMessage(feedback[key]);
  }

  /// <summary>
  /// Polish and Russian get their own cultures; every other language code formats as en-GB.
  /// </summary>
  static CultureInfo DisplayCulture => CultureInfo.GetCultureInfo(L.Language == "pl" ? "pl-PL"
    : L.Language == "ru" ? "ru-RU" : "en-GB");
  /// <summary>
  /// Translates the template before formatting, so placeholders survive translation and numbers use
  /// the display culture.
  /// </summary>
  static string F(string template, params object[] args) =>
    string.Format(DisplayCulture, L.T(template), args);

  /// <summary>
  /// Divides by 1024 until the value drops below 1024 or reaches TiB. For example, 1536 becomes
  /// "1.5 KiB" and 5·1024⁵ becomes "5120 TiB". Negative values stay in bytes.
  /// </summary>
  static string Bytes(long value) {
    string[] units = { "B", "KiB", "MiB", "GiB", "TiB" };
    double scaled = value; int unit = 0;
    for(; scaled >= 1024 && unit < 4; scaled /= 1024, unit++) { }
    return scaled.ToString("0.#", DisplayCulture) + ' ' + units[unit];
  }
  internal static string When(DateTimeOffset? time) => time?.ToLocalTime().ToString("g", DisplayCulture) ?? L.T("Never");
  /// <summary>
  /// Translates the message through L.Message, then replaces each ISO timestamp with the local
  /// short date and time. A match that fails to parse is left unchanged, and null or empty input
  /// gives "".
  /// </summary>
  internal static string DisplayMessage(string? value) => string.IsNullOrEmpty(value) ? ""
    : IsoTimestamp.Replace(L.Message(value), match =>
      DateTimeOffset.TryParse(match.Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)
        ? When(time) : match.Value);
  /// <summary>
  /// Normalises CRLF and translates line by line, so a multi-line scope keeps its layout and each
  /// line can match its own translation.
  /// </summary>
  static string DisplayOwnedScope(string value) => string.Join('\n',
    value.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n').Select(DisplayMessage));

  /// <summary>
  /// Any colour other than green, amber or red falls to the last arm, which includes the gray
  /// state.
  /// </summary>
  static string Tone(MaintenanceHealthColor value) => value switch {
    MaintenanceHealthColor.Green => "#25805B",
    MaintenanceHealthColor.Amber => "#AA720D",
    MaintenanceHealthColor.Red => "#B33D34",
    _ => "#727B89"
  };
  static string SlotBackground(MaintenanceHealthColor value) => value switch {
    MaintenanceHealthColor.Green => "#E7F4EC",
    MaintenanceHealthColor.Amber => "#FFF4DC",
    MaintenanceHealthColor.Red => "#FFF0E8",
    _ => "#FFFFFF"
  };
  /// <summary>
  /// Returned as a Color because JobSlot uses it twice: as the card's tone through Color.ToString
  /// and as the job icon's tint.
  /// </summary>
  static System.Windows.Media.Color SlotTint(MaintenanceHealthColor value) => value switch {
    MaintenanceHealthColor.Green => System.Windows.Media.Color.FromRgb(0x26, 0x80, 0x58),
    MaintenanceHealthColor.Amber => System.Windows.Media.Color.FromRgb(0xAE, 0x7D, 0x0A),
    MaintenanceHealthColor.Red => System.Windows.Media.Color.FromRgb(0xBC, 0x38, 0x2B),
    _ => System.Windows.Media.Color.FromRgb(0x79, 0x83, 0x90)
  };

  internal static IEnumerable<MaintenanceSystemSuggestion> Suggestions(AppState state) =>
    MaintenanceSystemHealth.OwnedSuggestions(state.Maintenance.Suggestions);

  /// <summary>
  /// Covers three cases: with an available version it gives "installed → available", using
  /// "Unknown" for a blank installed version; without one it gives "Installed: x"; with neither it
  /// gives a fixed phrase.
  /// </summary>
  internal static string SuggestionVersions(MaintenanceSystemSuggestion item) =>
    item.AvailableVersion.Length > 0
      ? F("{0} → {1}", item.InstalledVersion.Length > 0 ? item.InstalledVersion : L.T("Unknown"), item.AvailableVersion)
      : item.InstalledVersion.Length > 0 ? F("Installed: {0}", item.InstalledVersion) : L.T("Installed version unknown");

  /// <summary>
  /// Serialises every input that any rendered card shows into one string, so Refresh can skip
  /// rendering when nothing visible changed. Language, availability and feedback are included, so
  /// changes to them count as content changes even without a new state revision.
  /// </summary>
  string Key(AppState state, IEnumerable<MaintenanceJobHealth> health,
      IEnumerable<MaintenanceJobMetrics> saved, MaintenanceAppHealth app,
      IEnumerable<MaintenanceSystemHealthCard> cards) {
    // Each value is written length-prefixed, so "ab"+"c" gives "2:ab1:c" and "a"+"bc" gives
    // "1:a2:bc", which cannot collide. Dates use the invariant round-trip format and other
    // formattables use the invariant culture, and null becomes "0:".
    var text = new StringBuilder(); static void Put(object? value, ref StringBuilder text) {
      string normalized = value switch { DateTimeOffset time => time.ToString("O", CultureInfo.InvariantCulture),
        DateTime time => time.ToString("O", CultureInfo.InvariantCulture), IFormattable formattable =>
        formattable.ToString(null, CultureInfo.InvariantCulture), _ => value?.ToString() ?? "" };
      text.Append(normalized.Length).Append(':').Append(normalized);
    }
    Put(L.Language, ref text); Put(app.Color, ref text); Put(app.Status, ref text);
    Put(app.Detail, ref text); Put(app.Scope, ref text); Put(app.Version, ref text);
    Put(app.AvailableUpdateVersion, ref text);
    Put(app.LastAssessmentUtc, ref text); Put(app.LastDiagnosticsUtc, ref text);
    Put(app.PendingWork, ref text); Put(app.FailureCount, ref text);
    Put(app.AutomaticUpkeepEnabled, ref text);
    foreach (var item in health) { Put(item.JobId, ref text); Put(item.Name, ref text);
      Put(item.Color, ref text); Put(item.Status, ref text); Put(item.Detail, ref text);
      Put(item.OperationalStatus, ref text); Put(item.OperationalDetail, ref text);
      Put(item.LastSuccessUtc, ref text); Put(item.LastVerifiedUtc, ref text); Put(item.LastFullCheckUtc, ref text);
      Put(cachedAvailability.GetValueOrDefault(item.JobId), ref text); }
    foreach (var job in state.Jobs) { Put(job.Id, ref text); Put(job.LastMaintenance, ref text); Put(DestinationIcons.Effective(job), ref text); }
    foreach (var item in saved) { Put(item.JobId, ref text); Put(item.HasRecordedRun, ref text); Put(item.HasRecordedData, ref text);
      Put(item.IsLatestSuccessfulBackup, ref text); Put(item.Successful, ref text); Put(item.CompletedUtc, ref text);
      Put(item.Duration, ref text); Put(item.ProcessedBytes, ref text); Put(item.ProcessedFiles, ref text);
      Put(item.ProcessedBytesPerSecond, ref text); Put(item.PreviousDuration, ref text);
      Put(item.PreviousProcessedBytesPerSecond, ref text); Put(item.Trend, ref text);
      Put(item.RateChangePercent, ref text); Put(item.Status, ref text); Put(item.Detail, ref text); Put(item.Scope, ref text); }
    foreach (var card in cards) { Put(card.Code, ref text); Put(card.Color, ref text);
      Put(card.Status, ref text); Put(card.Detail, ref text); Put(card.Scope, ref text);
      Put(card.ObservedUtc, ref text);
      Put(card.SourceUri, ref text);
      foreach (var item in card.Suggestions) { Put(item.Id, ref text); Put(item.Product, ref text);
        Put(item.InstalledVersion, ref text); Put(item.AvailableVersion, ref text);
        Put(item.SourceUri, ref text); Put(item.ObservedUtc, ref text); } }
    foreach (var package in state.Maintenance.Suggestions.BiosDownloads) { Put(package.Package.Version, ref text);
      Put(package.Package.Sha256, ref text); Put(package.Status, ref text); Put(package.CompletedUtc, ref text); }
    var attempt = state.Maintenance.Suggestions.BiosAttempt; Put(attempt?.Id, ref text);
    Put(attempt?.Status, ref text); Put(attempt?.Package.Version, ref text);
    Put(attempt?.ObservedVersion, ref text); Put(attempt?.ObservedMeVersion, ref text);
    Put(attempt?.PrintedGuideLanguages, ref text); Put(attempt?.EmailedGuideLanguages, ref text);
    Put(attempt?.RestartAccepted, ref text);
    Put(state.Maintenance.Suggestions.BiosInstructions, ref text);
    foreach (var item in state.Maintenance.Suggestions.VendorReport?.Suggestions ?? new()) Put(item.BiosDownload?.Sha256, ref text);
    var report = state.Maintenance.Diagnostics;
    if (report is not null) {
      Put(report.CpuModel, ref text);
      Put(report.Bios.BoardModel, ref text); Put(report.Bios.Version, ref text);
      foreach (var gpu in report.Gpus) { Put(gpu.Model, ref text); Put(gpu.DriverVersion, ref text); }
      foreach (var memory in report.MemoryModules) { Put(memory.CapacityBytes, ref text); Put(memory.ConfiguredMHz, ref text); }
      Put(report.OperatingSystem.Caption, ref text); Put(report.OperatingSystem.DisplayVersion, ref text);
      Put(report.OperatingSystem.BuildNumber, ref text); Put(report.OperatingSystem.Revision, ref text);
      Put(report.OperatingSystem.Release.LatestBranchBuild, ref text);
      Put(report.OperatingSystem.Release.LatestFeatureVersion, ref text);
    }
    // Walks every enum domain, not only those present in the dictionaries, so a domain that gains
    // or loses an entry still changes the key.
    foreach (var domain in Enum.GetValues<MaintenanceUpdateDomain>()) {
      Put(domain, ref text);
      Put(state.Maintenance.UpdateQueue.Automatic.GetValueOrDefault(domain), ref text);
      Put(state.Maintenance.UpdateQueue.DiscoveryFailures.GetValueOrDefault(domain), ref text);
      if (state.Maintenance.UpdateQueue.Reports.TryGetValue(domain, out var discovery)) {
        Put(discovery.CollectedUtc, ref text); Put(discovery.Completed, ref text);
        Put(discovery.Limited, ref text); Put(discovery.Scope, ref text);
      }
    }
    foreach (var item in state.Maintenance.UpdateQueue.Items) {
      var candidate = item.Candidate;
      Put(candidate.Id, ref text); Put(candidate.Domain, ref text);
      Put(candidate.ProductKey, ref text); Put(candidate.AdapterId, ref text);
      Put(candidate.Vendor, ref text); Put(candidate.Title, ref text);
      Put(candidate.InstalledVersion, ref text); Put(candidate.TargetVersion, ref text);
      Put(candidate.SourceUri, ref text); Put(candidate.ObservedUtc, ref text);
      Put(candidate.Capability, ref text); Put(candidate.BlockedReason, ref text);
      Put(candidate.Detail, ref text); Put(candidate.Importance, ref text);
      Put(candidate.ImportanceEvidence, ref text); Put(candidate.Resolution, ref text);
      Put(candidate.ResolutionUri, ref text); Put(candidate.ResolutionLabel, ref text);
      Put(item.Phase, ref text); Put(item.Status, ref text); Put(item.Detail, ref text);
      Put(item.CreatedUtc, ref text); Put(item.VerifiedUtc, ref text);
      Put(item.VerifiedInstalledVersion, ref text); Put(item.InstallerMayBeActive, ref text);
    }
    Put(state.Settings.AutomaticallyUpdateApplication, ref text);
    // Sorted by key so the dictionary's enumeration order cannot change the string while the
    // content stays the same.
    foreach (var item in feedback.OrderBy(p => p.Key)) { Put(item.Key, ref text); Put(item.Value, ref text); }
    return text.ToString();
  }

  /// <summary>
  /// Called repeatedly by the host. The first gate skips work when nothing external changed. The
  /// second gate is the content key, which skips rendering when the recomputed health looks the
  /// same. recheckBios forces a fresh BIOS progress check.
  /// </summary>
  internal void Refresh(AppState state, long revision, string? availableUpdateVersion = null,
      Func<BoundPath, bool?>? available = null, bool recheckBios = false) {
    // Updated on every call, before any early return, so the cards lock at once while an action,
    // an app update or a shutdown is pending.
    current = state; SystemCards.IsEnabled = !submitting && !engine.UpdatePending && !engine.ShutdownPending;
    var bios = GetBiosContext(state);
    // Starts a background progress check when there is a BIOS attempt or instruction receipt and
    // no check is running for this context. It needs a forced recheck, a new context, or a result
    // older than 15 s. The task is not awaited; RefreshBiosProgressAsync renders its own result.
    if ((bios?.Attempt is not null || bios?.Instructions is not null) && checkingBios != bios &&
        (recheckBios || checkedBios != bios || DateTimeOffset.UtcNow - checkedBiosUtc > TimeSpan.FromSeconds(15)))
      _ = RefreshBiosProgressAsync(bios!, recheckBios || checkedBios != bios);
    // A local job is flagged only when the probe returns false, not when it returns null. A cloud
    // job is flagged when no enabled connection has its id. Both checks run only when the probe
    // delegate is supplied.
    var availability = new Dictionary<string, string>();
    if (available is not null) foreach (var job in state.Jobs) {
      if (!job.IsCloud && available(job.Destination) is false) availability[job.Id] = "Drive disconnected";
      if (job.IsCloud && !state.CloudConnections.Any(c => c.Id == job.CloudConnectionId && c.Enabled))
        availability[job.Id] = "Cloud disabled";
    }
    // Detects any added, removed or changed reason, and copies the new set into the cache only
    // then.
    bool availabilityChanged = cachedAvailability.Count != availability.Count ||
      availability.Any(p => !cachedAvailability.TryGetValue(p.Key, out var value) || value != p.Value);
    if (availabilityChanged) { cachedAvailability.Clear(); foreach (var item in availability) cachedAvailability[item.Key] = item.Value; }
    // Whole minutes since the Unix epoch, so a call in a new minute passes the first gate and the
    // engine's health is recomputed even with the same revision.
    long minute = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60;
    if (!availabilityChanged && revision == renderedRevision && minute == renderedMinute && availableUpdateVersion == renderedUpdateVersion && contentKey is not null) return;
    renderedRevision = revision; renderedMinute = minute; renderedUpdateVersion = availableUpdateVersion;
    var nextJobs = engine.GetMaintenanceJobHealth(state).ToArray();
    var nextMetrics = engine.GetMaintenanceJobMetrics(state).ToDictionary(m => m.JobId);
    var app = engine.GetMaintenanceAppHealth(state, UpdateService.CurrentVersion, availableUpdateVersion);
    var nextCards = MaintenanceSystemHealth.Project(state).ToArray();
    var key = Key(state, nextJobs, nextMetrics.Values, app, nextCards);
    // ContentRenderCount rises only past this point, so a new revision whose content is unchanged
    // costs the engine queries but not a render.
    if (key == contentKey) return; contentKey = key; ContentRenderCount++;
    jobs = nextJobs; metrics = nextMetrics;
    jobDefinitions = state.Jobs.ToDictionary(j => j.Id); systemCards = nextCards;
    // Only jobs that have a maintenance time get an entry; JobSlot shows an empty maintenance line
    // for the rest.
    lastMaintenance = state.Jobs.Where(j => j.LastMaintenance is not null).ToDictionary(j => j.Id, j => j.LastMaintenance!.Value);
    // The finally block clears the rendering flag even if a render step throws, so picker changes
    // are not ignored afterwards.
    rendering = true; try { RenderJobGroup();
      // A green app shows a fixed reassurance line in place of the engine detail, while Scope
      // still carries detail and scope for the expanded view.
      AppSlot.Content = new AppHealthSlot(L.T(app.Status), Tone(app.Color), app.Color == MaintenanceHealthColor.Green ? L.T("Automatic upkeep is enabled. No recorded app issue.") : DisplayMessage(app.Detail), DisplayMessage(app.Detail) + '\n' + DisplayMessage(app.Scope), new[] { new AppFact(L.T("Version"), app.Version),
        new AppFact(L.T("Own upkeep"), L.T(app.AutomaticUpkeepEnabled ? "Automatic" : "Paused")), new AppFact(L.T("Managed jobs"), state.Jobs.Count.ToString(DisplayCulture)),
        new AppFact(L.T("Maintenance queue"), app.PendingWork.ToString(DisplayCulture)), new AppFact(L.T("Own issues"), app.FailureCount.ToString(DisplayCulture)),
        new AppFact(L.T("Last assessment"), app.LastAssessmentUtc is { } assessment ? When(assessment) : L.T("Unknown")) });
      RenderSystem(); } finally { rendering = false; }
  }

  /// <summary>
  /// Pages hold nine jobs: groups is the ceiling of n/9 with a minimum of 1, so 0 or 9 jobs give
  /// one page and 10 jobs give two. The picker appears only past nine jobs; for 10 jobs its labels
  /// read "Backups 1–9" and "Backups 10–10". Cards go compact when the page shows more than three.
  /// </summary>
  void RenderJobGroup() {
    int groups = Math.Max(1, (jobs.Length + 8) / 9);
    jobGroup = Math.Clamp(jobGroup, 0, groups - 1);
    JobGroupPicker.Visibility = jobs.Length > 9 ? Visibility.Visible : Visibility.Collapsed;
    JobGroupPicker.ItemsSource = Enumerable.Range(0, groups).Select(n => new Choice<int>(n, F("Backups {0}–{1}", n * 9 + 1, Math.Min((n + 1) * 9, jobs.Length)))).ToArray();
    JobGroupPicker.SelectedValue = jobGroup;
    var visible = jobs.Skip(jobGroup * 9).Take(9).ToArray();
    JobSlots.ItemsSource = visible.Select(job => JobSlot(job, visible.Length > 3)).ToArray();
    EmptyBackups.Visibility = visible.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
  }

  /// <summary>
  /// Metrics appear only when the job has a recorded run; otherwise duration shows a dash and bytes
  /// and rate stay empty.
  /// </summary>
  Slot JobSlot(MaintenanceJobHealth job, bool compact) {
    string Time(DateTimeOffset? value) => value is null ? L.T("Unknown") : When(value);
    metrics.TryGetValue(job.JobId, out var saved);
    string duration = "—"; string bytes = ""; string rate = "";
    if (saved?.HasRecordedRun == true) {
      duration = F("Saved time: {0}", Duration(saved.Duration));
      bytes = saved.ProcessedBytes is { } value ? F("Processed: {0}", Bytes(value)) : L.T("Processed data unknown");
      // The speed is clamped before the cast to long, and zero, negative or non-finite speeds show
      // "Rate unavailable".
      rate = saved.ProcessedBytesPerSecond is { } speed && speed > 0 && double.IsFinite(speed)
        ? F("Processed avg: {0}/s", Bytes((long)Math.Min(speed, long.MaxValue)))
        : L.T("Rate unavailable");
      // The trend suffix needs a finite change and a known trend. For example, Slower with -12.34
      // appends " · ↓ 12.3%".
      if (saved.RateChangePercent is { } change && double.IsFinite(change) && saved.Trend != MaintenanceMetricTrend.Unknown)
        rate += " · " + (saved.Trend == MaintenanceMetricTrend.Faster ? "↑ " : saved.Trend == MaintenanceMetricTrend.Slower ? "↓ " : "≈ ")
          + Math.Abs(change).ToString("0.#", DisplayCulture) + '%';
    }
    // The disconnect or cloud-disabled reason from Refresh is prefixed to the operational status.
    string access = cachedAvailability.TryGetValue(job.JobId, out var drive) ? L.T(drive) + " · " + L.T(job.OperationalStatus) : L.T(job.OperationalStatus);
    string detail = DisplayMessage(job.Detail) + '\n' + access + '\n' + DisplayMessage(job.OperationalDetail) + '\n' + DisplayMessage(job.Scope) +
      (saved is null ? "" : '\n' + L.T(saved.Status) + '\n' + DisplayMessage(saved.Detail) + '\n' + DisplayMessage(saved.Scope));
    string maintenance = lastMaintenance.TryGetValue(job.JobId, out var at) ? F("Maintenance: {0}", When(at)) : "";
    detail += '\n' + maintenance;
    var tint = SlotTint(job.Color);
    // Falls back to the "drive" icon when the job definition is missing from the current state.
    string mark = jobDefinitions.TryGetValue(job.JobId, out var definition) ? DestinationIcons.Effective(definition) : "drive";
    return new(job.JobId, job.Name, L.T(job.Status), tint.ToString(), SlotBackground(job.Color), JobIcons.Get(mark, tint),
      duration, bytes, rate, detail, compact, access,
      F("Backup: {0}", Time(job.LastSuccessUtc)),
      F("Structure: {0}", Time(job.LastVerifiedUtc)),
      F("Full read: {0}", Time(job.LastFullCheckUtc)),
      maintenance);
  }

  /// <summary>
  /// Picks a unit by size: under 1 s gives "&lt;1 s", 45.7 s gives "45 s", 125 s gives "2 min 5 s"
  /// and 3 h 20 min gives "3 h 20 min". Lower units are truncated, and null gives "Unknown".
  /// </summary>
  static string Duration(TimeSpan? value) => value is { } time
    ? time.TotalSeconds < 1 ? L.T("<1 s") : time.TotalMinutes < 1 ? F("{0} s", (int)time.TotalSeconds)
      : time.TotalHours < 1 ? F("{0} min {1} s", (int)time.TotalMinutes, time.Seconds)
      : F("{0} h {1} min", (int)time.TotalHours, time.Minutes)
    : L.T("Unknown");

  /// <summary>
  /// Setting ItemsSource and SelectedValue in RenderJobGroup raises this event, so it does nothing
  /// while rendering or when the page did not change.
  /// </summary>
  private void JobGroupChanged(object sender, SelectionChangedEventArgs args) {
    if (rendering || JobGroupPicker.SelectedValue is not int group || group == jobGroup) return;
    jobGroup = group; rendering = true; try { RenderJobGroup(); } finally { rendering = false; }
  }

  /// <summary>
  /// Maps queue card codes to domains; any other code throws, and Act turns that into its generic
  /// failure message.
  /// </summary>
  static MaintenanceUpdateDomain Domain(string code) => code switch {
    "applications" => MaintenanceUpdateDomain.Applications,
    "drivers" => MaintenanceUpdateDomain.Drivers,
    "firmware" => MaintenanceUpdateDomain.Firmware,
    _ => throw new ArgumentException("Choose an update category.")
  };

  /// <summary>
  /// An update is never green. It is red when it waits for a restart, has failed, cannot be
  /// automated, needs the user, or is blocked with only a vendor guide; otherwise it is amber.
  /// </summary>
  static MaintenanceHealthColor UpdateColor(MaintenanceUpdateItem item) =>
    item.Phase is MaintenanceUpdatePhase.AwaitingRestart or MaintenanceUpdatePhase.Failed ||
    item.Candidate.Capability is MaintenanceUpdateCapability.Unsupported or MaintenanceUpdateCapability.UserActionRequired ||
    item.Phase == MaintenanceUpdatePhase.Blocked && item.Candidate.Resolution == MaintenanceUpdateResolution.VendorGuide
      ? MaintenanceHealthColor.Red : MaintenanceHealthColor.Amber;

  /// <summary>
  /// Hidden while the update is in an automated phase (queued, committed or verifying). Otherwise
  /// it shows for red items and for the restart, setup and close-application resolutions.
  /// </summary>
  static bool ShowUpdateResolution(MaintenanceUpdateItem item) =>
    item.Phase is not (MaintenanceUpdatePhase.Queued or MaintenanceUpdatePhase.Committed or MaintenanceUpdatePhase.AwaitingVerification) &&
    (UpdateColor(item) == MaintenanceHealthColor.Red ||
     item.Candidate.Resolution is MaintenanceUpdateResolution.AdministratorSetup or MaintenanceUpdateResolution.CloseApplication or MaintenanceUpdateResolution.RestartWhenReady);

  /// <summary>
  /// Goes beyond ShowUpdateResolution: the phase must not be terminal, and there must be something
  /// to do, meaning a pending restart, a resolution type, or a trusted resolution or source URI.
  /// </summary>
  static bool HasUpdateResolution(MaintenanceUpdateItem item) => !MaintenanceUpdates.Terminal(item.Phase) && ShowUpdateResolution(item) &&
    (item.Phase == MaintenanceUpdatePhase.AwaitingRestart || item.Candidate.Resolution != MaintenanceUpdateResolution.None ||
    MaintenanceSuggestionSources.IsTrustedSource(item.Candidate.ResolutionUri) ||
    MaintenanceSuggestionSources.IsTrustedSource(item.Candidate.SourceUri));

  /// <summary>
  /// Reads the store again instead of the cached state, so the action uses the latest queue; it
  /// returns null while an app update or a shutdown is pending.
  /// </summary>
  MaintenanceUpdateItem? CurrentResolutionItem(string candidateId) {
    if (engine.UpdatePending || engine.ShutdownPending) return null;
    var item = engine.Store.Read().Maintenance.UpdateQueue.Items.SingleOrDefault(item => item.Candidate.Id == candidateId);
    return item is null || !HasUpdateResolution(item) ? null : item;
  }

  /// <summary>
  /// False when either version fails to parse, including when no update version was rendered.
  /// </summary>
  bool OwnAutomaticUpdateAvailable =>
    Version.TryParse(renderedUpdateVersion, out var available) && Version.TryParse(UpdateService.CurrentVersion, out var current) && available > current;

  /// <summary>
  /// Builds the system card rows from fields saved by Refresh; RefreshBiosProgressAsync and
  /// RunBiosActionAsync also call it directly, outside the key gate.
  /// </summary>
  void RenderSystem() {
    if (current is null) return;
    var report = current.Maintenance.Diagnostics;
    var os = report?.OperatingSystem;
    var rows = new List<SystemCardRow>();
    foreach (var card in systemCards) {
      // Each card's scope joins detail, scope, the last-checked time and any feedback note for
      // that card code.
      string scope = DisplayOwnedScope(card.Detail) + '\n' + DisplayOwnedScope(card.Scope) +
                     (card.ObservedUtc is { } checked_at ? $"\n{F("Last checked: {0}", When(checked_at))}" : "");
      if (feedback.TryGetValue(card.Code, out var note)) scope += "\n" + note;
      if (card.Code == "system") {
        // Shows the build with its revision when known; for example, build 100 with revision 7
        // gives "100.7".
        string build = os?.BuildNumber is { } number
          ? number.ToString(CultureInfo.InvariantCulture) +
            (os.Revision is { } revision ? $".{revision.ToString(CultureInfo.InvariantCulture)}" : "")
          : L.T("Unknown");
        // Modules with unknown capacity count as zero; a total of zero shows "Unknown" rather than
        // "0 B".
        long memory = report?.MemoryModules.Sum(module => module.CapacityBytes ?? 0) ?? 0;
        string servicing = os is null ? L.T("Awaiting Windows inventory")
          : os.BuildNumber >= 10240 ? F("Cumulative servicing · published build: {0}", OrUnknown(os.Release.LatestBranchBuild))
          : F("Service pack: {0}.{1}", os.ServicePackMajor ?? 0, os.ServicePackMinor ?? 0);
        string? feature = os?.Release.LatestFeatureVersion;
        // Appended only when the listed feature release differs from the installed display
        // version.
        if (!string.IsNullOrEmpty(feature) && feature != os?.DisplayVersion) servicing += " · " + F("Feature release {0} listed", feature);
        rows.Add(new SystemCardRow { Code = card.Code, Title = L.T(card.Title), Status = L.T(card.Status), Tone = Tone(card.Color), Scope = scope,
          SystemInfo = string.Concat(OrUnknown(os?.Caption), " · ", OrUnknown(os?.DisplayVersion), " · ", build),
          Cpu = F("CPU: {0}", OrUnknown(report?.CpuModel)),
          Gpu = F("GPU: {0}", OrUnknown(report is null ? null : string.Join(", ", report.Gpus.Select(g => g.Model)))),
          Board = F("MB: {0}", OrUnknown(report?.Bios.BoardModel)), Memory = F("RAM: {0} · {1} modules", memory > 0 ? Bytes(memory) : L.T("Unknown"), report?.MemoryModules.Count ?? 0),
          Servicing = servicing });
      } else if (card.Code == "bios") {
        // apply is true once an attempt has an outcome, Installed or NotInstalled. The installed
        // version falls back to the attempt's observed version when the inventory lacks one.
        var attempt = current.Maintenance.Suggestions.BiosAttempt;
        var apply = attempt?.Status is BiosUpdateStatus.Installed or BiosUpdateStatus.NotInstalled;
        string installed = report?.Bios.Version ?? "";
        if (installed.Length == 0 && apply) installed = attempt!.ObservedVersion;
        var offered = card.Suggestions.FirstOrDefault(item => item.AvailableVersion.Length > 0);
        // Prefers the first suggestion offering a version, then the most recently observed
        // reviewed BIOS product, and otherwise "".
        string available = offered?.AvailableVersion
          ?? current.Maintenance.Suggestions.VendorReport?.ReviewedProducts.Where(r => r.Type == MaintenanceSuggestionType.BiosFirmware).OrderByDescending(r => r.ObservedUtc).FirstOrDefault()?.AvailableVersion ?? "";
        // Compares the versions only as integers. "3402" against "3302" is newer; a value such as
        // "3.1" fails to parse, so newer is false.
        bool newer = int.TryParse(available, out var latest) && int.TryParse(installed, out var current_version) &&
          latest > current_version;
        // The download is offered only when it is newer, a package exists, and the package matches
        // the inventoried hardware.
        bool canOffer = newer && offered?.BiosDownload is { } package && MaintenanceBiosDownloads.MatchesHardware(report, package);
        var context = GetBiosContext(current);
        // A progress result is used only when it belongs to the current context; otherwise every
        // step counts as not done.
        var receipt = context == checkedBios ? biosProgress : null;
        bool prepared = receipt?.UsbPrepared ?? false, restarted = receipt?.RestartCompleted ?? false;
        // A pending restart locks every step. An attempt without a progress result yet counts as
        // checking, which also disables the steps.
        bool locked = attempt?.Status == BiosUpdateStatus.AwaitingRestart, checking = context?.Attempt is not null && receipt is null;
        // A step is runnable only when its precondition holds and it is not checking, locked,
        // already complete or blocked by another BIOS action.
        BiosActionState Step(BiosCardAction action, string label, bool required, bool canRun, bool complete) =>
          new(action, L.T(label), required, canRun && !checking && !locked && !complete && !biosActionBusy, complete);
        // Arms are tried in order. For example, a NotInstalled attempt whose observed version
        // matches the inventory, with available equal to the package version, reads "not verified"
        // even though newer is true.
        string health = attempt?.Status switch {
          BiosUpdateStatus.AwaitingRestart => "Checking BIOS after restart",
          BiosUpdateStatus.Installed when !newer && installed == attempt?.ObservedVersion => "BIOS update verified",
          BiosUpdateStatus.NotInstalled when installed == attempt?.ObservedVersion && (!newer || available == attempt.Package.Version) => "BIOS update not verified",
          _ when prepared => "BIOS USB ready",
          _ when newer => "BIOS update available · manual installation",
          _ => card.Status
        };
        string bios_note = apply ? F("After restart, Windows reported BIOS {0}. Target was {1}.", attempt!.ObservedVersion, attempt.Package.Version) :
          L.T(attempt?.Status == BiosUpdateStatus.AwaitingRestart ? "RENLAVO Backup will check the installed BIOS when Windows starts."
            : prepared ? "Your USB is ready. Continue to the instructions and restart."
            : canOffer ? "Review the download, then prepare a USB drive for ASUS EZ Flash."
            : newer ? "BIOS download unverified. Follow the official UEFI procedure." : "A UEFI step and restart are required. Review recovery and power precautions.");
        // The tone is red whenever a newer BIOS is listed and green after a verified install;
        // otherwise it keeps the card's colour.
        rows.Add(new SystemCardRow { Code = card.Code, Title = L.T(card.Title), Status = L.T(health),
          Tone = Tone(newer ? MaintenanceHealthColor.Red : apply && attempt?.Status == BiosUpdateStatus.Installed ? MaintenanceHealthColor.Green : card.Color),
          Scope = scope + '\n' + bios_note,
          CanOpenBiosProcedure = MaintenanceSystemHealth.HasAsusBiosProcedure(report),
          GuidedBios = context is not null,
          Prepare = Step(BiosCardAction.Prepare, "Download and Prepare USB Drive", true, canOffer, prepared || restarted),
          Print = Step(BiosCardAction.Print, "Print BIOS Install Instructions", false, canOffer, receipt?.InstructionsPrinted ?? false),
          Email = Step(BiosCardAction.Email, "Send Instructions via Email", false, canOffer, receipt?.InstructionsEmailed ?? false),
          Restart = Step(BiosCardAction.Restart, "Restart and Install", true, prepared, restarted),
          BiosVersions = F("Installed: {0} · latest listed: {1}", installed.Length > 0 ? installed : L.T("Unknown"),
            available.Length > 0 ? available : L.T("Unknown")),
          BiosMinimum = L.T("Required minimum: not published by the vendor."),
          BiosNote = bios_note, BiosFeedback = context is null || locked || apply ? "" : feedback.GetValueOrDefault(card.Code, "")
        });
      } else {
        // Every other card code is treated as an update queue; pending counts the non-terminal
        // items of this domain, visible or not.
        var domain = Domain(card.Code); var queue = current.Maintenance.UpdateQueue;
        var visible = MaintenanceUpdates.Visible(queue, domain).ToArray();
        int pending = queue.Items.Count(i => i.Candidate.Domain == domain && !MaintenanceUpdates.Terminal(i.Phase));
        bool automatic = queue.Automatic.GetValueOrDefault(domain);
        queue.Reports.TryGetValue(domain, out var report_state);
        var automationAvailability = MaintenanceUpdates.GetAutomationAvailability(
          queue, domain, OwnAutomaticUpdateAvailable);
        var pendingWork = MaintenanceUpdates.GetPendingWork(queue, domain);
        // The scan counts as failed after a discovery failure or an unfinished report, and as
        // complete only when it finished without a coverage limit.
        bool failed = queue.DiscoveryFailures.GetValueOrDefault(domain) > 0 || report_state is { Completed: false };
        bool scanComplete = !failed && report_state is { Completed: true, Limited: false };
        string empty = failed ? "The last catalogue check did not finish. Another check is scheduled." :
          report_state is null ? "Waiting for the first catalogue check." : "No pending update in the checked catalogues.";
        bool waitingForSetup = queue.Items.Any(i => i.Candidate.Domain == domain &&
          i.Phase is MaintenanceUpdatePhase.Committed or MaintenanceUpdatePhase.AwaitingVerification);
        // With pending work the label shows the automatic and manual counts, and says "paused"
        // unless automation is on or an install is already committed or verifying. With none
        // pending it describes the scan coverage.
        string versions = pending > 0
          ? F(automatic || waitingForSetup ? "Auto: {0} · Manual: {1}" : "Auto paused: {0} · Manual: {1}",
            pendingWork.AutomaticCount, pendingWork.ManualCount)
          : L.T(scanComplete ? "No offered updates" : report_state is null && !failed ? "Check scheduled" : "Coverage limited");
        // Pending work is amber when some of it is automatic or needs setup and red when all of it
        // is manual. With nothing pending the card is green only after a complete scan, otherwise
        // gray.
        string tone = Tone(pending > 0 ? pendingWork.AutomaticCount > 0 || pendingWork.SetupCount > 0
          ? MaintenanceHealthColor.Amber : MaintenanceHealthColor.Red
          : scanComplete ? MaintenanceHealthColor.Green : MaintenanceHealthColor.Gray);
        string hint = string.Concat(
          L.T("Install supported updates automatically when they become available."), '\n',
          F("Automatic: {0} · setup needed: {1} · manual: {2}",
            automationAvailability.AutomaticCount, automationAvailability.SetupCount,
            automationAvailability.ManualCount));
        if (report_state is not null) scope += '\n' + DisplayOwnedScope(report_state.Scope);
        if (failed) scope += '\n' + L.T(empty);
        var updateRows = visible.Select(item => { var candidate = item.Candidate;
          bool warning = UpdateColor(item) == MaintenanceHealthColor.Red;
          bool setup_state = item.Phase == MaintenanceUpdatePhase.Queued || MaintenanceUpdates.NeedsVerification(item);
          // A blocked reason wins unless the item is queued or verifying; after it come the item's
          // detail, then the candidate's detail, followed by importance evidence and status.
          string description = DisplayMessage(!setup_state && candidate.BlockedReason.Length > 0 ? candidate.BlockedReason : item.Detail.Length > 0 ? item.Detail : candidate.Detail) +
            '\n' + DisplayMessage(candidate.ImportanceEvidence) + '\n' + L.T(item.Status);
          // The first matching label wins: a restart, then setup, then closing the app, then red
          // items, then plain details.
          string action = L.T(item.Phase == MaintenanceUpdatePhase.AwaitingRestart || candidate.Resolution == MaintenanceUpdateResolution.RestartWhenReady
            ? "Review restart…" : candidate.Resolution == MaintenanceUpdateResolution.AdministratorSetup ? "Set up…"
            : candidate.Resolution == MaintenanceUpdateResolution.CloseApplication ? "Close app…" : warning ? "Resolve…" : "Details…");
          // The SSD manager workflow replaces the label, and while it runs for this candidate the
          // label reads "Opening…".
          bool kingstonWorkflow = !setup_state &&
            WindowsMaintenanceSuggestions.HasKingstonManagerWorkflow(candidate);
          if (kingstonWorkflow) {
            action = L.T(kingstonManagerBusy && candidate.Id == kingstonCandidateId ? "Opening…"
              : "SSD Manager…");
            description = L.T("Open Kingston SSD Manager") + '\n' + description;
            if (candidate.Id == kingstonCandidateId && kingstonStatus is not null)
              description = L.T(kingstonStatus) + '\n' + description;
          } else if (!setup_state &&
              WindowsDeviceUpdateAdapter.FirmwareAction(candidate) is var (actionLabel, _)) {
            action = L.T(actionLabel);
            description = action + '\n' + description;
          } else if (!setup_state && candidate.ResolutionLabel.Length > 0)
            description = L.T(candidate.ResolutionLabel) + '\n' + description;
          bool show_resolution = ShowUpdateResolution(item), can_resolve = HasUpdateResolution(item);
          // A target version starting with "catalogue revision " is reworded with a localised
          // prefix, keeping the rest of the text.
          string version = candidate.TargetVersion.StartsWith("catalogue revision ", StringComparison.Ordinal)
            ? F("Catalogue revision {0}", candidate.TargetVersion["catalogue revision ".Length..]) : candidate.TargetVersion;
          // The verified installed version is used only when its verification is no older than the
          // candidate's observation.
          string installed_version = item.VerifiedUtc >= candidate.ObservedUtc && item.VerifiedInstalledVersion.Length > 0
            ? item.VerifiedInstalledVersion : candidate.InstalledVersion;
          string handling = item.Phase switch {
            MaintenanceUpdatePhase.Queued => "Preparing update",
            MaintenanceUpdatePhase.Committed => "Installing update",
            MaintenanceUpdatePhase.AwaitingVerification => "Verifying",
            MaintenanceUpdatePhase.AwaitingRestart => "Manual · restart",
            _ when candidate.Resolution == MaintenanceUpdateResolution.AdministratorSetup => "Manual · setup",
            _ when MaintenanceUpdates.RequiresUserAction(item) => "Manual",
            _ => automatic ? "Automatic" : "Auto paused"
          };
          // An SSD manager row's button is disabled while that workflow is busy, even when a
          // resolution exists.
          return new UpdateRow(candidate.Id, L.T(candidate.Title), (installed_version.Length > 0 ? installed_version : L.T("Unknown")) + " → " + version,
            Tone(UpdateColor(item)), description, action, can_resolve && (!kingstonWorkflow || !kingstonManagerBusy), show_resolution) { Handling = L.T(handling) };
        }).ToArray();
        rows.Add(new SystemCardRow { Code = card.Code, Title = L.T(card.Title), Status = versions, Tone = tone, Scope = scope,
          Automatic = automatic, AutomationHint = hint, Updates = updateRows, EmptyQueue = L.T(empty)
        });
      }
    }
    SystemCards.ItemsSource = rows;
  }

  /// <summary>
  /// Clears both render gates so the next Refresh renders fully, then asks the host for that
  /// refresh.
  /// </summary>
  void Invalidate() { contentKey = null; renderedRevision = -1; requestRefresh(); }

  internal static string OrUnknown(string? text) => string.IsNullOrWhiteSpace(text) ? L.T("Unknown") : text;

  /// <summary>
  /// Allows only one action at a time through submitting. It shows "Saving…" at once, turns any
  /// exception into a generic message, and always invalidates afterwards. Actions that end without
  /// feedback call feedback.Remove so "Saving…" does not stay.
  /// </summary>
  async Task Act(string code, Func<Task> action) {
    if (submitting) return; submitting = true; feedback[code] = L.T("Saving…"); Invalidate();
    try { await action(); }
    catch { feedback[code] = L.T("The action could not complete. Try again later."); }
    finally { submitting = false; Invalidate(); }
  }
  private async void KeepUpToDateClicked(object sender, RoutedEventArgs args) => await SetUpdating(sender, true);
  private async void StopUpdatingClicked(object sender, RoutedEventArgs args) => await SetUpdating(sender, false);
  /// <summary>
  /// Needs a button whose Tag is the card code. The engine call runs on the thread pool, and a
  /// non-queue code throws inside Domain, which Act reports as a failure.
  /// </summary>
  Task SetUpdating(object sender, bool enabled) => !rendering && !submitting && current is not null && sender is Button button &&
    button.Tag is string code ? Act(code, async () => { await Task.Run(() => engine.SetMaintenanceUpdateAutomation(Domain(code), enabled));
    feedback[code] = L.T(enabled ? "Automatic updating enabled. Discovery continues in every mode." : "New updates stopped. A committed installer will finish safely."); }) : Task.CompletedTask;

  /// <summary>
  /// Records whether Windows Update settings opened; a failure to launch is recorded as not opened
  /// rather than rethrown.
  /// </summary>
  private async void OpenWindowsUpdateClicked(object sender, RoutedEventArgs args) => await Act("system", async () => {
    bool opened = false;
    try { await openOfficialSource("ms-settings:windowsupdate"); opened = true; } catch { }
    await Task.Run(() => engine.RecordMaintenanceSystemGuidanceOpenResult("system", opened));
    feedback["system"] = L.T(opened ? "Windows Update opened." : "Windows Update could not open.");
  });
  /// <summary>
  /// Opens the vendor procedure page and records the outcome, success or failure.
  /// </summary>
  private async void BiosProcedureClicked(object sender, RoutedEventArgs args) => await Act("bios", async () => {
    bool opened = false;
    try { await openOfficialSource("https://www.asus.com/global/support/faq/1012815/"); opened = true; } catch { }
    await Task.Run(() => engine.RecordMaintenanceBiosProcedureOpenResult(opened));
    feedback["bios"] = L.T(opened ? "Official BIOS procedure opened." : "The official page could not open. Try again later.");
  });

  /// <summary>
  /// Returns null until diagnostics collection has completed. The first case covers a current offer
  /// and attaches the attempt only when it targets the same package and was not cancelled. The
  /// second keeps the wizard after a verified install whose version and board match the inventory,
  /// as long as no different package is offered.
  /// </summary>
  static BiosContext? GetBiosContext(AppState state) {
    var maintenance = state.Maintenance; var report = maintenance.Diagnostics;
    if (report is not { CollectionCompleted: true }) return null;
    var attempt = maintenance.Suggestions.BiosAttempt;
    var package = MaintenanceSystemHealth.OwnedSuggestions(maintenance.Suggestions)
      .FirstOrDefault(s => s.Type == MaintenanceSuggestionType.BiosFirmware)?.BiosDownload;
    var receipt = maintenance.Suggestions.BiosInstructions;
    if (package is not null && BackupEngine.HasCurrentBiosOffer(state, package))
      return new(package, attempt?.Package == package && attempt.Status != BiosUpdateStatus.Cancelled ? attempt : null,
        receipt, report.Bios.Version, L.Language);
    if (attempt is { Status: BiosUpdateStatus.Installed } && report.Bios.Version == attempt.Package.Version &&
        (package is null || package == attempt.Package) && new BiosHardwareSnapshot(report.Bios.Manufacturer,
        report.Bios.BoardModel, report.Bios.Version, "", "").MatchesBoard(attempt.Package))
      return new(attempt.Package, attempt, receipt, report.Bios.Version, L.Language);
    return null;
  }

  /// <summary>
  /// Runs without being awaited from Refresh. A failed check becomes an empty progress result. The
  /// result is dropped when the state now yields a different context, and it renders only when the
  /// context or the progress changed.
  /// </summary>
  async Task RefreshBiosProgressAsync(BiosContext context, bool force) {
    checkingBios = context;
    BiosStepProgress progress;
    try { progress = await BiosActions.Check(context.Package, context.Language, force, default); }
    catch (Exception) { progress = new(null, false, false, false, false); }
    // Clears the in-flight marker only if no newer check for another context replaced it
    // meanwhile.
    if (checkingBios == context) checkingBios = null;
    if (current is null || GetBiosContext(current) != context) return;
    bool changed = checkedBios != context || biosProgress != progress;
    checkedBios = context; biosProgress = progress; checkedBiosUtc = DateTimeOffset.UtcNow;
    if (changed) RenderSystem();
  }

  private async void BiosActionClicked(object sender, RoutedEventArgs args) {
    if (sender is Button { DataContext: BiosActionState { Available: true } step })
      await RunBiosActionAsync(step.Action);
  }

  /// <summary>
  /// Reads the store again and forces a fresh check, then stops if the context changed during the
  /// check. It also stops silently when the step or the restart is already done. Restart needs an
  /// attempt and a prepared USB. Print runs directly, and other steps open BiosUpdateWindow, which
  /// callers can present through their own delegate instead of ShowDialog.
  /// </summary>
  internal async Task RunBiosActionAsync(BiosCardAction action, Action<BiosUpdateWindow>? present = null) {
    if (biosActionBusy || submitting || engine.UpdatePending || engine.ShutdownPending) return;
    var context = GetBiosContext(engine.Store.Read());
    if (context is null || context.Attempt is { Status: BiosUpdateStatus.AwaitingRestart }) return;
    biosActionBusy = true; feedback.Remove("bios"); RenderSystem();
    try {
      var progress = await BiosActions.Check(context.Package, context.Language, true, default);
      if (GetBiosContext(engine.Store.Read()) != context) return;
      var attempt = progress.Attempt;
      if (progress.RestartCompleted || action == BiosCardAction.Prepare && progress.UsbPrepared ||
          action == BiosCardAction.Print && progress.InstructionsPrinted || action == BiosCardAction.Email && progress.InstructionsEmailed) return;
      if (action == BiosCardAction.Restart && (attempt is null || !progress.UsbPrepared)) {
        feedback["bios"] = L.T("Prepare the BIOS USB first."); return;
      }
      if (action == BiosCardAction.Print) {
        await BiosActions.Print(context.Package.Board, context.Installed, context.Package.Version,
          BiosUpdateAttempt.CapsuleNameFor(context.Package));
        BiosActions.MarkInstructions(context.Package, context.Installed, true, context.Language);
        feedback["bios"] = L.T("Instructions printed or saved as a PDF. Keep them available during restart.");
      } else {
        var window = new BiosUpdateWindow(context.Package, attempt?.PreviousVersion ?? context.Installed, attempt,
          action, progress.InstructionsPrinted || progress.InstructionsEmailed, BiosActions);
        if (Window.GetWindow(this) is { IsVisible: true } owner) window.Owner = owner;
        if (present is null) window.ShowDialog();
        else present(window);
        if (window.CompletionNote is { } note) feedback["bios"] = L.T(note);
      }
    } catch (OperationCanceledException) { feedback["bios"] = L.T("Action cancelled."); }
    catch (Exception error) { feedback["bios"] = L.T("Could not complete this step.") + " " + L.Message(error.Message); }
    finally { biosActionBusy = false; checkedBios = null; biosProgress = null; Invalidate(); }
  }

  private async void ResolveUpdateClicked(object sender, RoutedEventArgs args) {
    if (sender is Button { Tag: string candidateId }) await ResolveUpdateAsync(candidateId);
  }

  /// <summary>
  /// Returns true only when the user chooses OK.
  /// </summary>
  bool ConfirmApplicationClosed(string title) {
    string message = F("Finish any active work in {0} and close it. Choose OK when you are ready for RENLAVO Backup to check again.", title);
    return MessageBox.Show(Window.GetWindow(this), message, L.T("Close the application"),
      MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.OK;
  }

  /// <summary>
  /// Routing uses the cached state: SSD manager candidates go to their own workflow unless a
  /// restart is pending. The feedback code is the domain name in lower case, so Applications maps
  /// to the "applications" card.
  /// </summary>
  internal Task ResolveUpdateAsync(string candidateId) {
    if (current is null || submitting || biosActionBusy || engine.UpdatePending || engine.ShutdownPending) return Task.CompletedTask;
    var item = current.Maintenance.UpdateQueue.Items.SingleOrDefault(i => i.Candidate.Id == candidateId);
    if (item is null || !HasUpdateResolution(item)) return Task.CompletedTask;
    string code = item.Candidate.Domain.ToString().ToLowerInvariant();
    if (item.Phase != MaintenanceUpdatePhase.AwaitingRestart &&
        WindowsMaintenanceSuggestions.HasKingstonManagerWorkflow(item.Candidate))
      return OpenKingstonManagerAsync(candidateId);
    return Act(code, async () => {
      // Inside Act the item is read again; if it vanished or became an SSD manager workflow, the
      // feedback is cleared and nothing is recorded.
      var current = CurrentResolutionItem(candidateId);
      if (current is null || current.Phase != MaintenanceUpdatePhase.AwaitingRestart &&
          WindowsMaintenanceSuggestions.HasKingstonManagerWorkflow(current.Candidate))
      {
        feedback.Remove(code);
        return;
      }
      bool opened = false; var candidate = current.Candidate;
      try {
        // Restarts go to Windows Update and setup runs the administrator installer. A declined
        // close-application prompt clears the feedback without recording. Otherwise a firmware,
        // resolution or source URI opens, and an untrusted target throws inside the try, which
        // records the attempt as not opened.
        if (current.Phase == MaintenanceUpdatePhase.AwaitingRestart || candidate.Resolution == MaintenanceUpdateResolution.RestartWhenReady)
          await openOfficialSource("ms-settings:windowsupdate");
        else if (candidate.Resolution == MaintenanceUpdateResolution.AdministratorSetup) await installAdministratorComponent();
        else if (candidate.Resolution == MaintenanceUpdateResolution.CloseApplication) {
          if (!confirmApplicationClosed(candidate.Title)) { feedback.Remove(code); return; }
        }
        else {
          string target = WindowsDeviceUpdateAdapter.FirmwareAction(candidate)?.Uri
            ?? (candidate.ResolutionUri.Length > 0 ? candidate.ResolutionUri : candidate.SourceUri);
          if (target != "ms-settings:windowsupdate" && !MaintenanceSuggestionSources.IsTrustedSource(target)) throw new InvalidOperationException("The update resolution source is unavailable.");
          await openOfficialSource(target);
        }
        opened = true;
      } catch { }
      // Records the outcome for every path that reaches this point, whether it succeeded or
      // failed.
      await Task.Run(() => engine.RecordMaintenanceUpdateResolution(candidateId, opened));
      feedback[code] = L.T(opened ? "Resolution workflow opened. The queue will be checked again." : "The resolution workflow could not complete. Try again later.");
    });
  }

  /// <summary>
  /// Refuses while any queue item awaits a restart and also when no state is loaded, since a null
  /// result is not false. submitting blocks other actions during the launch and is cleared before
  /// the outcome is recorded; a failure to record is ignored.
  /// </summary>
  async Task OpenKingstonManagerAsync(string candidateId) {
    if (kingstonManagerBusy || submitting || biosActionBusy || engine.UpdatePending ||
        engine.ShutdownPending) return;
    if (current?.Maintenance.UpdateQueue.Items.Any(item => item.Phase ==
        MaintenanceUpdatePhase.AwaitingRestart) != false) return;
    kingstonManagerBusy = true;
    submitting = true;
    kingstonCandidateId = candidateId;
    kingstonStatus = "Opening…";
    Invalidate();
    bool opened = false;
    try {
      await openKingstonManager();
      opened = true;
      kingstonStatus = null;
    } catch {
      kingstonStatus = "The workflow could not complete. Try again later.";
    } finally {
      submitting = false;
      try {
        await Task.Run(() => engine.RecordMaintenanceUpdateResolution(candidateId, opened));
      } catch {
      }
      kingstonManagerBusy = false;
      Invalidate();
    }
  }

  /// <summary>
  /// Only suggestions with trusted sources are listed. More than one opens a menu below the button,
  /// while one or none goes straight to ReviewGuidanceAsync. The menu opens only when the button is
  /// visible and connected to a presentation source.
  /// </summary>
  private async void ReviewClicked(object sender, RoutedEventArgs args) {
    if (sender is not Button { Tag: string code } button || submitting) return;
    var suggestions = systemCards.Single(c => c.Code == code).Suggestions
      .Where(i => MaintenanceSuggestionSources.IsTrustedSource(i.SourceUri)).ToArray();
    if (suggestions.Length > 1) {
      var menu = new ContextMenu { PlacementTarget = button, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
      foreach (var item in suggestions) {
        var option = new MenuItem { Header = (item.Product.Length > 0 ? item.Product : L.T(item.Title)) + " · " + SuggestionVersions(item) }; ToolTipPolicy.SetHelpText(option, item.SourceUri);
        option.Click += async (_, _) => await ReviewGuidanceAsync(code, item.Id);
        menu.Items.Add(option);
      }
      button.ContextMenu = menu; if (button.IsVisible && PresentationSource.FromVisual(button) is not null) menu.IsOpen = true;
    } else await ReviewGuidanceAsync(code, suggestions.FirstOrDefault()?.Id);
  }

  /// <summary>
  /// A null id takes the card's first suggestion, falling back to the card's own source. An
  /// untrusted target throws, which Act reports. The outcome is recorded per suggestion, or per
  /// card when there is no suggestion.
  /// </summary>
  internal Task ReviewGuidanceAsync(string code, string? suggestionId = null) =>
    Act(code, async () => {
      var card = systemCards.Single(c => c.Code == code);
      var item = suggestionId is null ? card.Suggestions.FirstOrDefault() : card.Suggestions.Single(i => i.Id == suggestionId);
      string target = item?.SourceUri ?? card.SourceUri;
      if (!MaintenanceSuggestionSources.IsTrustedSource(target)) throw new InvalidOperationException("The official preparation source is unavailable. Try again after the next system check.");
      bool opened = false;
      try { await openOfficialSource(target); opened = true; }
      catch { }
      if (item is null)
        await Task.Run(() => engine.RecordMaintenanceSystemGuidanceOpenResult(code, opened));
      else
        await Task.Run(() => engine.RecordMaintenanceGuidanceOpenResult(item.Id, opened));
      feedback[code] = L.T(opened ? "Official guidance opened. Installation and restart remain manual." : "The official page could not open. Try again later.");
    });

  /// <summary>
  /// Shell execution lets the OS pick the handler, so both web addresses and ms-settings URIs open.
  /// </summary>
  static Task OpenOfficialSource(string target) {
    Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); return Task.CompletedTask;
  }
}
