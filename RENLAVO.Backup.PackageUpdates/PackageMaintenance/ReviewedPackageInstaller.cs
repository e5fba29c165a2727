/*
 * Declares a four-member enum of installer types; the type carries no logic itself.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RENLAVO.Backup.PackageMaintenance
{
    public enum ReviewedPackageInstaller
    {
        WindowsMsi,
        InnoSetup,
        VisualStudioServicing,
        GitHubDesktopUpdater
    }

}
