/*
 * Defines two records that hold package-update data. PreparedPackage gathers identity, version,
 * file hash, publisher and installer details for a prepared package, with optional
 * product-specific servicing plans. InstallerProcessEvidence ties a transaction and candidate to
 * one installer process ID and its start time.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
namespace RENLAVO.Backup.PackageUpdates;

internal sealed record PreparedPackage
{ // Verification evidence must not change after it has been used to authorize a transaction.
    /// <summary>
    /// Each instance gets this fixed format tag unless an initializer sets another.
    /// </summary>
    public string Format { get; init; } = "dd-backup-protected-package-2";
    public string CandidateId { get; init; } = ""; public string TransactionId { get; init; } = "";
    public string PackageId { get; init; } = ""; public string TargetVersion { get; init; } = "";
    public string InstalledVersion { get; init; } = ""; public string FileName { get; init; } = "";
    public string Sha256 { get; init; } = ""; public string Publisher { get; init; } = "";
    /// <summary>
    /// Defaults to the moment the record is constructed.
    /// </summary>
    public string InstallerType { get; init; } = ""; public DateTimeOffset PreparedUtc { get; init; } = DateTimeOffset.UtcNow;
    public string InstalledScope { get; init; } = ""; public string InstallerArchitecture { get; init; } = "";
    /// <summary>
    /// Both plans stay null unless an initializer assigns them.
    /// </summary>
    public VisualStudioServicingPlan? VisualStudio { get; init; }
    public GitHubDesktopUpdatePlan? GitHubDesktop { get; init; }
    public bool PowerShellServicing { get; init; }
}
/// <summary>
/// As a positional record, instances with equal values compare equal.
/// </summary>
internal sealed record InstallerProcessEvidence(string TransactionId, string CandidateId, int ProcessId, DateTimeOffset StartUtc);
