using System.ComponentModel;
using System.Diagnostics;

namespace RENLAVO.Backup.Core;

/// <summary>
/// Runs maintenance work below normal priority; helper processes started meanwhile inherit it.
/// Scopes nest, and the last one to end restores normal priority.
/// </summary>
public static class MaintenanceResourceScope
{
    private static readonly object Gate = new();
    private static int active;

    public static IDisposable Enter()
    {
        // Only the first active scope lowers priority. Nested entries just count.
        lock (Gate) if (active++ == 0) Apply(ProcessPriorityClass.BelowNormal);
        return new Scope();
    }

    private static void Apply(ProcessPriorityClass priority)
    {
        // Priority is advisory: an account that may not change it keeps running unchanged.
        try { using var process = Process.GetCurrentProcess(); process.PriorityClass = priority; }
        catch (Win32Exception) { }
    }

    private sealed class Scope : IDisposable
    {
        /// <summary>
        /// Set once, so a second Dispose of the same scope never decrements the shared count again.
        /// </summary>
        private int ended;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref ended, 1) == 0)
                lock (Gate) if (--active == 0) Apply(ProcessPriorityClass.Normal);
        }
    }
}
