/*
 * Immutable positional record holding one installed version string and five status flags.
 */
namespace RENLAVO.Backup.PackageUpdates;

sealed record GitHubDesktopInstalledProof(bool ProductPresent,
  string InstalledVersion, bool TargetSatisfied, bool OperationActive,
  bool OldApplicationActive, bool Staged);
