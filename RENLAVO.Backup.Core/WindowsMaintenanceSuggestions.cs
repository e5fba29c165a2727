using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RENLAVO.Backup.Core;

/// <summary>
/// Official vendor review for recorded hardware: the ASUS BIOS release page of the supported
/// board, and Kingston SSD Manager guidance for KC3000 drives, whose firmware offer is per drive.
/// </summary>
public sealed class WindowsMaintenanceSuggestions : IMaintenanceSuggestionProvider
{
    public const string AsusBiosSource = "https://www.asus.com/supportonly/proart%20z690-creator%20wifi/helpdesk_bios/";
    public const string KingstonManagerSource = "https://www.kingston.com/en/support/technical/ssdmanager";
    /// <summary>
    /// The shared instance is used when no content source is injected. Its 1_048_576 matches the
    /// page-length cap in TryAsusVersion (1024 × 1024).
    /// </summary>
    private static readonly MaintenanceVendorContent SharedContent = new(null, 1_048_576);
    private readonly IMaintenanceVendorContent content;
    private readonly Func<DateTimeOffset> clock;

    public WindowsMaintenanceSuggestions(IMaintenanceVendorContent? content = null, Func<DateTimeOffset>? clock = null)
    {
        this.content = content ?? SharedContent;
        // The clock is injectable so that ObservedUtc and CollectedUtc in a report can be fixed in
        // tests.
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public async Task<MaintenanceSuggestionReport> DiscoverAsync(MaintenanceSuggestionRequest request, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // If vendor feeds are not requested, nothing is read and an empty report comes back.
        if (!request.ScanVendorFeeds) return new();
        var now = clock();
        var diagnostics = request.Diagnostics;
        var suggestions = new List<MaintenanceSystemSuggestion>();
        var reviewed = new List<MaintenanceSuggestionProductReview>();
        var issues = new List<MaintenanceDiagnosticIssue>();
        // Vendor matching needs a finished inventory. A partial one records an issue, which also
        // sets Limited, and no BIOS product is matched.
        bool complete = diagnostics is { CollectionCompleted: true };
        if (!complete)
            issues.Add(new("VendorInventory", "Unknown", "No complete local hardware inventory is recorded. No vendor product was matched."));
        else if (MaintenanceSystemHealth.HasAsusBiosProcedure(diagnostics!) &&
                 Normalize(diagnostics!.Bios.BoardModel) == Normalize(MaintenanceBiosDownloads.Board))
        {
            var installed = diagnostics.Bios.Version;
            // The linked source caps the page read at 25 seconds and still honours the caller's
            // token.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(TimeSpan.FromSeconds(25));
            try
            {
                var html = await content.ReadAsync(AsusBiosSource, deadline.Token);
                // A page that cannot be matched takes the same path as an unreachable one, through
                // the catch below.
                if (!TryAsusVersion(html, installed, out var latest, out var newer))
                    throw new InvalidDataException("The ASUS BIOS release list could not be matched.");
                reviewed.Add(new()
                {
                    Type = MaintenanceSuggestionType.BiosFirmware, Vendor = "ASUS", Product = MaintenanceBiosDownloads.Board,
                    IsInstalled = true, ObservedUtc = now, InstalledVersion = installed, AvailableVersion = latest
                });
                // A package is parsed only when a newer release exists. It is dropped if it does
                // not match the recorded hardware. The suggestion is still made, with
                // ApplicabilityVerified false and BiosDownload null.
                var package = newer ? MaintenanceBiosDownloads.ParseAsus(html, installed, now) : null;
                if (package is not null && !MaintenanceBiosDownloads.MatchesHardware(diagnostics, package)) package = null;
                if (newer)
                    suggestions.Add(new()
                    {
                        Id = Id(nameof(MaintenanceSuggestionType.BiosFirmware), MaintenanceBiosDownloads.Board, latest),
                        Type = MaintenanceSuggestionType.BiosFirmware, Title = "ASUS BIOS update", Vendor = "ASUS",
                        Product = MaintenanceBiosDownloads.Board, ReferenceId = latest, InstalledVersion = installed,
                        AvailableVersion = latest, SourceUri = AsusBiosSource, ObservedUtc = now,
                        ApplicabilityVerified = package is not null,
                        RequiresMaintenanceWindow = true, BiosDownload = package,
                        Evidence = "Newest stable release on the official ASUS BIOS page for the recorded board and BIOS version.",
                        Detail = package is null
                            ? "The release was found, but its archive, SHA-256 or board match could not be verified. Review it on the ASUS page."
                            : "The official archive and its published SHA-256 are identified. Installation requires a prepared USB drive and a restart."
                    });
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception exception) when (exception is IOException or HttpRequestException or OperationCanceledException
                or TimeoutException or InvalidDataException or DecoderFallbackException)
            {
                // Caller cancellation is rethrown above, so only the 25-second deadline and read
                // or parse failures land here. They mark the report incomplete without failing
                // discovery.
                complete = false;
                issues.Add(new("AsusBiosCatalogue", "Unavailable", "The official ASUS BIOS page could not be compared. No BIOS update was inferred."));
            }
        }
        // No drive page is read, because firmware is offered per drive through the manager tool.
        // Identical drives give one suggestion per normalized model, stamped with the inventory
        // time.
        foreach (var drive in (diagnostics?.Devices ?? []).Where(d => IsKingstonKc3000(d.Model)).DistinctBy(d => Normalize(d.Model)))
            suggestions.Add(new()
            {
                Id = Id(nameof(MaintenanceSuggestionType.StorageFirmware), drive.Model, drive.Firmware),
                Type = MaintenanceSuggestionType.StorageFirmware, Title = "Kingston SSD firmware review", Vendor = "Kingston",
                Product = drive.Model, InstalledVersion = drive.Firmware, SourceUri = KingstonManagerSource,
                ObservedUtc = diagnostics!.CollectedUtc, RequiresMaintenanceWindow = true,
                Evidence = "Kingston offers KC3000 firmware per drive through Kingston SSD Manager.",
                Detail = MaintenanceDeviceWorkflows.Storage("Kingston", drive.Model, KingstonManagerSource).Steps
            });
        // Limited is true whenever any issue was recorded, including a missing inventory or an
        // unreachable page.
        return new()
        {
            VendorReport = new()
            {
                Requested = true, Completed = complete, Limited = issues.Count > 0, CollectedUtc = now,
                Scope = "Official vendor pages for the recorded motherboard BIOS and storage models only. Nothing was downloaded or installed.",
                Suggestions = suggestions, ReviewedProducts = reviewed, Issues = issues
            }
        };
    }

    /// <summary>Finds the newest stable BIOS version listed in the ASUS page data.</summary>
    public static bool TryAsusVersion(string html, string installed, out string version, out bool newer)
    {
        // Outputs are set before any early return, so a false result always leaves an empty
        // version and newer false.
        version = "";
        newer = false;
        // Oversized pages are rejected before any regex or JSON work, which bounds the cost.
        if (html.Length > 1_048_576) return false;
        try
        {
            // The release list is embedded as JSON in a script element. The regex timeout turns
            // pathological input into a false result rather than a hang.
            var match = Regex.Match(html, @"<script\b[^>]*\bid=[""']__NUXT_DATA__[""'][^>]*>(?<json>.*?)</script\s*>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));
            if (!match.Success) return false;
            using var document = JsonDocument.Parse(match.Groups["json"].Value, new JsonDocumentOptions { MaxDepth = 24 });
            var values = document.RootElement;
            // The data is a flat array whose objects point to other entries by index.
            if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() > 16384) return false;
            // Text resolves an index-valued property to the string stored at that index. A missing
            // or non-numeric property, an out-of-range index or a non-string target gives "". For
            // example, {"Version": 3}, with entry 3 being "x", gives "x".
            string Text(JsonElement item, string name) =>
                item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number &&
                value.TryGetInt32(out var index) && index >= 0 && index < values.GetArrayLength() &&
                values[index].ValueKind == JsonValueKind.String ? values[index].GetString()! : "";
            // Only release entries with a download link are kept. Entries whose title or
            // description says beta or preview are skipped, and versions must pass IsVersion.
            var releases = values.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.Object && item.TryGetProperty("DownloadUrl", out _) &&
                    Text(item, "IsRelease") == "1" && !Regex.IsMatch(Text(item, "Title") + " " + Text(item, "Description"),
                        @"\b(beta|preview)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)))
                .Select(item => Text(item, "Version")).Where(BiosHardwareSnapshot.IsVersion).ToArray();
            if (releases.Length == 0) return false;
            // The newest release is the greatest string by ordinal comparison.
            version = releases.Max(StringComparer.Ordinal)!;
            // An installed version that fails IsVersion, or equals the newest, never counts as
            // older, so no update is suggested.
            newer = BiosHardwareSnapshot.IsVersion(installed) && string.CompareOrdinal(version, installed) > 0;
            return true;
        }
        catch (Exception exception) when (exception is JsonException or RegexMatchTimeoutException)
        {
            return false;
        }
    }

    /// <summary>
    /// Normalization drops spaces, punctuation and case, so model strings that differ only in those
    /// match the same prefix.
    /// </summary>
    public static bool IsKingstonKc3000(string model) => Normalize(model).StartsWith("KINGSTONSKC3000", StringComparison.Ordinal);

    /// <summary>Orders two Kingston firmware revisions of one family (for example EIFK31.6); null when they cannot be ordered.</summary>
    public static int? CompareKingstonRevisions(string installed, string target)
    {
        // A revision is four letters, two digits, a dot and one or two digits. The family is
        // upper-cased, so case does not affect matching.
        static (string Family, Version Revision)? Parse(string value) =>
            Regex.Match(value ?? "", @"\A(?<family>[A-Z]{4})(?<major>[0-9]{2})\.(?<minor>[0-9]{1,2})\z",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) is { Success: true } match
                ? (match.Groups["family"].Value.ToUpperInvariant(),
                    new Version(int.Parse(match.Groups["major"].Value), int.Parse(match.Groups["minor"].Value)))
                : null;
        // Different families or unparsable input give null. Otherwise the sign follows
        // Version.CompareTo. For 31.6 against 31.10, minor 6 is below 10, so the result is
        // negative, where a string comparison would be positive.
        return Parse(installed) is { } a && Parse(target) is { } b && a.Family == b.Family ? a.Revision.CompareTo(b.Revision) : null;
    }

    /// <summary>
    /// Recognized by the vendor-guide resolution pointing at exactly the manager page URI.
    /// </summary>
    public static bool HasKingstonManagerWorkflow(MaintenanceUpdateCandidate candidate) =>
        candidate.Resolution == MaintenanceUpdateResolution.VendorGuide && candidate.ResolutionUri == KingstonManagerSource;

    /// <summary>
    /// Keeps ASCII letters and digits only, upper-cased. For example, "a-b 1" becomes "AB1".
    /// </summary>
    private static string Normalize(string value) =>
        new(value.Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// Parts are joined by newlines before hashing, so the same type, product and version always
    /// give the same 64-character lowercase hex id.
    /// </summary>
    private static string Id(params string[] parts) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', parts)))).ToLowerInvariant();
}
