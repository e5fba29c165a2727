/*
 * Validates and reformats one selected disk on Windows. It queries the WMI Storage namespace and
 * issues device control calls on a raw disk handle. Every public step first re-reads the disk, its
 * partitions and its volume through Mount or Layout, and throws InvalidDataException when any
 * property differs from the pinned target. The single-partition path stages the volume as NTFS,
 * resizes it, then formats it FAT32 labelled DD_BIOS. PrepareWholeDisk instead locks every
 * original volume, writes a new GPT or MBR table and formats the one new partition, with polling
 * loops waiting for Windows to surface each change.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Microsoft.Win32;
using System.Security.Cryptography;
using RENLAVO.Backup.Core;

namespace RENLAVO.Backup.DeviceBroker;

/// <summary>
/// Holds one open disk handle for its whole lifetime, so callers must Dispose it to release that
/// handle.
/// </summary>
internal sealed class WindowsUsbFormatter : IBiosUsbFormatOperations
{
    private readonly BiosUsbFormatTarget target;
    /// <summary>
    /// Late-bound WMI services object for the local Storage namespace, shared by every Query call.
    /// </summary>
    private readonly dynamic storage;
    /// <summary>
    /// Raw disk handle used for the disk-number checks, the zero reads on RAW disks and the
    /// partition table writes.
    /// </summary>
    private readonly SafeFileHandle diskHandle;

    internal WindowsUsbFormatter(BiosUsbFormatTarget target)
    {
        this.target = target;
        // The locator is created from its ProgID and used through dynamic, and ConnectServer with
        // "." targets the local machine.
        dynamic locator = Activator.CreateInstance(
            Type.GetTypeFromProgID("WbemScripting.SWbemLocator", true)!)!;
        storage = locator.ConnectServer(".", @"root\Microsoft\Windows\Storage");
        var disk = Disk();
        // Disk() validates identity before the handle is opened. Access is
        // GENERIC_READ|GENERIC_WRITE only when a layout fingerprint is set, otherwise 0. Creation
        // mode 3 opens an existing object only.
        diskHandle = CreateFile(Text(disk, "Path"), target.LayoutFingerprint.Length == 0 ? 0 : 0xC0000000,
            7, 0, 3, 0, 0);
        // An invalid handle is reported as a changed identity, so callers see the same exception
        // type as for any mismatch.
        if (diskHandle.IsInvalid)
        {
            diskHandle.Dispose();
            throw Changed();
        }
    }

    public void Dispose() => diskHandle.Dispose();

    private static InvalidDataException Changed() =>
        new("The selected USB identity or layout changed.");
    /// <summary>
    /// Text turns a null value into an empty string, while Number treats a null as a changed
    /// device.
    /// </summary>
    private static object? Field(dynamic instance, string name) => instance.Properties_.Item(name).Value;
    private static string Text(object instance, string name) => Field(instance, name)?.ToString()?.Trim() ?? "";
    private static long Number(object instance, string name) =>
        Convert.ToInt64(Field(instance, name) ?? throw Changed(),
            System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// No is true only for a real boolean false, so a null or non-boolean flag fails the checks
    /// that require it.
    /// </summary>
    private static bool No(object instance, string name) =>
        Field(instance, name) is bool value && !value;
    private static bool Same(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    private object[] Query(string query) =>
        ((System.Collections.IEnumerable)storage.ExecQuery(query)).Cast<object>().ToArray();
    /// <summary>
    /// Only two matches are taken, so both zero and several matches throw without enumerating the
    /// rest.
    /// </summary>
    private static object One(IEnumerable<object> matches)
    {
        var found = matches.Take(2).ToArray();
        if (found.Length != 1) throw Changed();
        return found[0];
    }
    /// <summary>
    /// Finds the disk by UniqueId and requires the pinned serial, when set, and the path each to be
    /// unique across all disks and to match. It then checks exact size, bus type 7, health 0,
    /// allowed status values and that every offline, read-only, boot, system and clustering flag is
    /// false.
    /// </summary>
    private object Disk(string? expectedLayout = null)
    {
        var disks = Query("SELECT * FROM MSFT_Disk");
        var disk = One(disks.Where(d => Same(Text(d, "UniqueId"), target.DiskId)));
        if (target.DeviceSerial.Length > 0 &&
            (!Same(Text(disk, "SerialNumber"), target.DeviceSerial) ||
             disks.Count(d => Same(Text(d, "SerialNumber"), target.DeviceSerial)) != 1))
            throw Changed();
        if (disks.Count(d => Same(Text(d, "Path"), target.DiskPath)) != 1 ||
            !Same(Text(disk, "Path"), target.DiskPath) ||
            Number(disk, "Size") != target.SizeBytes || Number(disk, "BusType") != 7 ||
            Number(disk, "HealthStatus") != 0 || !NormalStatus(disk, 2, 0xD010) ||
            !No(disk, "IsOffline") || !No(disk, "IsReadOnly") || !No(disk, "IsBoot") ||
            !No(disk, "IsSystem") || !No(disk, "IsClustered") ||
            !No(disk, "IsHighlyAvailable") || !No(disk, "BootFromDisk"))
            throw Changed();
        // As an example, an MBR disk with Signature 0x1A2B gives "MBR:00001A2B", and GPT gives
        // "GPT:" plus its GUID in D form. Style 0 gives "RAW", and any other style or an
        // unparsable GUID gives "", which matches only an empty expected layout.
        var layout = Number(disk, "PartitionStyle") switch
        {
            1 => "MBR:" + ((uint)Number(disk, "Signature")).ToString("X8",
                System.Globalization.CultureInfo.InvariantCulture),
            2 when Guid.TryParse(Text(disk, "Guid"), out var id) => "GPT:" + id.ToString("D"),
            0 => "RAW",
            _ => ""
        };
        if (!Same(layout, expectedLayout ?? target.LayoutId)) throw Changed();
        return disk;
    }
    /// <summary>
    /// Fills a 12-byte reply from the open handle. The reply must be complete and its first uint
    /// must be 7, and the disk number is the int at byte 4. Callers compare this number with the
    /// WMI Number to prove that the handle and the queried disk are the same device.
    /// </summary>
    private int PinNumber()
    {
        var request = new byte[12];
        if (!DeviceIoControl(diskHandle, 0x2D1080, IntPtr.Zero, 0,
                request, 12, out var returned, IntPtr.Zero) ||
            returned < 12 || BitConverter.ToUInt32(request) != 7)
            throw Changed();
        return BitConverter.ToInt32(request, 4);
    }
    /// <summary>
    /// A partition count that differs from NumberOfPartitions means the layout moved between the
    /// two queries.
    /// </summary>
    private (object Disk, object[] Partitions) Layout(string? expectedLayout = null)
    {
        var disk = Disk(expectedLayout);
        var diskNumber = PinNumber();
        if (diskNumber < 0 || Number(disk, "Number") != diskNumber) throw Changed();
        var parts = Query("SELECT * FROM MSFT_Partition WHERE DiskNumber=" +
            diskNumber.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (Number(disk, "NumberOfPartitions") != parts.Length) throw Changed();
        return (disk, parts);
    }
    /// <summary>
    /// Checks the only partition and its volume. With original set, it uses the pinned
    /// PartitionSize plus the label, file system and status checks. Otherwise it requires
    /// expectedSize or PlannedSizeBytes and checks only health.
    /// </summary>
    private (object Part, object Volume, string Id) Mount(bool original, long? expectedSize = null)
    {
        var (disk, parts) = Layout();
        var part = One(parts);
        bool legacy;
        // Only the listed MBR type bytes or the one GPT type GUID are accepted, and an MBR
        // partition must not be active.
        if (Number(disk, "PartitionStyle") == 1)
        {
            var mbr = Number(part, "MbrType");
            legacy = mbr is 0x01 or 0x04 or 0x06 or 0x07 or 0x0B or 0x0C or 0x0E;
        }
        else
            legacy = Guid.TryParse(Text(part, "GptType"), out var gpt) &&
                gpt == new Guid("ebd0a0a2-b9e5-4433-87c0-68b6b72699c7");
        if (!legacy ||
            Number(disk, "PartitionStyle") == 1 && !No(part, "IsActive") ||
            !No(part, "IsReadOnly") || !No(part, "IsOffline") || !No(part, "IsSystem") ||
            !No(part, "IsBoot") || !No(part, "IsHidden") || !No(part, "IsShadowCopy") ||
            Number(part, "Offset") != target.PartitionOffset ||
            Number(part, "Size") != (expectedSize ?? (original ? target.PartitionSize : target.PlannedSizeBytes)) ||
            Number(part, "PartitionNumber") != target.PartitionNumber)
            throw Changed();
        // AccessPaths must be an array of 1 to 16 entries, and any non-string entry throws.
        if (!(Field(part, "AccessPaths") is Array pathValues) || pathValues.Length is < 1 or > 16)
            throw Changed();
        var paths = pathValues.Cast<object>().Select(p => p as string ?? throw Changed()).ToArray();
        // A volume id has 49 characters: the 11-character prefix, a 36-character GUID and the
        // closing brace with backslash (11 + 36 + 2).
        var ids = paths.Where(p => p.StartsWith(@"\\?\Volume{", StringComparison.OrdinalIgnoreCase) &&
            p.Length == 49 && Guid.TryParseExact(p.AsSpan(11, 36), "D", out _) &&
            p.EndsWith("}\\", StringComparison.Ordinal)).ToArray();
        // The check needs exactly one volume id and the target root, with no other path, so an
        // extra mount point or drive letter fails.
        if (ids.Length != 1 || !paths.Any(p => Same(p, target.Root)) ||
            paths.Any(p => !Same(p, target.Root) && !Same(p, ids[0]))) throw Changed();
        var id = ids[0];
        if (!Same(id, target.VolumeId)) throw Changed();
        var volume = One(Query("SELECT * FROM MSFT_Volume")
            .Where(v => Same(Text(v, "Path"), id)));
        // The label comparison is ordinal and case-sensitive, unlike the other comparisons.
        if (original && ((string?)Field(volume, "FileSystemLabel") ?? "") != target.Label)
            throw Changed();
        if (original && !(
            Same(Text(volume, "FileSystem"), "FAT") ||
            Same(Text(volume, "FileSystem"), "FAT32") ||
            Same(Text(volume, "FileSystem"), "exFAT") ||
            Same(Text(volume, "FileSystem"), "NTFS")))
            throw Changed();
        // The ulong cast makes a negative health value exceed 1 as well. The status list is
        // enforced only for the original volume, and a root equal to the system drive is always
        // refused.
        if ((ulong)Number(volume, "HealthStatus") > 1 ||
            original && !NormalStatus(volume, 2, 0xD00D, 0xD00E, 0xD00F) ||
            Same(target.Root, Path.GetPathRoot(Environment.SystemDirectory)))
            throw Changed();
        // Re-reading the handle's disk number after the WMI queries confirms that the device did
        // not change during them.
        if (PinNumber() != Number(disk, "Number")) throw Changed();
        return (part, volume, id);
    }
    public void CheckOriginal() => Mount(original: true);
    /// <summary>
    /// Trims the trailing backslash so the path names the volume device, then issues the lock
    /// control code. A failure is reported as open files. The using declaration disposes the handle
    /// when the method returns.
    /// </summary>
    public void CheckUnused()
    {
        var root = Mount(original: true).Id.TrimEnd('\\');
        using var handle = CreateFile(root, 0xC0000000,
            3, 0, 3, 0, 0);
        if (handle.IsInvalid || !DeviceIoControl(handle, 0x90018,
                0, 0, null, 0, out _, 0))
            throw new IOException("Windows could not lock the selected USB volume. Close its open files.");
    }
    /// <summary>
    /// With arguments, it spawns the method's in-parameter object and sets each named value; with
    /// none, it passes null. A missing ReturnValue counts as a changed device, and any non-zero
    /// value counts as an IO failure.
    /// </summary>
    private static void Call(dynamic instance, string name, params (string, object)[] values)
    {
        dynamic? parameters = null;
        if (values.Length != 0)
        {
            parameters = instance.Methods_.Item(name).InParameters.SpawnInstance_();
            foreach (var item in values) parameters.Properties_.Item(item.Item1).Value = item.Item2;
        }
        var result = instance.ExecMethod_(name, parameters);
        if (Convert.ToUInt32(Field(result, "ReturnValue") ?? throw Changed(),
            System.Globalization.CultureInfo.InvariantCulture) != 0)
            throw new IOException("The Windows storage operation did not complete.");
    }
    /// <summary>
    /// Quick-formats the original volume as NTFS labelled DD_STAGE, the pair that Staged later
    /// requires.
    /// </summary>
    public void StageForShrink()
    {
        var current = Mount(original: true);
        Call(current.Volume, "Format", ("FileSystem", "NTFS"),
            ("FileSystemLabel", "DD_STAGE"), ("Full", false), ("Force", false));
    }
    /// <summary>
    /// Polls up to 24 times at 250 ms, about 6 seconds. Mount exceptions are not caught, so only a
    /// wrong file system or label is retried.
    /// </summary>
    private (object Part, object Volume, string Id) Staged(long size)
    {
        for (var i = 0; i < 24; i++)
        {
            var current = Mount(original: false, expectedSize: size);
            if (Same(Text(current.Volume, "FileSystem"), "NTFS") &&
                Text(current.Volume, "FileSystemLabel") == "DD_STAGE")
                return current;
            Thread.Sleep(250);
        }
        throw Changed();
    }
    /// <summary>
    /// Finds the staged partition at its original size, then passes the planned size to Resize as
    /// an invariant-culture string.
    /// </summary>
    public void ShrinkPartition() =>
        Call(Staged(target.PartitionSize).Part, "Resize",
            ("Size", target.PlannedSizeBytes.ToString(
                System.Globalization.CultureInfo.InvariantCulture)));
    /// <summary>
    /// Confirms through the same poll that the partition now has the planned size and still carries
    /// the staging format.
    /// </summary>
    public void CheckResizedPartition() => Staged(target.PlannedSizeBytes);
    /// <summary>
    /// resized selects the staged volume at the planned size; otherwise the original volume is
    /// formatted directly.
    /// </summary>
    public void Format(bool resized)
    {
        var current = resized ? Staged(target.PlannedSizeBytes) : Mount(original: true);
        FormatFat32Volume(current.Volume);
    }
    private void FormatFat32Volume(object volume)
    {
        var formatArgs = new List<(string, object)>
        {
            ("FileSystem", "FAT32"),
            ("FileSystemLabel", "DD_BIOS"),
            ("Full", false),
            ("Force", false)
        };
        // Above 32 GiB (34359738368 = 32 × 2^30 bytes), the allocation unit is set to 32768 bytes;
        // smaller volumes keep the Format default.
        if (target.PlannedSizeBytes > 34359738368L)
            formatArgs.Add(("AllocationUnitSize", 32768u));
        Call(volume, "Format", formatArgs.ToArray());
    }
    /// <summary>
    /// Unlike Staged, this poll swallows InvalidDataException, so a volume that is still
    /// reappearing is retried. After 24 tries it returns false instead of throwing.
    /// </summary>
    public bool Verify()
    {
        for (var i = 0; i < 24; i++)
        {
            try
            {
                var current = Mount(original: false);
                if (Same(Text(current.Volume, "FileSystem"), "FAT32") &&
                    Text(current.Volume, "FileSystemLabel") == "DD_BIOS" &&
                    Number(current.Volume, "HealthStatus") == 0) return true;
            }
            catch (InvalidDataException) { }
            Thread.Sleep(250);
        }
        return false;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string path, uint access, uint share,
        IntPtr security, uint mode, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle handle, uint code, IntPtr input,
        uint inputSize, byte[]? output, uint outputSize, out uint returned, IntPtr overlapped);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumePathNamesForVolumeName(
        string name, [Out] char[] paths, uint length, out uint used);
    /// <summary>
    /// Reads the volume's mount paths as null-separated entries. A partition pinned without a root
    /// must have none; otherwise its only path must equal the pinned root.
    /// </summary>
    private static void CheckMountPoints(BiosUsbPartition part)
    {
        var buffer = new char[32768];
        if (!GetVolumePathNamesForVolumeName(part.VolumeId, buffer, (uint)buffer.Length, out var used) ||
            used == 0 || used > buffer.Length) throw Changed();
        var paths = new string(buffer, 0, (int)used).Split('\0', StringSplitOptions.RemoveEmptyEntries);
        if (part.Root.Length == 0 ? paths.Length != 0 : paths.Length != 1 || !Same(part.Root, paths[0]))
            throw Changed();
    }
    /// <summary>
    /// True only when OperationalStatus is a non-empty array and every entry is in allowed.
    /// </summary>
    private static bool NormalStatus(object value, params int[] allowed) =>
        Field(value, "OperationalStatus") is Array statuses &&
        statuses.Length > 0 && statuses.Cast<object>().All(
            s => allowed.Contains(Convert.ToInt32(s, System.Globalization.CultureInfo.InvariantCulture)));
    /// <summary>
    /// Accepts one or two paths: exactly one volume id with a non-empty GUID, and optionally a
    /// letter root such as "E:\" that is not the system drive.
    /// </summary>
    private static (string Id, string Root) MountPaths(object part)
    {
        if (!(Field(part, "AccessPaths") is System.Collections.IEnumerable values))
            throw Changed();
        var paths = values.Cast<object>().Select(v => v as string ?? throw Changed()).ToArray();
        if (paths.Length is < 1 or > 2) throw Changed();
        var ids = paths.Where(p => p.Length == 49 &&
            p.StartsWith(@"\\?\Volume{", StringComparison.OrdinalIgnoreCase) &&
            p.EndsWith("}\\", StringComparison.Ordinal) &&
            Guid.TryParseExact(p.AsSpan(11, 36), "D", out var g) && g != Guid.Empty).ToArray();
        if (ids.Length != 1) throw Changed();
        var letter = paths.SingleOrDefault(p => p != ids[0]) ?? "";
        if (letter.Length != 0 && (letter.Length != 3 || !char.IsAsciiLetter(letter[0]) ||
            !letter.EndsWith(@":\", StringComparison.Ordinal) ||
            Same(letter, Path.GetPathRoot(Environment.SystemDirectory)))) throw Changed();
        return (ids[0], letter);
    }
    /// <summary>
    /// mbr adds the active-flag check that applies only to MBR partitions.
    /// </summary>
    private static void CheckDataPartition(object part, bool mbr)
    {
        if (!No(part, "IsReadOnly") || !No(part, "IsOffline") || !No(part, "IsSystem") ||
            !No(part, "IsBoot") || !No(part, "IsHidden") || !No(part, "IsShadowCopy") ||
            mbr && !No(part, "IsActive")) throw Changed();
    }
    /// <summary>
    /// Snapshots all partitions in offset order. For a RAW target with no partitions, it requires
    /// the first and last 64 KiB to be zero. The result must match the pinned count and
    /// fingerprint.
    /// </summary>
    private BiosUsbPartition[] OriginalLayout()
    {
        var (disk, parts) = Layout();
        if (parts.Length != target.OriginalPartitionCount) throw Changed();
        if (parts.Length == 0 && target.LayoutId == "RAW")
        {
            var zero = new byte[64 * 1024];
            // For a disk of 1,000,000,000 bytes, the reads start at 0 and at 999,934,464 (size
            // minus 65,536).
            foreach (var offset in new[] { 0L, target.SizeBytes - zero.Length })
                if (RandomAccess.Read(diskHandle, zero, offset) != zero.Length ||
                    zero.AsSpan().ContainsAnyExcept((byte)0)) throw Changed();
        }
        var volumes = Query("SELECT * FROM MSFT_Volume");
        var mbr = Number(disk, "PartitionStyle") == 1;
        var values = new List<BiosUsbPartition>();
        long used = 0;
        foreach (var part in parts.OrderBy(p => Number(p, "Offset")))
        {
            CheckDataPartition(part, mbr);
            var (id, root) = MountPaths(part);
            var volume = One(volumes.Where(v => Same(Text(v, "Path"), id)));
            var offset = Number(part, "Offset");
            var size = Number(part, "Size");
            if (Number(volume, "HealthStatus") != 0 || !NormalStatus(volume, 2) ||
                offset < used || offset <= 0 || size <= 0 || size > target.SizeBytes ||
                offset > target.SizeBytes - size) throw Changed();
            // For a partition at 1,048,576 of size 2,097,152, the next one must start at 3,145,728
            // or later.
            used = offset + size;
            values.Add(new BiosUsbPartition(id, root, (string?)Field(volume, "FileSystemLabel") ?? "",
                Text(volume, "FileSystem"), checked((int)Number(part, "PartitionNumber")), offset,
                size, mbr ? "MBR:" + Number(part, "MbrType").ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : "GPT:" + Guid.Parse(Text(part, "GptType")).ToString("D"),
                mbr ? "" : Guid.Parse(Text(part, "Guid")).ToString("D")));
        }
        var roots = values.Select(v => v.Root).Where(r => r.Length > 0).ToArray();
        // A lone partition that already has a drive letter or is already FAT32 is refused.
        if (values.Count == 1 && (values[0].Root.Length > 0 || Same(values[0].FileSystem, "FAT32")))
            throw Changed();
        // Drive letters must be distinct, and the fingerprint built from the list must equal the
        // pinned one.
        if (roots.Distinct(StringComparer.OrdinalIgnoreCase).Count() != roots.Length ||
            !Same(BiosUsbFormatTarget.Fingerprint(values), target.LayoutFingerprint) ||
            PinNumber() != Number(disk, "Number")) throw Changed();
        return values.ToArray();
    }
    /// <summary>
    /// Opens and locks one original volume, then reads a 32-byte reply. Its first uint must be 1,
    /// the int at byte 8 must equal the handle's disk number, and the longs at bytes 16 and 24 must
    /// equal the pinned offset and size. On failure the handle is disposed and the exception
    /// rethrown; on success the caller owns it.
    /// </summary>
    private SafeFileHandle LockOriginal(BiosUsbPartition part)
    {
        var handle = CreateFile(part.VolumeId.TrimEnd('\\'), 0xC0000000,
            3, default, 3, 0, default);
        try
        {
            // Mount points are rechecked before the lock is requested.
            CheckMountPoints(part);
            if (!DeviceIoControl(handle, 0x90018, default, 0, null, 0,
                    out _, default))
                throw new IOException("Close all files on the selected USB drive.");
            var response = new byte[32];
            if (handle.IsInvalid || !DeviceIoControl(handle, 0x560000, default,
                    0, response, 32, out var returned, default) || returned != 32 ||
                BitConverter.ToUInt32(response) != 1 ||
                BitConverter.ToInt32(response, 8) != PinNumber() ||
                BitConverter.ToInt64(response, 16) != part.Offset ||
                BitConverter.ToInt64(response, 24) != part.Size) throw Changed();
            return handle;
        }
        catch { handle.Dispose(); throw; }
    }
    /// <summary>
    /// With the volumes locked, matches each pinned partition by number and requires its type, GPT
    /// partition GUID, offset, size and mount points to be unchanged.
    /// </summary>
    private void CheckLockedLayout(BiosUsbPartition[] original)
    {
        var (disk, parts) = Layout();
        if (parts.Length != original.Length) throw Changed();
        var mbr = Number(disk, "PartitionStyle") == 1;
        foreach (var pinned in original)
        {
            var part = One(parts.Where(p => Number(p, "PartitionNumber") == pinned.PartitionNumber));
            CheckDataPartition(part, mbr);
            if (!(mbr ? "MBR:" + Number(part, "MbrType").ToString(System.Globalization.CultureInfo.InvariantCulture) == pinned.PartitionType :
                Guid.TryParse(Text(part, "Guid"), out var id) && Same(id.ToString("D"), pinned.PartitionId) &&
                Guid.TryParse(Text(part, "GptType"), out var kind) &&
                Same("GPT:" + kind.ToString("D"), pinned.PartitionType)) ||
                Number(part, "Offset") != pinned.Offset || Number(part, "Size") != pinned.Size)
                throw Changed();
            CheckMountPoints(pinned);
        }
        if (PinNumber() != Number(disk, "Number")) throw Changed();
    }
    /// <summary>
    /// guid is true when partitionId is empty, the MBR case, which requires type 0x0C. Otherwise
    /// the GPT GUID must equal partitionId. Partition 1 must sit at the target offset with the
    /// planned size, and expectedId, when given, pins an earlier volume id.
    /// </summary>
    private (object Volume, string Id) NewWholeVolume(string expectedLayout, Guid partitionId,
        string? expectedId)
    {
        var (disk, parts) = Layout(expectedLayout);
        var part = One(parts);
        var guid = partitionId == Guid.Empty;
        CheckDataPartition(part, guid);
        if (!(guid ? Number(part, "MbrType") == 0x0C :
            Guid.TryParse(Text(part, "Guid"), out var id) && id == partitionId &&
            Guid.TryParse(Text(part, "GptType"), out var kind) &&
            kind == new Guid("ebd0a0a2-b9e5-4433-87c0-68b6b72699c7")) ||
            Number(part, "PartitionNumber") != 1 ||
            Number(part, "Offset") != target.PartitionOffset ||
            Number(part, "Size") != target.PlannedSizeBytes) throw Changed();
        var (volumeId, _) = MountPaths(part);
        if (expectedId != null && !Same(expectedId, volumeId)) throw Changed();
        var volume = One(Query("SELECT * FROM MSFT_Volume")
            .Where(v => Same(Text(v, "Path"), volumeId)));
        if (PinNumber() != Number(disk, "Number")) throw Changed();
        return (volume, volumeId);
    }
    /// <summary>
    /// WithLockedVolumes receives the lock callback, the locked-layout recheck and the write step.
    /// </summary>
    internal void PrepareWholeDisk()
    {
        var original = OriginalLayout();
        var layout = target.LayoutId;
        var partitionId = Guid.Empty;
        BiosUsbWholeDisk.WithLockedVolumes(original, LockOriginal, () => CheckLockedLayout(original), () =>
        {
            // A GPT target keeps its disk GUID from LayoutId and gets a new partition GUID, so
            // layout stays unchanged.
            if (target.LayoutId.StartsWith("GPT:", StringComparison.Ordinal))
            {
                partitionId = Guid.NewGuid();
                BiosUsbWholeDisk.WriteGpt(diskHandle,
                    Guid.Parse(target.LayoutId.AsSpan(4)), partitionId,
                    target.PlannedSizeBytes);
            }
            else
            {
                // An MBR target gets a random non-zero signature unused by any WMI-visible disk,
                // and layout becomes the new MBR id for later checks.
                var taken = Query("SELECT Signature FROM MSFT_Disk")
                    .Select(d => Field(d, "Signature")).OfType<object>()
                    .Select(v => Convert.ToUInt32(v, System.Globalization.CultureInfo.InvariantCulture))
                    .ToHashSet();
                uint signature;
                do signature = BinaryPrimitives.ReadUInt32LittleEndian(
                    RandomNumberGenerator.GetBytes(4));
                while (signature == 0 || taken.Contains(signature));
                // The sector size comes from a freshly validated Disk().
                var logicalSector = checked((int)Number(Disk(), "LogicalSectorSize"));
                layout = "MBR:" + signature.ToString("X8",
                    System.Globalization.CultureInfo.InvariantCulture);
                BiosUsbWholeDisk.WriteMbr(diskHandle, signature, target.PlannedSizeBytes,
                    logicalSector);
            }
        });
        (object Volume, string Id)? current = null;
        // Waits up to 100 × 250 ms, about 25 seconds, for the new volume; the second call then
        // pins the id it found.
        for (var i = 0; i < 100 && current == null; i++)
        {
            try { current = NewWholeVolume(layout, partitionId, null); }
            catch (InvalidDataException) { Thread.Sleep(250); }
        }
        if (current == null) throw new InvalidOperationException("Windows could not find the new USB partition.");
        current = NewWholeVolume(layout, partitionId, current.Value.Id);
        // After formatting, it polls 24 times for FAT32, DD_BIOS and health 0 on that same volume
        // id.
        FormatFat32Volume(current.Value.Volume);
        for (var i = 0; i < 24; i++)
        {
            try
            {
                var created = NewWholeVolume(layout, partitionId, current.Value.Id);
                if (Same(Text(created.Volume, "FileSystem"), "FAT32") &&
                    Text(created.Volume, "FileSystemLabel") == "DD_BIOS" &&
                    Number(created.Volume, "HealthStatus") == 0) return;
            }
            catch (InvalidDataException) { }
            Thread.Sleep(250);
        }
        throw new InvalidOperationException("Windows could not verify the new FAT32 partition.");
    }
}
