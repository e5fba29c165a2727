/*
 * Serves maintenance requests over a named pipe for one enrolled account. RunAsync demands
 * administrator rights, reads the owner SID from the registry, and keeps creating pipe instances,
 * serving each connection on its own task. ServeAsync reads one request, checks the caller, and
 * writes one response from HandleAsync, which turns every failure except running out of memory
 * into a Blocked or Cancelled response. Each transaction lives in its job directory: Prepare
 * creates it and saves the request, Commit and Status compare against that request, and Cancel
 * removes the directory unless a result receipt exists.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;
using RENLAVO.Backup.Core;
using RENLAVO.Backup.DeviceMaintenance;

namespace RENLAVO.Backup.DeviceBroker;

// The maintenance broker that its scheduled task starts: one request and one response per connection on the
// enrolled account's pipe. Package requests go to the package worker, Windows device requests run in process.
internal sealed class MaintenanceBroker(string dataDirectory, string worker)
{
    /// <summary>
    /// Maps a transaction id to the token source of its running preparation, so that a Cancel
    /// request on another connection can stop it.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> preparing = new();

    internal static async Task<int> RunAsync()
    {
        using var identity = WindowsIdentity.GetCurrent();
        if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
            throw new UnauthorizedAccessException("The maintenance broker runs from its protected scheduled task.");
        using var key = Registry.LocalMachine.OpenSubKey(DeviceBrokerProtocol.RegistryPath);
        var owner = new SecurityIdentifier(key?.GetValue("OwnerSid") as string
            ?? throw new UnauthorizedAccessException("No account is enrolled for maintenance."));
        var security = new PipeSecurity();
        // SYSTEM and Administrators get full control, while the enrolled account may only read and
        // write.
        security.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new(owner, PipeAccessRights.ReadWrite, AccessControlType.Allow));
        var broker = new MaintenanceBroker(DeviceBrokerProtocol.DataDirectory,
            Path.Combine(DeviceBrokerProtocol.ProgramDirectory, DeviceBrokerProtocol.PackageWorkerFileName));
        // On the first instance, FirstPipeInstance makes creation fail if the pipe name already
        // exists, so two brokers cannot share one name. Later instances must drop the flag, since
        // this process has already created the name.
        var options = PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance;
        int active = 0;
        while (true)
        {
            var pipe = NamedPipeServerStreamAcl.Create(DeviceBrokerProtocol.PipeName(owner.Value), PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, options, 0, 0, security);
            options = PipeOptions.Asynchronous;
            // Started on demand by the client; leaves after ten idle minutes.
            using (var idle = new CancellationTokenSource(TimeSpan.FromMinutes(10)))
                try { await pipe.WaitForConnectionAsync(idle.Token); }
                catch (OperationCanceledException)
                {
                    pipe.Dispose();
                    // When ten idle minutes pass without a connection, the broker exits only if no
                    // connection is still being served. Otherwise it opens a new instance and
                    // waits again.
                    if (Volatile.Read(ref active) == 0) return 0;
                    continue;
                }
            // The counter rises before the task starts and falls in the task's finally block, so
            // the idle check sees every connection in progress.
            Interlocked.Increment(ref active);
            _ = Task.Run(async () =>
            {
                try
                {
                    await broker.ServeAsync(pipe, CancellationToken.None, () =>
                    {
                        string? caller = null;
                        // The client's SID is read while impersonating it, and only the enrolled
                        // account's SID passes.
                        pipe.RunAsClient(() => caller = WindowsIdentity.GetCurrent(true)?.User?.Value);
                        return caller == owner.Value;
                    });
                }
                catch (Exception e) when (e is IOException or InvalidDataException or JsonException or UnauthorizedAccessException) { }
                finally { pipe.Dispose(); Interlocked.Decrement(ref active); }
            });
        }
    }

    // Windows impersonates a pipe client only after a read from it, so the caller is checked after the request.
    internal async Task ServeAsync(Stream pipe, CancellationToken token, Func<bool>? authorized = null)
    {
        var request = await DeviceBrokerProtocol.ReadMessageAsync<DeviceBrokerRequest>(pipe, token);
        // A failed check writes nothing back, and RunAsync then closes the pipe.
        if (authorized?.Invoke() == false) return;
        await DeviceBrokerProtocol.WriteMessageAsync(pipe, await HandleAsync(request, token), token);
    }

    private async Task<DeviceBrokerResponse> HandleAsync(DeviceBrokerRequest request, CancellationToken token)
    {
        try
        {
            DeviceBrokerProtocol.Validate(request);
            if (request.Operation == DeviceBrokerOperation.Probe)
            {
                // A probe succeeds only when the worker file's four-part version is compatible
                // with this broker's runtime executor version.
                var file = FileVersionInfo.GetVersionInfo(worker);
                return DeviceBrokerProtocol.IsCompatibleExecutorClosure(DeviceBrokerProtocol.RuntimeExecutorVersion,
                    new(file.FileMajorPart, file.FileMinorPart, file.FileBuildPart, file.FilePrivatePart))
                    ? DeviceBrokerProtocol.CreateProbeResponse(request)
                    : Response(request, "Blocked", "The package update worker is not this maintenance broker's version.");
            }
            var job = DeviceBrokerProtocol.JobPath(dataDirectory, request.TransactionId);
            // Any operation other than Prepare, Commit and Status is handled as Cancel.
            return request.Operation switch
            {
                DeviceBrokerOperation.Prepare => await PrepareAsync(request, job, token),
                DeviceBrokerOperation.Commit => await Task.Run(() => Commit(request, job)),
                DeviceBrokerOperation.Status => await StatusAsync(request, job, token),
                _ => Cancel(request, job)
            };
        }
        catch (OperationCanceledException) { return Response(request, "Cancelled", "The preparation was cancelled."); }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // A Blocked response carries the error message, cut to 2048 characters by Response,
            // together with the exception's HResult.
            return Response(request, "Blocked", error.Message) with { ErrorCode = error.HResult };
        }
    }

    private async Task<DeviceBrokerResponse> PrepareAsync(DeviceBrokerRequest request, string job, CancellationToken token)
    {
        ProtectedMaintenanceFiles.DemandProtected(dataDirectory, true);
        // A transaction id can be prepared only once: reuse fails while its job directory exists,
        // including after a commit.
        if (Directory.Exists(job)) throw new IOException("This maintenance transaction was already prepared. Use a new transaction.");
        ProtectedMaintenanceFiles.CreateJobDirectory(job);
        // The request is saved before any work, because Demand compares every later Commit and
        // Status request against it.
        Save(job, DeviceBrokerProtocol.RequestFileName, request);
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The token source is registered under the transaction id so Cancel can reach it, and the
        // finally block removes it after success, failure or cancellation.
        preparing[request.TransactionId] = cancel;
        try
        {
            if (request.Kind == DeviceBrokerKind.Package) return await WorkerAsync("--broker-prepare", request, job, cancel.Token);
            var update = await WindowsDevices.ExactAsync(request, cancel.Token);
            dynamic updates = Updates(update);
            dynamic session = Session();
            dynamic downloader = session.CreateUpdateDownloader();
            downloader.Updates = updates;
            DownloadProgressChanged progress = new();
            DownloadCompleted completed = new();
            dynamic download = WindowsDevices.BeginDownload((object)downloader, progress, completed);
            // The download is polled every 200 ms. On cancellation, the Windows download is asked
            // to abort before the cancellation propagates.
            try { while (!(bool)download.IsCompleted) await Task.Delay(200, cancel.Token); }
            catch (OperationCanceledException) { download.RequestAbort(); throw; }
            object result = downloader.EndDownload(download);
            if (!WindowsDevices.DownloadSucceeded(result, update)) throw WindowsDevices.DownloadFailure(result);
            WindowsDevices.ConfigureQuietInstaller((object)session.CreateUpdateInstaller(), (object)updates);
            var ready = Response(request, "Ready") with
            {
                SignatureVerified = true, ApplicabilityVerified = true, Silent = true, NoForcedRestart = true,
                NoApplicationTermination = true, NoElevationPrompt = true, DurableHandoff = true,
                Evidence = "The exact signed device-only revision applies to present hardware and is cached by Windows; its installer runs quietly without restart or application closure."
            };
            // The Ready response is saved only after the download and the installer setup succeed,
            // and a device Commit reads it before installing.
            Save(job, DeviceBrokerProtocol.PreparedFileName, ready);
            return ready;
        }
        finally { preparing.TryRemove(request.TransactionId, out _); }
    }

    // Runs on one thread: the commit section is a mutex.
    private DeviceBrokerResponse Commit(DeviceBrokerRequest request, string job)
    {
        Demand(request, job);
        using var section = CommitControl.Enter();
        // Commit proceeds only when this process owns the machine-wide section and no BIOS restart
        // recovery is pending; otherwise nothing is installed.
        if (CommitControl.Quiescing || BiosRestartHost.RecoveryPending())
            return Response(request, "Blocked", "Another maintenance operation or a BIOS restart is pending. Nothing was installed.");
        CommittedInstallerLedger.DemandNoRunning(dataDirectory);
        if (request.Kind == DeviceBrokerKind.Package)
            return WorkerAsync("--broker-install", request, job, CancellationToken.None).GetAwaiter().GetResult() with { TransactionVerified = true };
        var resultPath = Path.Combine(job, DeviceBrokerProtocol.ResultFileName);
        // An existing receipt is returned as it is, so a repeated commit never installs twice.
        // This includes a Running receipt left by an interrupted install.
        if (File.Exists(resultPath)) return Read<DeviceBrokerResponse>(resultPath) with { TransactionVerified = true };
        // Read throws when the prepared receipt is missing or too large, so a job that never
        // reached Ready cannot commit.
        Read<DeviceBrokerResponse>(Path.Combine(job, DeviceBrokerProtocol.PreparedFileName));
        var update = WindowsDevices.ExactAsync(request, CancellationToken.None).GetAwaiter().GetResult();
        if (!((dynamic)update).IsDownloaded) throw new IOException("The exact signed driver package is no longer cached. Prepare it again.");
        dynamic installer = Session().CreateUpdateInstaller();
        WindowsDevices.ConfigureQuietInstaller((object)installer, (object)Updates(update));
        // A Running receipt is saved before Install. A broker that stops mid-install therefore
        // leaves evidence that prevents a second install and stops Cancel from deleting the job.
        Save(job, DeviceBrokerProtocol.ResultFileName, Response(request, "Running") with { Evidence = "The exact signed device update was committed to Windows." });
        DeviceBrokerResponse response;
        try { response = WindowsDevices.InstallationResult(request, (object)installer.Install()); }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // A failed install still leaves a terminal Failed receipt before the error is rethrown
            // and HandleAsync turns it into a Blocked response.
            Save(job, DeviceBrokerProtocol.ResultFileName, Response(request, "Failed", error.Message) with { ErrorCode = error.HResult });
            throw;
        }
        Save(job, DeviceBrokerProtocol.ResultFileName, response);
        return response with { TransactionVerified = true };
    }

    private async Task<DeviceBrokerResponse> StatusAsync(DeviceBrokerRequest request, string job, CancellationToken token)
    {
        Demand(request, job);
        if (request.Kind == DeviceBrokerKind.Package)
            return await WorkerAsync("--broker-verify", request, job, token) with { TransactionVerified = true };
        var result = Path.Combine(job, DeviceBrokerProtocol.ResultFileName);
        // Without a receipt, Verify receives a Running state as the prior result.
        var prior = File.Exists(result) ? Read<DeviceBrokerResponse>(result)
            : Response(request, "Running", "No terminal receipt exists for this device transaction.");
        return WindowsDevices.Verify(request, prior) with { TransactionVerified = true };
    }

    private DeviceBrokerResponse Cancel(DeviceBrokerRequest request, string job)
    {
        if (preparing.TryGetValue(request.TransactionId, out var running)) running.Cancel();
        // Cancel never discards a job that has a result receipt, so committed work keeps its
        // evidence.
        if (Directory.Exists(job) && !File.Exists(Path.Combine(job, DeviceBrokerProtocol.ResultFileName)))
            Directory.Delete(job, true);
        return Response(request, "Cancelled") with { Evidence = "The uncommitted preparation was discarded." };
    }

    private async Task<DeviceBrokerResponse> WorkerAsync(string mode, DeviceBrokerRequest request, string job, CancellationToken token)
    {
        // The worker receives the mode and the path of the saved request file, not the live
        // request, and its output is capped at the maximum message size.
        var run = await ChildProcess.RunAsync(worker, [mode, Path.Combine(job, DeviceBrokerProtocol.RequestFileName)],
            token: token, outputCapacity: DeviceBrokerProtocol.MaximumMessageBytes);
        if (run.ExitCode != 0) throw new IOException("The package update worker failed.");
        var response = JsonSerializer.Deserialize<DeviceBrokerResponse>(run.Output, DeviceBrokerProtocol.Json)
            ?? throw new InvalidDataException("The package update worker gave no response.");
        // Even after a zero exit code, the response must validate against the original request.
        DeviceBrokerProtocol.Validate(response, request);
        return response;
    }

    // The job's request.json is the transaction: later operations must name the same update.
    private static void Demand(DeviceBrokerRequest request, string job)
    {
        var stored = Read<DeviceBrokerRequest>(Path.Combine(job, DeviceBrokerProtocol.RequestFileName));
        // Records compare by value, so copying the stored Operation into the new request means
        // every other property must match.
        if (stored != request with { Operation = stored.Operation })
            throw new InvalidDataException("The maintenance transaction identity changed.");
    }

    private static T Read<T>(string path)
    {
        ProtectedMaintenanceFiles.DemandProtected(path, false);
        // The size is checked before reading, so an oversized file is never loaded in full.
        if (new FileInfo(path).Length > DeviceBrokerProtocol.MaximumMessageBytes) throw new IOException("Protected maintenance evidence is too large.");
        return JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), DeviceBrokerProtocol.Json)
            ?? throw new IOException("Protected maintenance evidence is missing.");
    }

    /// <summary>
    /// Existing files are overwritten, which is how a receipt moves from Running to its final
    /// state.
    /// </summary>
    private static void Save<T>(string job, string name, T value) =>
        File.WriteAllBytes(Path.Combine(job, name), JsonSerializer.SerializeToUtf8Bytes(value, DeviceBrokerProtocol.Json));

    private static dynamic Session()
    {
        dynamic session = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session", true)!)!;
        session.ClientApplicationID = "DD Backup protected device-only maintenance";
        return session;
    }

    private static dynamic Updates(object update)
    {
        dynamic updates = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.UpdateColl", true)!)!;
        updates.Add(update);
        return updates;
    }

    private static DeviceBrokerResponse Response(DeviceBrokerRequest request, string state, string reason = "") => new()
    {
        TransactionId = request.TransactionId, CandidateId = request.CandidateId, State = state,
        BlockedReason = reason.Length <= 2048 ? reason : reason[..2048]
    };
}
