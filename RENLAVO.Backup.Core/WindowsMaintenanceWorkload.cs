/*
 * Decides whether maintenance must hold back. Observe samples telemetry at most once per
 * SampleInterval and returns the cached status in between. It takes the first matching reason in a
 * fixed order: monitoring unavailable, user activity, processor, memory, then disks. A clear
 * reading must then last for QuietRecovery before maintenance may run.
 */
namespace RENLAVO.Backup.Core;

public sealed partial class WindowsMaintenanceWorkload
{
    /// <summary>
    /// Reads fresh counters at most once per <see cref="SampleInterval"/>. Maintenance
    /// resumes only after pressure has stayed low for <see cref="QuietRecovery"/>.
    /// </summary>
    public MaintenanceWorkloadStatus Observe()
    {
        if (MaintenanceTestMode.Unthrottled) return MaintenanceTestMode.WorkloadStatus();
        lock (gate)
        {
            var now = clock();
            // A clock that moved backwards, with now before the last sample, forces a fresh sample
            // instead of serving the cache.
            if (disposed || sampled is { } last && now >= last && now - last < SampleInterval) return current;
            sampled = now;
            var sample = telemetry.Read();
            // Memory is the free share of physical memory: 2 GiB free of 16 GiB gives 12.5, which
            // is below 15 and reports low memory.
            double? memory = sample.AvailableMemoryBytes is { } free && sample.TotalMemoryBytes is { } total && total > 0
                ? 100.0 * free / total : null;
            string reason =
                !sample.Available ? "Workload monitoring is unavailable" :
                activity.IdleTime < SampleInterval ? "The computer is in use" :
                !Finite(sample.CpuPercent) ? "Measuring processor load" :
                sample.CpuPercent > 50 ? "The processor is busy" :
                Finite(memory) && memory < 15 ? "Available memory is low" :
                Finite(sample.DiskBusyPercent) && sample.DiskBusyPercent > 50 ||
                Finite(sample.DiskQueueLength) && sample.DiskQueueLength > 2 ? "The disks are busy" : "";
            // Any pressure resets the quiet timer, and the first clear sample starts it.
            if (reason.Length > 0) quietSince = null;
            else if (now - (quietSince ??= now) < QuietRecovery) reason = "Waiting for the computer to stay quiet";
            var status = new MaintenanceWorkloadStatus(reason.Length > 0, reason, now,
                sample.CpuPercent, memory, sample.DiskBusyPercent) { DiskBytesPerSecond = sample.DiskBytesPerSecond };
            Volatile.Write(ref current, status);
            return status;
        }
    }
}
