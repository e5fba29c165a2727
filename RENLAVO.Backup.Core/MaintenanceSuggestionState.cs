/*
 * Holds the maintenance state as one mutable record with settable properties. Windows, vendor and
 * application each get a current report, a last-attempt report, a last-complete report, last and
 * next attempt times and a failure count. Vendor also has an adapter revision and an invalidation
 * time, and BIOS downloads, attempt and instructions sit alongside.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RENLAVO.Backup.Core;

/// <summary>
/// Representation of the system-maintenance state file.
/// </summary>
public sealed record MaintenanceSuggestionState
{
    /// <summary>
    /// Starts empty, not null. Record equality compares this dictionary, and the lists below, by
    /// reference rather than by content.
    /// </summary>
    public Dictionary<MaintenanceSuggestionType, bool> Approvals { get; set; } = new();

    public MaintenanceSuggestionDomainReport? WindowsReport { get; set; }

    public MaintenanceSuggestionDomainReport? VendorReport { get; set; }

    public MaintenanceSuggestionDomainReport? WindowsLastAttempt { get; set; }

    public MaintenanceSuggestionDomainReport? VendorLastAttempt { get; set; }

    public MaintenanceSuggestionDomainReport? WindowsLastComplete { get; set; }

    public MaintenanceSuggestionDomainReport? VendorLastComplete { get; set; }

    public MaintenanceSuggestionDomainReport? ApplicationReport { get; set; }

    public MaintenanceSuggestionDomainReport? ApplicationLastAttempt { get; set; }

    public MaintenanceSuggestionDomainReport? ApplicationLastComplete { get; set; }

    public DateTimeOffset? LastWindowsAttemptUtc { get; set; }

    public DateTimeOffset? NextWindowsAttemptUtc { get; set; }

    public DateTimeOffset? LastVendorAttemptUtc { get; set; }

    public DateTimeOffset? NextVendorAttemptUtc { get; set; }

    /// <summary>
    /// Defaults to zero, like the three failure counters.
    /// </summary>
    public int VendorAdapterRevision { get; set; }

    public DateTimeOffset? VendorInvalidatedUtc { get; set; }

    public int WindowsFailures { get; set; }

    public int VendorFailures { get; set; }

    public DateTimeOffset? LastApplicationAttemptUtc { get; set; }

    public DateTimeOffset? NextApplicationAttemptUtc { get; set; }

    public int ApplicationFailures { get; set; }

    /// <summary>
    /// Starts as an empty list, so entries can be added without a null check.
    /// </summary>
    public List<MaintenanceSuggestionPreparation> Preparations { get; set; } = new();

    public List<MaintenanceBiosDownload> BiosDownloads { get; set; } = new();

    public BiosUpdateAttempt? BiosAttempt { get; set; }

    public BiosInstructionReceipt? BiosInstructions { get; set; }
}
