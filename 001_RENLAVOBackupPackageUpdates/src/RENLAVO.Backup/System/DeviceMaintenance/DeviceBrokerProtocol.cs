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

public sealed record DeviceBrokerResponse
{
    public string Format { get; init; } = DeviceBrokerProtocol.ResponseFormat;
    public string TransactionId { get; init; } = "";
    public string CandidateId { get; init; } = "";
    public string State { get; init; } = DeviceBrokerState.Blocked;
    public bool SignatureVerified { get; init; }
    public bool ApplicabilityVerified { get; init; }
    public bool Silent { get; init; }
    public bool NoForcedRestart { get; init; }
    public bool NoApplicationTermination { get; init; }
    public bool NoElevationPrompt { get; init; }
    public bool DurableHandoff { get; init; }
    public bool InventoryComplete { get; init; }
    public bool ProductPresent { get; init; } = true;
    public bool TargetSatisfied { get; init; }
    public bool TransactionVerified { get; init; }
    public string InstalledVersion { get; init; } = "";
    public string PlanFingerprint { get; init; } = "";
    public string BlockedReason { get; init; } = "";
    public string Evidence { get; init; } = "";
    public int ErrorCode { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ExecutorVersion { get; init; }
}
