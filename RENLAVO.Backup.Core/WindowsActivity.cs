using System.Runtime.InteropServices;

namespace RENLAVO.Backup.Core;

/// <summary>Power and input activity from Windows. Without Windows, batteries come from the kernel's power supply
/// class and, with no interactive input to observe, the computer counts as idle.</summary>
public sealed partial class WindowsActivity : IComputerActivity
{
    const string PowerSupplies = "/sys/class/power_supply";

    public bool HasBattery => OperatingSystem.IsWindows()
        ? BiosWindowsRestart.GetSystemPowerStatus(out var status) && status.Battery is not (128 or 255)
        : Supplies("Battery").Any();

    public bool OnBattery => OperatingSystem.IsWindows()
        ? BiosWindowsRestart.GetSystemPowerStatus(out var status) && status.Ac == 0
        : HasBattery && !Supplies("Mains").Any(s => Read(s, "online") == "1");

    public TimeSpan IdleTime
    {
        get
        {
            // MaxValue satisfies any idle threshold, so without Windows the computer always counts
            // as idle.
            if (!OperatingSystem.IsWindows()) return TimeSpan.MaxValue;
            var input = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
            // The unsigned subtraction survives the 32-bit tick wrap: a tick count of 5 after a
            // last input at 4294967280 gives 21 ms. A failed call reports zero idle time, so the
            // user counts as active.
            return GetLastInputInfo(ref input)
                ? TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - input.Time)) : TimeSpan.Zero;
        }
    }

    static IEnumerable<string> Supplies(string type) => Directory.Exists(PowerSupplies)
        ? Directory.EnumerateDirectories(PowerSupplies).Where(s => Read(s, "type") == type) : [];

    static string Read(string supply, string name)
    {
        // An unreadable attribute becomes "", which never matches a supply type or "1".
        try { return File.ReadAllText(Path.Combine(supply, name)).Trim(); }
        catch (IOException) { return ""; }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct LastInputInfo { public uint Size, Time; }

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetLastInputInfo(ref LastInputInfo info);
}
