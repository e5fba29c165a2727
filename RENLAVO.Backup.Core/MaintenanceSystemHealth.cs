/*
 * Turns the saved AppState into five fixed system-health cards: system, applications, drivers,
 * storage firmware and BIOS. Project fixes one clock value and merges the owned suggestions once.
 * It hands both to the System, Drivers and Updates helpers, and each Updates call filters the
 * merged set by its own suggestion type. Freshness is always judged by Fresh against that single
 * clock. Gray means unknown, stale or needing vendor review, and amber means a finding. Green
 * appears only on the system card and when a fresh comparison finds nothing newer.
 */
namespace RENLAVO.Backup.Core;

public static class MaintenanceSystemHealth
{
    public const string AsusDriversSource = "https://www.asus.com/supportonly/proart%20z690-creator%20wifi/helpdesk_download/";
    public const string BiosProcedureSource = "https://www.asus.com/global/support/faq/1012815/";

    /// <summary>
    /// Compares the normalized manufacturer against two accepted spellings, so case, spaces and
    /// punctuation don't affect the match.
    /// </summary>
    public static bool HasAsusBiosProcedure(MaintenanceDiagnosticReport report)
    {
        return report is not null && Normalize(report.Bios.Manufacturer) is "ASUS" or "ASUSTEKCOMPUTERINC";
    }

    /// <summary>
    /// Takes storage and BIOS firmware findings from the vendor report and application updates from
    /// the application report. A missing report counts as empty. For duplicate Ids only the newest
    /// ObservedUtc survives, so Id "x" seen on day 1 and day 3 yields the day-3 entry. On a tie,
    /// the stable sort keeps whichever came first, and vendor entries come first.
    /// </summary>
    public static IEnumerable<MaintenanceSystemSuggestion> OwnedSuggestions(MaintenanceSuggestionState state)
    {
        return (state.VendorReport?.Suggestions ?? [])
            .Where(s => s.Type is MaintenanceSuggestionType.StorageFirmware or MaintenanceSuggestionType.BiosFirmware)
            .Concat((state.ApplicationReport?.Suggestions ?? [])
                .Where(s => s.Type == MaintenanceSuggestionType.ApplicationUpdate))
            .GroupBy(s => s.Id)
            .Select(group => group.OrderByDescending(s => s.ObservedUtc).First());
    }

    /// <summary>
    /// Allows up to 5 minutes of future skew. With now 12:00 and age 48h, 12:04 is fresh, 12:06 is
    /// not, and a time exactly 48h old still counts as fresh.
    /// </summary>
    private static bool Fresh(DateTimeOffset time, DateTimeOffset now, TimeSpan age) =>
        time <= now.AddMinutes(5) && now - time <= age;

    /// <summary>
    /// Keeps only ASCII letters and digits and upper-cases them, so "Pro Art-Z690" becomes
    /// "PROARTZ690".
    /// </summary>
    private static string Normalize(string value) =>
        new(value.Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    public static IReadOnlyList<MaintenanceSystemHealthCard> Project(
        AppState state, DateTimeOffset? observedUtc = null)
    {
        // An explicit observedUtc replaces the current clock for every freshness check in this
        // projection.
        var now = observedUtc ?? DateTimeOffset.UtcNow;
        var owned = OwnedSuggestions(state.Maintenance.Suggestions).ToArray();
        // Card order is fixed. Application sources get a 9-day review interval, and firmware and
        // BIOS sources get 37 days.
        return
        [
            System(state.Maintenance.Diagnostics, now),
            Updates("applications", "Applications", MaintenanceSuggestionType.ApplicationUpdate,
                state.Maintenance.Suggestions.ApplicationReport, owned, now, TimeSpan.FromDays(9)),
            Drivers(state.Maintenance.Diagnostics),
            Updates("firmware", "Firmware", MaintenanceSuggestionType.StorageFirmware,
                state.Maintenance.Suggestions.VendorReport, owned, now, TimeSpan.FromDays(37)),
            Updates("bios", "BIOS", MaintenanceSuggestionType.BiosFirmware,
                state.Maintenance.Suggestions.VendorReport, owned, now, TimeSpan.FromDays(37))
        ];
    }

    private static MaintenanceSystemHealthCard System(
        MaintenanceDiagnosticReport? report, DateTimeOffset now)
    {
        // An inventory below version 2, or one with no OS caption, is treated the same as no
        // inventory at all.
        if (report is null || report.SystemInventoryVersion < 2
            || report.OperatingSystem.Caption.Length == 0)
        {
            return Card(MaintenanceHealthColor.Gray, "Awaiting Windows inventory",
                "Windows and hardware information is collected automatically when resources are available.");
        }
        // The inventory goes stale 48 hours after collection, whatever its contents.
        if (!Fresh(report.CollectedUtc, now, TimeSpan.FromHours(48)))
        {
            return Card(MaintenanceHealthColor.Gray, "System review is out of date",
                "The saved local observation is older than its review interval. An automatic refresh is pending.");
        }
        var os = MaintenanceSystemInventory.Assess(report.OperatingSystem, now);
        // Only a green OS assessment is downgraded. Any recorded event from the last 7 days, up to
        // 5 minutes ahead, makes it amber while keeping the OS detail.
        if (os.Color == MaintenanceHealthColor.Green && report.Events.Any(e => e.TimeUtc >= now.AddDays(-7) && e.TimeUtc <= now.AddMinutes(5)))
            return Card(MaintenanceHealthColor.Amber, "Windows current; hardware warnings", os.Detail);
        return Card(os.Color, os.Status, os.Detail);

        // Captures report, so the null-report card gets a null ObservedUtc.
        MaintenanceSystemHealthCard Card(
            MaintenanceHealthColor color, string status, string detail) => new()
            {
                Code = "system",
                Title = "System",
                Color = color,
                Status = status,
                Detail = detail,
                Scope = "Saved Windows servicing status and CPU, GPU, motherboard and memory inventory. Microsoft release information is advisory; Windows Update determines OS update eligibility. No OS installation is requested.",
                ObservedUtc = report?.CollectedUtc,
                SourceUri = "ms-settings:windowsupdate"
            };
    }

    private static MaintenanceSystemHealthCard Drivers(
        MaintenanceDiagnosticReport? report)
    {
        var asus = report?.Bios;
        // The drivers card is always gray. Only its link varies: a board-specific page on an exact
        // normalized model match, a general download page for other boards from that manufacturer,
        // and empty otherwise.
        var source = asus is not null && Normalize(asus.Manufacturer) is "ASUS" or "ASUSTEKCOMPUTERINC"
            ? Normalize(asus.BoardModel) == "PROARTZ690CREATORWIFI"
                ? AsusDriversSource
                : "https://www.asus.com/support/download-center/"
            : "";
        return new MaintenanceSystemHealthCard
        {
            Code = "drivers",
            Title = "Drivers",
            Color = MaintenanceHealthColor.Gray,
            Status = "Vendor review required",
            Detail = "Use the hardware vendor's support tools for drivers outside Windows Update.",
            Scope = "No independent vendor driver-version comparison is available. This is not a finding that a driver is outdated.",
            ObservedUtc = report?.CollectedUtc,
            SourceUri = source
        };
    }

    private static MaintenanceSystemHealthCard Updates(
        string code, string title, MaintenanceSuggestionType type,
        MaintenanceSuggestionDomainReport? report, MaintenanceSystemSuggestion[] owned,
        DateTimeOffset now, TimeSpan age)
    {
        // Entries with an AvailableVersion sort first, newest first within each group, so the
        // first item's source link and time come from a real update finding when one exists.
        var items = owned.Where(s => s.Type == type)
            .OrderByDescending(s => s.AvailableVersion.Length > 0)
            .ThenByDescending(s => s.ObservedUtc)
            .ToArray();
        // Only installed products of this card's type count as reviewed evidence.
        var products = (report?.ReviewedProducts ?? [])
            .Where(p => p.Type == type && p.IsInstalled)
            .OrderByDescending(p => p.ObservedUtc)
            .ToArray();
        // The observation time falls back in order: the top item, then the newest product, then
        // the report's collection time, and that last one only if a check was requested.
        var observed = items.FirstOrDefault()?.ObservedUtc
            ?? products.FirstOrDefault()?.ObservedUtc
            ?? (report?.Requested == true ? report.CollectedUtc : null);
        var scope = type == MaintenanceSuggestionType.ApplicationUpdate
            ? "Selected recognized applications and their official release sources only. Other software and Windows Update are excluded."
            : "Official vendor observations matched to recorded product models and firmware. Installation and any restart require vendor guidance and a maintenance window.";
        // With no observation time, the card counts as not fresh.
        var fresh = observed is { } time && Fresh(time, now, age);
        // Any finding with a version makes the card amber, even when stale; staleness only changes
        // the wording.
        if (items.Any(s => s.AvailableVersion.Length > 0))
            return Card(MaintenanceHealthColor.Amber,
                fresh ? "Update available" : "Saved update needs review",
                fresh
                    ? "A newer official release is recorded. Review applicability and installation guidance before updating."
                    : "A saved update finding is older than the normal review interval. Its dated evidence is retained while a refresh is pending.");
        if (items.Length > 0)
            return Card(MaintenanceHealthColor.Gray, "Vendor review required",
                "A reliable newer-version comparison is unavailable. Check this product with the official vendor tool.");
        if (report?.Requested != true)
            return Card(MaintenanceHealthColor.Gray, "Awaiting first check",
                "Official release sources are reviewed automatically when resource headroom is available.");
        if (!fresh)
            return Card(MaintenanceHealthColor.Gray, "Saved review is out of date",
                "The saved source review is older than its normal interval. An automatic refresh is pending.");
        // Green needs at least one fresh installed product. It also needs a completed report,
        // except for BIOS, where a partial report is accepted. The report cannot be null here,
        // because Requested was true.
        if (products.Any(p => Fresh(p.ObservedUtc, now, age)) && (report.Completed || type == MaintenanceSuggestionType.BiosFirmware))
            return Card(MaintenanceHealthColor.Green, "Current within checked scope",
                "No newer release was found for the products successfully compared with their official sources.");
        // A completed application check in which every reviewed product is absent reports that no
        // supported family was found.
        if (report.Completed && type == MaintenanceSuggestionType.ApplicationUpdate
            && report.ReviewedProducts.Count > 0 && report.ReviewedProducts.All(p => !p.IsInstalled))
            return Card(MaintenanceHealthColor.Gray, "No supported applications found",
                "The supported application families were not found. Other installed applications remain outside this check.");
        return Card(MaintenanceHealthColor.Gray, "Source review incomplete",
            "Some official sources could not be compared. Earlier dated findings are retained and another attempt is scheduled.");

        // Every branch shares the same items, scope and observation time. The link falls back to
        // empty when there are no items.
        MaintenanceSystemHealthCard Card(
            MaintenanceHealthColor color, string status, string detail) => new()
            {
                Code = code,
                Title = title,
                Color = color,
                Status = status,
                Detail = detail,
                Scope = scope,
                ObservedUtc = observed,
                SourceUri = items.FirstOrDefault()?.SourceUri ?? "",
                Suggestions = items
            };
    }
}
