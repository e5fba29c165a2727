/*
 * Runs the restic executable for a backup job and interprets its results. RunAsync turns global
 * options, cloud and resource settings and the decrypted repository password into arguments and
 * environment variables, then starts the child process. RestoreAsync sends its command through
 * RunAsync, and RequireSuccess turns a non-zero exit into a ResticException. Number reads JSON
 * counters, and RetentionArguments builds the forget command from a job's keep policy.
 */
using System.Globalization;
using System.Text.Json;

namespace RENLAVO.Backup.Core;

public sealed record ProcessResult(int ExitCode, string Output, string Error);

public sealed record ResticRequest(string Executable, string Repository, string Password,
    string CacheDirectory, AppSettings Settings, IReadOnlyList<string> Arguments)
{
    public IReadOnlyDictionary<string, string>? Environment { get; init; }
    public string? RcloneExecutable { get; init; }
}

/// <summary>
/// Keeps the process exit code alongside the message text.
/// </summary>
public sealed class ResticException : IOException
{
    public ResticException(int code, string message) : base(message) => ExitCode = code;
    public int ExitCode { get; }
}

/// <summary>Runs restic for one job: JSON output, the job's repository, password, cache and resource limits.</summary>
public sealed class ResticClient(string executable, string cacheDir, CloudService? cloud = null)
{
    public string Executable { get; } = Path.GetFullPath(executable);
    public string CacheDirectory { get; } = Path.GetFullPath(cacheDir);

    public Task<ProcessResult> RunAsync(BackupJob job, string repository, AppSettings settings,
        IReadOnlyList<string> args, CancellationToken token, Action<string>? line = null)
    {
        var tuned = AutomaticResources.ForJob(settings, job);
        var environment = new Dictionary<string, string>();
        var arguments = new List<string> { "--json", "-r", repository, "--cache-dir", CacheDirectory };
        if (job.IsCloud)
        {
            var service = cloud ?? throw new IOException("Cloud storage is not configured.");
            // Cloud variables are added first, so the password and Go runtime entries set
            // afterwards replace any entry with the same name. A cloud job without a CloudService
            // fails before any process starts.
            foreach (var (name, value) in service.EnvironmentFor(job.CloudConnectionId)) environment[name] = value;
            arguments.AddRange(["-o", "rclone.program=" + service.Executable]);
            if (tuned.UploadLimitKiB > 0) arguments.AddRange(["--limit-upload", tuned.UploadLimitKiB.ToString(CultureInfo.InvariantCulture)]);
        }
        environment["RESTIC_PASSWORD"] = SecretProtection.Unprotect(job.ProtectedPassword);
        environment["GOMAXPROCS"] = tuned.CpuWorkers.ToString(CultureInfo.InvariantCulture);
        // For example, a MemoryTargetMiB of 512 yields GOMEMLIMIT=512MiB, and GOMAXPROCS limits
        // Go's parallel threads to the tuned worker count.
        environment["GOMEMLIMIT"] = tuned.MemoryTargetMiB.ToString(CultureInfo.InvariantCulture) + "MiB";
        // Caller arguments follow the global options, so the restic command word comes after
        // --json, -r and --cache-dir.
        arguments.AddRange(args);
        return ChildProcess.RunAsync(Executable, arguments, environment, token, line,
            runAtLowPriority: true, linesOnly: line is not null, runInProcessGroup: true);
    }

    /// <summary>Restores a whole snapshot into destination, checking the restored data.</summary>
    public async Task RestoreAsync(BackupJob job, string repository, AppSettings settings, string snapshotId,
        string destination, CancellationToken token) => RequireSuccess(await RunAsync(job, repository, settings,
            ["restore", snapshotId, "--target", destination, "--verify", "--sparse", "--overwrite", "never"], token));

    public static void RequireSuccess(ProcessResult result)
    {
        if (result.ExitCode == 0) return;
        var detail = result.Error.Trim();
        // Only the last 2000 characters of stderr are kept, so a 5000-character error keeps
        // characters 3000 to 4999.
        if (detail.Length > 2000) detail = detail[^2000..];
        throw new ResticException(result.ExitCode, $"Backup engine exited with code {result.ExitCode}. {detail}");
    }

    /// <summary>
    /// A missing or non-numeric property gives 0. Integers are read exactly, and other numbers are
    /// truncated toward zero, so 12.9 becomes 12.
    /// </summary>
    public static long Number(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            ? value.TryGetInt64(out var number) ? number : (long)value.GetDouble() : 0;

    /// <summary>restic forget arguments for the job's snapshots under its keep policy.</summary>
    public static string[] RetentionArguments(BackupJob job, bool dryRun)
    {
        var policy = job.Retention;
        string Text(int value) => value.ToString(CultureInfo.InvariantCulture);
        // --keep-last is always emitted, even for 0, while the other rules appear only when their
        // value is positive. For example, KeepLast 3, KeepDays 30 and dryRun give: forget --tag T
        // --dry-run --keep-last 3 --keep-within 30d.
        return ["forget", "--tag", job.Tag, .. dryRun ? new[] { "--dry-run" } : [],
            "--keep-last", Text(policy.KeepLast),
            .. policy.KeepDays > 0 ? new[] { "--keep-within", Text(policy.KeepDays) + "d" } : [],
            .. policy.KeepWeekly > 0 ? new[] { "--keep-weekly", Text(policy.KeepWeekly) } : [],
            .. policy.KeepMonthly > 0 ? new[] { "--keep-monthly", Text(policy.KeepMonthly) } : []];
    }

    public static string CloudRepository(BackupJob job, AppSettings settings) => CloudService.Repository(job);
}
