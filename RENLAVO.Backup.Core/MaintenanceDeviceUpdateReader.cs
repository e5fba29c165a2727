/*
 * Runs a device-update broker executable as a child process, reads one JSON scan from its output
 * and rejects any scan that breaks fixed size and format limits. Discovery calls are serialized by
 * a one-slot semaphore and cached for five minutes. While the cache is fresh, discovery runs only
 * an inventory read and merges its fields into the cached scan. An uncached discovery passes the
 * broker a uniquely named event. On caller cancellation or the time limit, the event is set, and
 * the child's token is cancelled three seconds later.
 */
using RENLAVO.Backup.DeviceMaintenance;
using System.Text.Json;

namespace RENLAVO.Backup.Core;

public interface IMaintenanceDeviceUpdateReader
{
    Task<DeviceUpdateScan> DiscoverAsync(CancellationToken token);
    Task<DeviceUpdateScan> InventoryAsync(CancellationToken token);
    Task<DeviceUpdateScan> FirmwareInventoryAsync(CancellationToken token) => InventoryAsync(token);
}

public sealed class MaintenanceDeviceUpdateReader : IMaintenanceDeviceUpdateReader
{
    private readonly string executable;
    private readonly SemaphoreSlim discoveryGate = new(1, 1);
    private DeviceUpdateScan? cached;
    private DateTimeOffset cachedUtc;

    public MaintenanceDeviceUpdateReader(string? executable = null) => this.executable = executable
        ?? Path.Combine(AppContext.BaseDirectory, "DeviceUpdates", "RENLAVO Backup Device Broker.exe");

    public async Task<DeviceUpdateScan> DiscoverAsync(CancellationToken token)
    {
        await discoveryGate.WaitAsync(token);
        try
        {
            // Holding the gate serializes discovery. Repeated scans within five
            // minutes reuse the cached result below.
            if (cached is not null && DateTimeOffset.UtcNow - cachedUtc < TimeSpan.FromMinutes(5))
            {
                // The cached discovery is still current; only the inventory parts
                // are refreshed.
                var repeated = await InventoryAsync(token);
                // All five refreshed fields come from the single --inventory read above; every
                // other field keeps its cached value.
                return cached with
                {
                    Inventory = repeated.Inventory,
                    InventoryComplete = repeated.InventoryComplete,
                    FirmwareInventory = repeated.FirmwareInventory,
                    FirmwareInventoryComplete = repeated.FirmwareInventoryComplete,
                    FirmwareObservedUtc = repeated.FirmwareObservedUtc,
                };
            }
            var discovery = await DiscoverUncached(token);
            cached = discovery;
            cachedUtc = DateTimeOffset.UtcNow;
            return discovery;
        }
        finally { discoveryGate.Release(); }
    }

    // Complete the broker's bounded search before releasing the parent wait. A
    // stale signal after return can otherwise set an event nobody owns.
    private async Task<DeviceUpdateScan> DiscoverUncached(CancellationToken token)
    {
        // A new GUID per call gives each discovery its own event. The Local\ prefix puts the name
        // in the current session's namespace.
        var signalName = "Local\\DDBackup-Devices-" + Guid.NewGuid().ToString("N");
        // Manual reset keeps the event signalled once set, so the broker can observe it at any
        // later point.
        using var signal = new EventWaitHandle(false, EventResetMode.ManualReset, signalName);
        using var terminate = new CancellationTokenSource();
        using var searchLimit = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The limit is linked to the caller's token, so either caller cancellation or the
        // 3.1-minute limit runs the registration below.
        searchLimit.CancelAfter(TimeSpan.FromMinutes(3.1));
        using var registration = searchLimit.Token.Register(() =>
        {
            // Setting the event asks the broker to stop, and the child is only cancelled after a
            // 3-second grace period. The catch covers the callback running against handles that
            // are already disposed.
            try { signal.Set(); terminate.CancelAfter(TimeSpan.FromSeconds(3)); }
            catch (ObjectDisposedException) { }
        });
        try
        {
            // Read gets terminate.Token rather than the caller's token, so a stop request first
            // goes through the event and the grace period.
            var discovery = await Read(["--discover", signalName], terminate.Token);
            token.ThrowIfCancellationRequested();
            // A scan that finished after the limit fired is reported as a timeout instead of being
            // returned.
            if (searchLimit.IsCancellationRequested)
                throw new TimeoutException("The device-only online catalogue inspection reached its time limit.");
            return discovery;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // The exception is rethrown with the caller's own token, so the caller can see that
            // cancellation came from its side.
            throw new OperationCanceledException(token);
        }
        catch (OperationCanceledException) when (searchLimit.IsCancellationRequested)
        {
            throw new TimeoutException("The device-only online catalogue inspection reached its time limit.");
        }
    }
    public Task<DeviceUpdateScan> InventoryAsync(CancellationToken token)
        => Read(["--inventory"], token);
    public Task<DeviceUpdateScan> FirmwareInventoryAsync(CancellationToken token)
        => Read(["--firmware-inventory"], token);

    private async Task<DeviceUpdateScan> Read(string[] args, CancellationToken token)
    {
        // There is no process timeout here; the token alone bounds run time. Captured output is
        // limited to 3 MiB.
        var process = await ChildProcess.RunAsync(executable, args, timeout: null, token: token,
            outputCapacity: 3 * 1024 * 1024);
        if (process.ExitCode != 0) throw new IOException("The bounded Windows device inventory could not complete.");
        var result = JsonSerializer.Deserialize<DeviceUpdateScan>(process.Output, DeviceBrokerProtocol.Json)
            ?? throw new InvalidDataException("Missing device inventory.");
        // For example, a scan with 257 updates, 32,769 inventory entries, a firmware model of 201
        // characters or a control character in a version is rejected as a whole.
        if (result.Format != "dd-backup-device-scan-1" || result.Updates == null ||
            result.Inventory == null || result.FirmwareInventory == null ||
            result.Updates.Count > 256 || result.Inventory.Count > 32768 ||
            result.FirmwareInventory.Count > 256 || result.Error.Length > 1024 ||
            result.FirmwareInventory.Any(x => x is null || x.Model is not { Length: > 0 and <= 200 } ||
                x.Version is not { Length: <= 128 } || x.Model.Any(char.IsControl) || x.Version.Any(char.IsControl)) ||
            result.Updates.Any(x => x.UpdateId.Length > 64 || x.HardwareId.Length is 0 or > 512 ||
                x.Title.Length > 512 || x.TargetVersion.Length > 128 || x.InstalledVersion.Length > 128))
            throw new InvalidDataException("Invalid bounded device inventory.");
        return result;
    }
}
