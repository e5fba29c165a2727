/*
 * Records of an installed PowerShell and of a servicing offer for that installation.
 */
namespace RENLAVO.Backup.PackageUpdates;

internal sealed record PowerShellInstallation(string Version, string ProductCode, string Directory);
internal sealed record PowerShellServicingOffer(string TargetVersion, string Url, string Sha256, PowerShellInstallation Installed);
