/*
 * Plain data records: AppState holds the settable settings, jobs, cloud connections and activity
 * log, while snapshots, stored files and activity entries are immutable positional records.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RENLAVO.Backup.Core;

public sealed record AppState
{
    /// <summary>
    /// A freshly constructed state is stamped with StateStore's current schema version.
    /// </summary>
    public int SchemaVersion { get; set; } = StateStore.SchemaVersion;
    public MaintenanceState Maintenance { get; set; } = new();
    public long NextCreationSequence { get; set; } = 1;
    public AppSettings Settings { get; set; } = new();
    public List<BackupJob> Jobs { get; set; } = [];
    public List<CloudConnection> CloudConnections { get; set; } = [];
    public List<ActivityEntry> Activity { get; set; } = [];
}

public sealed record PendingJobCreation
{
    public long Sequence { get; set; }
    public bool RunImmediately { get; set; }
    /// <summary>
    /// Each new instance gets a fresh GUID written as 32 hex digits without hyphens, unless it is
    /// assigned.
    /// </summary>
    public string ReservationToken { get; set; } = Guid.NewGuid().ToString("N");
    public string PublicationConnectionId { get; set; } = "";
}

public sealed record ActivityEntry(
    DateTimeOffset Time,
    string JobId,
    string JobName,
    string Operation,
    string Outcome,
    string Message);

public sealed record Snapshot(
    string Id,
    DateTimeOffset Time,
    long Files,
    long Bytes,
    string[] Paths,
    string TreeId = "",
    bool Rewritten = false,
    string OriginalId = "",
    string Scope = "all")
{
    /// <summary>
    /// Init-only flags default to false and are set through an initializer or with-expression.
    /// </summary>
    public bool Verified { get; init; }
    public bool Suspect { get; init; }
    public bool Unverifiable { get; init; }
}

public sealed record StoredFile(string Path, string Fingerprint, long Size, string Type);

public sealed record SnapshotFiles(Snapshot Snapshot, IReadOnlyDictionary<string, StoredFile> Files);

public sealed record SnapshotFile(string Path, string Type, long Size)
{
    /// <summary>
    /// Trailing slashes are trimmed first, so "docs/reports/" yields "reports" rather than an empty
    /// name.
    /// </summary>
    public string Name => System.IO.Path.GetFileName(Path.TrimEnd('/'));
}
