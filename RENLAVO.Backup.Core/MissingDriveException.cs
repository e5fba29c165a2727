namespace RENLAVO.Backup.Core;

/// <summary>The drive holding a job's source or destination is not connected.</summary>
public sealed class MissingDriveException(string message) : IOException(message);
