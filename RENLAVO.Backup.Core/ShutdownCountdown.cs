namespace RENLAVO.Backup.Core;

/// <summary>
/// Counts down the ten-second shutdown grace period from a clock timestamp.
/// </summary>
public sealed class ShutdownCountdown
{
    private readonly TimeProvider clock;
    private readonly long started;

    public ShutdownCountdown(TimeProvider? clock = null) => started = (this.clock = clock ?? TimeProvider.System).GetTimestamp();

    /// <summary>
    /// Ceiling keeps showing 1 until time fully runs out (9.2s elapsed gives 1), clamped 0-10.
    /// </summary>
    public int SecondsRemaining =>
        Math.Clamp((int)Math.Ceiling(10d - clock.GetElapsedTime(started).TotalSeconds), 0, 10);
}
