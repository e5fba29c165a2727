/*
 * Gathers processor, disk and memory load figures. On its first call, Read opens one PDH query and
 * adds four counters by their English paths. Every call then collects that query and formats each
 * counter as a double, while memory totals come from GlobalMemoryStatusEx. The query handles are
 * touched only under one lock, so Read and Dispose never interleave. A counter that could not be
 * added, collected or formatted comes back as null instead of throwing.
 */
using System.Runtime.InteropServices;

namespace RENLAVO.Backup.Core;

/// <summary>Windows performance counters (PDH) and physical memory status.</summary>
public sealed class WindowsMaintenanceTelemetry : IMaintenanceTelemetry, IDisposable
{
    private const uint DoubleFormat = 0x200, NoCap100 = 0x8000;
    private readonly object gate = new();
    private IntPtr query, cpu, diskIdle, diskBytes, diskQueue;
    private bool opened;

    public MaintenanceTelemetrySample Read()
    {
        lock (gate)
        {
            if (!opened)
            {
                // The flag is set before the open is attempted, so a failed open is not retried
                // and every later sample is unavailable. After Dispose the flag also stays set, so
                // the query is never reopened.
                opened = true;
                if (PdhOpenQuery(null, IntPtr.Zero, out query) == 0)
                {
                    PdhAddEnglishCounter(query, @"\Processor(_Total)\% Processor Time", IntPtr.Zero, out cpu);
                    PdhAddEnglishCounter(query, @"\PhysicalDisk(_Total)\% Idle Time", IntPtr.Zero, out diskIdle);
                    PdhAddEnglishCounter(query, @"\PhysicalDisk(_Total)\Disk Bytes/sec", IntPtr.Zero, out diskBytes);
                    PdhAddEnglishCounter(query, @"\PhysicalDisk(_Total)\Current Disk Queue Length", IntPtr.Zero, out diskQueue);
                }
                else query = IntPtr.Zero;
            }
            // PDH computes rate counters such as processor time from two collections, so the first
            // Read after opening usually yields null for them.
            bool counters = query != IntPtr.Zero && PdhCollectQueryData(query) == 0;
            var memory = new AutomaticResources.Memory { Length = (uint)Marshal.SizeOf<AutomaticResources.Memory>() };
            bool hasMemory = AutomaticResources.GlobalMemoryStatusEx(ref memory);
            double? Value(IntPtr counter) => counters && counter != IntPtr.Zero &&
                PdhGetFormattedCounterValue(counter, DoubleFormat | NoCap100, IntPtr.Zero, out var value) == 0 &&
                value.Status == 0 ? value.Value : null;
            return new()
            {
                Available = counters && hasMemory,
                CpuPercent = Value(cpu),
                AvailableMemoryBytes = hasMemory ? (long)memory.Available : null,
                TotalMemoryBytes = hasMemory ? (long)memory.Physical : null,
                DiskBusyPercent = Value(diskIdle) is { } idle ? Math.Clamp(100 - idle, 0, 100) : null,
                DiskBytesPerSecond = Value(diskBytes),
                DiskQueueLength = Value(diskQueue)
            };
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (query != IntPtr.Zero) PdhCloseQuery(query);
            query = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Status sits at offset 0 and the double at offset 8, matching the formatted counter value
    /// layout. A nonzero Status marks the value as unusable.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct CounterValue
    {
        [FieldOffset(0)] public uint Status;
        [FieldOffset(8)] public double Value;
    }

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhOpenQuery(string? source, IntPtr data, out IntPtr query);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode, EntryPoint = "PdhAddEnglishCounterW")]
    private static extern uint PdhAddEnglishCounter(IntPtr query, string path, IntPtr data, out IntPtr counter);
    [DllImport("pdh.dll")]
    private static extern uint PdhCollectQueryData(IntPtr query);
    [DllImport("pdh.dll")]
    private static extern uint PdhGetFormattedCounterValue(IntPtr counter, uint format, IntPtr type, out CounterValue value);
    [DllImport("pdh.dll")]
    private static extern uint PdhCloseQuery(IntPtr query);
}
