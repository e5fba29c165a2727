/*
 * Defines the contract an update adapter implements for one or more maintenance update domains:
 * discover candidates, prepare one, install it with that preparation, then verify or recheck
 * installed items. Members with bodies give defaults, so an adapter only has to implement
 * discovery, preparation, installation and verification.
 */
namespace RENLAVO.Backup.Core;

public interface IMaintenanceUpdateAdapter
{
  IReadOnlyCollection<MaintenanceUpdateDomain> Domains { get; }

  /// <summary>
  /// Defaults to zero for adapters that do not override it.
  /// </summary>
  int DiscoveryRevision => 0;

  Task<MaintenanceUpdateDiscoveryReport> DiscoverAsync(
    MaintenanceUpdateDomain domain,
    IReadOnlyList<MaintenanceUpdateItem> known,
    CancellationToken token);

  /// <summary>
  /// The default hands back the same list unchanged.
  /// </summary>
  IReadOnlyList<MaintenanceUpdateCandidate> RefreshCapabilities(IReadOnlyList<MaintenanceUpdateCandidate> candidates)
    => candidates;

  Task<MaintenanceUpdatePreparation> PrepareAsync(
    MaintenanceUpdateCandidate candidate,
    CancellationToken token);

  Task<MaintenanceUpdateInstallResult> InstallAsync(
    MaintenanceUpdateCandidate candidate,
    MaintenanceUpdatePreparation preparation,
    CancellationToken token);

  Task<MaintenanceUpdateVerification> VerifyAsync(
    MaintenanceUpdateItem item,
    CancellationToken token);

  /// <summary>
  /// The default reports nothing, an empty list, without doing any work.
  /// </summary>
  Task<IReadOnlyList<MaintenanceUpdateVerification>> RecheckInstalledAsync(
    IReadOnlyList<MaintenanceUpdateItem> known,
    CancellationToken token)
    => Task.FromResult<IReadOnlyList<MaintenanceUpdateVerification>>(Array.Empty<MaintenanceUpdateVerification>());

  /// <summary>
  /// Receives the same preparation that InstallAsync would take; the default completes at once and
  /// does nothing.
  /// </summary>
  Task DiscardAsync(
    MaintenanceUpdateCandidate candidate,
    MaintenanceUpdatePreparation preparation)
    => Task.CompletedTask;
}
