/*
 * Lists the firmware of the physical disks through the WMI scripting COM object in the Windows
 * storage namespace. For each disk it takes the friendly name and the reported firmware version.
 * It then asks the disk for its firmware slots, and when the active slot is found it replaces the
 * version with that slot's version and marks it live. Disks with unusable values, and any disks
 * past the 256th, are left out and make the result incomplete.
 */
using System.Runtime.InteropServices;
using RENLAVO.Backup.DeviceMaintenance;

namespace RENLAVO.Backup.DeviceBroker;

// Firmware of the present physical drives (Windows storage management). The active slot's version read
// from the controller (GetFirmwareInformation) is a live observation; otherwise the disk's reported version.
internal static class StorageFirmware
{
    public static (List<DeviceFirmwareInventory> Items, bool Complete) Inventory()
    {
        dynamic locator = Activator.CreateInstance(Type.GetTypeFromProgID("WbemScripting.SWbemLocator", true)!)!;
        dynamic storage = locator.ConnectServer(".", @"root\Microsoft\Windows\Storage");
        List<DeviceFirmwareInventory> items = [];
        bool complete = true;
        foreach (dynamic disk in (System.Collections.IEnumerable)storage.ExecQuery("SELECT * FROM MSFT_PhysicalDisk"))
        {
            string model = ((string?)disk.FriendlyName ?? "").Trim(), version = ((string?)disk.FirmwareVersion ?? "").Trim();
            bool live = false;
            try
            {
                dynamic output = disk.ExecMethod_("GetFirmwareInformation");
                dynamic slots = output.FirmwareInformation;
                // Slot data is only used when the method returns 0 and actually supplies slot
                // information.
                if ((uint)output.ReturnValue == 0 && slots is not null)
                {
                    var numbers = ((Array)slots.SlotNumber).Cast<object>().Select(slot => Convert.ToInt32(slot)).ToList();
                    // The active slot number is looked up among the slot numbers, and its index
                    // selects the matching version. For example, SlotNumber [1, 2] with
                    // ActiveSlotNumber 2 gives index 1, which reads FirmwareVersionInSlot[1]. If
                    // the active slot is not listed, the index is -1 and the reported version is
                    // kept.
                    int active = numbers.IndexOf(Convert.ToInt32(slots.ActiveSlotNumber));
                    if (active >= 0) (version, live) = ((((Array)slots.FirmwareVersionInSlot).GetValue(active) as string ?? "").Trim(), true);
                }
            }
            catch (Exception e) when (e is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidCastException or IndexOutOfRangeException) { }
            // A disk is skipped if its name is empty or over 200 characters, its version is over
            // 128 characters, either value has control characters, or 256 items are already
            // stored. Any skipped disk clears the complete flag.
            if (model.Length is 0 or > 200 || version.Length > 128 || model.Any(char.IsControl) || version.Any(char.IsControl) || items.Count == 256)
            {
                complete = false;
                continue;
            }
            items.Add(new DeviceFirmwareInventory { Model = model, Version = version, LiveControllerObservation = live });
        }
        return (items, complete);
    }
}
