/*
 * Immutable records describing an update plan (versions, updater and package hashes, package size
 * and location) and a release identified by a SHA-1 and a byte count.
 */
namespace RENLAVO.Backup.PackageUpdates;

sealed record GitHubDesktopUpdatePlan
{
   public string Format { get; init; }="dd-backup-github-desktop-native-1";
   /// <summary>
   /// When an initializer omits them, the string properties default to empty rather than null, and
   /// PackageBytes defaults to zero.
   /// </summary>
   public string InstalledVersion { get; init; }="";
   public string TargetVersion { get; init; }="";
   public string UpdaterSha256 { get; init; }="";
   public string PackageSha1 { get; init; }="";
   public string PackageSha256 { get; init; }="";
   public long PackageBytes { get; init; }
   public string PackageUri { get; init; }="";
}

sealed record GitHubDesktopRelease(string Sha1, long Bytes);
