/*
 * Bundles a health color, status text and the installed, published and newer feature build
 * strings.
 */
namespace RENLAVO.Backup.Core;

public sealed record MaintenanceOsCondition(
  MaintenanceHealthColor Color,
  string Status,
  string Detail,
  string InstalledBuild,
  string PublishedBuild,
  string NewerFeatureVersion);
