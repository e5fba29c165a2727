/*
 * Runs BIOS maintenance steps through an elevated broker executable and turns its exit codes into
 * user-facing exceptions. PreflightAsync reads power and drive-protection state in-process.
 * RequestAsync and FormatUsbAsync both go through RunProtectedAsync, which pins the broker file
 * open, verifies it and launches it with the runas verb. RequestAsync maps a rejected result
 * through Failure, while FormatUsbAsync maps numeric codes to IOException after checking its plan
 * against UsbFormatSize.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.Runtime.InteropServices;
using RENLAVO.Backup.DeviceMaintenance;
using RENLAVO.Backup.Security;

namespace RENLAVO.Backup.Core;

public static class BiosWindowsRestart
{
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GetSystemPowerStatus(out PowerStatus status);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetSystemMetrics(int metric);

    /// <summary>
    /// Sequential layout keeps these six fields in declaration order, four bytes then two 32-bit
    /// counts, so GetSystemPowerStatus can fill them directly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PowerStatus
    {
        public byte Ac;
        public byte Battery;
        public byte Percent;
        public byte Saver;
        public uint Remaining;
        public uint Full;
    }

    /// <summary>
    /// These are 32 GiB and 2 TiB in bytes, the two thresholds UsbFormatSize compares partition
    /// sizes against.
    /// </summary>
    internal const long LegacyFat32Limit = 32L * 1024 * 1024 * 1024;
    internal const long LargeFat32Limit = 2L * 1024 * 1024 * 1024 * 1024;

    public static bool SessionEnding => GetSystemMetrics(8192) != 0;
    /// <summary>
    /// Only AC status 1, or AC status 255 together with battery flag 128, counts as ready; for
    /// example 0 with any flag, or 255 with flag 8, returns false.
    /// </summary>
    internal static bool MainsReady(byte ac, byte battery) => ac == 1 || (ac == 255 && battery == 128);
    internal static bool PowerReady() => GetSystemPowerStatus(out var status) && MainsReady(status.Ac, status.Battery);
    internal static bool SupportedBoard()
    {
        using var board = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
        // Trimming, dropping trailing periods and upper-casing lets a value such as "ASUSTeK
        // Computer Inc." match; a missing key or non-string value yields null and the method
        // returns false.
        var maker = (board?.GetValue("BaseBoardManufacturer") as string)?.Trim().TrimEnd('.').ToUpperInvariant();
        return (maker is "ASUSTEK COMPUTER INC" or "ASUS") &&
            string.Equals((board?.GetValue("BaseBoardProduct") as string)?.Trim(), "ProArt Z690-CREATOR WIFI", StringComparison.OrdinalIgnoreCase);
    }

    public static async Task<BiosRestartPreflight> PreflightAsync()
    {
        var encryption = BiosProtectionState.Unknown;
        // The read runs on the thread pool with a 10-second WaitAsync limit; a timeout or any
        // failure other than out-of-memory and stack overflow leaves the state Unknown, and a
        // timed-out read is not cancelled.
        try { encryption = (await Task.Run(() => BiosOsVolume.Open().Status().State).WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false)); }
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException) { }
        return new(PowerReady(), encryption);
    }

    public static async Task RequestAsync(bool firmwareSetup, bool recoveryKeyConfirmed)
    {
        // Catch order matters: BiosRestartException derives from IOException, so it is rethrown
        // first rather than rewrapped by the last clause, and error 1223 is matched before the
        // general Win32Exception case.
        try
        {
            await Task.Run(async () =>
            {
                // The exit code is cast straight to BiosRestartResult, so any value other than
                // Accepted, including codes with no named member, goes through Failure.
                var result = (BiosRestartResult)await RunProtectedAsync("--bios-restart", firmwareSetup ? "firmware" : "manual", recoveryKeyConfirmed ? "key-confirmed" : "no-key").ConfigureAwait(false);
                if (result != BiosRestartResult.Accepted) throw Failure(result);
            }).ConfigureAwait(false);
        }
        catch (BiosRestartException) { throw; }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
        { throw new BiosRestartException("Administrator approval was cancelled. The PC will stay in Windows."); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or System.Security.SecurityException)
        { throw new BiosRestartException("The signed BIOS restart helper is unavailable. Check administrator maintenance setup."); }
    }

    private static async Task<int> RunProtectedAsync(params string[] arguments)
    {
        var directory = DeviceBrokerProtocol.ProgramDirectory;
        var helper = Path.Combine(directory, "RENLAVO Backup Device Broker.exe");
        // Open before any release verification; no writer or deleter can replace the exact inode while elevation follows.
        DeviceBrokerProtocol.NoReparseAncestors(helper);
        using FileStream pin = File.Open(helper, FileMode.Open, FileAccess.Read, FileShare.Read);
        TrustedPublisher.Verify(helper);
        var verified = FileVersionInfo.GetVersionInfo(helper);
        // An older helper throws BiosRestartException here, before any elevation prompt appears.
        if (!CompatibleHelperVersion(new Version(verified.FileMajorPart, verified.FileMinorPart, verified.FileBuildPart, verified.FilePrivatePart)))
            throw new BiosRestartException("Set up this version of administrator maintenance before continuing.");
        // Shell execution is needed for the runas verb; callers treat a Win32Exception with code
        // 1223 from this start as cancelled approval.
        var start = new ProcessStartInfo(helper)
        {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = directory
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        // A null process becomes an IOException, which RequestAsync reports as an unavailable
        // helper.
        using var process = Process.Start(start) ?? throw new IOException("The protected maintenance helper could not start.");
        await process.WaitForExitAsync().ConfigureAwait(false);
        return process.ExitCode;
    }

    internal static bool CompatibleHelperVersion(Version version) =>
        version.Revision >= 0 && version >= new Version(1, 8, 26, 0);

    /// <summary>
    /// Only UnsupportedFirmwareSetup sets CanTryManualSetup; unlisted values fall to the generic
    /// message.
    /// </summary>
    internal static BiosRestartException Failure(BiosRestartResult result) => result switch
    {
        BiosRestartResult.UnsupportedFirmwareSetup => new("Windows could not select UEFI setup for the next restart.", true),
        BiosRestartResult.Board => new("The current motherboard does not match the prepared BIOS update."),
        BiosRestartResult.Power => new("Connect the computer to AC power before restarting for the BIOS update."),
        BiosRestartResult.EncryptionUnknown => new("Windows could not verify BitLocker protection for the system drive."),
        BiosRestartResult.RecoveryKeyRequired => new("Confirm access to the system drive's BitLocker recovery key before restarting."),
        BiosRestartResult.SuspensionFailed => new("Windows could not prepare BitLocker for one restart."),
        BiosRestartResult.RecoveryFailed => new("Check the system drive in Manage BitLocker now. Windows could not confirm that protection resumed."),
        BiosRestartResult.Busy => new("Another maintenance operation is active. Wait for it to finish before restarting."),
        _ => new("Windows did not accept the BIOS restart request.")
    };

    internal static long UsbFormatSize(long size, int build, int revision)
    {
        // Builds above 26200 qualify outright; builds 26100 and 26200 qualify only from update
        // revision 8328, and any other build does not.
        bool updatable = build > 26200 || (build is 26100 or 26200 && revision >= 8328);
        // Sizes over 32 GiB are capped at 0x7_C000_0000 bytes (31 GiB) unless the OS qualifies and
        // the size is at most 2 TiB. Example: 64 GiB on build 26100 revision 5000 returns 31 GiB;
        // at revision 8328 it stays 64 GiB; 3 TiB is capped on any build.
        return size > LegacyFat32Limit && (!updatable || size > LargeFat32Limit) ? 0x7_C000_0000 : size;
    }

    public static long UsbFormatSize(long partitionSize)
    {
        using var version = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        // A missing key or non-integer UBR value counts as revision 0, which leaves builds 26100
        // and 26200 capped.
        return UsbFormatSize(partitionSize, Environment.OSVersion.Version.Build, version?.GetValue("UBR") is int updateRevision ? updateRevision : 0);
    }

    public static async Task FormatUsbAsync(BiosUsbFormatTarget target)
    {
        var selection = target.Encode();
        // The planned size must equal a fresh calculation, so a plan that no longer matches the
        // current OS build and revision is rejected before the helper is launched.
        if (target.PlannedSizeBytes != UsbFormatSize(target.PartitionSize))
            throw new InvalidDataException("The USB format plan changed. Refresh the drive list.");
        try
        {
            var result = await Task.Run(() => RunProtectedAsync("--bios-erase-usb", selection)).ConfigureAwait(false);
            // Exit code 0 is success; 61 to 63 get specific messages and any other code a generic
            // one. Unlike RequestAsync, only Win32Exception 1223 is translated, so other failures
            // from RunProtectedAsync propagate as thrown.
            var message = result switch
            {
                61 => "The selected USB drive changed or could not be identified. Refresh the drive list.",
                62 => "Windows could not format the selected USB drive. Close files on it and refresh the drive list.",
                63 => "Windows could not verify the new FAT32 partition. Refresh the drive list.",
                0 => null,
                _ => "USB formatting could not start. Check administrator maintenance setup."
            };
            if (message is not null) throw new IOException(message);
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
        { throw new OperationCanceledException("USB formatting was cancelled."); }
    }
}
