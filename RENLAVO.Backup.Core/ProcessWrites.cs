/*
 * Samples a running process's cumulative written-byte count through the Windows
 * GetProcessIoCounters call and passes each reading to a callback. The constructor reports once
 * before it returns, and a timer then repeats the sample every second. Sampling and Dispose share
 * one lock and a disposed flag, so no further report is made once Dispose returns. A reading is
 * skipped without error while the process has exited or its handle cannot be read.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RENLAVO.Backup.Core;

internal sealed class ProcessWrites : IDisposable
{
    private readonly object gate = new();
    private readonly Timer timer;
    private bool disposed;

    [StructLayout(LayoutKind.Sequential)]
    private struct Counters
    {
        /// <summary>
        /// The field order must match the native I/O counters structure, because the call fills it
        /// by position.
        /// </summary>
        public ulong ReadOps, WriteOps, OtherOps, ReadBytes, WriteBytes, OtherBytes;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GetProcessIoCounters(nint process, out Counters counters);

    public ProcessWrites(Process process, Action<ulong> report)
    {
        TimerCallback sample = _ =>
        {
            lock (gate)
            {
                if (disposed)
                {
                    return;
                }
                try
                {
                    if (!process.HasExited &&
                        GetProcessIoCounters(process.Handle, out var counters))
                    {
                        report(counters.WriteBytes);
                    }
                }
                catch (Exception exception) when (exception is InvalidOperationException or
                    System.ComponentModel.Win32Exception)
                {
                    // The owned process is gone; there is no authoritative count.
                }
            }
        };
        sample(null);
        timer = new Timer(sample, null, 1000, 1000);
    }

    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
            timer.Dispose();
        }
    }
}
