/*
 * Holds how one native updater run ended: transaction and candidate IDs, process ID, start and
 * completion times, and exit code.
 */
namespace RENLAVO.Backup.PackageUpdates;

internal sealed record NativeInstallerExit
{
    public string Format { get; init; } = "dd-backup-native-updater-exit-1";
    public string TransactionId { get; init; } = "";
    public string CandidateId { get; init; } = "";
    public int ProcessId { get; init; }
    public DateTimeOffset StartedUtc { get; init; }
    public DateTimeOffset CompletedUtc { get; init; }
    public int ExitCode { get; init; }
}
