/*
 * Immutable records that carry the outcome of each update step: a preparation and its safety
 * checks, an install result, and a later verification of an item. Every string property defaults
 * to empty rather than null, so readers can test emptiness without null checks. Properties are
 * init-only, so a changed value means creating a new record with a with-expression.
 */
namespace RENLAVO.Backup.Core;

public sealed record MaintenanceUpdatePreparation
{
  public string CandidateId { get; init; } = "";
  public string AdapterId { get; init; } = "";
  public string TransactionId { get; init; } = "";
  public DateTimeOffset PreparedUtc { get; init; } = DateTimeOffset.UtcNow;
  /// <summary>
  /// Each timestamp reads the clock on its own when the record is built, so a preparation made at
  /// 10:00:00 expires at about 10:15:00. Setting PreparedUtc in an initializer does not move this
  /// default expiry.
  /// </summary>
  public DateTimeOffset ExpiresUtc { get; init; } = DateTimeOffset.UtcNow.AddMinutes(15);
  public bool SignatureVerified { get; init; }
  public bool ApplicabilityVerified { get; init; }
  public bool Silent { get; init; }
  public bool NoForcedRestart { get; init; }
  public bool NoApplicationTermination { get; init; }
  public bool NoElevationPrompt { get; init; }
  public bool DurableHandoff { get; init; }
  public string BlockedReason { get; init; } = "";
  public string Evidence { get; init; } = "";
  public bool Retryable { get; init; }
  /// <summary>
  /// Left unset, this holds the enum's zero value.
  /// </summary>
  public MaintenanceUpdateResolution Resolution { get; init; }
  public string ResolutionLabel { get; init; } = "";
  public string ResolutionUri { get; init; } = "";
}

public sealed record MaintenanceUpdateInstallResult
{
  public MaintenanceInstallerState InstallerState { get; init; }
  public bool TransactionVerified { get; init; }
  public string TransactionId { get; init; } = "";
  public string Detail { get; init; } = "";
}

public sealed record MaintenanceUpdateVerification
{
  public string CandidateId { get; init; } = "";
  public MaintenanceUpdateDomain Domain { get; init; }
  public string ProductKey { get; init; } = "";
  public string TargetVersion { get; init; } = "";
  public DateTimeOffset ObservedUtc { get; init; } = DateTimeOffset.UtcNow;
  public bool InventoryComplete { get; init; }
  /// <summary>
  /// Defaults to true, unlike the other flags, so a verification built without setting it reports
  /// the product as present.
  /// </summary>
  public bool ProductPresent { get; init; } = true;
  public bool TargetSatisfied { get; init; }
  public string InstalledVersion { get; init; } = "";
  public string Evidence { get; init; } = "";
  public MaintenanceInstallerState InstallerState { get; init; }
  public bool TransactionVerified { get; init; }
  public string TransactionId { get; init; } = "";
}
