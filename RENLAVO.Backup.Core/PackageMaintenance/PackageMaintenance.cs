/*
 * Defines the JSON records exchanged for a package inventory: a request that lists known targets,
 * and a report that carries update descriptors, installed-package proofs and issue strings.
 * PackageUpdateProtocol holds the strict serializer options, the size limits and the validators.
 * The validators throw InvalidDataException at the first rule that fails. Report validation checks
 * the overall counts and uniqueness first, then each update, proof and issue. Each update's
 * SourceUri must equal the address recomputed from its own id and target version.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RENLAVO.Backup.PackageMaintenance;

public sealed record PackageInventoryRequest
{
    /// <summary>
    /// Validate(PackageInventoryRequest) rejects any value other than this exact, case-sensitive
    /// string.
    /// </summary>
    public string Format { get; init; } = "dd-backup-package-inventory-request-1";
    public List<PackageInventoryTarget> Known { get; init; } = [];
}

public sealed record PackageInventoryTarget
{
    public string CandidateId { get; init; } = "";
    public string PackageId { get; init; } = "";
    public string TargetVersion { get; init; } = "";
}

public sealed record PackageInventoryProof
{
    public string CandidateId { get; init; } = "";
    public string PackageId { get; init; } = "";
    public string TargetVersion { get; init; } = "";
    public bool InventoryComplete { get; init; }
    public bool ProductPresent { get; init; }
    public string InstalledVersion { get; init; } = "";
    public bool TargetSatisfied { get; init; }
}

public sealed record PackageUpdateDescriptor
{
    public string PackageId { get; init; } = "";
    public string Name { get; init; } = "";
    public string Publisher { get; init; } = "";
    public string InstalledVersion { get; init; } = "";
    public string TargetVersion { get; init; } = "";
    public string SourceUri { get; init; } = "";
    public string InstalledScope { get; init; } = "";
    public string InstallerType { get; init; } = "";
    public string InstallerElevationRequirement { get; init; } = "";
    public bool KnownSilentRecipe { get; init; }
    public string BlockedReason { get; init; } = "";
    public string Importance { get; init; } = "Unknown";
    public string ImportanceEvidence { get; init; } = "";
}

public sealed record PackageInventoryReport
{
    public string Format { get; init; } = "dd-backup-package-inventory-1";
    public bool Completed { get; init; }
    /// <summary>
    /// Property initializers are kept when the JSON leaves a property out, so a report without this
    /// field reads as limited.
    /// </summary>
    public bool Limited { get; init; } = true;
    /// <summary>
    /// Defaults to the moment of construction when the JSON omits the field.
    /// </summary>
    public DateTimeOffset CollectedUtc { get; init; } = DateTimeOffset.UtcNow;
    public int InstalledCount { get; init; }
    public int CorrelatedCount { get; init; }
    public int UncorrelatedCount { get; init; }
    public string Scope { get; init; } = "";
    public List<PackageUpdateDescriptor> Updates { get; init; } = [];
    public List<PackageInventoryProof> Verifications { get; init; } = [];
    public List<string> Issues { get; init; } = [];
}

public static class PackageUpdateProtocol
{
    public const int MaximumInputBytes = 262_144;
    public const int MaximumOutputBytes = 2_097_152;
    public const int MaximumPackages = 2_048;
    public const int MaximumUpdates = 512;

    /// <summary>
    /// Property names must match exactly, any JSON member with no matching property fails
    /// deserialization, and nesting deeper than 12 is rejected.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 12,
    };

    /// <summary>
    /// The id needs at least two dot-separated segments and must start with a letter or digit;
    /// "Git.Git" passes, while "Git" and ".Git" fail. Length is tested after the regex, up to 160.
    /// </summary>
    public static bool PackageId(string? id)
        => id is not null && Regex.IsMatch(id,
               @"\A[A-Za-z0-9][A-Za-z0-9_+-]*(?:\.[A-Za-z0-9_+-]+)+\z",
               RegexOptions.CultureInvariant) && id.Length <= 160;

    /// <summary>
    /// Accepts 1 to 128 characters with no control characters, no surrounding whitespace, not "."
    /// or "..", and none of / \ ? # :, so the value stays a single path segment when ManifestUri
    /// escapes it; " 1.0" fails on whitespace.
    /// </summary>
    public static bool Version(string? version)
        => version is not null && version.Length is > 0 and <= 128
           && !version.Any(char.IsControl) && version.Trim() == version
           && version is not "." and not ".." && version.IndexOfAny(['/', '\\', '?', '#', ':']) < 0;

    public static string ManifestUri(string id, string version)
    {
        // Guards direct callers; Validate(report) already checks both values before it reaches
        // this call.
        if (!PackageId(id) || !Version(version)) throw new InvalidDataException("Invalid package metadata identity.");
        // Lowercased first letter as a folder, then each escaped id segment, then the version:
        // "Git.Git" with "1.0" ends in "manifests/g/Git/Git/1.0".
        return "https://github.com/microsoft/winget-pkgs/tree/master/manifests/"
               + char.ToLowerInvariant(id[0]) + "/"
               + string.Join("/", id.Split('.').Select(Uri.EscapeDataString)) + "/"
               + Uri.EscapeDataString(version);
    }

    public static void Validate(PackageInventoryRequest request)
    {
        // A CandidateId must be exactly 64 lowercase hex characters; a null one is tested as ""
        // and fails.
        if (request.Format != "dd-backup-package-inventory-request-1" || request.Known is null
            || request.Known.Count > MaximumUpdates
            || request.Known.Any(t => t is null || !Regex.IsMatch(t.CandidateId ?? "", @"\A[a-f0-9]{64}\z", RegexOptions.CultureInvariant) || !PackageId(t.PackageId) || !Version(t.TargetVersion)))
            throw new InvalidDataException("Invalid package inventory request.");
    }

    public static void Validate(PackageInventoryReport report)
    {
        // Updates are unique by PackageId ignoring case, and Verifications are unique by exact
        // CandidateId. Null entries collapse to one distinct null, so two nulls fail here and a
        // single null is caught by the loops below.
        if (report.Format != "dd-backup-package-inventory-1" || report.Updates is null || report.Updates.Count > MaximumUpdates
            || report.Verifications is null || report.Verifications.Count > MaximumUpdates || report.Issues is null
            || report.Issues.Count > 16 || !Bounded(report.Scope, 4096)
            || report.InstalledCount is < 0 or > MaximumPackages || report.CorrelatedCount is < 0 || report.CorrelatedCount > report.InstalledCount
            || report.UncorrelatedCount is < 0 || report.UncorrelatedCount > report.InstalledCount
            || report.Updates.Select(u => u?.PackageId).Distinct(StringComparer.OrdinalIgnoreCase).Count() != report.Updates.Count
            || report.Verifications.Select(p => p?.CandidateId).Distinct(StringComparer.Ordinal).Count() != report.Verifications.Count)
            throw new InvalidDataException("Invalid package inventory response.");
        // The SourceUri comparison is exact and ordinal, and Importance must be one of six
        // case-sensitive names. Because PackageId and TargetVersion are tested earlier in the ||
        // chain, ManifestUri does not throw here.
        foreach (var u in report.Updates)
            if (u is null || !PackageId(u.PackageId) || !Bounded(u.Name, 200) || !Bounded(u.Publisher, 200)
                || !Version(u.TargetVersion) || !Bounded(u.InstalledVersion, 128)
                || u.SourceUri != ManifestUri(u.PackageId, u.TargetVersion) || !Bounded(u.InstalledScope, 40)
                || !Bounded(u.InstallerType, 40) || !Bounded(u.InstallerElevationRequirement, 40)
                || !Bounded(u.BlockedReason, MaximumPackages) || !Bounded(u.ImportanceEvidence, 1024)
                || u.Importance is not ("Unknown" or "Optional" or "Recommended" or "Important" or "Critical" or "Security"))
                throw new InvalidDataException("Invalid package update metadata.");
        // Only the identity and version strings are checked; the boolean flags accept either
        // value.
        foreach (var p in report.Verifications)
            if (p is null || !Regex.IsMatch(p.CandidateId ?? "", @"\A[a-f0-9]{64}\z", RegexOptions.CultureInvariant)
                || !PackageId(p.PackageId) || !Version(p.TargetVersion) || !Bounded(p.InstalledVersion, 128))
                throw new InvalidDataException("Invalid installed-package proof.");
        // Each issue may hold up to 512 characters; their number was already capped at 16 above.
        if (report.Issues.Any(s => !Bounded(s, 512)))
            throw new InvalidDataException("Invalid package inventory issue.");
    }

    /// <summary>
    /// Null fails and an empty string passes; length counts UTF-16 code units.
    /// </summary>
    internal static bool Bounded(string? value, int length) => value is not null && value.Length <= length && !value.Any(char.IsControl);
}
