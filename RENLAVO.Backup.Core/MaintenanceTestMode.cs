/*
 * Holds a process-wide, set-once choice of whether maintenance runs unthrottled for testing, taken
 * from the arguments.
 */
namespace RENLAVO.Backup.Core;

public static class MaintenanceTestMode
{
    public const string UnthrottledFlag = "--maintenance-test-unthrottled";
    private static int selection;

    public static bool Unthrottled => Volatile.Read(ref selection) == 2;

    public static void Initialize(IReadOnlyList<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        // Moves the state from 0 (unset) to 1 or 2 only once, so later calls are ignored;
        // Unthrottled reads false until then.
        Interlocked.CompareExchange(ref selection,
            arguments.Contains(UnthrottledFlag, StringComparer.Ordinal) ? 2 : 1, 0);
    }

    internal static MaintenanceWorkloadStatus WorkloadStatus() => new(
        false,
        "Explicit unthrottled maintenance test session",
        DateTimeOffset.UtcNow,
        null,
        null,
        null);
}
