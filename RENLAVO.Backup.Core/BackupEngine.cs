/*
 * Runs the engine's automatic application update bookkeeping, its BIOS update workflow and its
 * wait-for-idle handling, keeping durable state in the shared StateStore and coordinating work
 * through locks and single-slot semaphores. Automatic updates get a retry time that is reserved
 * before each attempt and pushed back after a failure, and an update hold is admitted only when no
 * foreground work could be affected. A BIOS update runs in this order: check the stored offer,
 * download and verify the archive, erase and verify a USB drive, copy the capsule, then record an
 * attempt whose status changes are compare-and-set. Before every BIOS step the offer, the hardware
 * and the downloaded capsule are checked again.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace RENLAVO.Backup.Core;

public sealed partial class BackupEngine
{
    MaintenanceBiosDownloads? biosDownloads;
    IMaintenanceVendorContent? biosMetadata;
    readonly StateStore store;
    readonly ResticClient restic;
    readonly IVolumeResolver volumes;
    readonly IComputerActivity computer;
    readonly IChannelPublisher publisher;
    readonly CloudService? cloud;
    readonly SemaphoreSlim biosWorkflow = new(1, 1);
    IBiosUpdatePlatform biosPlatform = new WindowsBiosUpdatePlatform();
    /// <summary>
    /// Single-slot gate for the main operation: HoldForAutomaticUpdateAsync takes it without
    /// waiting, and IsBusy reports busy while it is held.
    /// </summary>
    readonly SemaphoreSlim operation = new(1, 1);
    readonly ConcurrentDictionary<string, string> observedTriggerDrives = new();
    /// <summary>
    /// Guards writes to updatePending. HoldForAutomaticUpdateAsync takes it before shutdownGate, so
    /// any path holding both must use that same order to avoid deadlock.
    /// </summary>
    readonly object queueAdmissionGate = new();
    readonly object maintenanceSetupJournalGate = new();
    readonly object installedVersionRefreshGate = new();
    Task? installedVersionRefresh;
    Task? scheduledMachineUpdates;
    readonly SemaphoreSlim machineUpdatePass = new(1, 1);
    CancellationTokenSource? machineUpdatePreparation;
    IReadOnlyDictionary<MaintenanceUpdateDomain, IMaintenanceUpdateAdapter> machineUpdateAdapters = new Dictionary<MaintenanceUpdateDomain, IMaintenanceUpdateAdapter>();
    MaintenanceUpdateDomain? machineUpdatePreparingDomain;
    bool machineUpdatePreparationNeedsConsent;
    readonly object machineCapabilityGate = new();
    DateTimeOffset nextMachineCapabilityRefresh;
    string? machineUpdateWaitingReason;
    /// <summary>
    /// Volatile because the UpdatePending getter reads it without taking queueAdmissionGate.
    /// </summary>
    volatile bool updatePending;
    volatile bool biosRestartPending;
    readonly SemaphoreSlim biosProofGate = new(1, 1);
    UsbProof? lastBiosProof;
    readonly object cloudConnectionGate = new();
    readonly Dictionary<string, int> cloudConnectionUsers = new();
    /// <summary>
    /// RunContinuationsAsynchronously keeps waiters' continuations from running inline on the
    /// thread that completes it.
    /// </summary>
    TaskCompletionSource cloudConnectionsReleased = new(TaskCreationOptions.RunContinuationsAsynchronously);
    CancellationTokenSource? activeCancellation;
    readonly object progressGate = new();
    DateTimeOffset lastSystemAlert;
    const string MaintenanceSetupSource = "RENLAVO Backup first-launch administrator setup";
    string? activeJobId;
    BackupCheckpoint? activeCheckpoint;
    JobRunProgress? activeProgress;
    bool discardCheckpoint;
    public const int MaximumJobs = int.MaxValue;
    DateTimeOffset maintenanceAssessmentRetry;
    DateTimeOffset? lastQuietMaintenanceAssessment;
    int? lastMaintenanceInputs;
    int? lastOptionalMaintenanceInputs;
    bool quietMaintenanceRefreshNeeded;
    int maintenanceWorkspaceCursor;
    IMaintenanceSuggestionProvider? maintenanceSuggestions;
    CancellationTokenSource? maintenanceCancellation;
    string? activeMaintenanceId;
    IMaintenanceDiagnostics? maintenanceDiagnostics;
    IMaintenanceStartup? maintenanceStartup;
    IMaintenanceWorkload? maintenanceWorkload;
    bool maintenanceConfigured;
    Task? scheduledMaintenance;
    const int MaintenanceSampleFiles = 8;
    const int MaintenanceSampleNodes = 4096;
    const int MaintenanceSampleDirectories = 64;
    const long MaintenanceSampleBytes = 33554432L;
    const long MaintenanceSampleFileBytes = 8388608L;
    const string MaintenanceOwnerFile = ".dd-maintenance-owner";
    const int MaintenanceCleanupScanLimit = 32;
    const int MaintenanceCleanupWorkspaceLimit = 8;
    const int MaintenanceCleanupFileLimit = 64;
    const long MaintenanceCleanupByteLimit = 67108864L;
    int maintenanceCleanupCursor;
    int recordedMaintenanceTestSession;
    CancellationTokenSource? catalogCancellation;
    bool foregroundWaiting;
    ShutdownQueue? shutdownQueue;
    IDisposable? shutdownLease;
    ShutdownCountdown? shutdownCountdown;
    bool activeBackupAttempt;
    bool activeBackupManual;
    readonly List<BackupJob> initializingEnrollments = new();
    readonly Dictionary<string, PreparedDeletion> deletionPlans = new();
    readonly SemaphoreSlim maintenancePass = new(1, 1);
    readonly SemaphoreSlim maintenanceAssessment = new(1, 1);
    public RestoreCatalog RestoreCatalog { get; }
    /// <summary>
    /// Clears the retry time only when switching from off to on, so the next
    /// TryBeginAutomaticApplicationUpdateAttempt is accepted at once; enabling an already enabled
    /// setting keeps any pending backoff.
    /// </summary>
    public void SetAutomaticApplicationUpdates(bool enabled)
    {
        store.Update(state =>
        {
            if (enabled && !state.Settings.AutomaticallyUpdateApplication)
                state.Settings.NextAutomaticApplicationUpdateAttemptUtc = null;
            state.Settings.AutomaticallyUpdateApplication = enabled;
        });
        MaintenanceChanged();
    }

    /// <summary>
    /// The check and the reservation happen in one update delegate. A null retry time passes,
    /// because the lifted comparison null &gt; now is false. Example: an attempt accepted at 10:00
    /// reserves 10:15, so a call at 10:05 is refused and one at 10:15 is accepted.
    /// </summary>
    public bool TryBeginAutomaticApplicationUpdateAttempt(DateTimeOffset now)
    {
        var accepted = false;
        store.Update(state =>
        {
            if (
                !state.Settings.AutomaticallyUpdateApplication
                || state.Settings.NextAutomaticApplicationUpdateAttemptUtc > now
            )
                return;
            state.Settings.NextAutomaticApplicationUpdateAttemptUtc = now.AddMinutes(15);
            accepted = true;
        });
        return accepted;
    }

    /// <summary>
    /// Replaces the 15-minute reservation with a 24-hour backoff and journals the failure. The text
    /// is cut to 512 characters and control characters become spaces, so "a\r\nb" is journaled as
    /// "a  b".
    /// </summary>
    public void RecordAutomaticApplicationUpdateFailure(
        DateTimeOffset now,
        string failure = "The signed application update did not complete."
    )
    {
        store.UpdateMaintenance(state =>
        {
            state.Settings.NextAutomaticApplicationUpdateAttemptUtc = now.AddHours(24);
            MaintenanceJournal.Add(
                state.Maintenance,
                MaintenanceJournalKind.Preparation,
                "Deferred",
                "Automatic RENLAVO Backup update did not complete",
                new string(
                    failure
                        .Take(512)
                        .Select(c => char.IsControl(c) ? ' ' : c)
                        .ToArray()
                ),
                "Automatic RENLAVO Backup self-update only. Another attempt waits for the durable retry time; no third-party update was requested.",
                "RENLAVO Backup",
                null,
                "",
                "",
                ""
            );
        });
    }

    public MaintenanceWorkloadStatus ObserveAutomaticApplicationUpdateWorkload() =>
        RefreshMaintenanceWorkloadStatus();

    /// <summary>Refuses activity unless no operation, shutdown, or pass can receive updater work.</summary>
    public Task<IDisposable> HoldForAutomaticUpdateAsync(CancellationToken token)
    {
        // Checks cancellation before either lock is taken.
        token.ThrowIfCancellationRequested();
        lock (queueAdmissionGate)
        {
            lock (shutdownGate)
            {
                // Any open shutdown, active installer, disabled setting, waiting eligible backup
                // or pending update refuses the hold. The non-blocking operation.Wait(0) comes
                // last, so the slot is taken only after every other check passed and a refusal
                // never leaves it held.
                if (
                    UpdatePending
                    || shutdownQueue is not null
                    || shutdownLease is not null
                    || store.HasActiveMaintenanceInstaller
                    || !store.Read().Settings.AutomaticallyUpdateApplication
                    || EligibleBackupWaiting(store.Read())
                    || !operation.Wait(0, token)
                )
                    throw new OperationCanceledException(
                        "Automatic application updating deferred to foreground work.",
                        token
                    );
                // Set while both locks are still held, so the flag and the taken slot change
                // together for other holders of these locks.
                updatePending = true;
            }
        }
        try
        {
            YieldCatalog();
            YieldMaintenance();
        }
        catch
        {
            // If yielding catalog or maintenance work fails, the flag and the slot are undone so
            // the engine is not left looking busy.
            updatePending = false;
            operation.Release();
            throw;
        }
        // The caller owns the returned lease over the operation slot.
        return Task.FromResult<IDisposable>(new UpdateLease(operation));
    }

    /// <summary>
    /// A null platform restores the default Windows platform. With no metadata source, each
    /// download creates its own and disposes it afterwards.
    /// </summary>
    public void ConfigureBiosDownloads(
        MaintenanceBiosDownloads downloads,
        IBiosUpdatePlatform? platform = null,
        IMaintenanceVendorContent? metadata = null
    )
    {
        biosDownloads = downloads;
        biosPlatform = platform ?? new WindowsBiosUpdatePlatform();
        biosMetadata = metadata;
    }

    /// <summary>
    /// Validate throws for a malformed package. After that, the package must still match the stored
    /// offer, or the caller must check for updates again.
    /// </summary>
    void RequireBiosOffer(MaintenanceBiosPackage package)
    {
        MaintenanceBiosDownloads.Validate(package);
        if (!HasCurrentBiosOffer(store.Read(), package))
            throw new InvalidOperationException(
                "Check for BIOS updates again. The selected release or motherboard information has changed."
            );
    }

    /// <summary>
    /// Accepts the package only if it validates and equals the download on the verified BIOS
    /// suggestion, observed between 37 days ago and 5 minutes ahead, for the BIOS version
    /// diagnostics still report, on matching hardware. Example: a suggestion observed 40 days ago
    /// fails, and so does any suggestion after the installed version changes.
    /// </summary>
    public static bool HasCurrentBiosOffer(AppState state, MaintenanceBiosPackage package)
    {
        try
        {
            MaintenanceBiosDownloads.Validate(package);
        }
        catch (InvalidDataException)
        {
            return false;
        }
        var suggestion = MaintenanceSystemHealth
            .OwnedSuggestions(state.Maintenance.Suggestions)
            .FirstOrDefault(s => s.Type == MaintenanceSuggestionType.BiosFirmware);
        var now = DateTimeOffset.UtcNow;
        return suggestion is not null
            && suggestion.ApplicabilityVerified
            && suggestion.BiosDownload == package
            && suggestion.ObservedUtc >= now.AddDays(-37)
            && suggestion.ObservedUtc <= now.AddMinutes(5)
            && suggestion.InstalledVersion == state.Maintenance.Diagnostics?.Bios.Version
            && MaintenanceBiosDownloads.MatchesHardware(state.Maintenance.Diagnostics, package);
    }

    /// <summary>
    /// Versions are compared ordinally, character by character. Example: "1720" against installed
    /// "1663" differs first at '7' versus '6', so it is accepted. An equal version gives 0 and is
    /// refused.
    /// </summary>
    static void RequireEligibleHardware(BiosHardwareSnapshot hardware, MaintenanceBiosPackage package)
    {
        if (
            !hardware.MatchesBoard(package)
            || string.CompareOrdinal(package.Version, hardware.Version) <= 0
        )
            throw new InvalidOperationException(
                "This BIOS release is not a newer update for the installed motherboard."
            );
    }

    /// <summary>
    /// Replaces any record for the same package and keeps the newest 8. Example: a ninth record
    /// removes index 0, the oldest.
    /// </summary>
    void SaveBiosDownload(MaintenanceBiosDownload result)
    {
        store.UpdateMaintenance(s =>
        {
            var values = s.Maintenance.Suggestions.BiosDownloads;
            values.RemoveAll(d => d.Package == result.Package);
            values.Add(result);
            if (values.Count > 8)
                values.RemoveRange(0, values.Count - 8);
        });
        MaintenanceChanged();
    }

    /// <summary>
    /// Checks the offer and the live hardware, then confirms that the vendor page still lists this
    /// exact package as current. It records a Downloading entry, downloads, re-reads the capsule,
    /// and stores the result marked UserConfirmed.
    /// </summary>
    internal async Task DownloadBiosForUpdateAsync(
        MaintenanceBiosPackage package,
        CancellationToken token = default
    )
    {
        var downloader =
            biosDownloads ?? throw new InvalidOperationException("BIOS downloads are unavailable in this session.");
        RequireBiosOffer(package);
        var hardware = await biosPlatform.ReadHardwareAsync(token);
        RequireEligibleHardware(hardware, package);
        // Created only when no metadata source is configured, and disposed in the finally block.
        var ownedMetadata = biosMetadata is null ? new MaintenanceVendorContent(null, 1048576) : null;
        try
        {
            var current = MaintenanceBiosDownloads.ParseAsus(
                await (biosMetadata ?? ownedMetadata!).ReadAsync(
                    "https://www.asus.com/supportonly/proart%20z690-creator%20wifi/helpdesk_bios/",
                    token
                ),
                hardware.Version,
                DateTimeOffset.UtcNow
            );
            // The vendor page is parsed against the installed version. Any difference from the
            // requested package stops the download before anything is written.
            if (current != package)
                throw new IOException(
                    "ASUS no longer lists this exact BIOS package as its current stable release. Check for updates again."
                );
            // Kept so that the final record carries the attempt's start time rather than its end.
            var started = DateTimeOffset.UtcNow;
            SaveBiosDownload(
                new MaintenanceBiosDownload
                {
                    Package = package,
                    Status = MaintenanceBiosDownloadStatus.Downloading,
                    AttemptedUtc = started,
                    Detail = "Downloading the selected ASUS BIOS archive.",
                }
            );
            try
            {
                var saved = await downloader.DownloadAsync(store.DirectoryPath, package, token);
                // Checked after the download so a cancelled run is not stored as confirmed.
                token.ThrowIfCancellationRequested();
                await BiosUsbPreparation.ReadCapsuleAsync(store.DirectoryPath, package, token);
                // UserConfirmed together with a Ready status is what FormatBiosUsbAsync requires.
                SaveBiosDownload(saved with { AttemptedUtc = started, UserConfirmed = true });
            }
            catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or HttpRequestException or OperationCanceledException)
            {
                // Only these exception types replace the Downloading record with Cancelled or
                // Failed. Any other exception propagates with the Downloading record left as it
                // is.
                SaveBiosDownload(
                    new MaintenanceBiosDownload
                    {
                        Package = package,
                        Status = error is OperationCanceledException
                            ? MaintenanceBiosDownloadStatus.Cancelled
                            : MaintenanceBiosDownloadStatus.Failed,
                        AttemptedUtc = started,
                        Detail = error is OperationCanceledException
                            ? "BIOS preparation was interrupted."
                            : "Could not download or verify the selected BIOS archive.",
                    }
                );
                throw;
            }
        }
        finally
        {
            (ownedMetadata as IDisposable)?.Dispose();
        }
    }

    public Task<IReadOnlyList<BiosUsbDrive>> ListBiosUsbDrivesAsync(
        CancellationToken token = default
    ) => biosPlatform.ListUsbDrivesAsync(token);

    /// <summary>
    /// If any choice reports a device identity, choices without one lose their eligible drive.
    /// Choices on a volume used by a job source, the state directory or the application directory
    /// are also made ineligible.
    /// </summary>
    public async Task<IReadOnlyList<BiosUsbChoice>> ListBiosUsbChoicesAsync(
        CancellationToken token = default
    )
    {
        var choices = await biosPlatform.ListUsbChoicesAsync(token);
        var identified = choices.Any(c => c.DeviceIdentity is not null);
        var protectedVolumes = store
            .Read()
            .Jobs.SelectMany(job => job.Sources)
            .Select(source => source.VolumeId)
            .Where(BiosUsbDrive.ValidVolume)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        try
        {
            protectedVolumes.Add(volumes.Capture(store.DirectoryPath).VolumeId);
            protectedVolumes.Add(volumes.Capture(AppContext.BaseDirectory).VolumeId);
        }
        catch (Exception error)when(error is IOException or UnauthorizedAccessException or ArgumentException or System.ComponentModel.Win32Exception)
        {
            // If the state or application volume cannot be identified, every choice is returned
            // ineligible.
            return choices.Select(c => c with { EligibleDrive = null }).ToArray();
        }
        return choices.Select(c =>
            (c.DeviceIdentity is not null || !identified)
            && c.EligibleDrive is not null
            && !protectedVolumes.Contains(c.EligibleDrive.VolumeId)
                ? c
                : c with { EligibleDrive = null }
        ).ToArray();
    }

    /// <summary>
    /// Requires the offered package, matching expectedPackage when one is given, to have a
    /// confirmed Ready download. Before erasing, it rechecks the offer, the hardware, the capsule
    /// and that the selected target is still listed exactly once.
    /// </summary>
    internal async Task<BiosUsbChoice> FormatBiosUsbAsync(
        BiosUsbFormatTarget selected,
        CancellationToken token = default,
        MaintenanceBiosPackage? expectedPackage = null
    )
    {
        using var lease = HoldForBiosDeviceOperation(
            "RENLAVO Backup is busy. Finish the current operation before erasing the USB drive."
        );
        var suggestions = store.Read().Maintenance.Suggestions;
        var package = MaintenanceSystemHealth
            .OwnedSuggestions(suggestions)
            .FirstOrDefault(s => s.Type == MaintenanceSuggestionType.BiosFirmware)
            ?.BiosDownload;
        if (
            package is null
            || (
                expectedPackage is not null && package != expectedPackage
            )
            || !suggestions.BiosDownloads.Any(d =>
                d.Package == package
                && d.UserConfirmed
                && d.Status == MaintenanceBiosDownloadStatus.Ready
            )
        )
            throw new InvalidOperationException(
                "Download and verify the BIOS archive before preparing a USB drive."
            );
        RequireBiosOffer(package);
        var hardware = await biosPlatform.ReadHardwareAsync(token);
        RequireEligibleHardware(hardware, package);
        await BiosUsbPreparation.ReadCapsuleAsync(store.DirectoryPath, package, token);
        if (
            (await ListBiosUsbChoicesAsync(token)).Count(c => c.FormatTarget == selected) != 1
            || selected is null
        )
            throw new IOException(
                "The selected USB drive or its partition changed. Select the drive again before erasing it."
            );
        // Rechecked after the awaited listing, right before the irreversible erase.
        RequireBiosOffer(package);
        token.ThrowIfCancellationRequested();
        // The format call gets no token, so cancellation is checked just before it starts.
        await biosPlatform.FormatUsbAsync(selected);
        // Polls up to 12 listings with one-second pauses between them, about 11 seconds of
        // waiting. It uses CancellationToken.None so verification is not abandoned once the disk
        // has been erased.
        for (var attempt = 0; attempt < 12; attempt++)
        {
            var current = await biosPlatform.ListUsbChoicesAsync(CancellationToken.None);
            var matches = current
                .Where(c => MatchesFormattedUsb(c, selected))
                .ToArray();
            if (matches.Length == 1 && matches[0].EligibleDrive is { } drive)
            {
                // Only a single match with an eligible drive is accepted, and only after a write
                // test succeeds on its root.
                await BiosUsbPreparation.VerifyWritableAsync(biosPlatform.VolumeRoot(drive));
                return matches[0];
            }
            if (attempt < 11)
                await Task.Delay(TimeSpan.FromSeconds(1));
        }
        throw new IOException(
            "Formatting finished, but Windows could not verify a healthy FAT32 volume on the selected USB disk. Refresh the drive list."
        );
    }

    /// <summary>
    /// Disk id, path and size must match, and the serial must match when one was recorded. The
    /// partition size, taken from the single original partition or else the identity, must equal
    /// the planned size.
    /// </summary>
    internal static bool MatchesFormattedUsb(
        BiosUsbChoice candidate,
        BiosUsbFormatTarget selected
    )
    {
        var identity = candidate.DeviceIdentity;
        if (
            identity is null
            || !identity.DiskId.Equals(selected.DiskId, StringComparison.OrdinalIgnoreCase)
            || !identity.DiskPath.Equals(selected.DiskPath, StringComparison.OrdinalIgnoreCase)
            || identity.SizeBytes != selected.SizeBytes
            || (
                selected.DeviceSerial.Length > 0
                && !selected.DeviceSerial.Equals(candidate.ObservedSerial, StringComparison.OrdinalIgnoreCase)
            )
        )
            return false;
        var partition = candidate.OriginalPartitions.Count == 1
            ? candidate.OriginalPartitions[0]
            : null;
        // With a layout fingerprint, the offset must also match, with exactly one partition
        // labelled DD_BIOS. Example: two original partitions make the partition null, so a
        // recorded offset no longer matches.
        if (
            (partition?.Size ?? identity.PartitionSize) != selected.PlannedSizeBytes
            || (
                selected.LayoutFingerprint.Length > 0
                && (
                    partition?.Offset != selected.PartitionOffset
                    || candidate.Partitions != 1
                    || candidate.Label != "DD_BIOS"
                )
            )
        )
            return false;
        return true;
    }

    /// <summary>
    /// Exactly one eligible drive must carry the volume id. A non-empty identityHash must also
    /// match its physical hash, while an empty one skips that check.
    /// </summary>
    async Task<BiosUsbChoice> ResolveBiosUsbAsync(
        string volumeId,
        string identityHash,
        CancellationToken token
    )
    {
        var exact = (
            await biosPlatform.ListUsbChoicesAsync(token)
        ).Where(d =>
            d.EligibleDrive is { } drive
            && BiosUsbDrive.ValidVolume(drive.VolumeId)
            && string.Equals(drive.VolumeId, volumeId, StringComparison.OrdinalIgnoreCase)
        ).ToArray();
        if (
            exact.Length != 1
            || (
                identityHash.Length != 0
                && PhysicalUsbHash(exact[0]) != identityHash
            )
        )
            throw new IOException(
                "Reconnect the selected single-partition FAT32 USB drive."
            );
        return exact[0];
    }

    /// <summary>
    /// Refuses while a restart is pending or no Ready download exists. It reads the capsule,
    /// resolves the drive, copies the capsule, and stores a UsbPrepared attempt that replaces any
    /// earlier one.
    /// </summary>
    internal async Task<BiosUpdateAttempt> PrepareBiosUsbAsync(
        MaintenanceBiosPackage package,
        BiosUsbDrive selected,
        CancellationToken token = default,
        string identityHash = ""
    )
    {
        RequireBiosOffer(package);
        var service = store.Read().Maintenance.Suggestions;
        if (service.BiosAttempt?.Status == BiosUpdateStatus.AwaitingRestart)
            throw new InvalidOperationException("A BIOS restart is already pending.");
        if (!service.BiosDownloads.Any(d =>
                d.Package == package && d.Status == MaintenanceBiosDownloadStatus.Ready
            ))
            throw new InvalidOperationException(
                "Download and verify the BIOS archive before preparing a USB drive."
            );
        var hardware = await biosPlatform.ReadHardwareAsync(token);
        RequireEligibleHardware(hardware, package);
        var bytes = await BiosUsbPreparation.ReadCapsuleAsync(
            store.DirectoryPath,
            package,
            token
        );
        var choice = await ResolveBiosUsbAsync(selected.VolumeId, identityHash, token);
        var digest = await BiosUsbPreparation.CopyAsync(
            biosPlatform.VolumeRoot(choice.EligibleDrive!),
            package,
            bytes,
            token
        );
        // The digest returned by the copy and the resolved drive's physical hash are recorded for
        // later steps. PreviousVersion and BootId come from the hardware read above.
        var attempt = new BiosUpdateAttempt
        {
            Id = Guid.NewGuid(),
            Package = package,
            PreviousVersion = hardware.Version,
            UsbVolumeId = selected.VolumeId,
            CapsuleSha256 = digest,
            UsbIdentityHash = PhysicalUsbHash(choice),
            BootId = hardware.BootId,
            Status = BiosUpdateStatus.UsbPrepared,
        };
        store.UpdateMaintenance(s => s.Maintenance.Suggestions.BiosAttempt = attempt);
        MaintenanceChanged();
        return attempt;
    }

    /// <summary>
    /// The id and the status must both match, or the caller has to reopen the update.
    /// </summary>
    BiosUpdateAttempt RequireAttempt(Guid id, BiosUpdateStatus status)
    {
        var attempt = store.Read().Maintenance.Suggestions.BiosAttempt;
        if (attempt is null || attempt.Id != id || attempt.Status != status)
            throw new InvalidOperationException(
                "The BIOS update status changed. Reopen the update to continue."
            );
        return attempt;
    }

    /// <summary>
    /// The compare happens inside the update delegate. If another change replaced the attempt after
    /// it was read, the write is refused instead of overwriting it.
    /// </summary>
    void ChangeBiosAttempt(BiosUpdateAttempt original, BiosUpdateAttempt changed)
    {
        store.UpdateMaintenance(s =>
        {
            if (s.Maintenance.Suggestions.BiosAttempt != original)
                throw new InvalidOperationException(
                    "The BIOS update status changed. Reopen the update to continue."
                );
            s.Maintenance.Suggestions.BiosAttempt = changed;
        });
        MaintenanceChanged();
    }

    /// <summary>
    /// Moves the attempt back from AwaitingRestart to UsbPrepared and clears the accepted restart.
    /// </summary>
    public void ReturnBiosToPrepared(Guid id)
    {
        var attempt = RequireAttempt(id, BiosUpdateStatus.AwaitingRestart);
        ChangeBiosAttempt(attempt, attempt with
        {
            Status = BiosUpdateStatus.UsbPrepared,
            RestartAccepted = false,
        });
    }

    /// <summary>Ends a prepared attempt before any firmware handoff.</summary>
    public void CancelBiosAttempt(Guid id)
    {
        // Only a UsbPrepared attempt can be cancelled.
        var attempt = RequireAttempt(id, BiosUpdateStatus.UsbPrepared);
        ChangeBiosAttempt(attempt, attempt with { Status = BiosUpdateStatus.Cancelled });
    }

    /// <summary>
    /// The offered package needs a Ready record and files that still verify in the cache. Either
    /// failure throws, and the offer is rechecked before the directory is returned.
    /// </summary>
    public async Task<string> VerifiedBiosDownloadDirectoryAsync(
        CancellationToken token = default
    )
    {
        var state = store.Read().Maintenance.Suggestions;
        var package = MaintenanceSystemHealth
            .OwnedSuggestions(state)
            .FirstOrDefault(s => s.Type == MaintenanceSuggestionType.BiosFirmware)
            ?.BiosDownload;
        var missing = package is null
            || !state.BiosDownloads.Any(d => d.Package == package && d.Status == MaintenanceBiosDownloadStatus.Ready);
        if (!missing)
            missing = !await MaintenanceBiosDownloads.VerifyCachedAsync(
                store.DirectoryPath,
                package!,
                token
            );
        if (missing)
            throw new IOException(
                "The verified BIOS download is unavailable. Start the update again."
            );
        RequireBiosOffer(package!);
        return MaintenanceBiosDownloads.DirectoryFor(store.DirectoryPath, package!);
    }

    public event Action? Changed;
    public event Action<JobProgress>? Progress;
    public event Action<LocalAlert>? Alert;

    public bool UpdatePending
    {
        // Also reports pending while a BIOS restart is waiting.
        get => updatePending || biosRestartPending;
        set
        {
            // The write takes the lock so it cannot interleave with the check-and-set in
            // HoldForAutomaticUpdateAsync. Setting the property to true also yields maintenance.
            lock (queueAdmissionGate)
                updatePending = value;
            if (value)
                YieldMaintenance();
        }
    }

    /// <summary>
    /// Busy while the operation slot is held or a maintenance installer is active.
    /// </summary>
    public bool IsBusy => operation.CurrentCount == 0 || store.HasActiveMaintenanceInstaller;
    public StateStore Store => store;
    readonly ConcurrentDictionary<string, RestoreObservation> restoreObservations =
        new(StringComparer.Ordinal);
    readonly ConcurrentDictionary<string, CatalogCheck> restoreChecks = new();
    readonly SemaphoreSlim catalogPass = new(1, 1);
    readonly object catalogLeaseGate = new();
    readonly object shutdownGate = new();

    public BackupEngine(
        StateStore store,
        ResticClient restic,
        IVolumeResolver volumes,
        IComputerActivity computer,
        IChannelPublisher publisher,
        CloudService? cloud = null
    )
    {
        this.store = store;
        this.restic = restic;
        this.volumes = volumes;
        this.computer = computer;
        this.publisher = publisher;
        this.cloud = cloud;
        // The restore catalog is rooted in the state store's directory.
        RestoreCatalog = new RestoreCatalog(store.DirectoryPath);
    }

    public void Cancel()
    {
        try
        {
            // A token source that is already disposed is tolerated. Maintenance and machine update
            // preparation are yielded either way.
            activeCancellation?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        YieldMaintenance();
        YieldMachineUpdatePreparation(null, false);
    }

    public async Task WaitForIdleAsync(CancellationToken token)
    {
        // Each gate is taken and released at once, which waits out the current holder without
        // keeping the gate. Work that starts afterwards is not awaited.
        await operation.WaitAsync(token);
        operation.Release();
        Task? maintenance;
        // Scheduled tasks are read under catalogLeaseGate and then awaited outside it.
        lock (catalogLeaseGate)
            maintenance = scheduledMaintenance;
        if (maintenance is not null)
            await maintenance.WaitAsync(token);
        await maintenancePass.WaitAsync(token);
        maintenancePass.Release();
        await maintenanceAssessment.WaitAsync(token);
        maintenanceAssessment.Release();
        Task? machineUpdates;
        lock (catalogLeaseGate)
            machineUpdates = scheduledMachineUpdates;
        if (machineUpdates is not null)
            await machineUpdates.WaitAsync(token);
    }
}
