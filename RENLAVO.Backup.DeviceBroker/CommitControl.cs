namespace RENLAVO.Backup.DeviceBroker;

// One machine-wide section for installer commits, BIOS restarts and protection recovery.
// Quiescing: another process holds the section, so this one must not start anything.
internal static class CommitControl
{
    /// <summary>
    /// Thread-static, so Quiescing reflects only the last Enter on the current thread.
    /// </summary>
    [ThreadStatic] private static bool quiescing;
    public static bool Quiescing => quiescing;

    public static IDisposable Enter()
    {
        var mutex = new Mutex(false, @"Global\RENLAVO Backup Maintenance Commit");
        bool owned;
        try { owned = mutex.WaitOne(TimeSpan.FromSeconds(5)); }
        catch (AbandonedMutexException) { owned = true; }
        quiescing = !owned;
        return new Section(mutex, owned);
    }

    private sealed class Section(Mutex mutex, bool owned) : IDisposable
    {
        public void Dispose()
        {
            // A Mutex must be released by the thread that acquired it.
            if (owned) mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }
}
