/*
 * Helper objects for BackupEngine's maintenance work: each one holds the values a lambda or
 * predicate needs, such as a job, a request, a plan or a sample. Their methods run as filters or
 * as edits to a passed-in AppState. Request objects move through Start, then Finish, Requeue or
 * Record, which re-find the request by id in the given state. The recovery-sample classes share
 * one RecoverySample, so the cancellation token, the expected snapshot and the node-read budget
 * are all checked against the same values.
 */
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
namespace RENLAVO.Backup.Core;

public sealed partial class BackupEngine
{
    private sealed partial class RewriteProgress
    {
        /// <summary>
        /// Reads one output line and reports rewrite progress only when the line is a status record
        /// whose files_done is no greater than a non-zero total_files. Any other line, and any line
        /// that is not valid JSON, is silently ignored.
        /// </summary>
        internal void ReadRewriteStatus(string line)
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(line);
                JsonElement value = document.RootElement;
                if (value.TryGetProperty("message_type", out JsonElement kind)
                    && kind.GetString() == "dd_rewrite_status"
                    && value.TryGetProperty("files_done", out JsonElement done) && done.TryGetUInt64(out ulong files)
                    && value.TryGetProperty("total_files", out JsonElement total) && total.TryGetUInt64(out ulong totalFiles)
                    && totalFiles > 0 && files <= totalFiles)
                {
                    // The fraction spreads the plans across plans.Length + 2 steps, and this plan
                    // fills the step at planIndex. For example, planIndex 1 with 50 of 100 files
                    // and 3 plans gives (1 + 0.5) / 5 = 0.3. The lock keeps the read serialized
                    // with other users of activeProgress, which may be null.
                    lock (originals.plan.removal.engine.progressGate)
                        originals.plan.removal.engine.activeProgress?.Read((planIndex + (double)files / totalFiles) / (originals.plan.plans.Length + 2));
                }
            }
            catch (JsonException)
            {
            }
        }
    }

    private sealed class PlanMatch
    {
        /// <summary>
        /// Pairs a snapshot with the files to keep, keyed by path. IsUnchanged and IsChanged test a
        /// pair against Keep through VersionKey.
        /// </summary>
        public (SnapshotFiles Snapshot, Dictionary<string, StoredFile> Keep) plan;
        /// <summary>
        /// Holds a delegate for later reuse.
        /// </summary>
        public Func<KeyValuePair<string, StoredFile>, bool> unchangedFilter;
        internal bool IsPlanSnapshot(Snapshot s)
        {
            return s.Id == plan.Snapshot.Snapshot.Id;
        }

        internal bool IsUnchanged(KeyValuePair<string, StoredFile> pair)
        {
            // True only when the path exists in Keep and both entries produce the same VersionKey.
            // A path missing from Keep counts as changed.
            return plan.Keep.TryGetValue(pair.Key, out StoredFile? previous) && VersionKey(pair.Value) == VersionKey(previous);
        }

        internal bool IsChanged(KeyValuePair<string, StoredFile> pair)
        {
            // The exact complement of IsUnchanged, so each pair falls into exactly one of the two
            // groups.
            return !plan.Keep.TryGetValue(pair.Key, out StoredFile? previous) || VersionKey(pair.Value) != VersionKey(previous);
        }
    }

    private sealed class RewrittenLineageMatch
    {
        public string lineage;
        public BackupEngine.PlanMatch planMatch;
        public Func<Snapshot, bool> rewrittenFilter;
        internal bool IsRewrittenCopy(Snapshot c)
        {
            // Matches rewritten snapshots that share the plan snapshot's time and come from the
            // same lineage, leaving out the plan snapshot itself by id.
            return c.Rewritten && c.Id != planMatch.plan.Snapshot.Snapshot.Id && c.Time == planMatch.plan.Snapshot.Snapshot.Time && c.OriginalId == lineage;
        }
    }

    private sealed class CurrentSnapshotFilter
    {
        /// <summary>
        /// Ids that are still current. Anything not in the set counts as stale.
        /// </summary>
        public HashSet<string> current;
        internal bool IsStaleSnapshot(SnapshotFiles c)
        {
            return !current.Contains(c.Snapshot.Id);
        }

        internal bool IsStaleId(string id)
        {
            return !current.Contains(id);
        }
    }

    private sealed class SnapshotPairMatch
    {
        public (SnapshotFiles, SnapshotFiles) entry;
        internal bool IsFirst(SnapshotFiles c)
        {
            return c.Snapshot.Id == entry.Item1.Snapshot.Id;
        }

        internal bool IsSecond(SnapshotFiles c)
        {
            return c.Snapshot.Id == entry.Item2.Snapshot.Id;
        }
    }

    private sealed class ProtectedUsbFilter
    {
        public HashSet<string> protectedVolumes;
        public Func<BiosUsbPartition, bool> protectedPartitionFilter;
        internal BiosUsbChoice MarkProtected(BiosUsbChoice c)
        {
            BiosUsbFormatTarget? target = c.FormatTarget;
            // Only a choice with a format target can be marked. It counts as protected when its
            // target volume, or any of its original partitions, is in protectedVolumes. The ??=
            // creates the partition predicate once and reuses it on later calls.
            if (target != null && (protectedVolumes.Contains(target.VolumeId) || c.OriginalPartitions.Any(protectedPartitionFilter ??= IsProtectedPartition)))
                return c with { DeviceIdentity = null, Issues = [.. c.Issues, "DD Backup uses this USB volume for its application, profile, or a configured backup."] };
            return c;
        }

        internal bool IsProtectedPartition(BiosUsbPartition p)
        {
            return protectedVolumes.Contains(p.VolumeId);
        }
    }

    private sealed class JobDeletion
    {
        public BackupJob job;
        public Func<BackupJob, bool> jobFilter;
        public Func<BackupJob, bool> stagedFilter;
        public Func<BackupJob, bool> removedFilter;
        internal void MarkStaged(AppState s)
        {
            // Single throws unless exactly one job has this id, so a missing or duplicated job
            // stops the change.
            s.Jobs.Single(stagedFilter ??= IsJobForStaging).DeletionStaged = true;
        }

        internal bool IsJobForStaging(BackupJob j)
        {
            return j.Id == job.Id;
        }

        internal void MarkDataRemoved(AppState s)
        {
            // Uses the same exactly-one rule as MarkStaged, but caches its predicate in a separate
            // field.
            s.Jobs.Single(removedFilter ??= IsJobForRemoval).DeletionDataRemoved = true;
        }

        internal bool IsJobForRemoval(BackupJob j)
        {
            return j.Id == job.Id;
        }
    }

    private sealed class DeletionConfirmation
    {
        public string nonce;
        public BackupEngine.JobDeletion deletion;
        internal void Confirm(AppState s)
        {
            // The predicate is cached on the shared JobDeletion object, so later lookups through
            // jobFilter reuse it.
            BackupJob current = s.Jobs.Single(deletion.jobFilter ??= j => j.Id == deletion.job.Id);
            current.DeletionToken = nonce;
            // Disabling, pausing, clearing the run request and dropping the checkpoint together
            // keep the job from starting again while its data is being deleted.
            current.Enabled = false;
            current.Paused = true;
            current.RunRequested = false;
            current.Checkpoint = null;
            current.Status = "Deleting backup data";
            current.Detail = "Backup-data deletion was explicitly confirmed.";
        }
    }

    private sealed class BiosUpdateStart
    {
        public MaintenanceBiosPackage package;
        public BiosHardwareSnapshot hardware;
        public BiosUpdateAttempt attempt;
        internal bool IsConfirmedDownload(MaintenanceBiosDownload d)
        {
            // A download qualifies only when it is for this exact package, is Ready, and has been
            // confirmed by the user.
            return d.Package == package && d.Status == MaintenanceBiosDownloadStatus.Ready && d.UserConfirmed;
        }

        internal void RecordAttempt(AppState s)
        {
            // The state is checked again at save time. The offer must still be current, the
            // installed BIOS version must still match the one read earlier, and no attempt may
            // already be waiting for restart. Otherwise the call throws and nothing is stored.
            if (!HasCurrentBiosOffer(s, package) || s.Maintenance.Diagnostics!.Bios.Version != hardware.Version || s.Maintenance.Suggestions.BiosAttempt?.Status == BiosUpdateStatus.AwaitingRestart)
                throw new InvalidOperationException("The BIOS update status changed. Reopen the update to continue.");
            BiosInstructionReceipt provided = BiosGuideFor(s.Maintenance.Suggestions, package, hardware.Version);
            // Copies the guide languages actually provided into the attempt before storing it, so
            // the saved attempt records which instructions went with it.
            attempt = attempt with { PrintedGuideLanguages = provided.PrintedGuideLanguages, EmailedGuideLanguages = provided.EmailedGuideLanguages };
            s.Maintenance.Suggestions.BiosAttempt = attempt;
        }
    }

    private sealed class MaintenanceAssessment
    {
        public BackupEngine engine;
        public List<MaintenanceFinding> findings;
        public DateTimeOffset now;
        public AppState state;
        public MaintenanceDiagnosticReport? diagnostics;
        public bool diagnosticsChanged;
        public bool optionalAllowed;
        public bool vendorReviewChanged;
        /// <summary>
        /// Every finding created here is stamped with the assessment's single now value, so all
        /// findings from one pass share one ObservedUtc.
        /// </summary>
        internal void AddFinding(string id, string title, string status, string detail, string scope, string next = "", MaintenanceSeverity severity = MaintenanceSeverity.Info, MaintenanceActionKind? action = null, string jobId = "")
        {
            findings.Add(new MaintenanceFinding { Id = id, JobId = jobId, Title = title, Status = status, Detail = detail, Scope = scope, NextStep = next, Severity = severity, SuggestedAction = action, ObservedUtc = now });
        }

        internal bool IsRecentFailure(MaintenanceRequest r)
        {
            // Uses CompletedUtc, or CreatedUtc when there is none. For example, with now at day
            // 10, a failure completed on day 3 counts and one completed on day 2 does not.
            return r.State == MaintenanceRequestState.Failed && (r.CompletedUtc ?? r.CreatedUtc) >= now.AddDays(-7);
        }

        internal MaintenanceFinding KeepObserved(MaintenanceFinding f)
        {
            // Returns the saved finding when it differs only in ObservedUtc, so unchanged findings
            // keep their first observation time and later compare equal to the saved list.
            return state.Maintenance.Findings.FirstOrDefault(old => old.Id == f.Id && old with { ObservedUtc = default } == f with { ObservedUtc = default }) ?? f;
        }

        internal bool IsAutomatic(MaintenanceFinding f)
        {
            if (f.SuggestedAction is not { } kind)
                return false;
            BackupJob? affected = state.Jobs.FirstOrDefault(j => j.Id == f.JobId);
            // A finding qualifies for automatic handling only when the policy approves its action
            // for the affected job, no pending request of the same kind and job exists, and that
            // kind is not cooling down.
            return PolicyApproves(state.Maintenance.Policy, kind, affected) && !state.Maintenance.Requests.Any(r => r.Kind == kind && r.JobId == f.JobId && PendingMaintenance(r))
                && !AutomaticMaintenanceCoolingDown(state, kind, f.JobId, now);
        }

        internal void Save(AppState s)
        {
            // Integrity is refreshed first, so the CurrentIntegrityFinding added below reflects
            // the state being saved. Any stale integrity:unresolved entry from this pass is
            // dropped before it.
            MaintenanceJournal.RefreshIntegrity(s);
            s.Maintenance.Findings = findings.Where(f => f.Id != "integrity:unresolved").ToList();
            s.Maintenance.Diagnostics = diagnostics;
            if (CurrentIntegrityFinding(s) is { } integrity)
                s.Maintenance.Findings.Add(integrity);
            MaintenanceJournal.RefreshHealth(s);
            // Compares the new findings with those held in the state captured at assessment time.
            // A journal entry is written only when they differ or the diagnostics changed.
            if (!findings.SequenceEqual(state.Maintenance.Findings) || diagnosticsChanged)
                MaintenanceJournal.Add(s.Maintenance, MaintenanceJournalKind.Assessment, "Refreshed",
                    "Saved maintenance assessment refreshed", "Changed saved maintenance facts or cached diagnostic coverage were recorded.",
                    "Source and repository contents were not read by this assessment.", "Saved profile and cached diagnostics", diagnostics?.CollectedUtc);
            // Optional follow-up runs only when allowed: vendor review is reset if needed, the
            // assessment time is recorded, and automatic maintenance and due discovery are queued.
            if (optionalAllowed)
            {
                if (vendorReviewChanged)
                    engine.InvalidateVendorReview(s, now);
                s.Maintenance.LastAssessmentUtc = now;
                engine.EnqueueAutomaticMaintenance(s);
                engine.QueueDueSuggestionDiscovery(s, now);
            }
        }
    }

    private sealed class FindingJobMatch
    {
        public MaintenanceFinding finding;
        internal bool IsFindingJob(BackupJob j)
        {
            return j.Id == finding.JobId;
        }
    }

    private sealed class StateHolder
    {
        public AppState state;
    }

    private sealed class ReserveCalculation
    {
        public long total;
        public BackupEngine.StateHolder holder;
        internal long Reserve(BackupJob j)
        {
            // Computes one job's free-space reserve against the shared total, reading settings
            // from the state held by the holder.
            return AutomaticResources.FreeSpaceReserve(holder.state.Settings, j, total);
        }
    }

    private sealed class MaintenanceAdmission
    {
        public BackupEngine engine;
        public List<MaintenanceRequest> admitted;
        internal void Admit(AppState state)
        {
            // Admission is refused outright while an update waits, so no request is added.
            if (engine.UpdatePending)
                throw new InvalidOperationException("The update is waiting for active operations to finish.");
            // An Assess request is always admitted first, with an empty job id.
            admitted.Add(engine.AdmitMaintenance(state, MaintenanceActionKind.Assess, "", false));
            foreach (MaintenanceFinding finding in state.Maintenance.Findings.Where(static f => f.SuggestedAction != null))
            {
                BackupJob? job = state.Jobs.FirstOrDefault(j => j.Id == finding.JobId);
                MaintenanceActionKind kind = finding.SuggestedAction!.Value;
                // && binds tighter than ||. A finding is skipped when policy refuses it, when it
                // is repository maintenance whose job is missing or still pending creation, or
                // when that kind is cooling down for the job.
                if (!PolicyApproves(state.Maintenance.Policy, kind, job)
                    || RepositoryMaintenance(kind) && (job == null || job.PendingCreation != null)
                    || AutomaticMaintenanceCoolingDown(state, kind, finding.JobId, DateTimeOffset.UtcNow))
                    continue;
                admitted.Add(engine.AdmitMaintenance(state, kind, finding.JobId, true));
            }
        }
    }

    private sealed class AdmissionFinding
    {
        public MaintenanceFinding finding;
        internal bool IsFindingJob(BackupJob j)
        {
            return j.Id == finding.JobId;
        }
    }

    private sealed class BiosVerification
    {
        public BiosUpdateAttempt attempt;
        public BiosUpdateAttempt verified;
        public BiosHardwareSnapshot hardware;
        internal void Record(AppState s)
        {
            // Record inequality means any change to the stored attempt since checking began aborts
            // the update.
            if (s.Maintenance.Suggestions.BiosAttempt != attempt)
                throw new InvalidOperationException("The BIOS attempt changed while checking the result.");
            s.Maintenance.Suggestions.BiosAttempt = verified;
            if (s.Maintenance.Diagnostics is { } report)
                s.Maintenance.Diagnostics = report with { Bios = new MaintenanceDiagnosticBios { Manufacturer = hardware.Manufacturer, BoardModel = hardware.BoardModel, Version = hardware.Version, ReleaseDate = hardware.ReleaseDate } };
            s.Maintenance.Suggestions.NextVendorAttemptUtc = DateTimeOffset.UtcNow;
            MaintenanceJournal.Add(s.Maintenance, MaintenanceJournalKind.Preparation, verified.Status.ToString(), "BIOS update verification", $"Installed BIOS {hardware.Version}. Requested BIOS {attempt.Package.Version}.", "Motherboard and BIOS version read after restart.", attempt.Package.SourceUri, DateTimeOffset.UtcNow);
        }
    }

    private sealed class MaintenanceQueue
    {
        public BackupEngine engine;
        /// <summary>
        /// Request ids already tried in this pass, so the same queued request is not picked again.
        /// </summary>
        public HashSet<string> attempted;
        public Func<MaintenanceRequest, bool> queuedFilter;
        internal bool IsQueuedUnattempted(MaintenanceRequest r)
        {
            return r.State == MaintenanceRequestState.Queued && !attempted.Contains(r.Id);
        }
    }

    private sealed class MaintenanceSelection
    {
        public AppState state;
        public MaintenanceRequest selected;
        public BackupEngine.MaintenanceQueue queue;
        public Func<MaintenanceRequest, bool> interruptedFilter;
        public Func<MaintenanceRequest, bool> failedFilter;
        internal bool IsCovered(MaintenanceRequest request)
        {
            return BackupEngine.CoveredByNewerVerification(state, request);
        }

        internal bool IsSelected(MaintenanceRequest r)
        {
            return r.Id == selected.Id;
        }
    }

    private sealed class WaitingReasonUpdate
    {
        public string wait;
        internal void Apply(MaintenanceRequest r)
        {
            r.WaitingReason = wait;
        }
    }

    private sealed class MaintenanceRequestRun
    {
        public MaintenanceRequest current;
        public bool started;
        public MaintenanceEvidence evidence;
        public BackupEngine.MaintenanceSelection selection;
        public Func<MaintenanceRequest, bool> startFilter;
        public Func<MaintenanceRequest, bool> finishFilter;
        internal void Start(AppState s)
        {
            // The request is looked up again by id in the given state, and Single fails unless
            // exactly one request matches.
            MaintenanceRequest request = s.Maintenance.Requests.Single(startFilter ??= IsCurrentForStart);
            // A verification covered by a newer one is cancelled and never started.
            if (BackupEngine.CancelCoveredVerification(s, request))
                return;
            // Start only from Queued, and only while no update is pending and the maintenance
            // state allows this request. Otherwise started stays false.
            if (request.State != MaintenanceRequestState.Queued || selection.queue.engine.UpdatePending || !BackupEngine.MaintenanceStateAllows(s, request))
                return;
            request.State = MaintenanceRequestState.Running;
            request.StartedUtc = DateTimeOffset.UtcNow;
            // The attempt is counted at start. Finish and Requeue take it back when the run is
            // interrupted.
            request.Attempts++;
            request.WaitingReason = "";
            request.Detail = "Maintenance is running.";
            started = true;
            if (MaintenanceDiscovery.IsDiscovery(request.Kind))
                MaintenanceDiscovery.BeginAttempt(s.Maintenance.Suggestions, request.Kind, request.StartedUtc.Value);
        }

        internal bool IsCurrentForStart(MaintenanceRequest r)
        {
            return r.Id == current.Id;
        }

        internal void Finish(AppState s)
        {
            MaintenanceRequest request = s.Maintenance.Requests.Single(finishFilter ??= IsCurrentForFinish);
            // Only a Running request can finish, so a request already requeued or failed is left
            // alone.
            if (request.State != MaintenanceRequestState.Running)
                return;
            if (selection.queue.engine.UpdatePending || !BackupEngine.MaintenanceStateAllows(s, request))
            {
                request.State = MaintenanceRequestState.Queued;
                // Undoes the attempt counted in Start, clamped so it never drops below zero.
                request.Attempts = Math.Max(0, request.Attempts - 1);
                request.Detail = "Maintenance was interrupted and remains safely queued.";
                request.WaitingReason = "Waiting for foreground work";
                if (MaintenanceDiscovery.IsDiscovery(request.Kind))
                    request.RetryAfter = MaintenanceDiscovery.Next(s.Maintenance.Suggestions, request.Kind);
                return;
            }
            evidence.CompletedUtc = DateTimeOffset.UtcNow;
            s.Maintenance.Evidence.Add(evidence);
            request.EvidenceId = evidence.Id;
            request.State = MaintenanceRequestState.Succeeded;
            request.CompletedUtc = evidence.CompletedUtc;
            request.Detail = evidence.Scope;
            request.WaitingReason = "";
            request.RetryAfter = null;
            // Job timestamps are updated only when the evidence belongs to the job's current
            // repository.
            if (s.Jobs.FirstOrDefault(j => j.Id == request.JobId) is { } job && job.RepositoryId == evidence.RepositoryId)
            {
                if (request.Kind is MaintenanceActionKind.Assess or MaintenanceActionKind.MetadataVerification)
                    job.LastVerified = evidence.CompletedUtc;
                if (request.Kind == MaintenanceActionKind.FullVerification)
                {
                    job.LastFullCheck = evidence.CompletedUtc;
                    job.RestoreVerificationFailed = false;
                }
            }
            // Keeps the newest 500 evidence entries by dropping from the front. For example, 503
            // entries lose the first 3.
            if (s.Maintenance.Evidence.Count > 500)
                s.Maintenance.Evidence.RemoveRange(0, s.Maintenance.Evidence.Count - 500);
        }

        internal bool IsCurrentForFinish(MaintenanceRequest r)
        {
            return r.Id == current.Id;
        }
    }

    private sealed class RequestJobMatch
    {
        public MaintenanceRequest request;
        internal bool IsRequestJob(BackupJob j)
        {
            return j.Id == request.JobId;
        }
    }

    private sealed class MaintenanceInterruption
    {
        public MaintenanceWorkloadStatus workload;
        public BackupEngine.MaintenanceSelection selection;
        internal void Requeue(AppState s)
        {
            MaintenanceRequest request = s.Maintenance.Requests.Single(selection.interruptedFilter ??= r => r.Id == selection.selected.Id);
            if (request.State == MaintenanceRequestState.Running)
            {
                request.State = MaintenanceRequestState.Queued;
                request.Attempts = Math.Max(0, request.Attempts - 1);
                request.Detail = "Maintenance was interrupted and remains safely queued.";
                // The waiting reason is chosen in order: pausing first, then the workload's yield
                // reason, then the default.
                request.WaitingReason = request.Paused ? "Maintenance paused" : workload.ShouldYield ? workload.Reason : "Waiting for foreground work";
                if (MaintenanceDiscovery.IsDiscovery(request.Kind))
                    request.RetryAfter = MaintenanceDiscovery.Next(s.Maintenance.Suggestions, request.Kind);
            }
        }
    }

    private sealed class MaintenanceFailure
    {
        public Exception ex;
        public BackupEngine.MaintenanceSelection selection;
        internal void Record(AppState s)
        {
            MaintenanceRequest request = s.Maintenance.Requests.Single(selection.failedFilter ??= r => r.Id == selection.selected.Id);
            if (request.State != MaintenanceRequestState.Running)
                return;
            if (MaintenanceDiscovery.IsDiscovery(request.Kind))
                MaintenanceDiscovery.FailedAttempt(s.Maintenance.Suggestions, request.Kind, DateTimeOffset.UtcNow);
            // A cancellation is reported as a time limit. Any other message is cut to at most
            // MaintenanceSampleNodes characters.
            request.Detail = ex is OperationCanceledException ? "Maintenance reached its time limit. No successful proof was recorded." : ex.Message[..Math.Min(ex.Message.Length, MaintenanceSampleNodes)];
            // The third failed attempt is final. Earlier ones requeue with a delay of one minute
            // per attempt, so a second attempt retries after 2 minutes. Discovery requests use
            // MaintenanceDiscovery.Next instead.
            request.State = request.Attempts >= 3 ? MaintenanceRequestState.Failed : MaintenanceRequestState.Queued;
            // Only a final failure gets a completion time, and only a queued retry keeps a
            // RetryAfter.
            request.CompletedUtc = request.State == MaintenanceRequestState.Failed ? DateTimeOffset.UtcNow : null;
            request.RetryAfter = request.State == MaintenanceRequestState.Queued ? DateTimeOffset.UtcNow.AddMinutes(request.Attempts) : null;
            if (request.State == MaintenanceRequestState.Queued && MaintenanceDiscovery.IsDiscovery(request.Kind))
                request.RetryAfter = MaintenanceDiscovery.Next(s.Maintenance.Suggestions, request.Kind);
            request.WaitingReason = request.State == MaintenanceRequestState.Queued ? "Waiting before retry" : "";
        }
    }

    private sealed class RecoverySample
    {
        public CancellationToken token;
        public Snapshot snapshot;
        public MaintenanceRequest request;
        public int seen;
        /// <summary>
        /// Holds paths to visit, ordered by a string priority.
        /// </summary>
        public PriorityQueue<string, string> pending;
        public HashSet<string> visited;
        public Dictionary<string, SnapshotFile> candidates;
        public Func<SnapshotFile, string> nodeKeySelector;
        internal string PathKey(string path)
        {
            // Hashes the ownership token, a NUL separator and the path with SHA-256 and returns 64
            // uppercase hex characters. The same path yields a different key under another token.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(request.OwnershipToken + "\0" + path)));
        }

        internal string NodeKey(SnapshotFile n)
        {
            return PathKey(n.Path);
        }
    }

    private sealed class SampleReadCount
    {
        /// <summary>
        /// Count of node lines read so far, checked against MaintenanceSampleNodes.
        /// </summary>
        public int read;
        public BackupEngine.RecoverySample sample;
    }

    private sealed class SampleFileLookup
    {
        public string selectedPath;
        /// <summary>
        /// Set once the snapshot header line has been accepted.
        /// </summary>
        public bool header;
        public SnapshotFile? found;
        public BackupEngine.SampleReadCount readCount;
        internal void ReadLine(string line)
        {
            // Cancellation is checked before each line is parsed.
            readCount.sample.token.ThrowIfCancellationRequested();
            using JsonDocument document = JsonDocument.Parse(line);
            JsonElement value = document.RootElement;
            if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty("struct_type", out JsonElement structType))
                throw new InvalidDataException("Recovery sample metadata is invalid.");
            // Exactly one snapshot header is accepted, and its id must match the sampled snapshot.
            // A second header is rejected.
            if (structType.GetString() == "snapshot")
            {
                if (header || !value.TryGetProperty("id", out JsonElement sid) || sid.GetString() != readCount.sample.snapshot.Id)
                    throw new InvalidDataException("Recovery sample snapshot identity is invalid.");
                header = true;
                return;
            }
            // Every non-header line counts toward the bound, including those for other paths. The
            // scan fails on line MaintenanceSampleNodes + 1.
            if (++readCount.read > MaintenanceSampleNodes)
                throw new InvalidDataException("The saved recovery sample exceeded its bounded metadata scan.");
            // A node line before the header, a line of another struct type, or a node without a
            // string path makes the whole scan fail.
            if (!header || structType.GetString() != "node" || !value.TryGetProperty("path", out JsonElement path) || path.GetString() is not { } file)
                throw new InvalidDataException("Recovery sample metadata is invalid.");
            if (file != selectedPath)
                return;
            // The selected path may appear only once, and it must be a file with an integer size.
            // A second match or a missing field throws.
            if (found != null || !value.TryGetProperty("type", out JsonElement kind) || kind.GetString() != "file"
                || !value.TryGetProperty("size", out JsonElement fileSize) || !fileSize.TryGetInt64(out long size))
                throw new InvalidDataException("The selected recovery file metadata is invalid.");
            found = new SnapshotFile(file, "file", size);
        }
    }

    private sealed partial class SampleListingReader
    {
        public string folder;
        /// <summary>
        /// Token source that limits how long the listing may run.
        /// </summary>
        public CancellationTokenSource listingBudget;
        public bool header;
        /// <summary>
        /// Records whether the listing was cut short.
        /// </summary>
        public bool capped;
        public BackupEngine.RecoverySample sample;
    }
}
