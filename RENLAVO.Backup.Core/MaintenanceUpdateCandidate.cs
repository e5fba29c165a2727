/*
 * Describes one available update for a product and gives it a stable identity derived from its
 * domain, product key and target version.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace RENLAVO.Backup.Core;

public sealed record MaintenanceUpdateCandidate
{
    public string Id { get; init; } = "";
    public MaintenanceUpdateDomain Domain { get; init; }
    public string ProductKey { get; init; } = "";
    public string Title { get; init; } = "";
    public string Vendor { get; init; } = "";
    public string InstalledVersion { get; init; } = "";
    public string TargetVersion { get; init; } = "";
    public string SourceUri { get; init; } = "";
    public string AdapterId { get; init; } = "";
    /// <summary>
    /// Defaults to the moment the record is created unless it is set explicitly.
    /// </summary>
    public DateTimeOffset ObservedUtc { get; init; } = DateTimeOffset.UtcNow;
    public MaintenanceUpdateImportance Importance { get; init; }
    public string ImportanceEvidence { get; init; } = "";
    public MaintenanceUpdateCapability Capability { get; init; }
    public string BlockedReason { get; init; } =
        "No verified unattended update adapter is available for this product.";
    public MaintenanceUpdateResolution Resolution { get; init; }
    public string ResolutionLabel { get; init; } = "";
    public string ResolutionUri { get; init; } = "";
    public string Detail { get; init; } = "";

    /// <summary>
    /// Computed from Capability and left out of JSON, so it cannot drift from the stored
    /// capability.
    /// </summary>
    [JsonIgnore]
    public bool CanInstallSilently =>
        Capability == MaintenanceUpdateCapability.Silent;

    /// <summary>
    /// Joins the domain name, the upper-cased product key and the target version with newlines,
    /// then hashes them with SHA-256 into 64 lowercase hex characters. Product keys that differ
    /// only in case therefore share an identity, but target versions that differ in case do not.
    /// </summary>
    public static string Identity(
        MaintenanceUpdateDomain domain, string productKey, string targetVersion) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{domain}\n{productKey.ToUpperInvariant()}\n{targetVersion}"))).ToLowerInvariant();
}
