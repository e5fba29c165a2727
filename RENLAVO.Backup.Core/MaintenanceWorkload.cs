namespace RENLAVO.Backup.Core;

/// <summary>Point-in-time pressure used to yield maintenance, not security work.</summary>
public sealed record MaintenanceWorkloadStatus
{
    public MaintenanceWorkloadStatus()
    {
    }

    /// <summary>
    /// DiskBytesPerSecond is not set here and stays null.
    /// </summary>
    public MaintenanceWorkloadStatus(
        bool ShouldYield,
        string Reason,
        DateTimeOffset ObservedUtc,
        double? CpuPercent = null,
        double? MemoryAvailablePercent = null,
        double? DiskBusyPercent = null)
    {
        this.ShouldYield = ShouldYield;
        this.Reason = Reason;
        this.ObservedUtc = ObservedUtc;
        this.CpuPercent = CpuPercent;
        this.MemoryAvailablePercent = MemoryAvailablePercent;
        this.DiskBusyPercent = DiskBusyPercent;
    }

    /// <summary>
    /// Defaults to yielding, so a status built before any measurement holds maintenance back rather
    /// than letting it run.
    /// </summary>
    public bool ShouldYield { get; init; } = true;
    public string Reason { get; init; } = "Waiting for workload measurements";
    /// <summary>
    /// Defaults to construction time, which may be later than when the readings were taken.
    /// </summary>
    public DateTimeOffset ObservedUtc { get; init; } = DateTimeOffset.UtcNow;
    public double? CpuPercent { get; init; }
    public double? MemoryAvailablePercent { get; init; }
    /// <summary>
    /// Busy percentage across all physical disks.  This is not a synthetic I/O
    /// benchmark and is not a claim that a background agent caused activity.
    /// </summary>
    public double? DiskBusyPercent { get; init; }
    public double? DiskBytesPerSecond { get; init; }
}

/// <summary>Observes machine pressure without granting any real-time privileges.</summary>
public interface IMaintenanceWorkload
{
    MaintenanceWorkloadStatus Observe();

    /// <summary>
    /// An implementer without its own Current gets a fresh Observe on every read. This class
    /// supplies a cached one instead.
    /// </summary>
    MaintenanceWorkloadStatus Current => Observe();
}

/// <summary>
/// Raw performance-counter values from Windows. These are deliberately not
/// based on interactive IPC, so a tray or PowerShell window cannot mask a
/// service as idle. Rates from a single snapshot are read only after CookEx has
/// two samples; until that point CPU says "measuring" and the maintenance path
/// stays conservative.
/// </summary>
public sealed record MaintenanceTelemetrySample
{
    public bool Available { get; init; } = true;
    public double? CpuPercent { get; init; }
    public long? AvailableMemoryBytes { get; init; }
    public long? TotalMemoryBytes { get; init; }
    /// <summary>Busy percentage across all physical disks.</summary>
    public double? DiskBusyPercent { get; init; }
    public double? DiskBytesPerSecond { get; init; }
    public double? DiskQueueLength { get; init; }
}

/// <summary>
/// In-process evidence that the local desktop is being used. This is used in
/// addition to hardware counters: a tray application may stay responsive using
/// little CPU, yet still expects its settings window to open without waiting
/// for maintenance to release native state.
/// </summary>
public sealed partial class WindowsMaintenanceWorkload : IMaintenanceWorkload, IDisposable
{
    public static readonly TimeSpan SampleInterval = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan QuietRecovery = TimeSpan.FromSeconds(30);

    private readonly IComputerActivity activity;
    private readonly IMaintenanceTelemetry telemetry;
    private readonly Func<DateTimeOffset> clock;
    private readonly object gate = new();
    private DateTimeOffset? sampled;
    private DateTimeOffset? quietSince;
    private bool disposed;
    /// <summary>
    /// Starts as the unmeasured default, so Current reports a yield until the first sample replaces
    /// it.
    /// </summary>
    private MaintenanceWorkloadStatus current = new();

    public WindowsMaintenanceWorkload(
        IComputerActivity? activity = null,
        IMaintenanceTelemetry? telemetry = null,
        Func<DateTimeOffset>? clock = null)
    {
        this.activity = activity ?? new WindowsActivity();
        this.telemetry = telemetry ?? new WindowsMaintenanceTelemetry();
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Returns the last cached sample without asking Windows again. Maintenance
    /// reaches checkpoints thousands of times while reading a source; doing a
    /// full counter query at each checkpoint would be needlessly expensive.
    /// Workers wait [<see cref="SampleInterval"/>] between reads or
    /// call <see cref="Observe"/> explicitly when a fresh sample is required.
    /// </summary>
    public MaintenanceWorkloadStatus Current
    {
        get
        {
            if (MaintenanceTestMode.Unthrottled) return MaintenanceTestMode.WorkloadStatus();
            // Readers take the cached reference without the lock. Writes replace the whole record
            // under gate, so a reader sees either the old status or the new one, never a mix.
            return Volatile.Read(ref current);
        }
    }

    /// <summary>
    /// Rejects null, NaN, infinities and negatives. Zero counts as a valid reading.
    /// </summary>
    private static bool Finite(double? value) => value is { } number
                                                 && double.IsFinite(number)
                                                 && number >= 0;

    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
            // The status stays readable after disposal. Only the yield flag and reason change; the
            // last readings are kept, so late callers back off instead of acting on stale "idle"
            // data.
            Volatile.Write(ref current, current with
            {
                ShouldYield = true,
                Reason = "Workload monitoring is unavailable"
            });
            (telemetry as IDisposable)?.Dispose();
        }
    }
}
