namespace RENLAVO.Backup.Core;

/// <summary>
/// Records the completion reason for one backup attempt.
/// </summary>
public enum BackupAttemptOutcome { Success, Failed, Cancelled, Deferred }
