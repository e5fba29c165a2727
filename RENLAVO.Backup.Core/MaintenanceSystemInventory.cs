/*
 * Turns a collected Windows inventory into one health verdict, carries release evidence across
 * runs, and checks saved reports. Assess runs its checks in a fixed order and returns at the first
 * match, so missing inventory, a pending restart and low disk space outrank anything the release
 * metadata says. PreserveReleaseEvidence lets a run whose release lookup did not complete keep
 * earlier completed evidence for the same release and build. Validate rejects saved reports whose
 * fields fall outside set bounds.
 */
using System.Globalization;
using System.Linq;

namespace RENLAVO.Backup.Core;

public static class MaintenanceSystemInventory
{
    public const int CurrentVersion = 2;

    public static MaintenanceOsCondition Assess(
        MaintenanceDiagnosticOperatingSystem os,
        DateTimeOffset? observedUtc = null)
    {
        var now = observedUtc ?? DateTimeOffset.UtcNow;
        // Forms "build.revision", e.g. 22631 and 4317 give "22631.4317"; with no revision it is
        // just "22631", which Version.TryParse below rejects because it needs two parts, so the
        // result is release status unknown.
        var installed = os.BuildNumber is null
            ? ""
            : $"{os.BuildNumber.Value.ToString(CultureInfo.InvariantCulture)}" +
              $"{(os.Revision is null ? "" : "." + os.Revision.Value.ToString(CultureInfo.InvariantCulture))}";
        if (os.Caption.Length == 0 || os.BuildNumber is null) return Make(MaintenanceHealthColor.Gray,
            "Windows inventory pending", "Installed Windows details have not yet been collected.", "");
        if (os.RestartPending == true) return Make(MaintenanceHealthColor.Amber,
            "Windows restart pending",
            "Windows reports a pending servicing restart. Save work and review Windows Update.", "");
        // Low means below the larger of 5 GiB and 5% of the drive: a 256 GiB drive needs 12.8 GiB
        // free, while a 64 GiB drive still needs 5 GiB. This check is skipped when either size is
        // missing or the total is zero.
        if (os.SystemDriveFreeBytes is { } free &&
            os.SystemDriveTotalBytes is { } total && total > 0 &&
            free < Math.Max(5L * 1024 * 1024 * 1024, total / 20))
            return Make(MaintenanceHealthColor.Amber,
                "Windows drive space low",
                "The Windows system drive has little free space for servicing. Review storage in Windows Settings.", "");

        var source = os.Release;
        // Evidence counts only if the lookup completed and was observed at most five minutes ahead
        // and seven days back. It must also describe the installed display version, and its latest
        // build must parse with a major part equal to the installed build number.
        if (!source.Completed || source.ObservedUtc > now.AddMinutes(5) ||
            now - source.ObservedUtc > TimeSpan.FromDays(7) ||
            source.BranchVersion != os.DisplayVersion ||
            !MaintenanceWindowsReleaseReader.TryBuild(
                source.LatestBranchBuild, out var branch) ||
            !Version.TryParse(installed, out var installedBuild) ||
            branch.Major != installedBuild.Major)
            return Make(MaintenanceHealthColor.Gray,
                "Windows release status unknown",
                "The installed Windows build is recorded, but current official servicing metadata is unavailable or out of date.", "");
        // The comparison is by UTC date, so the release still counts as supported on its end date
        // itself; if the date cannot be parsed, only the StandardSupportEnded flag decides.
        if (source.StandardSupportEnded ||
            DateTime.TryParseExact(source.SupportEndDate, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None,
                out var supportEnds) && supportEnds.Date < now.UtcDateTime.Date)
            return Make(MaintenanceHealthColor.Amber,
                "Windows servicing needs review",
                "Standard servicing for this Windows release has ended. Check Windows Update for supported release or ESU options.", "");
        if (installedBuild < branch)
            return Make(MaintenanceHealthColor.Amber,
                "Newer Windows build listed",
                "Microsoft lists a newer cumulative build for this installed Windows release. Review Windows Update.", "");
        if (installedBuild > branch)
            return Make(MaintenanceHealthColor.Gray,
                "Installed build newer than source",
                "The installed build is newer than the published comparison. Preview, policy and release applicability remain unverified.", "");
        // Ordinal comparison lists a feature version only when it sorts after the installed one,
        // e.g. "24H2" over "23H2".
        var feature = string.CompareOrdinal(
            source.LatestFeatureVersion, os.DisplayVersion) > 0
            ? source.LatestFeatureVersion
            : "";
        if (feature.Length == 0)
            return Make(MaintenanceHealthColor.Green,
                "Current build in this Windows release",
                "The installed cumulative build matches Microsoft's current branch table. This is not a full Windows health or integrity test.", "");
        return Make(MaintenanceHealthColor.Green,
            "Current build in this Windows release",
            "The installed cumulative build matches Microsoft's current branch table. A newer feature release is listed; Windows Update determines eligibility.",
            feature);

        // Captures the installed string and always reports the source's latest branch build,
        // whichever check returned.
        MaintenanceOsCondition Make(
            MaintenanceHealthColor color, string status, string detail,
            string featureVersion = "") =>
            new(color, status, detail, installed, os.Release.LatestBranchBuild, featureVersion);
    }

    public static MaintenanceDiagnosticReport PreserveReleaseEvidence(
        MaintenanceDiagnosticReport current, MaintenanceDiagnosticReport? previous)
    {
        // The current report is returned unchanged unless its lookup failed while the previous one
        // completed for the same display version and build number; the revision is not compared.
        if (current.OperatingSystem.Release.Completed ||
            previous?.OperatingSystem.Release is not { Completed: true } prior ||
            current.OperatingSystem.DisplayVersion != previous.OperatingSystem.DisplayVersion ||
            current.OperatingSystem.BuildNumber != previous.OperatingSystem.BuildNumber)
            return current;
        // The reused evidence keeps its own observation time, so Assess still treats it as stale
        // after seven days.
        return current with { OperatingSystem = current.OperatingSystem with { Release = prior with {
            LatestAttemptUtc = current.OperatingSystem.Release.LatestAttemptUtc,
            LatestAttemptCompleted = false } } };
    }

    public static void Validate(MaintenanceDiagnosticReport report)
    {
        var os = report.OperatingSystem;
        // Null numeric fields pass because lifted comparisons with null are false; free above
        // total fails only when both sizes are present.
        if (report.SystemInventoryVersion is < 0 or > 10_000 ||
            report.Gpus is null || report.Gpus.Count > 16 ||
            report.Gpus.Any(g => g is null || !ValidText(g.Model, 200) ||
                !ValidText(g.DriverVersion, 100)) ||
            os is null || !ValidText(os.Caption, 200) ||
            !ValidText(os.Edition, 100) ||
            !ValidText(os.DisplayVersion, 40) ||
            !ValidText(os.Version, 80) || !ValidText(os.Architecture, 40) ||
            os.ProductType is < 0 or > 3 ||
            os.BuildNumber is < 0 or > 999_999 ||
            os.Revision is < 0 or > 9_999_999 ||
            os.ServicePackMajor is < 0 or > 999 ||
            os.ServicePackMinor is < 0 or > 999 ||
            os.SystemDriveFreeBytes < 0 || os.SystemDriveTotalBytes < 0 ||
            os.SystemDriveFreeBytes > os.SystemDriveTotalBytes ||
            os.Release is null)
                throw new InvalidDataException("Invalid saved operating system inventory.");
        var release = os.Release;
        // An empty source address is accepted; a non-empty one must exactly match one of two fixed
        // addresses.
        if (!ValidText(release.SourceUri, 2048) ||
            release.SourceUri.Length > 0 &&
            release.SourceUri is not
                ("https://learn.microsoft.com/en-us/windows/release-health/windows11-release-information" or
                 "https://learn.microsoft.com/en-us/windows/release-health/release-information") ||
            !ValidText(release.BranchVersion, 40) ||
            !ValidText(release.LatestBranchBuild, 40) ||
            !ValidText(release.LatestFeatureVersion, 40) ||
            !ValidText(release.LatestFeatureBuild, 40) ||
            !ValidText(release.SupportEndDate, 40) ||
            !ValidText(release.Scope, 2048))
                throw new InvalidDataException("Invalid saved Windows release evidence.");
    }

    /// <summary>
    /// Empty text passes; null, overlong text and control characters other than CR, LF and tab
    /// fail.
    /// </summary>
    internal static bool ValidText(string? value, int limit) =>
        value is not null && value.Length <= limit &&
        !value.Any(c => char.IsControl(c) && c is not '\r' and not '\n' and not '\t');
}
