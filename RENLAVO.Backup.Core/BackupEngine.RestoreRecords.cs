/*
 * Declares three private records nested in BackupEngine: a health result with a message and a
 * restore flag that defaults to false, per-connection catalog status, and a single chosen restore
 * path.
 */
using System.Buffers;
using System.IO.Compression;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace RENLAVO.Backup.Core;

public sealed partial class BackupEngine
{
    private sealed partial record RestoreObservation(
        RestoreRepositoryHealth Health,
        string Message,
        bool CanRestore = false);

    /// <summary>
    /// Next must always be given, while LastSuccess and LastVerified may be null.
    /// </summary>
    private sealed record CatalogCheck(
        string ConnectionId,
        DateTimeOffset? LastSuccess,
        string SnapshotId,
        DateTimeOffset? LastVerified,
        bool VerificationFailed,
        string? StorageWarning,
        DateTimeOffset Next
    );

    private sealed record RestorePick(
        string JobId,
        string SnapshotId,
        string Path,
        string Type,
        long? Size);
}
