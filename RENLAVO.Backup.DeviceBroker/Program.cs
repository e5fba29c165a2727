/*
 * Runs the broker and its one-shot commands, chosen by the exact shape of the arguments. With no
 * arguments it runs the maintenance broker loop. Every other match runs one command and returns
 * its exit code; scan commands print their result as a single JSON line on standard output.
 * Arguments that match no pattern print an error and return 2, and any exception other than
 * OutOfMemoryException prints its message and returns 1. The USB erase command maps its own
 * exceptions onto codes 61 to 63. Discovery ties a parent-owned named event to cancelling the
 * online scan.
 */
using System.Text.Json;
using RENLAVO.Backup.Core;
using RENLAVO.Backup.DeviceMaintenance;

namespace RENLAVO.Backup.DeviceBroker;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        try
        {
            switch (args)
            {
                case []: return await MaintenanceBroker.RunAsync();
                case ["--discover", var signal]: return Print(await DiscoverAsync(signal));
                case ["--inventory"]: return Print(Inventory(firmware: false));
                case ["--firmware-inventory"]: return Print(Inventory(firmware: true));
                // Only these exact three-argument forms match. A call such as "--bios-restart
                // firmware" alone, or with an extra argument, falls through to exit code 2.
                case ["--bios-restart", "firmware" or "manual", "key-confirmed" or "no-key"]:
                    return BiosRestartHost.Restart(args[1] == "firmware", args[2] == "key-confirmed");
                case ["--bios-erase-usb", var selection]: return EraseUsb(selection);
                case ["--bios-recover-protection"]: return BiosRestartHost.Recover();
                case ["--install", var sid]: return MaintenanceSetup.Install(sid);
            }
            Console.Error.WriteLine("Unsupported device broker command.");
            return 2;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }

    private static int Print(DeviceUpdateScan scan)
    {
        // The whole scan goes out as one line in the shared protocol's JSON options, so the parent
        // can read it back from standard output.
        Console.Out.WriteLine(JsonSerializer.Serialize(scan, DeviceBrokerProtocol.Json));
        return 0;
    }

    // The parent sets its named event to stop the online search, and waits for this answer before it gives up.
    private static async Task<DeviceUpdateScan> DiscoverAsync(string signal)
    {
        using var stop = new CancellationTokenSource();
        // If the parent's event does not exist, OpenExisting throws and Main reports it with exit
        // code 1.
        using var cancel = EventWaitHandle.OpenExisting(signal);
        // This wait fires at most once and has no timeout. When the event is set, it cancels the
        // token that the scan observes.
        var wait = ThreadPool.RegisterWaitForSingleObject(cancel, (_, _) => stop.Cancel(), null, Timeout.Infinite, true);
        // The finally block unregisters the wait before the using declarations dispose the event
        // and the token source. A late signal therefore cannot call Cancel on a disposed source.
        try { return await WindowsDevices.ScanAsync(online: true, stop.Token); }
        catch (OperationCanceledException) { return new DeviceUpdateScan { Error = "The device catalogue search was stopped." }; }
        finally { wait.Unregister(null); }
    }

    private static DeviceUpdateScan Inventory(bool firmware)
    {
        var (items, complete) = WindowsDevices.Inventory();
        var scan = new DeviceUpdateScan { InventoryComplete = complete, Inventory = items };
        // The storage firmware query only runs when asked for, and its result is stamped with the
        // UTC time it was observed.
        if (!firmware) return scan;
        var (drives, all) = StorageFirmware.Inventory();
        return scan with { FirmwareInventory = drives, FirmwareInventoryComplete = all, FirmwareObservedUtc = DateTimeOffset.UtcNow };
    }

    // Exit codes as BiosWindowsRestart.FormatUsbAsync reads them: 61 changed or unidentified, 62 not formatted, 63 not verified.
    private static int EraseUsb(string selection)
    {
        // Decode and parse errors give 61, IOException and its subclasses give 62, and
        // InvalidOperationException gives 63. Any other exception reaches Main and gives 1.
        try
        {
            var target = BiosUsbFormatTarget.Decode(selection);
            var usb = new WindowsUsbFormatter(target);
            try
            {
                // A non-empty layout fingerprint selects whole-disk preparation instead of a
                // partition format, and that path reports success as 0.
                if (target.LayoutFingerprint.Length > 0)
                {
                    usb.PrepareWholeDisk();
                    return 0;
                }
                // Shrinking is chosen when the planned size differs from the current partition
                // size; for example, a planned size of 8 GB against a 16 GB partition shrinks. A
                // failed Verify yields 63.
                return Format(usb, target.PlannedSizeBytes != target.PartitionSize) ? 0 : 63;
            }
            finally { usb.Dispose(); }
        }
        catch (Exception error) when (error is InvalidDataException or FormatException or JsonException) { return 61; }
        catch (IOException) { return 62; }
        catch (InvalidOperationException) { return 63; }
    }

    private static bool Format(IBiosUsbFormatOperations usb, bool shrink)
    {
        // Both checks come before any shrink or format, so a drive that changed or is in use is
        // refused before anything is written.
        usb.CheckOriginal();
        usb.CheckUnused();
        if (shrink)
        {
            usb.StageForShrink();
            usb.ShrinkPartition();
            usb.CheckResizedPartition();
        }
        usb.Format(shrink);
        return usb.Verify();
    }
}
