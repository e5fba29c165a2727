/*
 * Checks a JSON release feed, downloads and verifies the installer into its own staging folder
 * under the data directory's updates folder, and hands it to a separate updater process. The stage
 * folder doubles as the channel to that updater: helper is written here, while ready, failed and
 * completed are read as its progress. UpdateWorkflow orders a run, waits for the backup engine to
 * go idle before starting the updater, and undoes the handoff on any failure.
 * AutomaticUpdateController lets foreground work cancel an automatic update up to its commit, and
 * StartupUpdateResult reports the updater's outcome once on the next start.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using RENLAVO.Backup.Core;
using RENLAVO.Backup.Security;

namespace RENLAVO.Backup.App;

internal sealed record ReleaseInfo(string Version, Uri Url, string Sha256);
internal sealed record PreparedUpdate(ReleaseInfo Release, string Stage, string Installer, string Sha256, bool Automatic);
internal enum UpdatePhase { Preparing, Waiting, Installing }

/// <summary>Finds, downloads and hands a signed release to "RENLAVO Backup Updater.exe".</summary>
internal static class UpdateService
{
    private const string Feed = "https://vendor.example/backup/update/latest.json";
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Three-part version, such as 2.4.1, used for the comparison in CheckAsync and in the success
    /// message.
    /// </summary>
    internal static string CurrentVersion => typeof(UpdateService).Assembly.GetName().Version!.ToString(3);
    /// <summary>
    /// Passed together with the process id, so the pair identifies this process instance rather
    /// than just a reusable id.
    /// </summary>
    private static long StartTicks => Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks;
    private static string Updates(string dataDirectory) => Path.Combine(Path.GetFullPath(dataDirectory), "updates");

    internal static async Task<ReleaseInfo?> CheckAsync(CancellationToken token)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var release = JsonSerializer.Deserialize<ReleaseInfo>(await http.GetStringAsync(Feed, token), Json)
            ?? throw new JsonException("The release information is empty.");
        // A release is rejected unless its download is HTTPS, its hash is 64 characters long and
        // its version parses.
        if (release.Url?.Scheme != Uri.UriSchemeHttps || release.Sha256 is not { Length: 64 } || !Version.TryParse(release.Version, out var version))
            throw new JsonException("The release information is invalid.");
        // With current version 2.0.1, a feed version of 2.0.0 or 2.0.1 gives null, and 2.1.0 gives
        // the release.
        return version > Version.Parse(CurrentVersion) ? release : null;
    }

    internal static async Task<PreparedUpdate> PrepareAsync(ReleaseInfo release, string dataDirectory, CancellationToken token, bool automatic = false)
    {
        // Each preparation gets a fresh folder named by a new GUID, so separate attempts do not
        // share files.
        var stage = Path.Combine(Updates(dataDirectory), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        // Runs after creation, so the folder chain that now exists is what gets checked for
        // reparse points.
        PathSafety.NoReparseAncestors(stage);
        // Version.Parse normalizes the version text, so the file name ends in, for example,
        // 2.1.0.msi.
        var installer = Path.Combine(stage, "RENLAVO Backup " + Version.Parse(release.Version) + ".msi");
        try
        {
            // Reading headers first streams the body to disk instead of buffering the whole
            // installer; CreateNew fails if the file already exists.
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) })
            using (var response = await http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();
                await using var input = await response.Content.ReadAsStreamAsync(token);
                await using var output = new FileStream(installer, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                await input.CopyToAsync(output, token);
            }
            // Both the hash and the publisher check run while the lease holds the file open.
            using (var lease = new InstallerPathLease(installer))
            {
                if (!Convert.ToHexString(await SHA256.HashDataAsync(lease.Stream, token)).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("The update checksum could not be verified. Try again.");
                TrustedPublisher.Verify(lease.Path);
            }
            return new PreparedUpdate(release, stage, installer, release.Sha256, automatic);
        }
        catch
        {
            // Any failure, including cancellation or a checksum mismatch, deletes the whole stage
            // before the exception continues.
            Remove(stage);
            throw;
        }
    }

    internal static async Task StartInstallerAsync(PreparedUpdate prepared, string dataDirectory, string? executable,
        string? installedExecutable = null, CancellationToken token = default, bool automatic = false)
    {
        var helper = Path.Combine(AppContext.BaseDirectory, "RENLAVO Backup Updater.exe");
        // The updater program itself must pass the publisher check before it is launched.
        TrustedPublisher.Verify(helper);
        var config = Path.Combine(prepared.Stage, "update.json");
        // Explicit executable paths override the defaults beside the app and under local
        // application data.
        File.WriteAllText(config, JsonSerializer.Serialize(new
        {
            ParentPid = Environment.ProcessId, ParentStartTicks = StartTicks, prepared.Installer, prepared.Sha256,
            DataDirectory = Path.GetFullPath(dataDirectory),
            Executable = executable ?? Path.Combine(AppContext.BaseDirectory, "RENLAVO Backup.exe"),
            InstalledExecutable = installedExecutable ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "RENLAVO Backup", "RENLAVO Backup.exe"),
            Automatic = automatic
        }));
        var start = new ProcessStartInfo(helper) { UseShellExecute = false, CreateNoWindow = true };
        start.ArgumentList.Add(config);
        using var process = Process.Start(start) ?? throw new IOException("The update installer could not start.");
        // The helper's id is recorded so CancelHandoffAsync can find and kill it later.
        File.WriteAllText(Path.Combine(prepared.Stage, "helper"), process.Id.ToString());
        // The updater writes "ready" after its own checksum and publisher checks, then waits for this process to exit.
        while (!File.Exists(Path.Combine(prepared.Stage, "ready")))
        {
            // If the updater exits before ready appears, the text of its failed file becomes the
            // error when that file exists; otherwise the loop polls every 200 ms.
            if (process.HasExited)
                throw new IOException(File.Exists(Path.Combine(prepared.Stage, "failed"))
                    ? File.ReadAllText(Path.Combine(prepared.Stage, "failed")) : "The update installer could not start.");
            await Task.Delay(200, token);
        }
    }

    internal static Task CancelHandoffAsync(PreparedUpdate prepared, string dataDirectory, bool helperReady) => Task.Run(() =>
    {
        // A missing or unparsable helper file skips the kill; the two caught exceptions cover a
        // process that is already gone.
        if (int.TryParse(File.Exists(Path.Combine(prepared.Stage, "helper")) ? File.ReadAllText(Path.Combine(prepared.Stage, "helper")) : "", out var id))
            try
            {
                using var helper = Process.GetProcessById(id);
                helper.Kill();
                helper.WaitForExit(5000);
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
        // The stage is deleted only when its parent is exactly this data directory's updates
        // folder.
        if (Path.GetDirectoryName(prepared.Stage) == Updates(dataDirectory)) Remove(prepared.Stage);
    });

    internal static void CommitAutomaticHandoff(PreparedUpdate prepared, string dataDirectory)
    {
        // Only an automatic preparation whose stage lies directly in the updates folder may be
        // committed.
        if (!prepared.Automatic || Path.GetDirectoryName(prepared.Stage) != Updates(dataDirectory))
            throw new InvalidOperationException("The update is not an automatic handoff.");
        AutomaticUpdateHandoff.Commit(prepared.Stage, Environment.ProcessId, StartTicks, prepared.Sha256);
    }

    /// <summary>Removes update folders the updater finished with, or that no updater owns any more.</summary>
    internal static Task CleanupCompletedAsync(string dataDirectory) => Task.Run(() =>
    {
        if (!Directory.Exists(Updates(dataDirectory))) return;
        // A stage is removed once it is marked completed or failed, or when it was last written
        // more than one day ago.
        foreach (var stage in Directory.EnumerateDirectories(Updates(dataDirectory)))
            if (File.Exists(Path.Combine(stage, "completed")) || File.Exists(Path.Combine(stage, "failed"))
                || Directory.GetLastWriteTimeUtc(stage) < DateTime.UtcNow.AddDays(-1))
                Remove(stage);
    });

    /// <summary>
    /// IOException and UnauthorizedAccessException are swallowed, leaving the folder for a later
    /// cleanup pass; the reparse check runs before every delete.
    /// </summary>
    private static void Remove(string stage)
    {
        try
        {
            PathSafety.NoReparseAncestors(stage);
            Directory.Delete(stage, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>Manual and automatic updates: download, wait for idle, start the updater, exit.</summary>
internal static class UpdateWorkflow
{
    /// <summary>
    /// A failure in prepare escapes without cleanup here, since PrepareAsync removes its own stage;
    /// exit runs only after start succeeded.
    /// </summary>
    internal static async Task RunAsync(BackupEngine engine, Func<CancellationToken, Task<PreparedUpdate>> prepare,
        Func<CancellationToken, Task> waitForIdle, Func<PreparedUpdate, Task> start, Func<Task> exit,
        Action<UpdatePhase> phase, CancellationToken token = default)
    {
        phase(UpdatePhase.Preparing);
        var prepared = await prepare(token);
        try
        {
            phase(UpdatePhase.Waiting);
            // Set before waiting and reset on any failure below, so it stays true only when the
            // updater was started.
            engine.UpdatePending = true;
            await engine.WaitForIdleAsync(token);
            await waitForIdle(token);
            phase(UpdatePhase.Installing);
            await start(prepared);
        }
        catch
        {
            engine.UpdatePending = false;
            // The launched updater and the stage are undone before the exception is rethrown.
            await UpdateService.CancelHandoffAsync(prepared, engine.Store.DirectoryPath, false);
            throw;
        }
        await exit();
    }
}

/// <summary>The last point at which an automatic update yields to the user: before the commit file exists.</summary>
internal sealed class AutomaticUpdateController
{
    /// <summary>
    /// Guards handingOff and cancelled, which CancelBeforeHandoff changes from another caller.
    /// </summary>
    private readonly object gate = new();
    private bool handingOff;
    private bool cancelled;

    internal async Task HandoffAsync(Func<Task> start, Func<bool> canContinue, Func<Task> cancel, Action commit)
    {
        // Each handoff clears an earlier cancel, so only a cancel that arrives during this handoff
        // counts.
        lock (gate) { handingOff = true; cancelled = false; }
        try
        {
            try { await start(); }
            catch
            {
                await cancel();
                throw;
            }
            // The cancel check and commit share one lock, so a cancel either lands before the
            // commit and stops it, or has no effect once committed.
            lock (gate)
                if (!cancelled && canContinue())
                {
                    commit();
                    return;
                }
            await cancel();
            // Reached when cancelled or when canContinue returned false; the started updater is
            // cancelled first.
            throw new OperationCanceledException("The automatic update yielded to foreground work.");
        }
        finally { lock (gate) handingOff = false; }
    }

    internal void CancelBeforeHandoff()
    {
        // Outside a handoff the call does nothing, so an early cancel cannot block the next
        // handoff.
        lock (gate) if (handingOff) cancelled = true;
    }
}

/// <summary>The updater's result from the previous run, shown once.</summary>
internal static class StartupUpdateResult
{
    /// <summary>
    /// The file is deleted in finally whether or not it parsed, so the result appears on one start
    /// only.
    /// </summary>
    internal static string? Consume(string dataDirectory)
    {
        var path = Path.Combine(dataDirectory, "update-result.json");
        if (!File.Exists(path)) return null;
        try
        {
            using var result = JsonDocument.Parse(File.ReadAllText(path));
            var root = result.RootElement;
            // A true success gives the updated-version text; otherwise the localized message is
            // followed by a space and the optional detail.
            return root.TryGetProperty("success", out var success) && success.GetBoolean()
                ? L.F("RENLAVO Backup was updated to version {0}.", UpdateService.CurrentVersion)
                : L.Message(root.GetProperty("message").GetString() ?? "") + " " + (root.TryGetProperty("detail", out var detail) ? detail.GetString() : "");
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException) { return null; }
        finally { File.Delete(path); }
    }
}
