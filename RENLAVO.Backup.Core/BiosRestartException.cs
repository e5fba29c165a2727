/*
 * IOException for a failed BIOS restart, flagging whether manual setup can still be tried.
 */
namespace RENLAVO.Backup.Core;

public sealed class BiosRestartException : IOException
{
    public BiosRestartException(string message, bool canTryManualSetup = false) : base(message)
        => CanTryManualSetup = canTryManualSetup;

    public bool CanTryManualSetup { get; }
}
