/*
 * Describes USB partitions and builds a Base64 selection token naming one disk as a BIOS
 * backup/restore format target. Fingerprint hashes a whole partition inventory so a later scan can
 * detect any layout change. A target either names one existing mounted partition (empty
 * LayoutFingerprint) or plans a whole-disk repartition (fingerprint set). Encode validates and
 * serialises a target, and Decode parses it under strict JSON options and validates it again.
 */
namespace RENLAVO.Backup.Core;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using IO = System.IO;

/// <summary>Shared BIOS Backup/Restore target-approval and layout-proof contract.</summary>
public sealed record BiosUsbPartition(
    string VolumeId,
    string Root,
    string Label,
    string FileSystem,
    int PartitionNumber,
    long Offset,
    long Size,
    string PartitionType,
    string PartitionId);

/// <summary>
/// Positional values give the disk and partition identity. The init properties below default to
/// empty or zero, and Validate decides which combination is allowed.
/// </summary>
public sealed record BiosUsbFormatTarget(
    string DiskId,
    string DiskPath,
    string LayoutId,
    long SizeBytes,
    int PartitionNumber,
    long PartitionOffset,
    long PartitionSize,
    string VolumeId)
{
    public string Root { get; init; } = "";
    public string Label { get; init; } = "";
    public long PlannedSizeBytes { get; init; }
    public string LayoutFingerprint { get; init; } = "";
    public int OriginalPartitionCount { get; init; }
    public string DeviceSerial { get; init; } = "";

    /// <summary>
    /// Needs 4 to 256 characters with no edge whitespace or control characters, at least four ASCII
    /// letters or digits, more than one distinct one, and no placeholder value. For example,
    /// "0000-0000" strips to "00000000", which has one distinct character and is rejected.
    /// </summary>
    public static bool UsableSerial(string? value)
        => value is { Length: >= 4 and <= 256 } && value.Trim() == value &&
           !value.Any(char.IsControl) &&
           new string(value.Where(char.IsAsciiLetterOrDigit).ToArray()).ToUpperInvariant() is { Length: >= 4 } letters &&
           letters.Distinct().Count() > 1 &&
           letters is not ("NONE" or "NULL" or "UNKNOWN" or "DEFAULT" or
            "GENERIC" or "NOSERIAL" or "12345678" or "SERIALNUMBER" or "123456789" or
            "1234567890" or "0123456789");

    /// <summary>A 1 MiB aligned image of at least 64 MiB with one reserved MiB at both disk ends.</summary>
    public static long NewPartitionCapacity(long diskSize)
        => diskSize is >= 69_206_016 and <= 2_199_023_255_552
            ? (diskSize / 1_048_576 - 2) * 1_048_576 : 0;

    /// <summary>
    /// Length 49 is the 11-character prefix, a 36-character GUID and the closing "}\".
    /// </summary>
    static bool ValidVolume(string? id)
        => id is { Length: 49 } &&
           id.StartsWith(@"\\?\Volume{", StringComparison.OrdinalIgnoreCase) &&
           id.EndsWith("}\\", StringComparison.Ordinal) &&
           Guid.TryParseExact(id.AsSpan(11, 36), "D", out var guid) &&
           guid != Guid.Empty;

    /// <summary>
    /// Accepts only a bare drive root such as "E:\".
    /// </summary>
    static bool ValidRoot(string? root)
        => root is { Length: 3 } && char.IsAsciiLetter(root[0]) &&
           root.EndsWith(@":\", StringComparison.Ordinal);

    static bool OrdinaryPartition(BiosUsbPartition part)
    {
        // A fixed set of MBR type codes, or one GPT type GUID.
        var legacyType = part.PartitionType is "MBR:1" or "MBR:4" or "MBR:6" or "MBR:7" or
            "MBR:11" or "MBR:12" or "MBR:14";
        var esp = part.PartitionType.Equals("GPT:ebd0a0a2-b9e5-4433-87c0-68b6b72699c7",
            StringComparison.OrdinalIgnoreCase);
        // MBR entries must have an empty PartitionId, and GPT entries need a non-empty GUID.
        if (!(legacyType && part.PartitionId == "" ||
            esp && Guid.TryParseExact(part.PartitionId, "D", out var unique) && unique != Guid.Empty))
            return false;
        // An empty Root is allowed, so unmounted volumes still count toward the inventory.
        return ValidVolume(part.VolumeId) &&
               (part.Root == "" || ValidRoot(part.Root)) &&
               part.Label is { Length: <= 128 } label && !label.Any(char.IsControl) &&
               part.FileSystem?.ToUpperInvariant() is "FAT" or "FAT32" or "EXFAT" or "NTFS" &&
               part.PartitionNumber is >= 1 and <= 128 &&
               part.Offset > 0 && part.Size > 0;
    }

    /// <summary>Hashes the complete ordinary-partition inventory. A difference in a label, size,
    /// parity, gap, partition ID or unmounted file-system type makes the selected USB stale.</summary>
    public static string Fingerprint(IEnumerable<BiosUsbPartition> partitions)
    {
        // Sorting by number means the hash does not depend on enumeration order.
        var stable = partitions.OrderBy(p => p.PartitionNumber).ToArray();
        // Rejects duplicates and any partition that fails OrdinaryPartition. An empty inventory
        // passes and hashes to a fixed value, which Validate uses for fresh disks.
        if (stable.Length > 128 ||
            stable.Select(p => p.PartitionNumber).Distinct().Count() != stable.Length ||
            stable.Select(p => p.VolumeId).Distinct(StringComparer.OrdinalIgnoreCase).Count() != stable.Length ||
            stable.Any(p => !OrdinaryPartition(p)))
            throw new IO.InvalidDataException("The selected USB partition inventory is incomplete.");
        // Case is folded in identifiers only. Label keeps its case, so renaming a label by case
        // alone changes the hash.
        var normalised = stable.Select(p => p with
        {
            VolumeId = p.VolumeId.ToUpperInvariant(),
            Root = p.Root.ToUpperInvariant(),
            FileSystem = p.FileSystem.ToUpperInvariant(),
            PartitionType = p.PartitionType.ToUpperInvariant(),
            PartitionId = p.PartitionId.ToUpperInvariant()
        });
        // Produces 64 uppercase hex characters, which is the form Validate checks.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(normalised)));
    }

    internal void Validate()
    {
        IO.InvalidDataException Invalid() => new("The selected USB identity is incomplete. Refresh the drive list.");
        // LayoutId is either "MBR:" with eight non-zero hex digits, or "GPT:" with a non-empty
        // GUID.
        var validLayout = Text(LayoutId, 48) && (
            (System.Text.RegularExpressions.Regex.IsMatch(LayoutId, @"\AMBR:[0-9A-Fa-f]{8}\z") && LayoutId != "MBR:00000000") ||
            (LayoutId.StartsWith("GPT:", StringComparison.Ordinal) &&
             Guid.TryParseExact(LayoutId.AsSpan(4), "D", out var layoutGuid) && layoutGuid != Guid.Empty));
        // The partition must be at least 64 MiB and lie inside the disk. Comparing the offset
        // against SizeBytes minus PartitionSize avoids an overflowing sum.
        if (!Text(DiskId, 512) || DiskId.Trim() != DiskId || DiskId.All(c => c == '0') ||
            !Text(DiskPath, 2048) || !DiskPath.StartsWith(@"\\?\", StringComparison.Ordinal) ||
            !DiskPath.EndsWith("#{53f56307-b6bf-11d0-94f2-00a0c91efb8b}", StringComparison.OrdinalIgnoreCase) ||
            SizeBytes <= 0 || PartitionOffset <= 0 || PartitionSize < 67_108_864 ||
            PartitionSize > SizeBytes || PartitionOffset > SizeBytes - PartitionSize ||
            PlannedSizeBytes <= 0 || PlannedSizeBytes > PartitionSize)
            throw Invalid();
        // An empty fingerprint means the target is an existing, mounted partition.
        if (LayoutFingerprint == "")
        {
            // Existing-partition mode needs a real volume, root and number, and must carry no
            // count or serial.
            if (OriginalPartitionCount != 0 || DeviceSerial != "" || !validLayout ||
                PartitionNumber is < 1 or > 128 || !ValidVolume(VolumeId) || !ValidRoot(Root) ||
                Label is not { Length: <= 128 } || Label.Any(char.IsControl))
                throw Invalid();
            return;
        }
        // Fresh means the disk had no partitions when the plan was made.
        var fresh = OriginalPartitionCount == 0;
        // Repartition mode describes a new whole-disk partition at 1 MiB. For example, an
        // 8,000,000,000-byte disk is 7629 whole MiB, so PartitionSize must be 7627 MiB, or
        // 7,997,489,152 bytes. A "RAW" layout is allowed only when the disk is fresh.
        if (LayoutFingerprint is not { Length: 64 } || !LayoutFingerprint.All(char.IsAsciiHexDigit) ||
            OriginalPartitionCount is < 0 or > 128 ||
            !validLayout && (!fresh || LayoutId != "RAW") ||
            PartitionNumber != 0 || PartitionOffset != 1_048_576 ||
            PartitionSize != NewPartitionCapacity(SizeBytes) ||
            VolumeId != "" || Root != "" || Label != "")
            throw Invalid();
        // A fresh disk carries nothing to fingerprint, so it is tied to the device by a usable
        // serial. Its fingerprint must equal that of an empty inventory.
        if (fresh && (!UsableSerial(DeviceSerial) || LayoutFingerprint != Fingerprint([])) ||
            !fresh && DeviceSerial != "")
            throw Invalid();
    }

    internal static bool Text(string? text, int max)
        => text is { Length: > 0 } &&
           text.Length <= max &&
           !text.Any(char.IsControl);

    /// <summary>
    /// Validating first means Encode never emits a token that Decode would reject.
    /// </summary>
    internal string Encode()
    {
        Validate();
        return Convert.ToBase64String(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(this));
    }

    internal static BiosUsbFormatTarget Decode(string token)
    {
        // Rejecting whitespace up front matters because FromBase64String would otherwise skip it.
        // The 16 KiB cap bounds the decode work.
        if (token.Length is <= 0 or > 16 * 1024 || token.Any(char.IsWhiteSpace))
            throw new IO.InvalidDataException("Invalid USB selection.");
        // Unknown members and duplicate properties are rejected, and depth is kept shallow.
        var options = new System.Text.Json.JsonSerializerOptions
        {
            UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
            AllowDuplicateProperties = false,
            MaxDepth = 3
        };
        // A JSON null literal deserialises to null and is turned into an error here.
        var target = System.Text.Json.JsonSerializer.Deserialize<BiosUsbFormatTarget>(
            Convert.FromBase64String(token), options) ??
            throw new IO.InvalidDataException("Missing USB selection.");
        // The token comes from outside, so the decoded target must pass the same checks as Encode.
        target.Validate();
        return target;
    }
}
