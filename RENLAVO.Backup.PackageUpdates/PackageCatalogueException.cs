/*
 * Reports a failed WinGet operation as an IOException, keeping a status string and the inner
 * exception's failure code.
 */
namespace RENLAVO.Backup.PackageUpdates;

/// <summary>Carries an official WinGet status without storing package names or paths.</summary>
internal sealed class PackageCatalogueException : IOException
{
    internal string ResultStatus { get; }

    internal PackageCatalogueException(string operation, string status, Exception? extended)
        : base("The official WinGet " + operation +
               " did not complete without interaction.", extended)
    {
        // Statuses longer than 96 characters keep only their first 96.
        ResultStatus = status.Length <= 96 ? status : status[..96];
        // Only a negative (failure) HResult from the inner exception replaces the default.
        if (extended is not null && extended.HResult < 0)
        {
            this.HResult = extended.HResult;
        }
    }
}
