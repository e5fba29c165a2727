/*
 * Records, for each volume bound to a job, whether it resolves (true), is a disconnected
 * volume-GUID drive (false) or failed with an I/O, data or access error (null). Each failure also
 * becomes a card. ObserveBindings appends these cards after any the caller has already put in
 * Cards. ForDashboard then marks the disconnected cards that a currently due job still needs.
 */
namespace RENLAVO.Backup.App;

using System.IO;
using RENLAVO.Backup.Core;

internal sealed class DriveAvailabilitySnapshot {
    /// <summary>
    /// Keys ignore case, and a volume that was never observed reads as null through
    /// GetValueOrDefault, the same as an error.
    /// </summary>
    private readonly Dictionary<string, bool?> availability = new(
        StringComparer.OrdinalIgnoreCase);

    public List<StorageItem> Cards { get; } = new();

    public bool? IsAvailable(BoundPath path) => availability.GetValueOrDefault(path.VolumeId);

    internal void ObserveBindings(AppState state, IVolumeResolver volumes) {
        foreach (var path in state.Jobs.SelectMany(job => StorageInventory.Bindings(job, false))) {
            // Each volume is resolved once, so a drive shared by several jobs yields a single
            // card.
            if (availability.ContainsKey(path.VolumeId)) continue;
            try {
                volumes.Resolve(path);
                availability[path.VolumeId] = true;
            } catch (MissingDriveException) when (IsVolumeGuid(path.VolumeId)) {
                // Only a missing drive whose id is a volume GUID path counts as disconnected,
                // which later lets ForDashboard match it by DisconnectedVolume.
                availability[path.VolumeId] = false;
                Cards.Add(new StorageItem(path.DriveLabel, "Drive", path.OriginalPath,
                    "Drive disconnected", null, null, "", true) { DisconnectedVolume = path.VolumeId });
            } catch (Exception error) when (error is IOException
                or InvalidDataException or UnauthorizedAccessException) {
                availability[path.VolumeId] = null;
                Cards.Add(new StorageItem(path.DriveLabel, "Drive", path.OriginalPath,
                    "Unavailable", null, null, L.Message(error.Message), true));
            }
        }
    }

    /// <summary>
    /// Expects the prefix, a 38-character braced GUID and a trailing backslash, so the length is 10
    /// + 38 + 1 = 49.
    /// </summary>
    private static bool IsVolumeGuid(string id) => id.Length == @"\\?\Volume".Length + 39
        && id.StartsWith(@"\\?\Volume", StringComparison.OrdinalIgnoreCase) && id[^1] == '\\'
        && Guid.TryParseExact(id.AsSpan(@"\\?\Volume".Length, 38), "B", out _);

    internal List<StorageItem> ForDashboard(AppState state, DateTimeOffset now) {
        // With no disconnected card there is nothing to mark, so a plain copy is returned.
        if (!Cards.Any(card => card.DisconnectedVolume != null)) return new(Cards);
        var due = new Dictionary<string, List<string>>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var job in state.Jobs) {
            // Cloud jobs count only when an enabled connection with a stored protected password
            // matches their connection id.
            if (job.Sources.Count == 0 || !job.NeedsStorageNow(now, state.Settings.Paused)) continue;
            if (job.IsCloud && !state.CloudConnections.Any(connection =>
                connection.Id == job.CloudConnectionId && connection.Enabled
                && connection.ProtectedConfigPassword.Length > 0)) continue;
            // Distinct by volume so a job's name is listed once per drive.
            foreach (var path in StorageInventory.Bindings(job, true).DistinctBy(
                path => path.VolumeId, StringComparer.OrdinalIgnoreCase)) {
                if (IsAvailable(path) != false) continue;
                if (!due.TryGetValue(path.VolumeId, out var names))
                    due[path.VolumeId] = names = [];
                names.Add(job.Name);
            }
        }
        // For example, a volume needed by jobs "A" and "B" becomes NeededNow with Detail "A, B";
        // all other cards pass through unchanged.
        return Cards.Select(card => card.DisconnectedVolume is { } id && due.TryGetValue(id, out var names)
            ? card with { NeededNow = true, Status = "Drive needed for backup",
                Detail = string.Join(", ", names) } : card).ToList();
    }
}
