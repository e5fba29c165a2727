namespace RENLAVO.Backup.Core;

/// <summary>
/// One dated, source-linked system suggestion. Versions are as observed from the official source.
/// </summary>
public sealed record MaintenanceSystemSuggestion
{
    public string Id { get; init; } = "";
    public MaintenanceSuggestionType Type { get; init; }
    public string Title { get; init; } = "";
    public string Vendor { get; init; } = "";
    public string Product { get; init; } = "";
    public string ReferenceId { get; init; } = "";
    /// <summary>
    /// Installed version as observed.
    /// </summary>
    public string InstalledVersion { get; init; } = "";
    /// <summary>
    /// Empty means no reliable newer-version comparison. The card then asks for a vendor review
    /// instead of reporting an update.
    /// </summary>
    public string AvailableVersion { get; init; } = "";
    /// <summary>
    /// Becomes the card's link when this is the first item shown.
    /// </summary>
    public string SourceUri { get; init; } = "";
    /// <summary>
    /// Decides freshness, and which entry survives among duplicate ids.
    /// </summary>
    public DateTimeOffset ObservedUtc { get; init; }
    public bool ApplicabilityVerified { get; init; }
    public bool RequiresMaintenanceWindow { get; init; }
    public string Evidence { get; init; } = "";
    public string Detail { get; init; } = "";
    public string Status { get; init; } = "";
    public MaintenanceBiosPackage? BiosDownload { get; init; }
}

/// <summary>
/// A product compared with its official source, whether or not an update was found.
/// </summary>
public sealed record MaintenanceSuggestionProductReview
{
    public MaintenanceSuggestionType Type { get; init; }
    public string Vendor { get; init; } = "";
    public string Product { get; init; } = "";
    /// <summary>
    /// Only installed products can make a card green.
    /// </summary>
    public bool IsInstalled { get; init; }
    public DateTimeOffset ObservedUtc { get; init; }
    public string InstalledVersion { get; init; } = "";
    public string AvailableVersion { get; init; } = "";
}

/// <summary>
/// Result of one discovery scope with its coverage limits.
/// </summary>
public sealed record MaintenanceSuggestionDomainReport
{
    /// <summary>
    /// False shows "Awaiting first check", and the collection time is then not used as the observed
    /// time.
    /// </summary>
    public bool Requested { get; init; }
    /// <summary>
    /// Incomplete reports cannot turn the application or firmware cards green. The BIOS card can
    /// still be green.
    /// </summary>
    public bool Completed { get; init; }
    public bool Limited { get; init; }
    public DateTimeOffset CollectedUtc { get; init; }
    public string Scope { get; init; } = "";
    public List<MaintenanceSystemSuggestion> Suggestions { get; init; } = [];
    public List<MaintenanceSuggestionProductReview> ReviewedProducts { get; init; } = [];
    public List<MaintenanceDiagnosticIssue> Issues { get; init; } = [];
}

public sealed record MaintenanceSuggestionReport
{
    /// <summary>
    /// Each domain report defaults to an empty instance.
    /// </summary>
    public MaintenanceSuggestionDomainReport WindowsReport { get; init; } = new();
    public MaintenanceSuggestionDomainReport VendorReport { get; init; } = new();
    public MaintenanceSuggestionDomainReport ApplicationReport { get; init; } = new();
}
