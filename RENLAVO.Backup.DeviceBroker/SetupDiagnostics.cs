/*
 * Captures a setup exception as a bounded SetupFailure record and writes it as JSON into the
 * broker's data directory, after confirming that the directory and any existing file are protected
 * and that the path has no reparse-point ancestors. Callers use TryRecordFailure, which discards
 * recorder errors so that reporting a failure does not throw; the overload that takes a delegate
 * lets the write step be replaced.
 */
using System.Text.Json;
using RENLAVO.Backup.DeviceMaintenance;

namespace RENLAVO.Backup.DeviceBroker;

internal sealed record SetupFailure
{
    public string Format { get; init; } = DeviceBrokerProtocol.SetupFailureFormat;
    public DateTimeOffset ObservedUtc { get; init; } = DateTimeOffset.UtcNow;
    public string Stage { get; init; } = "";
    public string ExceptionType { get; init; } = "";
    public string HResult { get; init; } = "";
    public string Detail { get; init; } = "";
}

internal static class SetupDiagnostics
{
    public const string FileName = "administrator-setup-internal.json";

    /// <summary>
    /// Truncates each field to a fixed length; HResult prints as eight hex digits, so -2147024891
    /// becomes 0x80070005.
    /// </summary>
    internal static SetupFailure Capture(string stage, Exception error)
    {
        // This diagnostic belongs to the protected maintenance directory but is
        // bounded so a pathological exception cannot create an unbounded file.
        string Bound(string value, int maximum) =>
            value.Length <= maximum ? value : value[..maximum];
        return new SetupFailure
        {
            Stage = Bound(stage, 128),
            ExceptionType = Bound(error.GetType().FullName ?? error.GetType().Name, 256),
            HResult = $"0x{error.HResult:X8}",
            Detail = Bound(error.ToString(), 16 * 1024)
        };
    }

    public static void TryRecordFailure(string stage, Exception error)
    {
        TryRecordFailure(stage, error, RecordProtected);
    }

    internal static void TryRecordFailure(
        string stage, Exception error, Action<SetupFailure> record)
    {
        // Any recorder exception other than OutOfMemory or StackOverflow is discarded, so callers
        // see no new error.
        try { record(Capture(stage, error)); }
        catch (Exception recorderFailure) when (
            recorderFailure is not OutOfMemoryException and not StackOverflowException) { }
    }

    private static void RecordProtected(SetupFailure failure)
    {
        string directory = DeviceBrokerProtocol.DataDirectory;
        // A missing directory means nothing is written; the directory is not created here.
        if (!Directory.Exists(directory)) { return; }
        ProtectedMaintenanceFiles.DemandProtected(directory, inherit: true);
        string path = Path.Combine(directory, FileName);
        DeviceBrokerProtocol.NoReparseAncestors(path);
        // An existing file is checked before FileMode.Create truncates and overwrites it.
        if (File.Exists(path))
        {
            ProtectedMaintenanceFiles.DemandProtected(path, inherit: false);
        }
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(failure, DeviceBrokerProtocol.Json);
        using var stream = new FileStream(
            path, FileMode.Create, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough);
        stream.Write(json);
        stream.Flush(true);
    }
}
