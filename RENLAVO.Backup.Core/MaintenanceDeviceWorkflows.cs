/*
 * Turns a maintenance update candidate into a refused preparation that points the user to manual,
 * vendor-led steps: the code installs nothing, it only supplies a blocked reason, a button label,
 * a link and step text. Refuse picks the workflow from the candidate's product key and domain.
 * Storage firmware is matched further by vendor name and a normalized model string, and other
 * firmware falls back to an explanation of package versions. A candidate that matches nothing gets
 * generic text and keeps its own source link.
 */
namespace RENLAVO.Backup.Core;

static class MaintenanceDeviceWorkflows
{
    internal const string SamsungGuide = "https://semiconductor.samsung.com/consumer-storage/magician/";
    internal const string SandiskDownload = "https://downloads.sandisk.com/wdDashboard/DashboardSetup.exe";
    internal const string NvidiaSilentGuide = "https://docs.nvidia.com/datacenter/tesla/driver-installation-guide/latest/windows.html";

    /// <summary>
    /// The caller's release link becomes the resolution link, and the silent-install guide link is
    /// only appended to the step text.
    /// </summary>
    internal static MaintenanceDeviceWorkflow Nvidia(string releaseUri) => new(
        "NVIDIA supports silent setup, but replacing the active graphics driver can reset the display and interrupt GPU work. A maintenance window is required.",
        "Review NVIDIA driver update", releaseUri,
        "Download the exact compatible WHQL release from NVIDIA. Finish GPU work before installing. NVIDIA documents display-driver-only silent setup and restart-required exit codes; silent mode alone does not prove that active work is preserved. Keep the existing driver settings; a clean installation resets them. DD Backup does not launch the vendor installer. Official installation contract: " +
        NvidiaSilentGuide);

    internal static MaintenanceDeviceWorkflow Storage(string vendor, string product, string source)
    {
        // Only ASCII letters and digits are kept, in upper case, so "Ab-12 x" becomes "AB12X" and
        // the prefix checks below ignore spaces, punctuation and case.
        string model = new(product.Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        // Vendors are compared without regard to case and models by ordinal prefix on the
        // normalized string; the checks run in order and the first match wins.
        if (vendor.Equals("Kingston", StringComparison.OrdinalIgnoreCase) &&
            model.StartsWith("KINGSTON", StringComparison.Ordinal))
            return new(
                "KSM requires per-drive confirmation. Kingston recommends a ten-second power-off after firmware activation; use a maintenance window.",
                "Open Kingston SSD Manager", "https://www.kingston.com/en/support/technical/ssdmanager",
                "Open SSD Manager to launch Kingston’s utility or set it up. After backing up the drive, select the exact SSD model and current firmware in the Firmware tab. Choose Firmware Update if Kingston offers it. Once finished, shut down and leave power off for ten seconds before switching on. DD Backup checks the installed firmware during its next hardware review.");
        if (vendor.Equals("Samsung", StringComparison.OrdinalIgnoreCase) &&
            model.StartsWith("SAMSUNGSSD870QVO", StringComparison.Ordinal))
            return new(
                "Samsung Magician firmware activation can shut down Windows after a twenty-second countdown. A maintenance window is required.",
                "Samsung firmware steps", SamsungGuide,
                "Use consumer Samsung Magician to confirm the exact 870 QVO and its applicable firmware. Finish work before choosing Firmware Update: Samsung documents automatic shutdown after a twenty-second countdown. The enterprise Magician DC command-line tool is not an unattended activation contract for this consumer drive. DD Backup does not start flashing or shutdown.");
        if (IsSandiskDrive(vendor, model))
            return new(
                "Dashboard must confirm this drive's firmware branch. Activation includes a user-controlled shutdown and power-on step.",
                "Download SANDISK Dashboard", SandiskDownload,
                "Use SANDISK Dashboard to select your drive and check its device-specific offer. Different firmware branches can legitimately exist for the same model. The vendor workflow is Update Available, Update Firmware, Proceed, then Shut Down Now and power on.");
        // Unrecognized storage devices get generic guidance, linked to the caller's source.
        return new(
            "The manufacturer must confirm exact firmware applicability and activation. No verified unattended flashing contract is available.",
            "Review firmware workflow", source,
            "Use the official manufacturer's per-device workflow during a maintenance window. A downloaded package or changed Windows driver version does not prove that device firmware is active. DD Backup does not flash firmware or restart Windows.");
    }

    /// <summary>
    /// The vendor must equal one of four names, ignoring case. Because &amp;&amp; binds tighter
    /// than ||, the second model branch needs both the "WDS" prefix and "SSD" somewhere in the
    /// model, so "WDSXSSD" matches and "WDSX" does not.
    /// </summary>
    internal static bool IsSandiskDrive(string vendor, string model) =>
        (vendor.Equals("Western Digital", StringComparison.OrdinalIgnoreCase) ||
         vendor.Equals("SanDisk", StringComparison.OrdinalIgnoreCase) ||
         vendor.Equals("WD", StringComparison.OrdinalIgnoreCase) ||
         vendor.Equals("WD / Sandisk", StringComparison.OrdinalIgnoreCase)) &&
        (model.StartsWith("WDBLACKSN", StringComparison.Ordinal) ||
         model.StartsWith("WDS", StringComparison.Ordinal) && model.Contains("SSD", StringComparison.Ordinal));

    /// <summary>
    /// An empty installed version is shown as "unknown" so the sentence stays readable; both values
    /// are quoted as package versions, not as firmware that is known to be running.
    /// </summary>
    internal static MaintenanceDeviceWorkflow FirmwarePackage(string installedPackage, string targetPackage) => new(
        "Active device firmware is unverified. A Windows firmware-driver package version does not establish the running firmware version.",
        "Open Windows Update", "ms-settings:windowsupdate",
        "Windows catalogue package target: " + targetPackage + ". Recorded Windows driver package: " +
        (installedPackage.Length == 0 ? "unknown" : installedPackage) +
        ". These are package versions, not an independent observation of active device firmware. Confirm the exact device and activation steps with the manufacturer. System BIOS is reviewed separately. DD Backup does not install or flash this firmware package.");

    internal static MaintenanceUpdatePreparation Refuse(MaintenanceUpdateCandidate candidate, string transaction)
    {
        // The exact product key is checked first, whatever the domain. Firmware with the
        // vendor-firmware key prefix goes to Storage, using the title as the product name. Any
        // other firmware goes to FirmwarePackage, and every other candidate gets no workflow.
        MaintenanceDeviceWorkflow? workflow =
            candidate.ProductKey == "NVIDIA:GEFORCERTX4090" ? Nvidia(candidate.SourceUri) :
            candidate.Domain == MaintenanceUpdateDomain.Firmware && candidate.ProductKey.StartsWith("VENDORFIRMWARE:", StringComparison.Ordinal)
                ? Storage(candidate.Vendor, candidate.Title, candidate.SourceUri) :
            candidate.Domain == MaintenanceUpdateDomain.Firmware
                ? FirmwarePackage(candidate.InstalledVersion, candidate.TargetVersion) : null;
        // Every result is a VendorGuide resolution. When there is no workflow, each field falls
        // back to a generic reason and label, the candidate's own source link, and empty evidence.
        return new()
        {
            CandidateId = candidate.Id, AdapterId = "windows-device-v1", TransactionId = transaction,
            BlockedReason = workflow?.Reason ?? "The exact device target does not have a verified autonomous adapter.",
            Resolution = MaintenanceUpdateResolution.VendorGuide,
            ResolutionLabel = workflow?.Label ?? "Review device update guidance",
            ResolutionUri = workflow?.Uri ?? candidate.SourceUri,
            Evidence = workflow?.Steps ?? ""
        };
    }
}
