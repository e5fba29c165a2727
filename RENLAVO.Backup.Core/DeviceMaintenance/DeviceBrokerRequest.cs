/*
 * An immutable request record for the device broker. Every property is init-only. Unset string
 * fields hold empty strings rather than null, Format and PackageSource start with non-empty
 * defaults, and UpdateRevision starts at zero.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RENLAVO.Backup.DeviceMaintenance;

public sealed record DeviceBrokerRequest
{
    public string Format { get; init; } = DeviceBrokerProtocol.RequestFormat;
    public DeviceBrokerOperation Operation { get; init; }
    public DeviceBrokerKind Kind { get; init; }
    public string TransactionId { get; init; } = "";
    public string CandidateId { get; init; } = "";
    public string Domain { get; init; } = "";
    public string TargetVersion { get; init; } = "";
    public string PackageId { get; init; } = "";
    public string PackageSource { get; init; } = "winget";
    public string UpdateId { get; init; } = "";
    public int UpdateRevision { get; init; }
    public string HardwareId { get; init; } = "";
}
