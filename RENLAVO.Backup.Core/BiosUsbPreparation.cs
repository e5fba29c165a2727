/*
 * Gets a BIOS capsule file from a cached, hash-checked archive onto a USB volume. ReadCapsuleAsync
 * checks the archive's size and SHA-256, then extracts exactly one capsule entry into memory.
 * VerifyWritableAsync proves the volume returns what was written to it. CopyAsync writes the bytes
 * through to disk under a temporary name, moves them into place and hashes the copy again.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace RENLAVO.Backup.Core;

/// <summary>
/// Extracts the ASUS capsule from the verified cached archive and writes it durably to the
/// prepared USB drive, verifying every copy by SHA-256.
/// </summary>
public static class BiosUsbPreparation
{
    public static string CapsuleName(MaintenanceBiosPackage package)
    {
        // The package is validated before its Version goes into the file name.
        MaintenanceBiosDownloads.Validate(package);
        return "ProArt-Z690-CREATOR-WIFI-ASUS-" + package.Version + ".CAP";
    }

    public static Task<bool> MatchesAsync(string path, string sha256, CancellationToken token)
        => MaintenanceBiosDownloads.Matches(path, sha256, token);

    /// <summary>Reads the single expected capsule from the archive whose vendor SHA-256 still matches.</summary>
    public static async Task<byte[]> ReadCapsuleAsync(string profile, MaintenanceBiosPackage package, CancellationToken token)
    {
        string path = MaintenanceBiosDownloads.FileFor(profile, package);
        // Size is checked before the whole archive is read into memory: missing, empty or larger
        // than MaximumBytes all fail.
        if (new FileInfo(path) is not { Exists: true, Length: > 0 and <= MaintenanceBiosDownloads.MaximumBytes })
            throw new InvalidDataException("The verified BIOS archive is missing. Download it again.");
        byte[] archive = await File.ReadAllBytesAsync(path, token);
        if (!Convert.ToHexString(SHA256.HashData(archive)).Equals(package.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The BIOS archive no longer matches the vendor's published SHA-256. Download it again.");
        using var zip = new ZipArchive(new MemoryStream(archive), ZipArchiveMode.Read);
        // Entries match by file name only, ignoring folders inside the archive and case; zero or
        // several matches fail.
        var entries = zip.Entries.Where(e => e.Name.Equals(CapsuleName(package), StringComparison.OrdinalIgnoreCase)).ToArray();
        if (entries.Length != 1 || entries[0].Length is <= 0 or > MaintenanceBiosDownloads.MaximumBytes)
            throw new InvalidDataException("The BIOS archive does not contain exactly one expected capsule.");
        using var capsule = new MemoryStream();
        await using (var input = entries[0].Open()) await input.CopyToAsync(capsule, token);
        // Comparing the copied length with the entry's declared length catches a truncated
        // extraction.
        if (capsule.Length != entries[0].Length)
            throw new InvalidDataException("The BIOS capsule could not be extracted completely.");
        return capsule.ToArray();
    }

    /// <summary>Writes, reads back and removes a small probe file on the USB volume.</summary>
    public static async Task VerifyWritableAsync(string root)
    {
        // A random name avoids clashing with existing files on the drive.
        string probe = Path.Combine(root, ".dd-bios-" + Guid.NewGuid().ToString("N") + ".probe");
        byte[] expected = RandomNumberGenerator.GetBytes(4096);
        try
        {
            await File.WriteAllBytesAsync(probe, expected);
            if (!(await File.ReadAllBytesAsync(probe)).AsSpan().SequenceEqual(expected))
                throw new IOException("The USB drive did not return the data written to it.");
        }
        finally
        {
            // The probe is removed whether the check passed or threw.
            if (File.Exists(probe)) File.Delete(probe);
        }
    }

    /// <summary>Publishes the capsule under its expected name and returns its verified SHA-256.</summary>
    public static async Task<string> CopyAsync(string root, MaintenanceBiosPackage package, byte[] capsule, CancellationToken token)
    {
        string destination = Path.Combine(root, CapsuleName(package));
        // Writing under a temporary name and then moving means the capsule name only refers to a
        // fully written file.
        string partial = Path.Combine(root, ".dd-bios-" + Guid.NewGuid().ToString("N") + ".partial");
        try
        {
            await using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                             64 * 1024, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await output.WriteAsync(capsule, token);
                // WriteThrough plus a flush to disk pushes the bytes to the device before the
                // rename.
                output.Flush(flushToDisk: true);
            }
            File.Move(partial, destination, overwrite: true);
        }
        finally
        {
            // When the move did not happen, the partial file is deleted here.
            if (File.Exists(partial)) File.Delete(partial);
        }
        // The hash comes from the in-memory bytes and is compared with the file read back from the
        // drive; it is returned as lowercase hex.
        string sha256 = Convert.ToHexString(SHA256.HashData(capsule)).ToLowerInvariant();
        if (!await MatchesAsync(destination, sha256, token))
            throw new IOException("The BIOS capsule on the USB drive could not be verified after copying.");
        return sha256;
    }
}
