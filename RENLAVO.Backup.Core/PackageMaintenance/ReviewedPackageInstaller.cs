/*
 * Names the four installer types counted as reviewed package installers.
 */
namespace RENLAVO.Backup.PackageMaintenance;

public enum ReviewedPackageInstaller { WindowsMsi, InnoSetup, VisualStudioServicing, GitHubDesktopUpdater }
