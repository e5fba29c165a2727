/*
 * Holds the saved state of one backup job: its settings (sources, a local or cloud target, size
 * limits, schedule, retention), its run records (timestamps, checkpoint, counters, status text)
 * and derived values marked JsonIgnore so they are not serialized. PrimaryDueAt works out the next
 * due time from the schedule mode, the secondary-frequency flag and the last success.
 * NeedsStorageNow and HasObsoleteDriveWait both read that due time through DueAt.
 * ClearObsoleteDriveWait resets status text that no longer applies.
 */
using System.Text.Json.Serialization;
namespace RENLAVO.Backup.Core;
public sealed record BackupJob
{
    public PendingSourceSelection NextRunSources{get;set;}
    public PendingJobCreation PendingCreation{get;set;}
    public string Icon{get;set;}="external-hdd";
    public string DetectedIcon{get;set;}="";
    public bool IconOverride{get;set;}
    public bool Paused{get;set;}
    public bool RunRequested{get;set;}
    public string DeletionToken{get;set;}=string.Empty;
    public bool DeletionStaged{get;set;}
    public bool DeletionDataRemoved{get;set;}
    public BackupCheckpoint Checkpoint{get;set;}
    public List<JobTiming> Timings{get;set;}=new();
    /// <summary>
    /// Each new job gets a GUID in "N" format, which is 32 hex digits without hyphens; Tag builds
    /// on this value.
    /// </summary>
    public string Id{get;set;}=Guid.NewGuid().ToString("N");
    public string Name{get;set;}="";
    public List<BoundPath> Sources{get;set;}=new();
    public BoundPath Destination{get;set;}=new();
    public string CloudConnectionId{get;set;}="";
    public string CloudFolder{get;set;}="";
    public long MaximumFileBytes{get;set;}
    public long MaximumSnapshotBytes{get;set;}
    public long MaximumStorageBytes{get;set;}
    public string StorageBudgetMode{get;set;}="fixed";
    public long RetainedFileCount{get;set;}
    public long RetainedVersionCount{get;set;}
    public long StoredBytes{get;set;}
    public string StorageWarning{get;set;}="";
    public BackupSchedule Schedule{get;set;}
    public SecondaryFrequency SecondaryFrequency{get;set;}=new();
    public DateTimeOffset? NextLargeRunUtc{get;set;}
    public int PrimaryRunsSinceLarge{get;set;}
    public DateTimeOffset? LastLargeSuccess{get;set;}
    public DateTimeOffset? LastPrimarySuccess{get;set;}
    public DateTimeOffset? NextRunUtc{get;set;}
    public bool? TriggerDriveWasAvailable{get;set;}
    public bool TriggerDrivePending{get;set;}
    public int? IntervalMinutes{get;set;}
    public string RepositoryId{get;set;}="";
    public bool NoRestoreCopiesConfirmed{get;set;}
    public string RestoreAccountRoot{get;set;}="";
    public bool RestoreVerificationFailed{get;set;}
    public string ProtectedPassword{get;set;}="";
    public bool Enabled{get;set;}=true;
    public int IntervalHours{get;set;}=24;
    public bool UseVss{get;set;}=true;
    public List<string> Excludes{get;set;}=new();
    [JsonIgnore]public List<string> SourceRulesForReview{get;init;}=new();
    public RetentionPolicy Retention{get;set;}=new();
    public DateTimeOffset? LastSuccess{get;set;}
    public DateTimeOffset? LastVerified{get;set;}
    public DateTimeOffset? LastFullCheck{get;set;}
    public DateTimeOffset? LastSourceScan{get;set;}
    public DateTimeOffset? LastPrimarySourceScan{get;set;}
    public DateTimeOffset? LastLargeSourceScan{get;set;}
    public DateTimeOffset? LastMaintenance{get;set;}
    public DateTimeOffset? RetryAfter{get;set;}
    public DateTimeOffset? LastAlert{get;set;}
    public string Status{get;set;}="Ready";
    public string Detail{get;set;}="First backup is due";
    public string LastSnapshotId{get;set;}="";
    public string LastVerifiedSnapshotId{get;set;}="";
    public long VersionCount{get;set;}
    public DateTimeOffset? NextMaintenance{get;set;}
    public bool NeedsAttention{get;set;}
    public bool HasCompleteFileCatalog{get;set;}
    /// <summary>
    /// Timings whose Succeeded is null count as completed; only an explicit false is left out.
    /// </summary>
    [JsonIgnore]public int CompletedRuns=>Timings.Count(t=>t.Succeeded!=false);
    [JsonIgnore]public string SecretRevision=>ProtectedPassword;
    public long LogicalBytes{get;set;}
    public long AddedBytes{get;set;}
    public long FileCount{get;set;}
    [JsonIgnore]public string Tag=>"dd-backup:"+Id;
    [JsonIgnore]public bool IsCloud=>CloudConnectionId.Length>0;
    /// <summary>
    /// A null Schedule gives a null Mode and falls to the default arm. Manual and DriveAvailable
    /// without a pending trigger return MaxValue, so they are never due. A pending drive trigger is
    /// due MinimumDays after the previous success, or at once (MinValue) if none exists. Otherwise
    /// NextRunUtc wins; failing that, with IntervalMinutes null and IntervalHours 24, the job is
    /// due 1440 minutes after the last success. When SecondaryFrequency is enabled, the last
    /// primary success is used.
    /// </summary>
    [JsonIgnore]public DateTimeOffset PrimaryDueAt=>Schedule?.Mode switch
    {
        "Manual"=>DateTimeOffset.MaxValue,
        "DriveAvailable" when!TriggerDrivePending=>DateTimeOffset.MaxValue,
        "DriveAvailable"=>(SecondaryFrequency.Enabled?LastPrimarySuccess:LastSuccess)is{}previous?previous.AddDays(Schedule.MinimumDays):DateTimeOffset.MinValue,
        _=>NextRunUtc??((SecondaryFrequency.Enabled?LastPrimarySuccess:LastSuccess)is{}last?last.AddMinutes(IntervalMinutes??IntervalHours*60):DateTimeOffset.MinValue)
    };
    /// <summary>
    /// The setter writes NextRunUtc, which the getter reads only in the default arm, so setting
    /// DueAt on a Manual or DriveAvailable job leaves DueAt unchanged.
    /// </summary>
    [JsonIgnore]public DateTimeOffset DueAt{get=>PrimaryDueAt;set=>NextRunUtc=value;}
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so Paused blocks everything and RunRequested bypasses both
    /// Enabled and schedulePaused. A checkpoint left by an interrupted run makes the job due
    /// whatever DueAt says.
    /// </summary>
    public bool NeedsStorageNow(DateTimeOffset now,bool schedulePaused=false)=>!Paused&&(RunRequested||Enabled&&!schedulePaused&&(Checkpoint is not null||DueAt<=now));
    /// <summary>
    /// The wait is stale when nothing would start the job now: it is not paused, has no checkpoint,
    /// has no run request and has a due time in the future.
    /// </summary>
    internal bool HasObsoleteDriveWait(DateTimeOffset now)=>Status=="Waiting for drive"&&!Paused&&Checkpoint is null&&!RunRequested&&DueAt>now;
    internal void ClearObsoleteDriveWait()
    {
        // The status text depends only on whether any backup has ever succeeded.
        Status=LastSuccess is null?"Ready":"Protected";
        Detail=Schedule?.Mode switch{"Manual"=>"Starts when you choose Run now.","DriveAvailable"=>"When drive is available",_=>"Waiting for the next scheduled backup."};
        // The chained assignment clears both the retry delay and the last alert time.
        RetryAfter=LastAlert=null;
    }
}
