/*
 * Creates encrypted repositories for queued jobs and deletes jobs in two confirmed steps.
 * CommitCreation and ReserveEnrollment admit jobs under queueAdmissionGate, rejecting destinations
 * that overlap stored jobs or in-flight enrollments. InitializeQueuedJobAsync later builds a
 * restic repository in a per-job setup folder, publishes it to the local or cloud destination, and
 * clears PendingCreation. PrepareJobDeletionAsync checks the repository and records a plan with a
 * job fingerprint and a 15-minute expiry; DeleteJobAsync uses that plan once to rename the
 * repository to a staged sibling, delete it and remove the job. Persisted flags (DeletionStaged,
 * DeletionDataRemoved) and a reused nonce let a failed deletion resume where it stopped.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RENLAVO.Backup.Core;

public sealed partial class BackupEngine
{
    /// <summary>
    /// Stores a new job as Queued with a PendingCreation entry and returns the stored copy. Checks
    /// and the store update all run under queueAdmissionGate, so two commits or a commit and a
    /// reservation cannot both claim overlapping destinations.
    /// </summary>
    private BackupJob CommitCreation(BackupJob job, bool runImmediately, CancellationToken token)
    {
        // Assigned inside the lock and returned after it, so Changed handlers run without the gate
        // held.
        BackupJob? committed = null;
        lock (queueAdmissionGate)
        {
            if (UpdatePending) throw new InvalidOperationException("The update is waiting for active operations to finish.");
            token.ThrowIfCancellationRequested();
            // A job whose Id is already stored is returned as is, so repeating a commit for the
            // same job adds no second entry and skips the overlap checks.
            var existing = store.Read().Jobs.FirstOrDefault(j => j.Id == job.Id);
            if (existing is not null) return existing;
            // Jobs held by ReserveEnrollment are not in the store yet, so they are checked
            // separately here.
            if (initializingEnrollments.Any(j => DestinationsOverlap(j, job)))
                throw new ArgumentException("This backup destination is already reserved by another job.");
            store.Update(s =>
        {
            // Checked again on the state handed to the update, immediately before the Add, so the
            // stored job list cannot already hold an overlapping destination.
            if (s.Jobs.Any(j => DestinationsOverlap(j, job)))
                throw new ArgumentException("This backup destination is already reserved by another job.");
            // Sequence comes from a counter kept in the stored state, so each queued creation gets
            // a number larger than every earlier one.
            job.PendingCreation = new PendingJobCreation { Sequence = ++s.NextCreationSequence, RunImmediately = runImmediately };
            var now = DateTimeOffset.UtcNow;
            // With a schedule: DriveAvailable always runs now, runImmediately runs now unless the
            // mode is Manual, otherwise Schedule.NextAfter(now). Without a schedule:
            // runImmediately runs now, else now plus IntervalMinutes, or IntervalHours * 60 when
            // IntervalMinutes is null; IntervalHours 6 gives now + 360 minutes.
            job.NextRunUtc = job.Schedule != null
                ? job.Schedule.Mode == "DriveAvailable" ? now
                : runImmediately && job.Schedule.Mode != "Manual" ? now : job.Schedule.NextAfter(now)
                : runImmediately ? now : now.AddMinutes(job.IntervalMinutes ?? job.IntervalHours * 60);
            job.Status = "Queued";
            job.Detail = "Waiting to create the encrypted repository.";
            s.Jobs.Add(job);
            s.Activity.Add(new(DateTimeOffset.UtcNow, job.Id, job.Name, "Setup", "Queued", "Backup job saved. Encrypted repository creation is queued."));
        });
            committed = Job(job.Id);
            // The job is already stored at this point, so a failure here is ignored rather than
            // thrown and the commit still returns the stored job.
            try { CancelShutdown(); } catch(Exception ex) { _ = ex; }
        }
        // Handler exceptions are ignored so the caller still receives the committed job.
        try { Changed?.Invoke(); } catch(Exception ex) { _ = ex; }
        return committed;
    }
    /// <summary>
    /// Adds the job to initializingEnrollments under queueAdmissionGate after the same overlap
    /// checks as CommitCreation, and returns a reservation object tied to this engine and job.
    /// While the job sits in that list, CommitCreation and further reservations reject overlapping
    /// destinations.
    /// </summary>
    private IDisposable ReserveEnrollment(BackupJob job)
    {
        lock (queueAdmissionGate)
        {
            if (UpdatePending) throw new InvalidOperationException("The update is waiting for active operations to finish.");
            if (store.Read().Jobs.Any(j => DestinationsOverlap(j, job)) ||
                initializingEnrollments.Any(j => DestinationsOverlap(j, job)))
                throw new ArgumentException("This backup destination is already reserved by another job.");
            initializingEnrollments.Add(job);
            return new EnrollmentReservation(this, job);
        }
    }

    /// <summary>
    /// Runs one queued repository creation. It proceeds only after EnterForegroundAsync succeeds;
    /// the finally block clears the active job fields, disposes the cloud connection use and
    /// releases operation on every path, including the early returns. The linked source is
    /// published through activeCancellation so the running creation can be cancelled alongside the
    /// caller's token.
    /// </summary>
    private async Task InitializeQueuedJobAsync(string id, CancellationToken token)
    {
        if (!await EnterForegroundAsync(token)) return;
        IDisposable? connectionUse = null;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            // An early return here still reaches the finally block, so the operation slot is
            // released.
            if (UpdatePending || ShutdownPending) return;
            connectionUse = UseJobCloudConnection(id, out var job);
            // Jobs already created, paused or disabled are left untouched.
            if (job.PendingCreation is null || job.Paused || !job.Enabled) return;
            activeCancellation = linked;
            activeJobId = id;
            var pending = job.PendingCreation;
            Status(id, "Preparing repository", "Creating the queued encrypted repository.");

            // Sources and layout are validated before any setup folder or file is written.
            var sources = job.Sources.Select(volumes.Resolve).ToArray();
            foreach (var source in sources) PathSafety.ValidateSource(source);
            var destination = job.IsCloud ? CloudService.Repository(job) : volumes.Resolve(job.Destination);
            if (!job.IsCloud) PathSafety.ValidateLayout(sources, destination);
            // The setup folder lives under the store directory and is keyed by job Id, so an
            // interrupted creation finds the same seed and marker when it runs again.
            var setup = Path.Combine(store.DirectoryPath, "setup-work", job.Id);
            PathSafety.NoReparseAncestors(setup);
            Directory.CreateDirectory(setup);
            var seed = Path.Combine(setup, "repository");
            PathSafety.NoReparseAncestors(seed);
            var marker = Path.Combine(setup, "ownership.txt");
            PathSafety.NoReparseAncestors(marker);
            // The marker text combines the job Id and the reservation token. The first run creates
            // it with CreateNew, which fails if the file appears meanwhile; a later run must read
            // exactly the same text or nothing at the destination is touched.
            var ownership = "RENLAVO Backup setup\n" + job.Id + "\n" + pending.ReservationToken;
            if (!File.Exists(marker))
            {
                using var markerStream = new FileStream(marker, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                markerStream.Write(Encoding.UTF8.GetBytes(ownership));
                markerStream.Flush(true);
            }
            else if (File.ReadAllText(marker) != ownership)
                throw new IOException("Repository setup ownership could not be verified. No destination was changed.");
            // The seed job points at the local seed folder with its cloud fields cleared, so
            // restic works on the local copy even for cloud jobs.
            var seedJob = job with { CloudConnectionId = "", CloudFolder = "", Destination = volumes.Capture(seed) };
            var settings = store.Read().Settings;
            // init runs only while the seed has no config file, so a resumed creation reuses the
            // repository it already initialized.
            if (!File.Exists(Path.Combine(seed, "config")))
                ResticClient.RequireSuccess(await restic.RunAsync(seedJob, seed, settings, ["init", "--repository-version", "2"], linked.Token));
            var seedId = await ReadRepositoryId(seedJob, seed, settings, linked.Token);
            // RepositoryId is empty on the first attempt; on a retry it must equal the seed's Id,
            // otherwise the seed was replaced and setup stops.
            if (job.RepositoryId.Length > 0 && job.RepositoryId != seedId)
                throw new IOException("Repository setup identity changed. No destination was changed.");
            // The Id is persisted before publishing so a retry can compare against it.
            ChangeJob(id, entry => entry.RepositoryId = seedId);
            job = Job(id);
            linked.Token.ThrowIfCancellationRequested();
            if (job.IsCloud)
            {
                // The first time a cloud job gets here, the job's cloud connection is recorded as
                // the publication connection in PendingCreation.
                var publicationConnection = job.PendingCreation!.PublicationConnectionId;
                if (publicationConnection.Length == 0)
                    ChangeJob(id, entry => entry.PendingCreation!.PublicationConnectionId = entry.CloudConnectionId);
                await cloud.PublishSetupSeedAsync(job, seed, marker, ownership, publicationConnection, linked.Token);
            }
            else PublishLocalSeed(seed, destination, marker, ownership, linked.Token);
            // The published destination must open as the same repository as the seed before the
            // job is marked Ready.
            if (await ReadRepositoryId(job, destination, settings, linked.Token) != seedId)
                throw new IOException("Repository identity mismatch. No backup or cleanup was performed.");
            linked.Token.ThrowIfCancellationRequested();
            store.Update(s =>
            {
                var entry = s.Jobs.Single(j => j.Id == id);
                // A job paused meanwhile, or one whose pending creation was already cleared, keeps
                // its current state.
                if (entry.Paused || entry.PendingCreation is null) return;
                entry.PendingCreation = null;
                entry.NoRestoreCopiesConfirmed = false;
                entry.Status = "Ready";
                entry.Detail = "Encrypted repository created. First backup follows the saved schedule.";
                s.Activity.Add(new(DateTimeOffset.UtcNow, id, entry.Name, "Setup", "Ready", entry.Detail));
            });
        }
        catch (OperationCanceledException)
        {
            // Cancellation keeps PendingCreation, so the job shows Paused or Queued and the
            // creation can run again later.
            ChangeJob(id, entry =>
            {
                if (entry.PendingCreation is not null)
                {
                    entry.Status = entry.Paused ? "Paused" : "Queued";
                    entry.Detail = "Repository creation is saved and will resume.";
                }
            });
        }
        catch (Exception ex)
        {
            // The job is reread so the report uses its current state; MissingDriveException
            // becomes "Waiting for drive" and every other failure "Error". CancellationToken.None
            // keeps the report from being cancelled with the failed work.
            var current = Job(id);
            await ReportFailure(current, ex is MissingDriveException ? "Waiting for drive" : "Error", ex.Message, CancellationToken.None);
        }
        finally { activeCancellation = null; activeJobId = null; connectionUse?.Dispose(); operation.Release(); try { Changed?.Invoke(); } catch(Exception ex) { _ = ex; } }
    }

    /// <summary>
    /// Copies the seed repository into a local destination so that an interrupted copy can be
    /// resumed. The destination must be empty or already carry a recovery file holding the same
    /// ownership text. Every existing file must be a seed file, its temporary copy or the recovery
    /// file, and every directory a seed directory; otherwise the copy aborts. Files already present
    /// must match the seed byte for byte by SHA-256.
    /// </summary>
    private static void PublishLocalSeed(string seed, string destination, string marker, string ownership, CancellationToken token)
    {
        PathSafety.NoReparseAncestors(destination);
        var recovery = Path.Combine(destination, ".dd-backup-setup");
        // A non-empty folder without the recovery file is refused, so existing unrelated data is
        // never mixed with a new repository.
        if (Directory.Exists(destination) && !File.Exists(recovery) && Directory.EnumerateFileSystemEntries(destination).Any())
            throw new IOException("A new repository requires an empty folder.");
        Directory.CreateDirectory(destination);
        PathSafety.NoReparseAncestors(recovery);
        if (!File.Exists(recovery))
        {
            using var recoveryStream = new FileStream(recovery, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            recoveryStream.Write(Encoding.UTF8.GetBytes(ownership));
            recoveryStream.Flush(true);
        }
        if (File.ReadAllText(recovery) != ownership)
            throw new IOException("Repository setup ownership could not be verified. No destination was changed.");
        var (files, directories) = EnumerateBackup(seed);
        // Example: seed files "config" and "data/x" allow "config", "config.dd-setup.tmp",
        // "data/x", "data/x.dd-setup.tmp" and ".dd-backup-setup"; comparison ignores case.
        var allowed = files.Keys.SelectMany(p => new[] { p, p + ".dd-setup.tmp" }).Append(".dd-backup-setup").ToHashSet(StringComparer.OrdinalIgnoreCase);
        var (destinationFiles, destinationDirectories) = EnumerateBackup(destination);
        if (destinationFiles.Keys.Any(p => !allowed.Contains(p)) || destinationDirectories.Any(p => !directories.Contains(p)))
            throw new IOException("The reserved setup destination contains unexpected data. No backup was started.");
        foreach (var directory in directories)
        {
            token.ThrowIfCancellationRequested();
            var target = Path.Combine(destination, directory);
            PathSafety.NoReparseAncestors(target);
            Directory.CreateDirectory(target);
        }
        foreach (var (relative, source) in files)
        {
            token.ThrowIfCancellationRequested();
            PathSafety.NoReparseAncestors(source);
            var target = Path.Combine(destination, relative);
            PathSafety.NoReparseAncestors(target);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // A file copied by an earlier attempt is kept only if identical to the seed; a
            // differing file stops the copy rather than being overwritten.
            if (File.Exists(target))
            {
                if (!SHA256.HashData(File.ReadAllBytes(target)).SequenceEqual(SHA256.HashData(File.ReadAllBytes(source))))
                    throw new IOException("The reserved setup destination contains different repository data. No existing data was replaced.");
                continue;
            }
            // Copying to a temporary name and then moving means a target name only ever holds a
            // complete, flushed copy.
            var temporary = target + ".dd-setup.tmp";
            PathSafety.NoReparseAncestors(temporary);
            using (var input = File.OpenRead(source))
            using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            { input.CopyTo(output); output.Flush(true); }
            // File.Move does not overwrite; if the target appeared meanwhile with identical
            // content the move failure is ignored and the temporary copy removed, otherwise the
            // exception propagates.
            try { File.Move(temporary, target); }
            catch (IOException) when (File.Exists(target) && SHA256.HashData(File.ReadAllBytes(target)).SequenceEqual(SHA256.HashData(File.ReadAllBytes(source)))) { File.Delete(temporary); }
        }
    }

    /// <summary>
    /// Hex SHA-256 of the job serialized with the store's JSON options; any change to a serialized
    /// field between review and confirmation gives a different value and DeleteJobAsync refuses the
    /// plan.
    /// </summary>
    private static string DeletionFingerprint(BackupJob job) => Convert.ToHexString(
        SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(job, StateStore.JsonOptions)));

    /// <summary>
    /// A non-empty DeletionToken marks a job whose backup deletion has begun.
    /// </summary>
    private static void CheckNotDeleting(BackupJob job)
    {
        if (job.DeletionToken.Length > 0)
            throw new InvalidOperationException("Backup deletion is incomplete. Retry Delete or remove only the job.");
    }

    /// <summary>
    /// Takes the operation semaphore without waiting; if it is held, or an update, shutdown or
    /// maintenance installer is active, deletion is refused instead of queued. Callers release
    /// operation in their finally blocks.
    /// </summary>
    private void EnterDeletion(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (UpdatePending || ShutdownPending || store.HasActiveMaintenanceInstaller ||
            !operation.Wait(0, token))
            throw new InvalidOperationException("Pause active work before deleting a job.");
    }

    /// <summary>
    /// Checks the job and, when backup data is to be deleted, its repository, then records a
    /// single-use confirmation plan. On a first deletion the original folder is validated; on a
    /// resumed one the staged folder is audited if present, the original validated if not, and
    /// neither existing is an error. Once the data is marked removed no repository check is made.
    /// </summary>
    public async Task<JobDeletionPlan> PrepareJobDeletionAsync(string id, bool deleteBackupData, CancellationToken token)
    {
        EnterDeletion(token);
        IDisposable? connection = null;
        try
        {
            var job = Job(id);
            // Location shown for confirmation: cloud jobs use the drive label and cloud folder,
            // local jobs the original destination path.
            var location = job.IsCloud ? job.Destination.DriveLabel + " / " + job.CloudFolder : job.Destination.OriginalPath;
            if (deleteBackupData)
            {
                connection = UseJobCloudConnection(id, out job);
                CheckDeletionOwnership(job);
                var original = DeletionOriginal(job);
                // Without an existing token a fresh nonce is used only so the staged name can be
                // computed and checked here; it is not stored.
                var staged = DeletionStaged(job, original, job.DeletionToken.Length > 0
                    ? job.DeletionToken : Guid.NewGuid().ToString("N"));
                if (job.DeletionToken.Length == 0) await ValidateDeletionRepository(job, original, token);
                else if (!job.DeletionDataRemoved)
                {
                    if (await DeletionExists(job, staged, token)) await AuditDeletionRepository(job, staged, token);
                    else if (await DeletionExists(job, original, token)) await ValidateDeletionRepository(job, original, token);
                    else throw new IOException("The staged backup could not be found. Verify the destination or choose to remove only the job.");
                }
            }
            var plan = new JobDeletionPlan(Guid.NewGuid().ToString("N"), job.Name, location, deleteBackupData);
            lock (deletionPlans)
            {
                // Expired plans are purged first so they do not count toward the limit.
                foreach (var expired in deletionPlans.Where(p => p.Value.Expires < DateTimeOffset.UtcNow).Select(p => p.Key).ToArray()) deletionPlans.Remove(expired);
                if (deletionPlans.Count >= MaintenanceCleanupScanLimit) throw new InvalidOperationException("Close previous deletion confirmations and try again.");
                // The fingerprint is taken from the job as it was checked, and the plan is valid
                // for 15 minutes.
                deletionPlans[plan.Token] = new(plan, id, DeletionFingerprint(job), DateTimeOffset.UtcNow.AddMinutes(15));
            }
            return plan;
        }
        finally { connection?.Dispose(); operation.Release(); }
    }

    /// <summary>
    /// Discards a pending confirmation; an unknown token changes nothing.
    /// </summary>
    public void CancelJobDeletion(string token) { lock (deletionPlans) deletionPlans.Remove(token); }

    /// <summary>
    /// Runs the confirmed deletion. The plan, typed name and data-loss acknowledgement are checked
    /// before operation is taken; the fingerprint is compared before the plan is consumed, so a
    /// changed job leaves nothing deleted. With backup data the order is: persist the nonce, rename
    /// the repository to its staged name, mark it staged, audit, delete, verify it is gone, mark
    /// data removed, then remove the job.
    /// </summary>
    public async Task DeleteJobAsync(string planToken, string typedJobName,
        bool acknowledgedDataLoss, CancellationToken token)
    {
        PreparedDeletion prepared;
        lock (deletionPlans)
        {
            if (!deletionPlans.TryGetValue(planToken, out prepared!) || prepared.Expires < DateTimeOffset.UtcNow)
                throw new InvalidOperationException("The deletion confirmation expired. Open Delete again.");
        }
        if (typedJobName != prepared.Plan.JobName ||
            (prepared.Plan.DeleteBackupData && !acknowledgedDataLoss))
            throw new InvalidOperationException("Type the exact job name and confirm the backup-data warning.");
        EnterDeletion(token);
        IDisposable? connection = null;
        // Set once the nonce is persisted; from then on a failure marks the job "Deletion
        // incomplete" so Delete can be retried.
        bool deleting = false;
        try
        {
            var job = Job(prepared.JobId);
            if (DeletionFingerprint(job) != prepared.Fingerprint)
                throw new InvalidOperationException("The job changed after review. Open Delete again; nothing was deleted.");
            lock (deletionPlans)
            {
                // Removing the plan only after the fingerprint matched makes it single-use; a
                // second concurrent call finds it gone.
                if (!deletionPlans.Remove(planToken)) throw new InvalidOperationException("This deletion confirmation was already used.");
            }
            if (prepared.Plan.DeleteBackupData)
            {
                connection = UseJobCloudConnection(job.Id, out job);
                CheckDeletionOwnership(job);
                var original = DeletionOriginal(job);
                // Reusing the stored token as nonce gives a retry the same staged name as the
                // first attempt.
                var nonce = job.DeletionToken.Length > 0 ? job.DeletionToken : Guid.NewGuid().ToString("N");
                var staged = DeletionStaged(job, original, nonce);
                if (!job.DeletionDataRemoved)
                {
                    // A staged folder already present means an earlier attempt renamed the
                    // repository, so it is audited rather than validated at its original location.
                    var exists = await DeletionExists(job, staged, token);
                    if (!exists) await ValidateDeletionRepository(job, original, token);
                    else await AuditDeletionRepository(job, staged, token);
                    store.Update(new DeletionConfirmation { nonce = nonce, deletion = new JobDeletion { job = job } }.Confirm);
                    deleting = true;
                    job = Job(job.Id);
                    // Skipped when an earlier attempt already recorded the rename.
                    if (!job.DeletionStaged)
                    {
                        // Hold the original parent directory, not only the child path, across the
                        // rename. On Windows an open child handle does not block a parent rename;
                        // the broader handle prevents replacing/reparenting that directory meanwhile.
                        if (job.IsCloud)
                        {
                            if (await DeletionExists(job, original, token))
                            {
                                await AuditDeletionRepository(job, original, token);
                                // When the original cloud folder still holds a config file, its
                                // repository Id must match the job's before the move.
                                if (await cloud.DeletionFolderExistsAsync(job.CloudConnectionId, original + "/config", token))
                                {
                                    var repo = CloudService.Repository(job with { CloudFolder = original });
                                    if (await ReadRepositoryId(job, repo, store.Read().Settings, token) != job.RepositoryId)
                                        throw new IOException("Repository identity changed during deletion. The paused job was retained.");
                                }
                                await cloud.MoveDeletionFolderAsync(job.CloudConnectionId, original, staged, token, exists);
                            }
                            // The original cloud folder must be gone after the move before the job
                            // is marked staged.
                            if (await DeletionExists(job, original, token))
                                throw new IOException("The cloud move did not finish. Retry Delete to finish staging the backup safely.");
                        }
                        else if (!exists)
                        {
                            using var originalParent = DeletionDirectoryGuard.HoldAncestors(
                                Path.GetDirectoryName(original));
                            PathSafety.NoReparseAncestors(original);
                            Directory.Move(original, staged);
                        }
                        // Recording the stage lets a retry skip straight to auditing and deleting
                        // the staged folder.
                        store.Update(s => s.Jobs.Single(j => j.Id == job.Id).DeletionStaged = true);
                    }
                    // Something reappearing at the original location stops the deletion before any
                    // data is removed.
                    if (await DeletionExists(job, original, token))
                        throw new IOException("Repository identity changed during deletion. The paused job was retained.");
                    await AuditDeletionRepository(job, staged, token);
                    if (job.IsCloud) await cloud.DeleteOwnedRepositoryAsync(job.CloudConnectionId, staged, token);
                    else RepositoryDeletionLayout.DeleteLocal(staged, token);
                    // Checking the staged folder afterwards makes sure the job is removed only
                    // after its data really is.
                    if (await DeletionExists(job, staged, token))
                        throw new IOException("Backup deletion did not finish. The paused job has been retained for retry.");
                    store.Update(s => s.Jobs.Single(j => j.Id == job.Id).DeletionDataRemoved = true);
                }
            }
            // Runs for both remove-only and full deletions: the job is dropped, its queued
            // maintenance requests are cancelled and a success entry is logged.
            store.Update(s =>
            {
                s.Jobs.RemoveAll(j => j.Id == prepared.JobId);
                foreach (var request in s.Maintenance.Requests.Where(r => r.JobId == prepared.JobId && r.State == MaintenanceRequestState.Queued))
                {
                    request.State = MaintenanceRequestState.Cancelled;
                    request.Detail = "The backup job was removed.";
                    request.CompletedUtc = DateTimeOffset.UtcNow;
                }
                s.Activity.Add(new(DateTimeOffset.UtcNow, prepared.JobId, prepared.Plan.JobName,
                    "Job deletion", "Success", prepared.Plan.DeleteBackupData
                        ? "Job and its backup repository deleted." : "Job removed. Existing backup data was retained."));
            });
            Changed?.Invoke();
        }
        catch
        {
            // Before the nonce was persisted nothing was changed, so the job status is left alone;
            // the exception is rethrown either way.
            if (deleting)
            {
                store.Update(s =>
                {
                    var failed = s.Jobs.Single(j => j.Id == prepared.JobId);
                    failed.Status = "Deletion incomplete";
                    failed.Detail = "Backup deletion did not finish. Retry Delete or remove only the job.";
                });
                Changed?.Invoke();
            }
            throw;
        }
        finally { connection?.Dispose(); operation.Release(); }
    }

    /// <summary>
    /// Allows repository deletion only for a fully created job whose repository no other job could
    /// be using. Another job conflicts if it has the same RepositoryId, a cloud folder on the same
    /// connection equal to or nested with this one, or a local destination containing or contained
    /// by this one. Paths that cannot be resolved fall back to their original path. Any job's
    /// source overlapping the folder also blocks deletion.
    /// </summary>
    private void CheckDeletionOwnership(BackupJob job)
    {
        // A RepositoryId of any length other than 64, or a creation still pending, means setup
        // never finished.
        if (job.RepositoryId.Length != 64 || job.PendingCreation is not null)
            throw new InvalidOperationException("Repository setup has not completed. Remove only the job, or finish setup first.");
        var original = DeletionOriginal(job);
        foreach (var other in store.Read().Jobs.Where(j => j.Id != job.Id))
        {
            var overlap = other.RepositoryId == job.RepositoryId;
            if (job.IsCloud && other.IsCloud && job.CloudConnectionId == other.CloudConnectionId)
            {
                var folder = CloudService.ValidateFolder(other.CloudFolder);
                // Example: original "backups/pc" conflicts with "backups/pc/old" but not with
                // "backups/pc2", because "/" is appended before the prefix test.
                overlap |= folder.Equals(original, StringComparison.OrdinalIgnoreCase) ||
                           folder.StartsWith(original + "/", StringComparison.OrdinalIgnoreCase) ||
                           original.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase);
            }
            if (!job.IsCloud && !other.IsCloud)
            {
                string otherPath;
                try { otherPath = volumes.Resolve(other.Destination); }
                catch (IOException) { otherPath = other.Destination.OriginalPath; }
                overlap |= PathSafety.Contains(original, otherPath) ||
                           PathSafety.Contains(otherPath, original);
            }
            if (overlap) throw new InvalidOperationException("Another job references this repository or an overlapping backup folder. Remove only the job.");
        }
        if (!job.IsCloud && store.Read().Jobs.SelectMany(j => j.Sources).Any(source =>
            {
                string sourcePath;
                try { sourcePath = volumes.Resolve(source); }
                catch (IOException) { sourcePath = source.OriginalPath; }
                return PathSafety.Contains(sourcePath, original) || PathSafety.Contains(original, sourcePath);
            }))
            throw new IOException("The backup folder overlaps selected source data. Remove only the job.");
    }

    /// <summary>
    /// Returns the folder the repository occupies: the validated cloud folder, or the fully
    /// resolved local path without a trailing separator. For "D:\" the trimmed path equals its root
    /// and is refused; "D:\Backups" is accepted.
    /// </summary>
    private string DeletionOriginal(BackupJob job)
    {
        if (job.IsCloud)
        {
            if (cloud is null) throw new IOException("Cloud storage is unavailable.");
            return CloudService.ValidateFolder(job.CloudFolder);
        }
        var path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(volumes.Resolve(job.Destination)));
        if (path == Path.TrimEndingDirectorySeparator(Path.GetPathRoot(path)!))
            throw new IOException("A drive or share root cannot be deleted. Remove only the job.");
        PathSafety.NoReparseAncestors(path);
        return path;
    }

    /// <summary>
    /// Builds the staged name as a sibling of the original folder. The nonce must be exactly 32
    /// lowercase hex digits, as produced by Guid.ToString("N"), and job.Id must have at least 8
    /// characters or the slice throws. A cloud folder "a/b" stages to "a/" plus the name; a folder
    /// without "/" stages at the top level. A local result must be a direct child of the original's
    /// parent.
    /// </summary>
    private static string DeletionStaged(BackupJob job, string original, string nonce)
    {
        if (!System.Text.RegularExpressions.Regex.IsMatch(nonce, "\\A[a-f0-9]{32}\\z")) throw new InvalidDataException("Invalid deletion identity.");
        var name = ".ddbackup-delete-" + job.Id[..8] + "-" + nonce;
        if (job.IsCloud)
        {
            var slash = original.LastIndexOf('/');
            return CloudService.ValidateFolder((slash < 0 ? "" : original[..(slash + 1)]) + name);
        }
        var parent = Path.GetDirectoryName(original)!;
        var staged = Path.GetFullPath(Path.Combine(parent, name));
        if (Path.GetDirectoryName(staged) != parent || !PathSafety.Contains(parent, staged) || staged == parent)
            throw new IOException("Deletion scope escaped the reviewed backup folder.");
        return staged;
    }

    private async Task<bool> DeletionExists(BackupJob job, string path, CancellationToken token)
    {
        if (job.IsCloud) return await cloud.DeletionFolderExistsAsync(job.CloudConnectionId, path, token);
        PathSafety.NoReparseAncestors(path);
        return Directory.Exists(path);
    }

    /// <summary>
    /// A repository is accepted for deletion only if it opens with the job's RepositoryId, "list
    /// locks" succeeds with no output, and its layout passes the audit.
    /// </summary>
    private async Task ValidateDeletionRepository(BackupJob job, string path, CancellationToken token)
    {
        var repository = job.IsCloud ? CloudService.Repository(job with { CloudFolder = path }) : path;
        if (await ReadRepositoryId(job, repository, store.Read().Settings, token) != job.RepositoryId)
            throw new IOException("Repository identity mismatch. No backup data was deleted.");
        var locks = await restic.RunAsync(job, repository, store.Read().Settings, new[] { "list", "locks" }, token);
        ResticClient.RequireSuccess(locks);
        // Any non-blank output from "list locks" is treated as an existing lock.
        if (!string.IsNullOrWhiteSpace(locks.Output))
            throw new IOException("The backup repository is locked. Wait for its operation to finish before deleting it.");
        await AuditDeletionRepository(job, path, token);
    }

    /// <summary>
    /// The local audit runs synchronously and returns a completed task; the cloud audit is awaited
    /// by the caller.
    /// </summary>
    private Task AuditDeletionRepository(BackupJob job, string path, CancellationToken token)
    {
        if (job.IsCloud) return cloud.AuditDeletionFolderAsync(job.CloudConnectionId, path, token);
        RepositoryDeletionLayout.AuditLocal(path, token);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads the job under cloudConnectionGate; an unknown Id gives false.
    /// </summary>
    public bool CanEditJobSettings(string id)
    {
        lock (cloudConnectionGate)
        {
            var job = store.Read().Jobs.SingleOrDefault(j => j.Id == id);
            return job is not null && JobSettingsEditable(job);
        }
    }

    /// <summary>
    /// Settings are locked during an update, shutdown, active maintenance installer or begun
    /// deletion, and while the job has both NextRunSources and a Checkpoint. Otherwise the job must
    /// not be the active one, and either the operation slot is free or a backup attempt for some
    /// other job holds it.
    /// </summary>
    private bool JobSettingsEditable(BackupJob job)
    {
        if (UpdatePending || ShutdownPending || store.HasActiveMaintenanceInstaller || job.DeletionToken.Length > 0) return false;
        if (job.NextRunSources is not null && job.Checkpoint is not null) return false;
        // Example: while job A's backup holds the operation slot, activeBackupAttempt is true and
        // activeJobId is A, so job B is editable and job A is not.
        lock (shutdownGate)
        return activeJobId != job.Id && (operation.CurrentCount > 0 || (activeBackupAttempt && activeJobId != null));
    }
}
