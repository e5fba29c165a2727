using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RENLAVO.Backup.Core;

public enum MaintenancePackageSource
{
    WindowsUpdate,
    Winget,
    Chocolatey,
    Scoop,
    Store,
    DriverInventory,
    VendorDevice
}

public enum MaintenanceCommandMode
{
    Automatic,
    Setup,
    Manual,
    Unsupported
}

public enum MaintenanceRecommendation
{
    Suggested,
    Optional,
    Review,
    Manual,
    Unknown
}

public enum MaintenanceRebootRequirement
{
    None,
    PossiblyRequired,
    Required,
    Unknown
}

public enum MaintenanceScanStatus
{
    Idle,
    Running,
    Completed,
    Limited,
    Failed,
    Cancelled
}

public sealed record MaintenanceAutomationAvailability(
    int AutomaticCount,
    int SetupCount,
    int ManualCount);

public sealed record MaintenanceUpdateCandidate
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public MaintenancePackageSource Source { get; init; } = MaintenancePackageSource.WindowsUpdate;

    public string PackageId { get; init; } = "";
    public string Name { get; init; } = "";
    public string InstalledVersion { get; init; } = "";
    public string AvailableVersion { get; init; } = "";
    public string Architecture { get; init; } = "";
    public string PublisherOrRepository { get; init; } = "";

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public MaintenanceCommandMode CommandMode { get; init; } = MaintenanceCommandMode.Unsupported;

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public MaintenanceRecommendation Recommendation { get; init; } = MaintenanceRecommendation.Unknown;

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public MaintenanceRebootRequirement Reboot { get; init; } = MaintenanceRebootRequirement.Unknown;

    public string Reason { get; init; } = "";
    public string CopyText { get; init; } = "";
}

public sealed record MaintenanceDiagnosticIssue
{
    public int? Code { get; init; }
    public string Code16 { get; init; } = "";
    public string ProblemText { get; init; } = "";
    public string PnpId { get; init; } = "";
    public bool Actionable { get; init; }
    public string UpdateGuidance { get; init; } = "";
}

public sealed record MaintenanceTextItem(string Title, string Detail);

public sealed record MaintenanceVendorDeviceReport
{
    public bool Completed { get; init; } = true;
    public bool Limited { get; init; }
    public string Scope { get; init; } = "";
    public List<MaintenanceUpdateCandidate> Candidates { get; init; } = [];
    public List<MaintenanceDiagnosticIssue> Issues { get; init; } = [];
}
