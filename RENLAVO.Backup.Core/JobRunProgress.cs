/*
 * Tracks a running backup job through five fixed phases and turns that into a never-decreasing
 * overall fraction and an optional remaining-time estimate. The constructor sets each phase's
 * expected duration from up to eight past timings that match the checkpoint's check, scan and
 * scope settings, or from size-based defaults. Phase and Read both call AccountTime first, so time
 * up to a phase switch is charged to the phase that was running. Writes and CloudTransfers feed
 * throughput samples that Read reports only while "Backing up". Complete charges the last interval
 * and returns the timing record that later runs learn from.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
namespace RENLAVO.Backup.Core;

internal sealed class JobRunProgress
{
	private readonly BackupJob job;
	private readonly BackupCheckpoint checkpoint;
	private readonly Stopwatch clock = Stopwatch.StartNew();
	private readonly Dictionary<string, double> expected = new(StringComparer.Ordinal);
	/// <summary>
	/// Copy of the per-phase seconds the checkpoint already held; Read subtracts it so elapsed time
	/// covers only this attempt.
	/// </summary>
	private readonly Dictionary<string, double> priorAttemptSeconds;
	/// <summary>
	/// Phases whose estimate came from history; RefreshPendingEstimates never touches these.
	/// </summary>
	private readonly HashSet<string> learnedPhases = new();
	/// <summary>
	/// phaseFraction is the highest reported fraction of the current phase, capped at .999;
	/// lastMeasuredProgress is the stopwatch time it last rose or the phase changed.
	/// </summary>
	private double lastSeconds, phaseFraction, lastMeasuredProgress;
	private long completedFiles, completedBytes, totalFiles, totalBytes;
	private ulong previousWrites;
	private double writeSampleTime, smoothedWriteRate;
	private bool hasWriteSample;
	private ulong previousCloudTransferBytes;
	private double cloudTransferSampleTime, cloudTransferProducerSeconds, cloudTransferRate;
	private bool hasCloudTransferSample, hasCloudTransferRate;
	private static readonly string[] Phases = ["Preparing", "Checking limits", "Backing up", "Verifying", "Maintaining"];
	public JobRunProgress(BackupJob job, BackupCheckpoint checkpoint)
	{
		this.job = job;
		this.checkpoint = checkpoint;
		priorAttemptSeconds = new(checkpoint.PhaseSeconds);
	// With a snapshot id present, the checkpoint's counts serve as both the completed values and
	// the totals.
	if (checkpoint.SnapshotId.Length > 0) completedFiles = totalFiles = checkpoint.Files;
	if (checkpoint.SnapshotId.Length > 0) completedBytes = totalBytes = checkpoint.Bytes;
		var timings = job.Timings.Where(t => t.FullCheck == checkpoint.FullCheck && t.FullSourceScan == checkpoint.FullSourceScan && t.Scope == checkpoint.Scope).TakeLast(8).ToArray();
		Learned = timings.Length > 0;
		var defaults = DefaultEstimates();
		for (var i = 0; i < Phases.Length; i++)
		{
			var samples = timings.Select(t => t.PhaseSeconds.GetValueOrDefault(Phases[i])).Where(v => v > 0).ToArray();
			var alreadyMeasured = Phases[i] == "Verifying" && checkpoint.FullCheck && checkpoint.Verified;
			// Weighted mean with weights 1..n, newest heaviest: samples 10, 20, 40 give (10 + 40 +
			// 120) / 6 ≈ 28.3 s.
			expected[Phases[i]] = samples.Length == 0 || alreadyMeasured ? defaults[i] : samples.Select((v, n) => v * (n + 1)).Sum() / (samples.Length * (samples.Length + 1) / 2.0);
			if (samples.Length > 0 && !alreadyMeasured) learnedPhases.Add(Phases[i]);
		}
	}
	public bool Learned { get; }
	/// <summary>
	/// Returns estimates in Phases order. For example, a local job of 8e9 bytes and 3000 files
	/// scans in 8e9 / 8e7 + 3000 / 1500 = 102 s; every scan is at least 30 s.
	/// </summary>
	private double[] DefaultEstimates()
	{
		var bytes = Math.Max(Math.Max(job.LogicalBytes, checkpoint.Bytes), Math.Max(totalBytes, completedBytes));
		var files = Math.Max(Math.Max(job.FileCount, checkpoint.Files), Math.Max(totalFiles, completedFiles));
		var speed = job.IsCloud ? 5e6 : 8e7;
		var scan = Math.Max(30, bytes / speed + files / 1500.0);
		var totalWork = Math.Max(30, Math.Max(bytes, job.StoredBytes) / speed + files / 1500.0);
		// Limit checking is budgeted at a quarter of the scan, and only when a snapshot size cap
		// is set or the scope is "large".
		var limits = job.MaximumSnapshotBytes > 0 || checkpoint.Scope == "large" ? scan * .25 : 0;
		var backup = scan;
		// An unverified full check must reread everything, stored bytes included, plus 10 s;
		// otherwise verification is a flat 8 s.
		var verify = checkpoint.FullCheck && !checkpoint.Verified ? totalWork + 10 : 8;
		var maintenance = job.Retention.Mode is "files" or "automatic" or "bounded" || job.Retention.Enabled ? Math.Max(12, scan * .15) : 0;
		return [5, limits, backup, verify, maintenance];
	}

	/// <summary>
	/// As file and byte counts grow, this raises later phases that have no learned timing; it never
	/// lowers an estimate.
	/// </summary>
	private void RefreshPendingEstimates(int currentPhase)
	{
		var defaults = DefaultEstimates();
		for (var i = currentPhase + 1; i < Phases.Length; i++)
			if (!learnedPhases.Contains(Phases[i]))
				expected[Phases[i]] = Math.Max(expected[Phases[i]], defaults[i]);
	}
	public void Phase(string phase)
	{
		AccountTime();
		// Time was already charged above, so repeating the current phase changes nothing else.
		if (checkpoint.Phase == phase) return;
		checkpoint.Phase = phase; phaseFraction = 0; lastMeasuredProgress = clock.Elapsed.TotalSeconds;
		hasCloudTransferSample = hasCloudTransferRate = false;
	}
	/// <summary>
	/// bytes is a running total. The rate is the difference over elapsed time, smoothed 60/40: 100
	/// MB to 300 MB over 2 s is 100 MB/s, and a prior 50 MB/s becomes 70. A falling total only
	/// resets the baseline.
	/// </summary>
	public void Writes(ulong bytes)
	{
		var now = clock.Elapsed.TotalSeconds;
		if (hasWriteSample && now > writeSampleTime && bytes >= previousWrites)
		{
			var rate = (bytes - previousWrites) / (now - writeSampleTime);
			smoothedWriteRate = smoothedWriteRate == 0 ? rate : smoothedWriteRate * .6 + rate * .4;
		}
		previousWrites = bytes;
		writeSampleTime = now;
		hasWriteSample = true;
	}
	/// <summary>
	/// Uses the producer's own elapsed clock, not the stopwatch, for the rate. A counter or clock
	/// that runs backwards clears the rate and starts a new baseline. An equal producer time keeps
	/// the old baseline.
	/// </summary>
	public void CloudTransfers(ulong bytes, double elapsedSeconds, bool reset = false)
	{
		if (!job.IsCloud || !double.IsFinite(elapsedSeconds) || elapsedSeconds < 0) return;
		if (reset)
		{
			hasCloudTransferSample = hasCloudTransferRate = false;
			return;
		}
		var now = clock.Elapsed.TotalSeconds;
		if (hasCloudTransferSample && (bytes < previousCloudTransferBytes || elapsedSeconds < cloudTransferProducerSeconds))
		{
			hasCloudTransferRate = false;
		}
		else if (hasCloudTransferSample)
		{
			if (elapsedSeconds == cloudTransferProducerSeconds) return;
			cloudTransferRate = (bytes - previousCloudTransferBytes) / (elapsedSeconds - cloudTransferProducerSeconds);
			hasCloudTransferRate = double.IsFinite(cloudTransferRate);
		}
		previousCloudTransferBytes = bytes;
		cloudTransferProducerSeconds = elapsedSeconds;
		cloudTransferSampleTime = now;
		hasCloudTransferSample = true;
	}
	private void AccountTime()
	{
		var now = clock.Elapsed.TotalSeconds;
		var delta = now - lastSeconds; lastSeconds = now;
		checkpoint.ActiveSeconds += delta;
		checkpoint.PhaseSeconds[checkpoint.Phase] = checkpoint.PhaseSeconds.GetValueOrDefault(checkpoint.Phase) + delta;
	}
	/// <summary>
	/// Every argument is optional. Totals are kept at or above the completed counts set in the same
	/// call.
	/// </summary>
	public JobProgress Read(double? fraction = null, long? files = null, long? bytes = null, long? fileTotal = null, long? byteTotal = null)
	{
		AccountTime();
		if (files.HasValue) completedFiles = Math.Max(0, files.Value);
		if (bytes.HasValue) completedBytes = Math.Max(0, bytes.Value);
		if (fileTotal.HasValue) totalFiles = Math.Max(completedFiles, fileTotal.Value);
		if (byteTotal.HasValue) totalBytes = Math.Max(completedBytes, byteTotal.Value);
		// The phase fraction only moves forward.
		if (fraction.HasValue && double.IsFinite(fraction.Value) && fraction.Value > phaseFraction) { phaseFraction = Math.Max(phaseFraction, Math.Clamp(fraction.Value, 0, .999)); lastMeasuredProgress = clock.Elapsed.TotalSeconds; }
		// An unknown phase name counts as the first phase.
		var number = Array.IndexOf(Phases, checkpoint.Phase); if (number < 0) number = 0;
		RefreshPendingEstimates(number);
		var elapsed = checkpoint.PhaseSeconds.GetValueOrDefault(checkpoint.Phase) - priorAttemptSeconds.GetValueOrDefault(checkpoint.Phase);
		// Holds the whole current phase's expected duration: 10 s when unknown, at least 1 s.
		var remainingPhase = Math.Max(1, expected.GetValueOrDefault(checkpoint.Phase, 10));
		if (phaseFraction > .02)
		{
			// A transfer can report monotonic progress while temporarily going
			// idle. Never let that one observation compress the whole copy
			// phase into a small estimate; use measured history as a floor.
			remainingPhase = Math.Max(checkpoint.Phase == "Backing up" ? remainingPhase * .25 : 1, elapsed / phaseFraction);
			// Stored, so later reads and the overall total use the extrapolation; for example, 30
			// s at .2 gives 150 s.
			expected[checkpoint.Phase] = remainingPhase;
		}
		// With no measured fraction, a time-based guess that rises toward .94: 50 s into a 100 s
		// estimate gives 50 / 110 ≈ .45.
		var phaseStart = phaseFraction > 0 ? phaseFraction : Math.Min(.94, elapsed / (remainingPhase + elapsed * .2));
		var beforeCurrent = Phases.Take(number).Sum(p => expected[p]);
		var totalExpected = Math.Max(1, expected.Values.Sum());
		// The overall fraction never drops and stays at or below .99.
		checkpoint.Fraction = Math.Max(checkpoint.Fraction, Math.Min(.99, (beforeCurrent + remainingPhase * phaseStart) / totalExpected));
		var remaining = Math.Max(1, remainingPhase - elapsed) + Phases.Skip(number + 1).Sum(p => expected[p]);
		// An overrunning phase adds 15% of its elapsed time as padding, at least 5 s.
		if (elapsed > remainingPhase) remaining += Math.Max(5, elapsed * .15);
		var firstMonitorableWrite = checkpoint.SnapshotId.Length > 0 || checkpoint.EmptySelection;
		var hasRemoteWork = totalFiles > 0 || totalBytes > 0;
		var monitorable = firstMonitorableWrite || (hasRemoteWork && (number >= 3 || checkpoint.Phase == "Backing up" && phaseFraction > .02));
		// Outside the copy phase, the estimate is hidden when the phase stalls: no fraction past
		// 1.5× its estimate (minimum 30 s), or no new fraction for 30 s.
		if (checkpoint.Phase != "Backing up" && ((phaseFraction == 0 && elapsed > Math.Max(30, remainingPhase * 1.5)) || (phaseFraction > 0 && clock.Elapsed.TotalSeconds - lastMeasuredProgress > 30))) monitorable = false;
		// For primary scope with secondary frequency enabled, the file size limit is the smaller
		// of the job limit and the threshold. Throughput samples older than 5 s are reported as 0.
		return new JobProgress(job.Id, checkpoint.Phase, checkpoint.Fraction, completedFiles, completedBytes) { RunId = checkpoint.RunId, RemainingSeconds = monitorable ? remaining : null, Learned = Learned, TotalFiles = totalFiles, TotalBytes = totalBytes, MaximumFileBytes = checkpoint.Scope == "primary" && job.SecondaryFrequency.Enabled ? (job.MaximumFileBytes > 0 ? Math.Min(job.MaximumFileBytes, job.SecondaryFrequency.ThresholdBytes) : job.SecondaryFrequency.ThresholdBytes) : job.MaximumFileBytes, Scope = checkpoint.Scope, CloudTransferBytesPerSecond = checkpoint.Phase == "Backing up" && hasCloudTransferRate ? (clock.Elapsed.TotalSeconds - cloudTransferSampleTime > 5 ? 0 : cloudTransferRate) : null, WriteBytesPerSecond = checkpoint.Phase == "Backing up" && hasWriteSample ? (clock.Elapsed.TotalSeconds - writeSampleTime > 5 ? 0 : smoothedWriteRate) : null };
	}
	public JobTiming Complete()
	{
		AccountTime();
		return new(checkpoint.FullCheck, checkpoint.FullSourceScan, checkpoint.Bytes, checkpoint.Files, new(checkpoint.PhaseSeconds), checkpoint.Scope);
	}
}
