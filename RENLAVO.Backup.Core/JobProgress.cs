using System;
using System.Collections.Generic;
using System.Text.Json;

namespace RENLAVO.Backup.Core;

/// <summary>One progress update from a running backup or restore. Fraction is 0..1; timing fields expose the same remaining estimate wherever the job is shown.</summary>
public sealed record JobProgress(
    string JobId, string Phase, double Fraction, long Files, long Bytes)
{
    /// <summary>Identifies the run, so jobs that reuse the same Id are not the same identity.</summary>
    public string RunId { get; init; } = "";

    /// <summary>Estimated seconds left, when this backup stands on recorded history; none when nothing is recorded yet. Active time spent only, window and pauses not counted (the Estimate policy).</summary>
    public double? RemainingSeconds { get; init; }

    /// <summary>Whether RemainingSeconds stands on the learned weights (history, and on Full a prepare rate met this run) rather than the first-run fallback: a learned zero is a real finish, a fallback zero means unknown.</summary>
    public bool Learned { get; init; }

    // Immutable backup-scope totals known before movement begins. Carrying
    // them through progress keeps every display and restore-drill UoW from rediscovering
    // source identity while transferring. Defaults zero keep old and unknown callers valid.
    public long TotalFiles { get; init; }
    /// <summary>
    /// A total of zero can mean "not supplied" rather than an empty scope, so anything dividing by
    /// TotalFiles or TotalBytes has to treat zero as no data.
    /// </summary>
    public long TotalBytes { get; init; }
    /// <summary>
    /// MaximumFileBytes follows the same rule: zero means unknown.
    /// </summary>
    public long MaximumFileBytes { get; init; }

    /// <summary>Throughput actually completed by the backup engine and the cloud client. Null means no fresh sample; progress must not synthesise either.</summary>
    public double? WriteBytesPerSecond { get; init; }
    /// <summary>
    /// The two rates are separate samples, so one can be fresh while the other is null.
    /// </summary>
    public double? CloudTransferBytesPerSecond { get; init; }

    /// <summary>Backup scope for progress fraction accounting (all or selected).</summary>
    public string Scope { get; init; } = "all";
}

/// <summary>How a backup is checkpointed while it runs, loaded on a restart: Phase is the phase machine, SnapshotId the snapshot taken, and EmptySelection records that the run matched nothing, so a resume must not turn an empty selection into the whole source.</summary>
public sealed record BackupCheckpoint
{
    // Phase machine for backup resume state. Materialise and Upload both treat
    // the committed chunk set as authoritative; data verification remains distinct so a
    // resume never mistakes materialisation for verified data.
    public string RunId { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// RunId gets a fresh 32-hex-digit Guid for each new instance. A loaded checkpoint keeps its
    /// stored RunId only when the saved data contains one; otherwise it looks like a new run.
    /// </summary>
    public string Phase { get; set; } = "Preparing";
    public string SnapshotId { get; set; } = "";
    /// <summary>
    /// Scope has the same "all" default as JobProgress and JobTiming, so rows saved without a scope
    /// fall into the all class.
    /// </summary>
    public string Scope { get; set; } = "all";
    public bool EmptySelection { get; set; }
    public bool FullCheck { get; set; }
    public bool FullSourceScan { get; set; }

    // Step-tree values measured at the transition out of a phase. Persisted so a
    // restart continues the same tree instead of losing timings or showing a step complete
    // before its bar has moved.
    /// <summary>Whether the restore drill stood behind the data, fixed at the transition to verifying: the measured side of the restore verdict, kept with the rest of the tree's measured values across a restart.</summary>
    public bool Verified { get; set; }
    /// <summary>Real decryption proven across a complete restore-drill run plus a full backup-time read proof. Missing on a persisted uploading row means the drill
    /// turned back; resume then refuses to inherit the drill and upload from a fresh no-run checkpoint.</summary>
    public bool FullDataVerified { get; set; }
    public long Bytes { get; set; }
    /// <summary>Bytes the upload added to storage, the part of Bytes the measured-throughput estimate is fed.; a restart before the upload phase completed leaves this zero and Upload learns nothing.</summary>
    public long AddedBytes { get; set; }
    public long Files { get; set; }
    public double Fraction { get; set; }

    /// <summary>Estimate state, restart continuity only: ActiveSeconds is the phase active time at the last update.</summary>
    public double ActiveSeconds { get; set; }
    /// <summary>
    /// The inline empty dictionary means a checkpoint saved without PhaseSeconds loads with an
    /// empty map instead of null.
    /// </summary>
    public Dictionary<string, double> PhaseSeconds { get; set; } = new();
}

/// <summary>The run timing dataset: seconds per phase for a completed run, labelled with the run's shape (state \Timing.json), plus that engine's cryptographic core's processing unit and, only for restore, its apply rates. These weights feed Estimate prediction state; each full backup measures its own engine in its upload.</summary>
public sealed record JobTiming(
    bool FullCheck, bool FullSourceScan, long Bytes, long Files,
    Dictionary<string, double> PhaseSeconds,
    // all or selected for fair accounting: backup runs are compared within the same scope class.
    string Scope = "all",
    // Additive nullable fields keep every caller value-compatible.
    DateTimeOffset? CompletedUtc = null, bool? Succeeded = null, string RepositoryId = "", string SnapshotId = "");
