/*
 * Derives per-job performance settings from a snapshot of the machine: core count, available
 * memory, idle and battery state, and the slowest active network link. Read serves that snapshot
 * from a cache refreshed at most every 2.5 seconds, and link speed is measured again at most once
 * a minute. ForJob, VerificationIntervalDays and FreeSpaceReserve return the configured values
 * unless AutomaticPerformance is set.
 */
using System.Text.Json;

namespace RENLAVO.Backup.Core;

public static class AutomaticResources
{
    static readonly object readGate = new();
    static SystemResources? cached;
    static long lastRead;
    static long cachedLink = 100_000_000;
    static long lastLinkRead;

    public static SystemResources Read()
    {
        lock (readGate)
        {
            long now = Environment.TickCount64;
            // Calls within 2.5 seconds of the last read return the same instance.
            if (cached is not null && now - lastRead < 2_500) return cached;
            cached = ReadSystem();
            lastRead = now;
            return cached;
        }
    }

    private static SystemResources ReadSystem()
    {
        // Length must hold the struct size before GlobalMemoryStatusEx fills it; off Windows or
        // when the call fails, 2 GiB is assumed.
        var status = new Memory { Length = (uint)System.Runtime.InteropServices.Marshal.SizeOf<Memory>() };
        long memory = OperatingSystem.IsWindows() && GlobalMemoryStatusEx(ref status)
            ? (long)status.Available
            : 2147483648;
        var activity = new WindowsActivity();
        long link = cachedLink;
        try
        {
            if (lastLinkRead == 0 ||
                Environment.TickCount64 - lastLinkRead >= 60_000)
            {
                // Takes the slowest speed among up, non-loopback, non-tunnel interfaces that have
                // a gateway; if there are none, the previous value stays.
                link = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                                n.NetworkInterfaceType is not (System.Net.NetworkInformation.NetworkInterfaceType.Loopback or
                                                               System.Net.NetworkInformation.NetworkInterfaceType.Tunnel) &&
                                n.GetIPProperties().GatewayAddresses.Count > 0)
                    .Select(n => n.Speed)
                    .Where(s => s > 0)
                    .DefaultIfEmpty(link)
                    .Min();
                cachedLink = link;
                lastLinkRead = Environment.TickCount64;
            }
        }
        catch (System.Net.NetworkInformation.NetworkInformationException)
        {
        }
        return new SystemResources(
            Environment.ProcessorCount,
            memory,
            activity.IdleTime >= TimeSpan.FromMinutes(2),
            activity.OnBattery,
            link);
    }

    public static AppSettings ForJob(
        AppSettings settings,
        BackupJob job,
        SystemResources? system = null)
    {
        if (!settings.AutomaticPerformance) return settings;
        system ??= Read();

        bool restrained = !system.Idle || system.OnBattery;
        // A busy or battery-powered machine gets less: 16 cores give 16 workers when idle on
        // mains, else 4; 8 GiB free gives 1024 MiB, else 512 MiB.
        int cpus = Math.Clamp(restrained ? system.Cores / 4 : system.Cores,
            1, restrained ? 4 : 64);
        int memory = (int)Math.Clamp(
            system.AvailableMemoryBytes / (restrained ? 16 : 8) / 1_048_576,
            128, system.OnBattery ? 1024 : 4096);
        // A 100,000,000 bit/s link is 12207 KiB/s, divided by 8 or 32 to give 1525 or 381 KiB;
        // non-cloud jobs get 0.
        int upload = job.IsCloud
            ? (int)Math.Clamp(system.LinkBitsPerSecond / 8 / 1024 / (restrained ? 32L : 8L),
                256L, restrained ? 4096L : 32768L)
            : 0;
        int verification = VerificationIntervalDays(settings, job);
        return settings with
        {
            CpuWorkers = cpus,
            MemoryTargetMiB = memory,
            UploadLimitKiB = upload,
            FullCheckDays = verification,
        };
    }

    /// <summary>
    /// For cloud jobs, up to 100 GiB gives 30 days and larger gives 60; for local jobs, up to 1 TiB
    /// gives 14 and larger gives 30.
    /// </summary>
    public static int VerificationIntervalDays(AppSettings settings, BackupJob job) =>
        !settings.AutomaticPerformance ? settings.FullCheckDays :
        job.IsCloud ? job.LogicalBytes <= 100L * 1024 * 1024 * 1024 ? 30 : 60 :
        job.LogicalBytes <= 1024L * 1024 * 1024 * 1024 ? 14 : 30;

    public static long FreeSpaceReserve(
        AppSettings settings,
        BackupJob job,
        long driveCapacity)
    {
        long configured = settings.MinimumFreeGiB * 1024L * 1024 * 1024;
        if (!settings.AutomaticPerformance) return configured;
        // The configured minimum is ignored here: a 1,000,000,000,000-byte drive reserves
        // 2,500,000,000 bytes, raised to 4 GiB for a job adding 40 GiB.
        long proportional = Math.Clamp(driveCapacity / 400,
            512L * 1024 * 1024, 8L * 1024 * 1024 * 1024);
        long pool = Math.Clamp(job.AddedBytes / 10,
            0L, 16L * 1024 * 1024 * 1024);
        return Math.Max(proportional, pool);
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    internal static extern bool GlobalMemoryStatusEx(ref Memory status);
    /// <summary>
    /// Fields mirror the native MEMORYSTATUSEX layout in order and width.
    /// </summary>
    internal struct Memory
    {
        public uint Length, Load;
        public ulong Physical, Available, Page, AvailablePage;
        public ulong Virtual, AvailableVirtual, Extended;
    }
}
