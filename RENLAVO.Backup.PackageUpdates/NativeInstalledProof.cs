namespace RENLAVO.Backup.PackageUpdates;

/// <summary>
/// Post-operation evidence about the installed product.  The type contains no
/// caller-supplied success flag.
/// </summary>
internal sealed record NativeInstalledProof(
    bool InventoryComplete,
    bool ProductPresent,
    bool TargetSatisfied,
    string InstalledVersion,
    bool OperationActive,
    bool RestartRequired,
    string Evidence);
