/*
 * Reads the signer certificate from a file's Authenticode signature and takes its subject's simple
 * name. The file is rejected unless the package's reviewed recipe accepts that name. The file and
 * that name then also go to TrustedPublisher.Verify, and the accepted name is returned.
 */
using System.Security.Cryptography.X509Certificates;
using RENLAVO.Backup.PackageMaintenance;
using RENLAVO.Backup.Security;

namespace RENLAVO.Backup.PackageUpdates;

// Authenticode check of an installer or executable against its recipe's reviewed publishers.
internal static class PackageInstallerTrust
{
    internal static string Verify(string path, string packageId)
    {
        ReviewedPackageRecipe recipe = PackageUpdateRecipes.Find(packageId)
            ?? throw new IOException("No reviewed publisher exists for this package.");
        using X509Certificate signer = X509Certificate.CreateFromSignedFile(path);
        using X509Certificate2 certificate = X509CertificateLoader.LoadCertificate(signer.GetRawCertData());
        // false selects the subject's name, not the issuer's.
        string publisher = certificate.GetNameInfo(X509NameType.SimpleName, false);
        if (!recipe.AcceptsPublisher(publisher))
            throw new IOException("The installer is not signed by the package's reviewed publisher.");
        TrustedPublisher.Verify(path, publisher);
        return publisher;
    }
}
