namespace RENLAVO.Backup.Core;

/// <summary>Power and user activity of this computer, read before background work starts.</summary>
public interface IComputerActivity
{
    /// <summary>
    /// HasBattery and OnBattery are separate values, so a machine with a battery can still report
    /// running on mains.
    /// </summary>
    bool HasBattery { get; }
    bool OnBattery { get; }
    TimeSpan IdleTime { get; }
}
