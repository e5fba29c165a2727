/*
 * Runs one automatic maintenance update through admission, preparation, commit, install and
 * verification. It also checks and starts a BIOS update that relies on a prepared USB capsule, and
 * lazily reads file-version search results. The update method claims the operation slot and a
 * preparation marker under catalogLeaseGate, and records each phase with store.UpdateMaintenance
 * followed by MaintenanceChanged. It rechecks the queue under three nested locks before
 * committing. After commit the install is not cancelled, and finally releases the slot only if it
 * was claimed. BIOS steps are serialized by biosWorkflow.
 */
using System.Collections;
using System.IO;
using System.Text.Json;
namespace RENLAVO.Backup.Core;

public sealed partial class BackupEngine {
	public async Task DownloadMaintenanceUpdateAsync(MaintenanceUpdateItem selected, IMaintenanceUpdateAdapter adapter, CancellationToken token) {
		// The caller's token gets a ten-minute cap. This linked source doubles as the preparation
		// marker, so finally clears machineUpdatePreparation only if it still holds this instance.
		using var linked=CancellationTokenSource.CreateLinkedTokenSource(token); linked.CancelAfter(TimeSpan.FromMinutes(10));
		using var overlayCancellation=new CancellationTokenSource(); MaintenanceUpdatePreparation? plan=null;
		Task? progress=null;
		var committed=false; var report=false;
		try {
			lock(catalogLeaseGate) {
				// Wait(0) does not block, so a busy slot or any competing work makes the method
				// return quietly. report is set only after the slot is taken, so finally releases
				// the slot only in that case.
				if(foregroundWaiting || maintenanceCancellation!=null || machineUpdatePreparation!=null || UpdatePending || ShutdownPending || !operation.Wait(0,token)) return;
				machineUpdatePreparation=linked; machineUpdatePreparingDomain=selected.Candidate.Domain; machineUpdatePreparationNeedsConsent=true; report=true;
			}
			// Metadata discovery and writer copy can spend real time on users'
			// low-bandwidth or metered links.  Keep that phase fully cancellable and
			// revalidate the queue immediately before any machine-wide side effect.
			AppState queue=store.Read();
			// A domain missing from Automatic counts as off. The method also stops if a backup is
			// eligible or the workload asks maintenance to yield.
			if(!queue.Maintenance.UpdateQueue.Automatic.GetValueOrDefault(selected.Candidate.Domain) || EligibleBackupWaiting(queue)
				|| RefreshMaintenanceWorkloadStatus().ShouldYield) return;
			// Attempts stops at 100. The failure handler uses it for the retry backoff.
			store.UpdateMaintenance(m=>{ var item=m.Maintenance.UpdateQueue.Items.Single(i=>i.Candidate.Id==selected.Candidate.Id); item.Phase=MaintenanceUpdatePhase.Preparing; item.Status="Downloading and verifying the update"; item.Attempts=Math.Min(100,item.Attempts+1); item.Detail=""; item.RetryAfterUtc=null; });
			MaintenanceChanged();
			// The watcher stops when overlayCancellation fires, either right after commit or in
			// finally.
			progress=WatchMachineUpdatePreparationAsync(selected.Candidate.Domain,linked,overlayCancellation.Token,true);
			using(MaintenanceResourceScope.Enter()) plan=await adapter.PrepareAsync(selected.Candidate,linked.Token);
			linked.Token.ThrowIfCancellationRequested();
			// A plan that can no longer commit marks the item Blocked with the plan's reason.
			// finally then discards the plan because nothing was committed.
			if(!MaintenanceUpdates.CanCommit(selected.Candidate,plan,DateTimeOffset.UtcNow)) {
				store.UpdateMaintenance(m=>{ var item=m.Maintenance.UpdateQueue.Items.Single(i=>i.Candidate.Id==selected.Candidate.Id); item.Phase=MaintenanceUpdatePhase.Blocked; item.Status="No longer actionable with the current update inventory"; item.Detail=plan.BlockedReason; });
				MaintenanceChanged(); return;
			}
			// Reserialize and admit at the last possible moment.  While this guard
			// remains held there are no awaits before the applying write/journal, so no
			// queued foreground waiter can win a race between admission and execution.
			lock(queueAdmissionGate) lock(shutdownGate) lock(catalogLeaseGate) {
				linked.Token.ThrowIfCancellationRequested();
				queue=store.Read();
				// Throwing cancellation instead of returning sends control to the first catch,
				// which puts the item back to Queued.
				if(foregroundWaiting || UpdatePending || shutdownQueue!=null || shutdownLease!=null || EligibleBackupWaiting(queue) || GetMaintenanceWorkloadStatus().ShouldYield || !queue.Maintenance.UpdateQueue.Automatic.GetValueOrDefault(selected.Candidate.Domain)) throw new OperationCanceledException(linked.Token);
				store.UpdateMaintenance(m=>{ var item=m.Maintenance.UpdateQueue.Items.Single(i=>i.Candidate.Id==selected.Candidate.Id); item.Phase=MaintenanceUpdatePhase.Committed; item.Status="Installing"; item.Detail=""; item.TransactionId=plan.TransactionId; item.InstallerMayBeActive=true; item.StartedUtc=DateTimeOffset.UtcNow; });
				// Because committed is set inside the locks, the catch filters skip the requeue
				// and finally skips DiscardAsync.
				committed=true; machineUpdatePreparation=null; machineUpdatePreparingDomain=null; machineUpdatePreparationNeedsConsent=false;
			}
			MaintenanceChanged();
			overlayCancellation.Cancel();
			// CancellationToken.None means that once committed, the install is not abandoned by
			// the ten-minute cap or by the caller.
			var result=await adapter.InstallAsync(selected.Candidate,plan,CancellationToken.None);
			// InstallerMayBeActive stays true unless the result is verified for this plan's
			// transaction id and the installer state is Succeeded, Failed or NotStarted. For
			// example, a verified Succeeded with a matching id clears it.
			store.UpdateMaintenance(m=>{ var item=m.Maintenance.UpdateQueue.Items.Single(i=>i.Candidate.Id==selected.Candidate.Id); item.Phase=MaintenanceUpdatePhase.AwaitingVerification; item.Status="Waiting for installed-version verification"; item.Detail=result.Detail; item.InstallerMayBeActive=!(result.TransactionVerified && result.TransactionId==plan.TransactionId && result.InstallerState is MaintenanceInstallerState.Succeeded or MaintenanceInstallerState.Failed or MaintenanceInstallerState.NotStarted); });
			MaintenanceChanged();
			// Verification uses the caller's token, not the ten-minute linked one.
			await VerifyMachineUpdateAsync(adapter,store.Read().Maintenance.UpdateQueue.Items.Single(i=>i.Candidate.Id==selected.Candidate.Id),token);
		} catch(OperationCanceledException) when(!committed) {
			store.UpdateMaintenance(m=>{ var item=m.Maintenance.UpdateQueue.Items.FirstOrDefault(i=>i.Candidate.Id==selected.Candidate.Id); if(item!=null){ item.Phase=MaintenanceUpdatePhase.Queued; item.Status="Will download on the next safe opportunity"; } });
			MaintenanceChanged();
		} catch(Exception ex) when(!(ex is OutOfMemoryException || ex is StackOverflowException)) {
			// While the installer may be active, a failure leaves the item unchanged. Otherwise
			// the backoff is 15 minutes times 2^min(Attempts,4), capped at six hours. Attempts 1
			// gives 30 minutes, and 4 or more gives 240 minutes.
			store.UpdateMaintenance(m=>{ var item=m.Maintenance.UpdateQueue.Items.FirstOrDefault(i=>i.Candidate.Id==selected.Candidate.Id); if(item!=null && !item.InstallerMayBeActive){ item.Phase=MaintenanceUpdatePhase.Failed; item.Status="Automatic download failed"; item.Detail=Err(ex); var delay=Math.Min(TimeSpan.FromHours(6).TotalSeconds,TimeSpan.FromMinutes(15).TotalSeconds*Math.Pow(2,Math.Min(item.Attempts,4))); item.RetryAfterUtc=DateTimeOffset.UtcNow+TimeSpan.FromSeconds(delay); } });
			MaintenanceChanged();
		} finally {
			// Only the cancellation that overlayCancellation causes in the watcher is swallowed.
			// Any other exception from it propagates.
			overlayCancellation.Cancel(); if(progress!=null) { try { await progress; } catch(OperationCanceledException) when(overlayCancellation.IsCancellationRequested) { } }
			if(!committed) {
				// Discard may take at most five seconds. A timeout or any other error is ignored,
				// so cleanup cannot hang. plan may still be null here.
				try { await adapter.DiscardAsync(selected.Candidate,plan).WaitAsync(TimeSpan.FromSeconds(5)); }
				catch(Exception ex) when(!(ex is OutOfMemoryException || ex is StackOverflowException)) { }
			}
			lock(catalogLeaseGate) { if(ReferenceEquals(machineUpdatePreparation,linked)) { machineUpdatePreparation=null; machineUpdatePreparingDomain=null; machineUpdatePreparationNeedsConsent=false; } if(report) operation.Release(); }
		}
	}

	/// <summary>
	/// Keeps at most the first 256 characters and turns control characters into spaces, so the
	/// stored detail stays on one line.
	/// </summary>
	static string Err(Exception ex)=>new(ex.Message.Take(256).Select(c=>char.IsControl(c)?' ':c).ToArray());

	public async Task StartBiosUpdateAsync(Guid id,CancellationToken token) {
		// The wait happens before try, so Release runs only after the semaphore was actually
		// acquired.
		await biosWorkflow.WaitAsync(token);
		try {
			// Only an attempt with the same id, in UsbPrepared or NotInstalled, may proceed.
			var attempt=store.Read().Maintenance.Suggestions.BiosAttempt; if(attempt is null||attempt.Id!=id||attempt.Status is not(BiosUpdateStatus.UsbPrepared or BiosUpdateStatus.NotInstalled)) throw new InvalidOperationException("The BIOS update status changed. Reopen the update to continue.");
			RequireBiosOffer(attempt.Package);
			var hardware=await biosPlatform.ReadHardwareAsync(token);
			RequireEligibleHardware(hardware,attempt.Package);
			// The firmware version must still equal the one recorded when the update was prepared.
			if(hardware.Version!=attempt.PreviousVersion) throw new IOException("The installed BIOS changed. Prepare the update again.");
			var drive=await ResolveBiosUsbAsync(attempt.UsbVolumeId,attempt.UsbIdentityHash,token);
			// The capsule on the resolved USB volume must still match the stored SHA-256.
			if(!await BiosUsbPreparation.MatchesAsync(Path.Combine(biosPlatform.VolumeRoot(drive.EligibleDrive),attempt.CapsuleName),attempt.CapsuleSha256,token)) throw new IOException("The prepared USB capsule is missing or has changed. Prepare the USB drive again.");
			token.ThrowIfCancellationRequested();
			// Records the current BootId with AwaitingRestart and clears RestartAccepted and both
			// observed versions.
			ChangeBiosAttempt(attempt,attempt with {BootId=hardware.BootId,Status=BiosUpdateStatus.AwaitingRestart,RestartAccepted=false,ObservedVersion="",ObservedMeVersion=""});
		} finally { biosWorkflow.Release(); }
	}

	public async Task<BiosStepProgress> CheckBiosWorkflowAsync(MaintenanceBiosPackage package,string language,bool force,CancellationToken token) {
		// With force the attempt is verified again. Otherwise the stored attempt is used as is.
		var attempt=force?await VerifyBiosAttemptAsync(token):store.Read().Maintenance.Suggestions.BiosAttempt;
		// An attempt for a different package is treated as none.
		if(attempt?.Package!=package) attempt=null;
		// The previous version falls back to the diagnostics BIOS version, then to an empty
		// string.
		var guide=BiosGuideFor(store.Read().Maintenance.Suggestions,package,attempt?.PreviousVersion??store.Read().Maintenance.Diagnostics?.Bios.Version??"");
		var usb=attempt?.Status is BiosUpdateStatus.UsbPrepared or BiosUpdateStatus.AwaitingRestart or BiosUpdateStatus.NotInstalled;
		// The USB capsule is rechecked only when force is set. An IOException marks it as not
		// ready.
		if(usb&&force) try { var drive=await ResolveBiosUsbAsync(attempt!.UsbVolumeId,attempt.UsbIdentityHash,token); usb=await BiosUsbPreparation.MatchesAsync(Path.Combine(biosPlatform.VolumeRoot(drive.EligibleDrive!),attempt.CapsuleName),attempt.CapsuleSha256,token); } catch(IOException) { usb=false; }
		return new(attempt,usb,guide.InstructionsPrintedFor(language),guide.InstructionsEmailedFor(language),attempt?.Status==BiosUpdateStatus.Installed);
	}

	/// <summary>
	/// The JSON is parsed again on every enumeration. A null root yields nothing, and a snapshot
	/// not found in captured throws. Entries without a matches array are skipped, and only "file"
	/// matches are yielded with their snapshot's capture time.
	/// </summary>
	private sealed class FileVersionEnumerable(string json,IReadOnlyDictionary<string,DateTimeOffset> captured,BackupJob job):IEnumerable<FileVersion>{
		public IEnumerator<FileVersion> GetEnumerator(){
			using var doc=JsonDocument.Parse(json);
			if(doc.RootElement.ValueKind==JsonValueKind.Null) yield break;
			foreach(var item in doc.RootElement.EnumerateArray()){
				var snapshot=item.GetProperty("snapshot").GetString()!;
				if(!captured.TryGetValue(snapshot,out var captured_at)) throw new InvalidDataException("A search result belongs to an unavailable backup version. Search again.");
				if(!item.TryGetProperty("matches",out var matches)||matches.ValueKind!=JsonValueKind.Array) continue;
				foreach(var match in matches.EnumerateArray()){
					if(match.GetProperty("type").GetString()!="file") continue;
					yield return new FileVersion(job.Id,job.Name,snapshot,captured_at,match.GetProperty("path").GetString()!,ResticClient.Number(match,"size"));
				}
			}
		}
		IEnumerator IEnumerable.GetEnumerator()=>GetEnumerator();
	}

}
