namespace RENLAVO.Backup.Core;

/// <summary>Job icons: the one detected from the destination and the ones a user may pick instead.</summary>
public static class DestinationIcons
{
    public static readonly string[] All = ["external-hdd", "external-ssd", "usb", "internal-hdd", "internal-ssd", "cloud", "network", "drive"];

    /// <summary>The icon for the drive holding path, or null when the drive is not ready.</summary>
    public static string? Detect(string path)
    {
        var root = Path.GetPathRoot(Path.GetFullPath(path))!;
        if (root.StartsWith(@"\\", StringComparison.Ordinal)) return "network";
        var drive = new DriveInfo(root);
        if (!drive.IsReady) return null;
        return drive.DriveType switch { DriveType.Network => "network", DriveType.Removable => "usb", _ => "drive" };
    }

    public static string Automatic(BackupJob job) => job.IsCloud ? "cloud" : job.DetectedIcon.Length > 0 ? job.DetectedIcon : "drive";

    public static string[] Compatible(string automatic) => automatic == "cloud" ? ["cloud"] : [.. All.Where(icon => icon != "cloud")];

    public static string Effective(BackupJob job)
    {
        var automatic = Automatic(job);
        return job.IconOverride && Compatible(automatic).Contains(job.Icon) ? job.Icon : automatic;
    }
}
