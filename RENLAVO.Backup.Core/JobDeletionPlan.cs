namespace RENLAVO.Backup.Core;

/// <summary>Preflight confirmation details for one destructive job deletion.</summary>
/// <param name="Token">Token identifying the prepared deletion.</param>
/// <param name="JobName">Job being deleted.</param>
/// <param name="Destination">Target directory containing the selected data.</param>
/// <param name="DeleteBackupData">Whether the prepared delete may remove target data.</param>
public sealed record JobDeletionPlan(string Token, string JobName, string Destination, bool DeleteBackupData);
