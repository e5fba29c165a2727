/*
 * Records a path as a volume identity plus a path relative to that volume's mount point, and later
 * turns that record back into a current path. On Windows, Capture asks for the mount point and its
 * GUID volume name, and Resolve finds where that GUID is mounted now. Elsewhere, the longest mount
 * point from /proc/self/mountinfo that contains the path serves as the identity. Resolve throws
 * MissingDriveException when no mount is found.
 */
using System.Runtime.InteropServices;

namespace RENLAVO.Backup.Core;

/// <summary>Binds a path to the volume holding it, so a drive that returns under another letter is still found.
/// Windows names volumes by their GUID path; elsewhere the mount point holding the path stands for the volume.</summary>
public sealed partial class WindowsVolumes : IVolumeResolver
{
    public BoundPath Capture(string path)
    {
        var full = Path.GetFullPath(path);
        var root = MountPoint(full);
        var label = "";
        try { label = new DriveInfo(root).VolumeLabel; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        var relative = Path.GetRelativePath(root, full);
        // A path at the volume root gives ".", which is stored as empty so that Path.Combine later
        // yields the root itself. Without a GUID name, the mount root itself is stored as the
        // identity.
        return new BoundPath { OriginalPath = full, VolumeId = VolumeName(root) ?? root, RelativePath = relative == "." ? "" : relative, DriveLabel = label };
    }

    public string Resolve(BoundPath path)
    {
        // Identities not in GUID form are mount roots. On Windows they count as present if the
        // directory exists; elsewhere, only if they are still listed as mounts.
        var root = path.VolumeId.StartsWith(@"\\?\Volume{", StringComparison.OrdinalIgnoreCase) ? MountedRoot(path.VolumeId)
            : (OperatingSystem.IsWindows() ? Directory.Exists(path.VolumeId) : Mounts().Contains(path.VolumeId)) ? path.VolumeId : null;
        return root is null
            ? throw new MissingDriveException($"The drive {(path.DriveLabel.Length > 0 ? path.DriveLabel : path.OriginalPath)} is not connected.")
            : Path.Combine(root, path.RelativePath);
    }

    static string MountPoint(string full)
    {
        if (!OperatingSystem.IsWindows())
            return Mounts().Where(m => PathSafety.Contains(m, full)).MaxBy(m => m.Length) ?? Path.GetPathRoot(full)!;
        var buffer = new char[32768];
        return GetVolumePathNameW(full, buffer, buffer.Length) ? new string(buffer).TrimEnd('\0') : Path.GetPathRoot(full)!;
    }

    static string? VolumeName(string root)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var buffer = new char[64];
        return GetVolumeNameForVolumeMountPointW(root, buffer, buffer.Length) ? new string(buffer).TrimEnd('\0') : null;
    }

    static string? MountedRoot(string volume)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var buffer = new char[32768];
        // The API fills a list of null-separated paths, and the first non-empty one becomes the
        // root.
        return GetVolumePathNamesForVolumeNameW(volume, buffer, buffer.Length, out _)
            ? new string(buffer).Split('\0').FirstOrDefault(p => p.Length > 0) : null;
    }

    // Mount points from the kernel's table; spaces and other separators are octal escapes there.
    static HashSet<string> Mounts()
    {
        try
        {
            // Field 4 of each mountinfo line is the mount point, and its octal escapes are
            // decoded, so \040 becomes a space. If the file cannot be read, only / is returned.
            return [.. File.ReadLines("/proc/self/mountinfo").Select(line => line.Split(' ')[4])
                .Select(m => System.Text.RegularExpressions.Regex.Replace(m, @"\\([0-7]{3})", e => ((char)Convert.ToInt32(e.Groups[1].Value, 8)).ToString()))];
        }
        catch (IOException) { return ["/"]; }
    }

    [LibraryImport("kernel32.dll", StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetVolumePathNameW(string path, [Out] char[] root, int length);

    [LibraryImport("kernel32.dll", StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetVolumeNameForVolumeMountPointW(string root, [Out] char[] volume, int length);

    [LibraryImport("kernel32.dll", StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetVolumePathNamesForVolumeNameW(string volume, [Out] char[] paths, int length, out int returned);
}
