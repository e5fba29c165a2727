/*
 * Runs one step of machine maintenance updates per call, guards BIOS USB preparation and restart
 * holds, and counts which cloud connections are in use so that connection changes either wait or
 * refuse. RunMaintenanceUpdatesAsync reads stored state and ends after at most one action: it
 * verifies an installer that may be active, discovers versions for the first due domain, verifies
 * a pending item, or downloads the best automatic candidate. Cloud connection use is counted in
 * cloudConnectionUsers under cloudConnectionGate, and the Use methods return a disposable for each
 * counted set. ReplaceCloudConnectionAsync waits on cloudConnectionsReleased until neither
 * connection id is counted. Maintenance state changes go through store.UpdateMaintenance and are
 * followed by MaintenanceChanged.
 */
namespace RENLAVO.Backup.Core;

public sealed partial class BackupEngine
{
  public async Task RunMaintenanceUpdatesAsync(CancellationToken token)
  {
    // Wait(0) takes the pass semaphore without waiting, so an overlapping call returns at once
    // instead of queuing. The return comes before the try, so the finally releases only a
    // semaphore this call actually took.
    if (!machineUpdatePass.Wait(0, token)) return;
    try
    {
      RefreshCachedMaintenanceCapabilities(false);
      var state = store.Read();
      var now = DateTimeOffset.UtcNow;
      // An installer that may still be running outranks everything else, including the wait checks
      // below. The oldest such item by StartedUtc whose retry time has passed is verified, and the
      // pass ends even when its domain has no adapter.
      var active = state.Maintenance.UpdateQueue.Items
        .Where(i => i.InstallerMayBeActive && (i.RetryAfterUtc is null || i.RetryAfterUtc <= now))
        .OrderBy(static i => i.StartedUtc).FirstOrDefault();
      if (active is not null)
      {
        if (machineUpdateAdapters.TryGetValue(active.Candidate.Domain, out var activeAdapter))
          await VerifyMachineUpdateAsync(activeAdapter, active, token);
        return;
      }
      // A pass is worth starting when any adapter domain has no discovery time or a due one. It is
      // also worth starting when an item outside backoff needs verification or is an automatic
      // candidate in a domain whose Automatic flag is true. A null RetryAfterUtc compares as not
      // greater than now, so such items count as ready.
      var shouldStartPass = machineUpdateAdapters.Keys.Any(domain => !state.Maintenance.UpdateQueue.NextDiscoveryUtc.TryGetValue(domain, out var due) || due <= now)
        || state.Maintenance.UpdateQueue.Items.Any(item =>
        {
          if (item.RetryAfterUtc > now) return false;
          return MaintenanceUpdates.NeedsVerification(item)
            || (state.Maintenance.UpdateQueue.Automatic.GetValueOrDefault(item.Candidate.Domain) && MaintenanceUpdates.IsAutomaticInstallCandidate(item));
        });
      // When there are no adapters or nothing is due, recording null clears any earlier wait
      // reason.
      if (machineUpdateAdapters.Count == 0 || !shouldStartPass)
      {
        RecordMachineUpdateWait(null);
        return;
      }
      // The first matching condition supplies the reason. For example, when automatic checks are
      // disabled and a backup is also running, only the disabled message is recorded.
      var wait = store.HasActiveMaintenanceInstaller ? "Waiting for a committed installer"
        : !state.Maintenance.Policy.AutomaticChecksEnabled ? "Automatic maintenance checks are disabled"
        : UpdatePending ? "Waiting for the RENLAVO Backup application update"
        : ShutdownPending ? "Waiting for shutdown"
        : IsBusy ? "Waiting for active backup, restore or catalogue work"
        : EligibleBackupWaiting(state) ? "Waiting for queued backup work"
        : null;
      // The workload status is only refreshed when no earlier condition already applies.
      if (wait is null && RefreshMaintenanceWorkloadStatus() is { ShouldYield: true } busy)
        wait = busy.Reason;
      RecordMachineUpdateWait(wait);
      if (wait is not null)
      {
        return;
      }
      // Domains are taken in key order, and only the first due domain is discovered per pass, so
      // three due domains need three passes.
      foreach (var check in machineUpdateAdapters.OrderBy(static p => p.Key))
      {
        if (!state.Maintenance.UpdateQueue.NextDiscoveryUtc.TryGetValue(check.Key, out var due) || due <= now)
        {
          await DiscoverInstalledVersionsAsync(check.Key, token, check.Value);
          return;
        }
      }
      // Pending verifications are handled before any new download is started.
      if (state.Maintenance.UpdateQueue.Items
        .Where(i => MaintenanceUpdates.NeedsVerification(i) && (i.RetryAfterUtc is null || i.RetryAfterUtc <= now))
        .OrderBy(static i => i.StartedUtc).FirstOrDefault() is { } verify)
      {
        if (machineUpdateAdapters.TryGetValue(verify.Candidate.Domain, out var adapter))
          await VerifyMachineUpdateAsync(adapter, verify, token);
        return;
      }
      // The highest Importance wins, and ties go to the oldest CreatedUtc. For example, candidates
      // with importance 2 and 1 give the 2, and two candidates with importance 2 give the one
      // created first.
      var selected = state.Maintenance.UpdateQueue.Items
        .Where(i => state.Maintenance.UpdateQueue.Automatic.GetValueOrDefault(i.Candidate.Domain)
          && MaintenanceUpdates.IsAutomaticInstallCandidate(i)
          && (i.RetryAfterUtc is null || i.RetryAfterUtc <= now))
        .OrderByDescending(static i => i.Candidate.Importance).ThenBy(static i => i.CreatedUtc).FirstOrDefault();
      // A selected item whose domain has no adapter leads to no action in this pass.
      if (selected is not null && machineUpdateAdapters.TryGetValue(selected.Candidate.Domain, out var installer))
        await DownloadMaintenanceUpdateAsync(selected, installer, token);
    }
    finally { machineUpdatePass.Release(); }
  }

  async Task VerifyMachineUpdateAsync(IMaintenanceUpdateAdapter adapter, MaintenanceUpdateItem selected, CancellationToken token)
  {
    // The linked source combines the caller's token with a 45-second deadline of its own.
    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
    deadline.CancelAfter(TimeSpan.FromSeconds(45));
    try
    {
      var proof = await adapter.VerifyAsync(selected, deadline.Token);
      // A proof returned after the deadline fired is treated as a timeout and is not applied.
      deadline.Token.ThrowIfCancellationRequested();
      store.UpdateMaintenance(s => MaintenanceUpdates.ApplyVerification(s.Maintenance.UpdateQueue, proof, DateTimeOffset.UtcNow));
      MaintenanceChanged();
    }
    catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    catch (Exception exception) when (!(exception is OutOfMemoryException) && !(exception is StackOverflowException))
    {
      // An OperationCanceledException reaches this handler only when the caller's token is not
      // cancelled, which makes it the 45-second deadline.
      var message = exception is OperationCanceledException
        ? "Verification timed out; retrying after the current transaction closes"
        : Err(exception);
      store.UpdateMaintenance(s =>
      {
        // The item may have been removed from the queue since selection; in that case nothing is
        // recorded.
        if (s.Maintenance.UpdateQueue.Items.SingleOrDefault(i => i.Candidate.Id == selected.Candidate.Id) is not { } item) return;
        item.Detail = message;
        // The 15-minute backoff is honoured by the RetryAfterUtc filters in
        // RunMaintenanceUpdatesAsync.
        item.RetryAfterUtc = DateTimeOffset.UtcNow.AddMinutes(15);
      });
      MaintenanceChanged();
    }
  }


  /// <summary>
  /// Ties the bookkeeping for one discovery to a single maintenance domain.
  /// </summary>
  sealed class DomainDiscovery
  {
    public MaintenanceUpdateDomain domain;
    /// <summary>
    /// Overwrites any earlier entry, so the domain becomes due again 15 minutes from now.
    /// </summary>
    internal void ScheduleNextDiscovery(AppState state) => state.Maintenance.UpdateQueue.NextDiscoveryUtc[domain] = DateTimeOffset.UtcNow.AddMinutes(15);
    internal bool IsInDomain(MaintenanceUpdateItem item) => item.Candidate.Domain == domain;
    /// <summary>
    /// Passes the failure to DiscoveryFailed for the domain's queue state and adds a deferred
    /// journal entry naming the domain.
    /// </summary>
    internal void RecordFailure(AppState state)
    {
      MaintenanceUpdates.DiscoveryFailed(state.Maintenance.UpdateQueue, domain, DateTimeOffset.UtcNow);
      MaintenanceJournal.Add(state.Maintenance, MaintenanceJournalKind.Discovery, "Deferred", "Maintenance update discovery deferred",
        "The update catalogue could not be reviewed. Saved update findings were retained and the next attempt backs off.",
        "No update was downloaded or installed.", domain.ToString());
    }
  }

  /// <summary>
  /// Pairs a discovery report with the domain it covers.
  /// </summary>
  sealed class DiscoveryResult
  {
    public DomainDiscovery discovery;
    public MaintenanceUpdateDiscoveryReport report;
    internal void Record(AppState state)
    {
      // The queue is reconciled with the report first, and the journal entry then states whether
      // the report completed.
      MaintenanceUpdates.Reconcile(state.Maintenance.UpdateQueue, report, DateTimeOffset.UtcNow);
      MaintenanceJournal.Add(state.Maintenance, MaintenanceJournalKind.Discovery, report.Completed ? "Completed" : "Partial or unavailable",
        "Maintenance update catalogue reviewed", report.Completed ? "The trusted update adapter completed its catalogue review." :
        "Discovery was incomplete. Earlier findings were preserved and the next attempt backs off.", report.Scope, discovery.domain.ToString(), report.CollectedUtc);
    }
  }

  /// <summary>
  /// Polls every 3 seconds and cancels the preparation source when a yield condition appears. Those
  /// conditions are a pending app update, a pending shutdown, waiting backup work, or a workload
  /// that should yield. When consent is required, a false Automatic flag for the domain also
  /// cancels, including a missing entry, which GetValueOrDefault reads as false.
  /// </summary>
  async Task WatchMachineUpdatePreparationAsync(MaintenanceUpdateDomain domain, CancellationTokenSource preparation, CancellationToken token, bool requireConsent)
  {
    using var timer = new PeriodicTimer(TimeSpan.FromSeconds(3));
    while (await timer.WaitForNextTickAsync(token))
    {
      var state = store.Read();
      if (UpdatePending || ShutdownPending || EligibleBackupWaiting(state)
        || RefreshMaintenanceWorkloadStatus().ShouldYield
        || (requireConsent && state.Maintenance.UpdateQueue.Automatic.GetValueOrDefault(domain) is false))
      {
        preparation.Cancel();
        return;
      }
    }
  }

  /// <summary>
  /// While a committed installer is active, update work is restarted every 500 ms. Cancelling the
  /// token ends the loop through Task.Delay.
  /// </summary>
  async Task WaitForCommittedMachineUpdateAsync(CancellationToken token)
  {
    while (store.HasActiveMaintenanceInstaller)
    {
      StartMachineUpdates(token);
      await Task.Delay(500, token);
    }
  }

  public IDisposable HoldForBiosRestart() => HoldForBiosDeviceOperation(
      "RENLAVO Backup is busy. Finish the current operation, then choose Restart again.");

  /// <summary>
  /// Both gates are taken in a fixed order: queue admission first, then shutdown. operation.Wait(0)
  /// comes last in the condition, so the operation semaphore is only taken once every other check
  /// has passed, and nothing after it throws.
  /// </summary>
  IDisposable HoldForBiosDeviceOperation(string busyMessage)
  {
    lock (queueAdmissionGate)
    lock (shutdownGate)
    {
      if (UpdatePending || shutdownQueue is not null || shutdownLease is not null
        || initializingEnrollments.Count != 0 || store.HasActiveMaintenanceInstaller
        || !operation.Wait(0))
        throw new InvalidOperationException(busyMessage);
      biosRestartPending = true;
      return new BiosRestartLease(this);
    }
  }

  /// <summary>
  /// Builds a fingerprint of the physical drive and returns an empty string when the choice has no
  /// device identity. Disk fields are upper-cased so case differences don't change the hash, and
  /// fields are separated by NUL characters. The partition offset and size come from the single
  /// original partition when there is exactly one, and otherwise from the identity. The result is a
  /// lowercase hex SHA-256 of 64 characters.
  /// </summary>
  static string PhysicalUsbHash(BiosUsbChoice choice)
  {
    var target = choice.DeviceIdentity;
    if (target is null) return "";
    var partition = choice.OriginalPartitions.Count == 1 ? choice.OriginalPartitions[0] : null;
    var evidence = FormattableString.Invariant($"{target.DiskId.ToUpperInvariant()}\0{target.DiskPath.ToUpperInvariant()}\0{target.LayoutId.ToUpperInvariant()}\0{target.SizeBytes}\0{partition?.Offset ?? target.PartitionOffset}\0{partition?.Size ?? target.PartitionSize}");
    return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(evidence)));
  }

  public async Task<BiosUpdateAttempt?> PrepareSelectedBiosUsbAsync(MaintenanceBiosPackage package, BiosUsbChoice selected, bool eraseApproved, CancellationToken token = default)
  {
    // The semaphore is tried without waiting, so a second concurrent BIOS call fails instead of
    // queuing.
    if (!await biosWorkflow.WaitAsync(0, token)) throw new InvalidOperationException("A BIOS operation is already running.");
    try
    {
      RequireBiosOffer(package);
      if (store.Read().Maintenance.Suggestions.BiosAttempt?.Status == BiosUpdateStatus.AwaitingRestart)
        throw new InvalidOperationException("A BIOS restart is already pending.");
      var physicalHash = PhysicalUsbHash(selected);
      // When erasing, the format target must match exactly one listed choice: no match means it
      // was disconnected, and several mean it is ambiguous. Without erasing, the eligible drive's
      // volume is resolved against the physical hash taken before any change.
      if (eraseApproved)
      {
        var target = selected.FormatTarget;
        if (target is null || (await ListBiosUsbChoicesAsync(token)).Count(c => c.FormatTarget == target) != 1)
          throw new IOException("The selected USB drive or its partition changed. Select the drive again before erasing it.");
      }
      else
        await ResolveBiosUsbAsync((selected.EligibleDrive ?? throw new IOException("Reconnect the selected single-partition FAT32 USB drive.")).VolumeId,
          physicalHash, token);
      // The package is downloaded after the drive checks, and the drive is erased only after this
      // call returns.
      await DownloadBiosForUpdateAsync(package, token);
      var device = selected.EligibleDrive;
      if (eraseApproved)
      {
        var formatted = await FormatBiosUsbAsync(selected.FormatTarget, token, package);
        device = formatted.EligibleDrive;
        // Formatting changes the partition layout, so the hash is recomputed from the formatted
        // choice before preparation.
        physicalHash = PhysicalUsbHash(formatted);
      }
      return await PrepareBiosUsbAsync(package, device, token, physicalHash);
    }
    finally { biosWorkflow.Release(); }
  }

  /// <summary>
  /// Reuses the saved instruction receipt only when it matches both the package and the installed
  /// version; otherwise it starts from zeroed language masks. It then ORs in the language bits from
  /// a matching attempt. For example, a printed mask of 1 in the guide and 2 in the attempt gives
  /// 3.
  /// </summary>
  static BiosInstructionReceipt BiosGuideFor(MaintenanceSuggestionState suggestions,
    MaintenanceBiosPackage package, string installedVersion)
  {
    var guide = suggestions.BiosInstructions;
    if (guide?.Package != package || guide.InstalledVersion != installedVersion)
      guide = new(package, installedVersion, 0, 0);
    var attempt = suggestions.BiosAttempt;
    if (attempt?.Package != package || attempt.PreviousVersion != installedVersion) return guide;
    return guide with
    {
      PrintedGuideLanguages = (byte)(guide.PrintedGuideLanguages | attempt.PrintedGuideLanguages),
      EmailedGuideLanguages = (byte)(guide.EmailedGuideLanguages | attempt.EmailedGuideLanguages),
    };
  }

  public void MarkBiosInstructions(MaintenanceBiosPackage package, string installedVersion, bool printed, string language)
  {
    // A printed guide sets the language bit in the printed mask, and anything else sets it in the
    // emailed mask. Bits are only ever added.
    var bit = BiosUpdateAttempt.LanguageBit(language);
    store.UpdateMaintenance(s =>
    {
      var basis = BiosGuideFor(s.Maintenance.Suggestions, package, installedVersion);
      s.Maintenance.Suggestions.BiosInstructions = basis with
      {
        PrintedGuideLanguages = (byte)(basis.PrintedGuideLanguages | (printed ? bit : 0)),
        EmailedGuideLanguages = (byte)(basis.EmailedGuideLanguages | (printed ? 0 : bit)),
      };
    });
    MaintenanceChanged();
  }

  public void MarkBiosRestartAccepted(Guid id)
  {
    var attempt = RequireAttempt(id, BiosUpdateStatus.AwaitingRestart);
    // Accepting twice leaves the attempt unchanged after the first acceptance.
    if (!attempt.RestartAccepted) ChangeBiosAttempt(attempt, attempt with { RestartAccepted = true });
  }

  public bool IsCloudConnectionInUse(string id) { lock (cloudConnectionGate) return cloudConnectionUsers.ContainsKey(id); }

  IDisposable UseJobCloudConnection(string id, out BackupJob job)
  {
    lock (cloudConnectionGate)
    {
      job = Job(id);
      // The job lookup and the use count happen under the same lock as the connection checks that
      // manage connections.
      return UseCloudConnectionsLocked([job.CloudConnectionId]);
    }
  }

  IDisposable UseSearchCloudConnections(string? jobId, out AppState state)
  {
    lock (cloudConnectionGate)
    {
      state = store.Read();
      // A null jobId counts the connections of every job.
      return UseCloudConnectionsLocked(state.Jobs.Where(j => jobId is null || j.Id == jobId).Select(j => j.CloudConnectionId));
    }
  }

  IDisposable UseCloudConnection(string id) { lock (cloudConnectionGate) return UseCloudConnectionsLocked([id]); }

  IDisposable UseCloudConnectionsLocked(IEnumerable<string> connectionIds)
  {
    // Empty ids are not counted, and duplicates collapse, so ["a", "", "a", "b"] adds one use each
    // to a and b.
    var ids = connectionIds.Where(id => id.Length > 0).Distinct().ToArray();
    foreach (var id in ids) cloudConnectionUsers[id] = cloudConnectionUsers.GetValueOrDefault(id) + 1;
    return new CloudConnectionUse(this, ids);
  }

  void CheckConnectionManagementAvailable()
  {
    if (UpdatePending) throw new InvalidOperationException("The update is waiting for active operations to finish.");
    if (ShutdownPending) throw new InvalidOperationException("Cancel the shutdown countdown before changing connections.");
  }

  public void SetCloudDashboardVisibility(string provider, bool visible)
  {
    CloudProviders.Get(provider);
    lock (cloudConnectionGate)
    store.Update(s =>
    {
      // Hiding is refused while any enabled connection of this provider has a saved password.
      if (!visible && s.CloudConnections.Any(c => c.Provider == provider && c.Enabled && !string.IsNullOrEmpty(c.ProtectedConfigPassword)))
        throw new InvalidOperationException("Disable this service before hiding it from Dashboard.");
      // Removing before adding keeps at most one entry per provider.
      s.Settings.HiddenCloudProviders.RemoveAll(p => p == provider);
      if (!visible) s.Settings.HiddenCloudProviders.Add(provider);
    });
    Changed?.Invoke();
  }

  public void SetCloudConnectionEnabled(string id, bool enabled)
  {
    lock (cloudConnectionGate)
    {
      CheckConnectionManagementAvailable();
      // Any entry in cloudConnectionUsers means the connection is in use.
      if (cloudConnectionUsers.ContainsKey(id))
        throw new InvalidOperationException("Job pending. This connection is in use; wait for its operation to finish.");
      if (cloud is null) throw new IOException("Cloud storage is not configured.");
      // Enabling requires a connection with a nonempty protected password; disabling has no such
      // check.
      if (enabled && !store.Read().CloudConnections.Any(c => c.Id == id && c.ProtectedConfigPassword.Length > 0))
        throw new InvalidOperationException("Connect this service before enabling it.");
      cloud.SetEnabled(id, enabled);
    }
    Changed?.Invoke();
  }

  public async Task ReplaceCloudConnectionAsync(string previousId, CloudConnection connected, CancellationToken token)
  {
    // Each round either rewrites state under the lock or captures the release task and waits
    // outside the lock, then checks again.
    while (true)
    {
      token.ThrowIfCancellationRequested();
      Task released;
      lock (cloudConnectionGate)
      {
        CheckConnectionManagementAvailable();
        if (!cloudConnectionUsers.ContainsKey(previousId) && !cloudConnectionUsers.ContainsKey(connected.Id))
        {
          store.Update(s =>
          {
            // Single throws when the previous connection is missing.
            var old = s.CloudConnections.Single(c => c.Id == previousId);
            // The replacement needs a new id not already stored, must be enabled, and must be for
            // the same provider.
            if (previousId == connected.Id || !connected.Enabled || old.Provider != connected.Provider
              || s.CloudConnections.Any(c => c.Id == connected.Id))
              throw new InvalidOperationException("Reconnect using a new enabled account connection for the same provider.");
            foreach (var job in s.Jobs.Where(j => j.CloudConnectionId == previousId))
            { job.CloudConnectionId = connected.Id; job.Destination.DriveLabel = connected.Name; job.RetryAfter = null; }
            s.CloudConnections.Remove(old);
            // The stored replacement keeps the old connection's enabled state rather than its own.
            s.CloudConnections.Add(connected with { Enabled = old.Enabled });
          });
          break;
        }
        // The release task is captured while still holding the lock, before waiting.
        released = cloudConnectionsReleased.Task;
      }
      // WaitAsync lets the caller's token end the wait without completing the task.
      await released.WaitAsync(token);
    }
    Changed?.Invoke();
  }

  static void ValidateCloudSources(IEnumerable<string> sources)
  {
    foreach (var source in sources) PathSafety.ValidateSource(source);
  }

  public async Task<BackupJob> AddCloudJobAsync(string name, IEnumerable<string> sourcePaths,
    string connectionId, string folder, string password,
    int intervalMinutes, long maximumFileBytes, long maximumSnapshotBytes, bool useVss,
    IEnumerable<string> excludes, CancellationToken token, BackupSchedule? schedule = null,
    bool runImmediately = true, long maximumStorageBytes = 0,
    RetentionPolicy? retention = null, string storageBudgetMode = "fixed",
    SecondaryFrequency? secondaryFrequency = null)
  {
    if (cloud is null) throw new IOException("Cloud storage is not configured.");
    if (storageBudgetMode != "fixed") throw new ArgumentException("Cloud jobs require a fixed storage limit.");
    // Unlike the BIOS paths, this waits for the operation semaphore, so job creation queues behind
    // running work. activeCancellation exposes the linked source while setup runs.
    await operation.WaitAsync(token);
    using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
    activeCancellation = linked;
    // Starts as null so the finally disposes the connection use only if it was taken.
    IDisposable? connectionUse = null;
    try
    {
      // Counting the connection for the whole setup makes disabling or replacing it fail or wait
      // until setup ends.
      connectionUse = UseCloudConnection(connectionId);
      Changed?.Invoke();
      // The name must be non-blank and at most 80 characters, and the password at least 12
      // characters.
      if (string.IsNullOrWhiteSpace(name) || name.Length > 80 || password.Length < 12)
        throw new ArgumentException("Enter a job name and a recovery password of at least 12 characters.");
      ValidateSelection(intervalMinutes, maximumFileBytes, maximumSnapshotBytes);
      schedule?.Validate();
      retention?.Validate();
      secondaryFrequency?.ValidateFor(schedule, maximumFileBytes);
      if (maximumStorageBytes < 0) throw new ArgumentException("Choose a nonnegative storage limit.");
      // Full paths are de-duplicated ignoring case, so C:\Data and c:\DATA become one source.
      var sources = sourcePaths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
      if (sources.Length == 0) throw new ArgumentException("Select at least one source file or folder.");
      ValidateCloudSources(sources);
      var connection = store.Read().CloudConnections.SingleOrDefault(c => c.Id == connectionId && c.Enabled)
        ?? throw new ArgumentException("Choose an enabled cloud connection.");
      folder = CloudService.ValidateFolder(folder);
      // NextRunUtc is null with no schedule and now for DriveAvailable. It is also now when
      // runImmediately is set and the mode is not Manual; otherwise it is the schedule's next time
      // after now.
      var job = new BackupJob
      {
        Name = name.Trim(),
        Sources = sources.Select(volumes.Capture).ToList(),
        CloudConnectionId = connectionId,
        Icon = "cloud",
        DetectedIcon = "cloud",
        CloudFolder = folder,
        Destination = new BoundPath { DriveLabel = connection.Name },
        ProtectedPassword = SecretProtection.Protect(password),
        IntervalMinutes = intervalMinutes,
        MaximumFileBytes = maximumFileBytes,
        MaximumSnapshotBytes = maximumSnapshotBytes,
        MaximumStorageBytes = maximumStorageBytes,
        SecondaryFrequency = SecondaryFrequency.Normalize(secondaryFrequency ?? new SecondaryFrequency(),
          schedule, intervalMinutes),
        Schedule = schedule,
        Retention = retention ?? new RetentionPolicy(),
        NextRunUtc = schedule is null ? null : schedule.Mode == "DriveAvailable"
          ? DateTimeOffset.UtcNow
          : runImmediately && schedule.Mode != "Manual"
          ? DateTimeOffset.UtcNow : schedule.NextAfter(DateTimeOffset.UtcNow),
        UseVss = useVss,
        Excludes = excludes.Where(x => !string.IsNullOrWhiteSpace(x)).ToList(),
        Detail = "Encrypted cloud repository ready. First backup is due."
      };
      using var _ = ReserveEnrollment(job);
      // The folder is created, under the name EnsureNewFolderAsync implies is new, before the
      // repository is initialised in it.
      await cloud.EnsureNewFolderAsync(connectionId, folder, linked.Token);
      var repository = CloudService.Repository(job);
      // Initialises the repository with version 2, and RequireSuccess stops setup when the command
      // fails.
      ResticClient.RequireSuccess(await restic.RunAsync(job, repository, store.Read().Settings,
        ["init", "--repository-version", "2"], linked.Token));
      job.RepositoryId = await ReadRepositoryId(job, repository, store.Read().Settings, linked.Token);
      // The job is saved only after initialisation and the repository id read succeed, so an
      // earlier failure leaves no stored job.
      store.Update(s => s.Jobs.Add(job));
      store.Record(job.Id, job.Name, "Setup", "Ready", "Encrypted cloud repository created; source data stays local until the first backup.");
      Changed?.Invoke();
      return job;
    }
    finally { connectionUse?.Dispose(); activeCancellation = null; operation.Release(); Changed?.Invoke(); }
  }
}
