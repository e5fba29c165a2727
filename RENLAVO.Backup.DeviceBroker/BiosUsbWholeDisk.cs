/*
 * Rewrites a USB disk as one data partition starting at 1 MiB. WithLockedVolumes locks every
 * existing volume, runs the caller's check, issues a control request on each lock, and only then
 * runs the write; all handles are released afterwards. WriteGpt and WriteMbr each build the
 * create-disk buffer and the style-specific part of the first entry. Write sends the create
 * request, reads the layout back, rewrites the partition entries and sends the layout.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using RENLAVO.Backup.Core;

namespace RENLAVO.Backup.DeviceBroker;

// Replaces a USB disk's partition table with one FAT32 data partition at 1 MiB, through
// IOCTL_DISK_CREATE_DISK and IOCTL_DISK_SET_DRIVE_LAYOUT_EX, while every old volume is locked and dismounted.
internal static class BiosUsbWholeDisk
{
    /// <summary>
    /// Offset is the partition start in bytes. Header and Entry are the byte sizes of the layout
    /// header and of one partition record in the layout buffer.
    /// </summary>
    private const long Offset = 1_048_576;
    private const int Header = 48, Entry = 144;

    public static void WithLockedVolumes(BiosUsbPartition[] volumes, Func<BiosUsbPartition, SafeFileHandle> lockVolume,
        Action checkLocked, Action write)
    {
        List<SafeFileHandle> locks = [];
        try
        {
            // Handles already taken are released in the finally block, even if a later lock, the
            // check or a control request throws.
            foreach (var volume in volumes) locks.Add(lockVolume(volume));
            checkLocked();
            foreach (var handle in locks)
                if (!DeviceIoControl(handle, 0x90020, null, 0, null, 0, out _, IntPtr.Zero))
                    throw new IOException("Windows could not dismount the selected USB drive.");
            write();
        }
        finally { foreach (var handle in locks) handle.Dispose(); }
    }

    public static void WriteGpt(SafeFileHandle disk, Guid diskId, Guid partition, long size)
    {
        var create = new byte[24];
        create[0] = 1;
        diskId.TryWriteBytes(create.AsSpan(4));
        BinaryPrimitives.WriteInt32LittleEndian(create.AsSpan(20), 128);
        Write(disk, create, 1, size, entry =>
        {
            new Guid("ebd0a0a2-b9e5-4433-87c0-68b6b72699c7").TryWriteBytes(entry[32..]);
            partition.TryWriteBytes(entry[48..]);
        });
    }

    public static void WriteMbr(SafeFileHandle disk, uint signature, long size, int sector)
    {
        // The partition end must fit in 32-bit sector numbers: with 512-byte sectors it may reach
        // 4,294,967,295 sectors, about 2 TiB.
        if (sector <= 0 || size % sector != 0 || (Offset + size) / sector > uint.MaxValue)
            throw new InvalidDataException("The USB drive is too large for an MBR partition.");
        var create = new byte[24];
        BinaryPrimitives.WriteUInt32LittleEndian(create.AsSpan(4), signature);
        // An MBR layout is written with four entries. Only the first gets a partition; the other
        // three stay empty but are marked for rewrite.
        Write(disk, create, 4, size, entry =>
        {
            entry[32] = 0x0C; // FAT32 (LBA)
            entry[34] = 1;
            // The value at offset 36 is the partition start in sectors: 1 MiB over 512-byte
            // sectors gives 2048.
            BinaryPrimitives.WriteUInt32LittleEndian(entry[36..], (uint)(Offset / sector));
        });
    }

    private delegate void EntryWriter(Span<byte> entry);

    private static void Write(SafeFileHandle disk, byte[] create, int count, long size, EntryWriter first)
    {
        Control(disk, 0x7C058, create, null);
        var layout = new byte[Header + 128 * Entry];
        // The layout is read back after the disk is created, so header fields set by the create
        // step are kept. Only the count and the entries are overwritten.
        Control(disk, 0x70050, null, layout);
        BinaryPrimitives.WriteInt32LittleEndian(layout.AsSpan(4), count);
        layout.AsSpan(Header).Clear();
        for (var i = 0; i < count; i++)
        {
            var entry = layout.AsSpan(Header + i * Entry, Entry);
            entry[0] = create[0];
            entry[28] = 1; // RewritePartition
        }
        var partition = layout.AsSpan(Header, Entry);
        BinaryPrimitives.WriteInt64LittleEndian(partition[8..], Offset);
        BinaryPrimitives.WriteInt64LittleEndian(partition[16..], size);
        BinaryPrimitives.WriteInt32LittleEndian(partition[24..], 1);
        first(partition);
        // Only the header and the used entries are sent, not the whole 128-entry buffer.
        Control(disk, 0x7C054, layout[..(Header + count * Entry)], null);
        Control(disk, 0x70140, null, null);
    }

    private static void Control(SafeFileHandle disk, uint code, byte[]? input, byte[]? output)
    {
        if (!DeviceIoControl(disk, code, input, (uint)(input?.Length ?? 0), output, (uint)(output?.Length ?? 0), out _, IntPtr.Zero))
            throw new IOException("Windows could not write the USB partition table.", Marshal.GetHRForLastWin32Error());
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle handle, uint code, byte[]? input, uint inputSize,
        byte[]? output, uint outputSize, out uint returned, IntPtr overlapped);
}
