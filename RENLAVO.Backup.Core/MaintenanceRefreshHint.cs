namespace RENLAVO.Backup.Core;

/// <summary>
/// Private scheduling handoff written by an older intelligent maintenance
/// assessment. The two pieces of timing are deliberately split: raw facts
/// remain valid for a bounded number of days, while conclusions expire sooner
/// than the operator's explicit maintenance window. A newly registered
/// opt-in source is represented by a pending conclusion, not by an absent one,
/// so reinstating one stale source can be merged safely after testing the
/// refreshed set kept others unchanged.
/// </summary>
internal readonly record struct MaintenanceRefreshHint(
    bool Enabled,
    int Hours,
    DateTimeOffset? AssessedUtc,
    int Inputs,
    int OptionalInputs,
    DateTimeOffset? WindowsDueUtc,
    DateTimeOffset? VendorDueUtc,
    bool WindowsPending,
    bool VendorPending,
    DateTimeOffset? ApplicationDueUtc = null,
    bool ApplicationPending = false);
