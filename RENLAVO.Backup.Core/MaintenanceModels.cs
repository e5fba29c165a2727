/*
 * Declares the shared vocabulary for maintenance scans: enums naming an update's source, how it
 * can be applied, its recommendation level, reboot need and scan state, plus small records for
 * per-mode counts, titled text and a vendor device report.
 */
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

public sealed record MaintenanceTextItem(string Title, string Detail);

public sealed record MaintenanceVendorDeviceReport
{
    /// <summary>
    /// A report built without setting Completed counts as completed, while Limited stays false
    /// unless set.
    /// </summary>
    public bool Completed { get; init; } = true;
    public bool Limited { get; init; }
    public string Scope { get; init; } = "";
    /// <summary>
    /// Both lists start empty rather than null, so callers can enumerate or add without null
    /// checks.
    /// </summary>
    public List<MaintenanceUpdateCandidate> Candidates { get; init; } = [];
    public List<MaintenanceDiagnosticIssue> Issues { get; init; } = [];
}
