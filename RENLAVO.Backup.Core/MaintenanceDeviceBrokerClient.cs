using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;
using RENLAVO.Backup.DeviceMaintenance;

namespace RENLAVO.Backup.Core;

/// <summary>
/// Current-user client of the protected maintenance broker. The broker's scheduled task is
/// started on demand and answers on a named pipe owned by SYSTEM or Administrators.
/// </summary>
public sealed class MaintenanceDeviceBrokerClient : IMaintenanceDeviceBroker
{
    private readonly object gate = new();
    private bool ready;
    private DateTimeOffset checkedUtc = DateTimeOffset.MinValue;

    /// <summary>Whether this account is enrolled and the broker passed a recent readiness probe.</summary>
    public bool IsAvailable
    {
        get
        {
            lock (gate)
            {
                // Both outcomes are cached for five minutes, so a failed probe is not retried
                // until the window passes.
                if (DateTimeOffset.UtcNow - checkedUtc < TimeSpan.FromMinutes(5)) return ready;
                var probe = DeviceBrokerProtocol.CreateProbe();
                try
                {
                    // The 45-second cap covers a cold start, which is a 500 ms attempt plus up to
                    // 30 seconds after StartBroker.
                    using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(45));
                    // Enrolled() runs first, so an unenrolled account never touches the pipe.
                    // Task.Run keeps the blocking wait off any captured synchronization context.
                    ready = Enrolled() && DeviceBrokerProtocol.IsReadyProbeResponse(
                        Task.Run(() => SendAsync(probe, deadline.Token)).GetAwaiter().GetResult(), probe);
                }
                catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException
                    or InvalidDataException or JsonException or OperationCanceledException or PlatformNotSupportedException)
                {
                    // Only these exception types mark the broker unavailable. Any other exception
                    // propagates before checkedUtc is set, so the next call probes again.
                    ready = false;
                }
                checkedUtc = DateTimeOffset.UtcNow;
                return ready;
            }
        }
    }

    public async Task<DeviceBrokerResponse> SendAsync(DeviceBrokerRequest request, CancellationToken token)
    {
        // The request is validated before any connection or broker start is attempted.
        DeviceBrokerProtocol.Validate(request);
        using var identity = WindowsIdentity.GetCurrent();
        var sid = identity.User?.Value ?? throw new UnauthorizedAccessException("The current account has no security identifier.");
        // The pipe name is derived from the caller's SID, so each account connects to its own
        // endpoint.
        using var pipe = new NamedPipeClientStream(".", DeviceBrokerProtocol.PipeName(sid), PipeDirection.InOut,
            PipeOptions.Asynchronous);
        // A short first attempt finds an already running broker. Only a timeout starts the task.
        // Cancellation of the token propagates instead.
        try { await pipe.ConnectAsync(500, token); }
        catch (TimeoutException)
        {
            StartBroker();
            await pipe.ConnectAsync(30_000, token);
        }
        // Checked before anything is written, so a request never goes to a pipe of that name whose
        // owner is neither LocalSystem nor Administrators.
        if (pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner ||
            !owner.IsWellKnown(WellKnownSidType.LocalSystemSid) && !owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid))
            throw new UnauthorizedAccessException("The maintenance pipe is not owned by the protected broker.");
        return await ExchangeAsync(pipe, request, token);
    }

    // One request and one response per connection; the answer must name the request's transaction.
    internal static async Task<DeviceBrokerResponse> ExchangeAsync(Stream pipe, DeviceBrokerRequest request, CancellationToken token)
    {
        await DeviceBrokerProtocol.WriteMessageAsync(pipe, request, token);
        var response = await DeviceBrokerProtocol.ReadMessageAsync<DeviceBrokerResponse>(pipe, token);
        DeviceBrokerProtocol.Validate(response, request);
        return response;
    }

    /// <summary>
    /// Enrollment needs the machine-wide OwnerSid to equal the current user's SID and the broker
    /// executable to be present.
    /// </summary>
    private static bool Enrolled()
    {
        using var identity = WindowsIdentity.GetCurrent();
        using var key = Registry.LocalMachine.OpenSubKey(DeviceBrokerProtocol.RegistryPath);
        return identity.User?.Value is { } sid && key?.GetValue("OwnerSid") as string == sid &&
            File.Exists(Path.Combine(DeviceBrokerProtocol.ProgramDirectory, DeviceBrokerProtocol.BrokerFileName));
    }

    private static void StartBroker()
    {
        try
        {
            dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true)!)!;
            service.Connect();
            service.GetFolder(DeviceBrokerProtocol.TaskFolder).GetTask(DeviceBrokerProtocol.TaskName).Run(null);
        }
        catch (COMException ex)
        {
            // Rethrown as IOException so the IsAvailable filter treats a failed task start as
            // unavailability.
            throw new IOException("The administrator maintenance component could not be started.", ex);
        }
    }
}
