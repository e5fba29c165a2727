/*
 * Holds optional byte counts for total, used and free cloud storage.
 */
namespace RENLAVO.Backup.Core;

public sealed record CloudQuota(long? Total, long? Used, long? Free);
