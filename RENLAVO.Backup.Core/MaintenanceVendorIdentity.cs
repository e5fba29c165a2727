/*
 * Decides whether a newer diagnostic report shows a BIOS or storage firmware identity that differs
 * from the previous report. Names are reduced to uppercase letters and digits, and versions to
 * single-spaced uppercase text, before any comparison. BIOS is checked first, then the set of
 * storage device model and firmware pairs. A probe listed among a report's issues skips that part
 * of the check.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RENLAVO.Backup.Core;

internal static class MaintenanceVendorIdentity
{
    /// <summary>
    /// Keeps only ASCII letters and digits, so "Disk-a 1" becomes "DISKA1".
    /// </summary>
    private static string Product(string value) =>
        new(value.Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    private static string Version(string value)
    {
        // Collapses runs of whitespace, so " v  2 " becomes "V 2".
        return string.Join(" ", value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
    }

    private static bool Unavailable(MaintenanceDiagnosticReport report, string probe) =>
        report.Issues.Any(issue => issue.Probe.Equals(probe, StringComparison.OrdinalIgnoreCase));

    internal static bool Changed(MaintenanceDiagnosticReport? previous, MaintenanceDiagnosticReport current)
    {
        // An incomplete report, or one not newer than the previous one, never counts as a change.
        if (current == null || !current.CollectionCompleted || previous != null && current.CollectedUtc <= previous.CollectedUtc) return false;
        MaintenanceDiagnosticBios bios = current.Bios;
        // BIOS counts only with a nonempty board model and version; a blank manufacturer is not
        // compared, and a missing previous report counts as changed.
        if (!Unavailable(current, "BIOS") && Product(bios.BoardModel).Length > 0 && Version(bios.Version).Length > 0 &&
            (previous?.Bios is not { } prior || Product(bios.Manufacturer).Length > 0 && Product(bios.Manufacturer) != Product(prior.Manufacturer) ||
             Product(bios.BoardModel) != Product(prior.BoardModel) || Version(bios.Version) != Version(prior.Version))) return true;
        if (Unavailable(current, "Storage")) return false;
        var currentIdentities = Identities(current);
        // When some device has no usable model or firmware, only newly appearing pairs count and
        // vanished pairs are ignored.
        if (current.Devices.Any(device => Product(device.Model).Length == 0 || Version(device.Firmware).Length == 0))
            return currentIdentities.Except(Identities(previous)).Any();
        return !currentIdentities.SetEquals(Identities(previous));
    }

    /// <summary>
    /// Devices lacking a model or firmware are dropped; each key is model, newline, firmware.
    /// </summary>
    internal static HashSet<string> Identities(MaintenanceDiagnosticReport? report) => (report?.Devices ?? new())
        .Where(device => Product(device.Model).Length > 0 && Version(device.Firmware).Length > 0)
        .Select(device => Product(device.Model) + "\n" + Version(device.Firmware)).ToHashSet(StringComparer.Ordinal);
}
