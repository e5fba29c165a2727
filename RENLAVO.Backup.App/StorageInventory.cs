/*
 * Builds the storage cards for the dashboard. Observe adds one card per drive from
 * DriveInfo.GetDrives. It then hands the snapshot to ObserveBindings, which adds cards for
 * job-bound volumes that fail to resolve. StorageItem holds raw values plus derived display
 * properties bound by the UI. Bindings lists the paths a job uses, or with requiredOnly, the ones
 * its next run needs.
 */
namespace RENLAVO.Backup.App;

using System.IO;
using RENLAVO.Backup.Core;

internal sealed record StorageItem(string Name, string Kind, string Location,
    string Status, long? Free, long? Total, string Detail, bool Missing = false) {
    public string JobIcon { get; init; } = "drive";
    // Windows volume identity, stored only while this card represents a disconnected drive.
    internal string? DisconnectedVolume { get; init; }
    internal bool NeededNow { get; init; }
    public string? UnconfiguredProvider { get; init; }
    public string? CloudProvider { get; init; }
    public bool CanHide { get; init; } = true;
    public bool CloudActive { get; init; }
    /// <summary>
    /// An inactive cloud card is white, and an active cloud card asking to check its connection
    /// gets a tinted background.
    /// </summary>
    public string Background => Kind == "Cloud" && !CloudActive ? "#FFFFFF"
        : Kind == "Cloud" && Status == "Check connection" ? "#FFF0E8"
        : "#F7F9FC";
    /// <summary>
    /// Only the tinted background gets a derived border.
    /// </summary>
    public string CardBorder => Background == "#FFF0E8" ? CardAppearance.Border(Background) : "#DDE4ED";
    public System.Windows.Visibility HideVisibility =>
        CloudProvider != null && CanHide ? System.Windows.Visibility.Visible
        : System.Windows.Visibility.Collapsed;
    public string Icon => Kind switch {
        "SSD" => "\uE964",
        "HDD" => "\uEDA2",
        "Cloud" => "\uE753",
        "USB" => "\uE88E",
        "Network" => "\uE968",
        "Optical" => "\uE958",
        _ => "\uEDA2",
    };
    public string TypeLabel => L.T(Kind);
    public string StatusLabel => L.T(Status);
    public string LocationDetail => string.IsNullOrWhiteSpace(Detail) || Detail == Location ? Location
        : Location + Environment.NewLine + Detail;
    public string Capacity => Free is { } free && Total is { } total
        ? L.F("{0} free of {1}", MainWindow.Bytes(free), MainWindow.Bytes(total))
        : L.T("Capacity unavailable") + (Kind == "Cloud" && Detail.Length > 0 ? " · " + Detail : "");
    /// <summary>
    /// With Total 1000 and Free 100 this gives 90. It is clamped to 0–100, and it is 0 when Total
    /// is missing or not positive or Free is missing.
    /// </summary>
    public double UsedPercent => Total is > 0 and var total && Free.HasValue
        ? Math.Clamp(100d * (total - Free.Value) / total, 0d, 100d) : 0;
    /// <summary>
    /// Precedence runs disconnected (amber if needed now, grey otherwise), then missing, disabled
    /// or not connected, over 95% used, over 85% used, cloud, and finally healthy green.
    /// </summary>
    public string Tone => DisconnectedVolume != null ? NeededNow ? "#C68018" : "#727B89"
        : Missing ? "#C34232" : Status is "Disabled" or "Not connected" ? "#727B89"
        : Total is > 0 && UsedPercent > 95 ? "#C34232" : UsedPercent > 85 ? "#C68018"
        : Kind == "Cloud" ? "#2878BE" : "#25805B";
}

internal static class StorageInventory {
    /// <summary>
    /// Network and optical drives are classified by drive type, and other drives by the detected
    /// icon name.
    /// </summary>
    private static string Kind(DriveInfo drive, string icon) => drive.DriveType switch {
        DriveType.Network => "Network",
        DriveType.CDRom => "Optical",
        _ => icon.EndsWith("ssd", StringComparison.Ordinal) ? "SSD"
            : icon.EndsWith("hdd", StringComparison.Ordinal) ? "HDD"
            : icon == "usb" ? "USB" : "Drive"
    };
    /// <summary>
    /// Cloud jobs have no local destination. Sources are skipped under requiredOnly when the engine
    /// won't read them, and a trigger drive is required only while no run is requested and no
    /// checkpoint exists.
    /// </summary>
    internal static IEnumerable<BoundPath> Bindings(BackupJob job, bool requiredOnly) {
        if (!job.IsCloud) yield return job.Destination;
        if (!requiredOnly || BackupEngine.NeedsSourceRead(job))
            foreach (var source in job.Sources) yield return source;
        if (job.Schedule is { Mode: "DriveAvailable", TriggerDrive: { } trigger }
            && (!requiredOnly || !job.RunRequested && job.Checkpoint == null))
            yield return trigger;
    }

    public static List<StorageItem> Read(AppState state) => Observe(state).Cards;

    internal static DriveAvailabilitySnapshot Observe(AppState state) {
        var snapshot = new DriveAvailabilitySnapshot();
        foreach (var drive in DriveInfo.GetDrives()) {
            try {
                var icon = DestinationIcons.Detect(drive.Name) ?? "drive";
                // A ready drive with a label shows that label; a drive that isn't ready is flagged
                // Missing with no capacity.
                snapshot.Cards.Add(new(drive.IsReady && drive.VolumeLabel.Length > 0 ? drive.VolumeLabel : drive.Name,
                    Kind(drive, icon), drive.Name,
                    drive.IsReady ? "Available" : "Unavailable",
                    drive.IsReady ? drive.AvailableFreeSpace : null,
                    drive.IsReady ? drive.TotalSize : null, "", !drive.IsReady)
                    { JobIcon = icon });
            } catch (Exception error) when (error is IOException
                or InvalidDataException or UnauthorizedAccessException) {
                snapshot.Cards.Add(new(drive.Name, "Drive", drive.Name, "Unavailable", null, null,
                    L.Message(error.Message), true));
            }
        }
        snapshot.ObserveBindings(state, new WindowsVolumes());
        return snapshot;
    }
}
