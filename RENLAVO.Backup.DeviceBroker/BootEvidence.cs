using Microsoft.Win32;

namespace RENLAVO.Backup.DeviceBroker;

// Identifies a Windows boot: the prefetcher's boot counter and the moment the kernel started
// (the tick count runs through sleep and fast startup, so only a full boot moves it).
internal static class BootEvidence
{
    public static string Current()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters");
        return key?.GetValue("BootId") is int id
            ? $"{(uint)id}:{DateTimeOffset.UtcNow.ToUnixTimeSeconds() - Environment.TickCount64 / 1000}" : "";
    }

    public static bool IsSubsequentFullBoot(string owner, string current) =>
        Parse(owner) is { } armed && Parse(current) is { } now && now.Id != armed.Id && now.Started > armed.Started + 60;

    private static (uint Id, long Started)? Parse(string value) =>
        value.Split(':') is [var id, var started] && uint.TryParse(id, out var boot) && long.TryParse(started, out var seconds)
            ? (boot, seconds) : null;
}
