/*
 * Defines the contract between a maintenance client and the broker over a named pipe: the response
 * record, fixed names and paths, checks on requests and responses, length-prefixed JSON framing,
 * and resolution of per-transaction job folders. For a readiness check, the client builds a
 * request with CreateProbe and sends it with WriteMessageAsync. The broker reads it with
 * ReadMessageAsync and answers with CreateProbeResponse, which validates the request first. The
 * client accepts the answer only when IsReadyProbeResponse holds. Every check reports failure by
 * throwing InvalidDataException or IOException rather than returning false, so callers must treat
 * any exception as rejection.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace RENLAVO.Backup.DeviceMaintenance;

/// <summary>
/// The defaults make an unfilled response look like a blocked result with the product present, not
/// a ready one. A probe answer must therefore set State and ProductPresent explicitly.
/// </summary>
public sealed record DeviceBrokerResponse
{
    public string Format { get; init; } = DeviceBrokerProtocol.ResponseFormat;
    public string TransactionId { get; init; } = "";
    public string CandidateId { get; init; } = "";
    public string State { get; init; } = "Blocked";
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
    /// <summary>
    /// When null, the property is left out of the JSON entirely. The response Validate allows a
    /// value only when answering a probe.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ExecutorVersion { get; init; }
}

// Shared identifiers and strict IPC limits.
public static class DeviceBrokerProtocol
{
    public const string RequestFormat = "dd-backup-maintenance-request-1";
    public const string ResponseFormat = "dd-backup-maintenance-response-1";
    public const string SetupFailureFormat = "dd-backup-maintenance-setup-failure-1";
    public const string TaskFolder = @"\Ixrerex Design";
    public const string TaskName = "RENLAVO Backup Maintenance";
    public const string RegistryPath = @"SOFTWARE\Ixrerex Design\RENLAVO Backup Maintenance";
    public const string ProgramSubdirectory = @"Ixrerex Design\RENLAVO Backup Maintenance";
    public const string BrokerFileName = "RENLAVO Backup Device Broker.exe";
    public const string PackageWorkerFileName = "RENLAVO Backup Package Updates.exe";
    public static readonly Version RuntimeExecutorVersion = typeof(DeviceBrokerProtocol).Assembly
        .GetName().Version ?? new(0, 0, 0, 0);
    /// <summary>
    /// The value is 64 lowercase hex characters, so it satisfies the candidate pattern in the
    /// request Validate. Probe requests must carry exactly this value.
    /// </summary>
    public static readonly string ProbeCandidateId = Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes("RENLAVO Backup maintenance readiness probe v1"))).ToLowerInvariant();
    // Never authorize a lower monotonic build.
    public static Version RequiredExecutorVersion => new(1, 9, 0, 0);
    public const string RequestFileName = "request.json";
    public const string PreparedFileName = "prepared.json";
    public const string ResultFileName = "result.json";
    /// <summary>
    /// The limit covers only the JSON body, not the 4-byte length prefix.
    /// </summary>
    public const int MaximumMessageBytes = 64 * 1024;
    public const string ProbeEvidence =
        "The authenticated protected maintenance executor is ready. No inventory, download or installation was requested.";
    /// <summary>
    /// Property names are matched case-sensitively, and unknown members are rejected. As a result,
    /// a misspelled or extra field fails deserialization instead of being silently dropped.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = false,
        WriteIndented = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 12,
    };
    public static string ProgramDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), ProgramSubdirectory);
    public static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        ProgramSubdirectory);
    /// <summary>
    /// The sid is appended as given, with no checking here.
    /// </summary>
    public static string PipeName(string sid) => "DDBackup-Maintenance-" + sid;
    /// <summary>
    /// Accepts exactly 32 lowercase hex characters, which is the Guid "N" form that CreateProbe
    /// produces. \z rejects a trailing newline, and null becomes "" and fails.
    /// </summary>
    public static bool Transaction(string? value) =>
        Regex.IsMatch(value ?? "", @"\A[a-f0-9]{32}\z", RegexOptions.CultureInvariant);
    public static DeviceBrokerRequest CreateProbe() => new()
    {
        Operation = DeviceBrokerOperation.Probe,
        TransactionId = Guid.NewGuid().ToString("N"),
        CandidateId = ProbeCandidateId,
    };
    /// <summary>
    /// The response leaves every capability flag false and every text field except Evidence empty,
    /// which is the exact shape IsReadyProbeResponse demands.
    /// </summary>
    public static DeviceBrokerResponse CreateProbeResponse(DeviceBrokerRequest request)
    {
        Validate(request);
        if (request.Operation != DeviceBrokerOperation.Probe)
            throw new InvalidDataException("A readiness response requires a readiness request.");
        return new()
        {
            TransactionId = request.TransactionId,
            CandidateId = request.CandidateId,
            State = "Ready",
            ProductPresent = false,
            Evidence = ProbeEvidence,
            ExecutorVersion = RuntimeExecutorVersion.ToString(4),
        };
    }
    public static bool IsCompatibleExecutorVersion(string? value, Version? minimum = null)
    {
        return value is { Length: > 0 and <= 64 }
            && Version.TryParse(value, out Version? version)
            && version.Revision >= 0
            // Canonical dotted-quad versions only; reject 1.9 normalization.
            && version.ToString(4) == value
            && version >= (minimum ?? RequiredExecutorVersion);
    }
    public static bool IsCompatibleExecutorClosure(
        Version? broker, Version? worker,
        DeviceBrokerOperation operation = DeviceBrokerOperation.Probe)
    {
        var minimum = operation == DeviceBrokerOperation.Status
            ? new Version(1, 8, 13, 0) : RequiredExecutorVersion;
        return broker != null && worker != null && broker >= minimum && worker == broker;
    }
    /// <summary>
    /// Malformed input throws from Validate before any flag is read. After that, any response that
    /// claims work was done, reports a version or plan, or carries an error code is not treated as
    /// ready.
    /// </summary>
    public static bool IsReadyProbeResponse(DeviceBrokerResponse? response, DeviceBrokerRequest request)
    {
        Validate(request);
        Validate(response!, request);
        return request.Operation == DeviceBrokerOperation.Probe
            && response!.State == "Ready"
            && response.Evidence == ProbeEvidence
            && IsCompatibleExecutorVersion(response.ExecutorVersion)
            && !response.SignatureVerified && !response.ApplicabilityVerified
            && !response.Silent && !response.NoForcedRestart
            && !response.NoApplicationTermination && !response.NoElevationPrompt
            && !response.DurableHandoff && !response.InventoryComplete && !response.ProductPresent
            && !response.TargetSatisfied && !response.TransactionVerified
            && response.InstalledVersion.Length == 0 && response.PlanFingerprint.Length == 0
            && response.BlockedReason.Length == 0 && response.ErrorCode == 0;
    }
    /// <summary>
    /// Runs shared identity checks first, then one branch for probes, one for packages, and one for
    /// all other kinds.
    /// </summary>
    public static void Validate(DeviceBrokerRequest r)
    {
        // A null value fails, so every optional text field must be present, even as "".
        static bool Text(string? value, int limit) => value is not null && value.Length <= limit
            && !value.Any(char.IsControl);
        if (r.Format != RequestFormat || !Enum.IsDefined(r.Operation)
            || !Enum.IsDefined(r.Kind) || !Transaction(r.TransactionId)
            || !Regex.IsMatch(r.CandidateId ?? "", @"\A[a-f0-9]{64}\z")
            || !Text(r.TargetVersion, 128) || !Text(r.UpdateId, 64)
            || !Text(r.HardwareId, 512) || !Text(r.PackageId, 160) || !Text(r.PackageSource, 32))
            throw new InvalidDataException("The maintenance request identity is invalid.");
        // A probe must carry no update scope at all. Even so, PackageSource must still be "winget"
        // and Domain must be "".
        if (r.Operation == DeviceBrokerOperation.Probe)
        {
            if (r.Kind != DeviceBrokerKind.None || r.CandidateId != ProbeCandidateId
                || r.Domain != "" || r.TargetVersion.Length != 0 || r.UpdateId.Length != 0
                || r.UpdateRevision != 0 || r.HardwareId.Length != 0 || r.PackageId.Length != 0
                || r.PackageSource != "winget")
                throw new InvalidDataException("The readiness probe cannot contain an update scope or command.");
            return;
        }
        // Every non-probe request must name a target version.
        if (r.TargetVersion.Length == 0)
            throw new InvalidDataException("The maintenance update target is missing.");
        // The package id must start with a letter or digit and is at most 160 characters long.
        if (r.Kind == DeviceBrokerKind.Package)
        {
            if (r.Domain != "Applications" || r.PackageSource != "winget"
                || !Regex.IsMatch(r.PackageId ?? "", @"\A[A-Za-z0-9][A-Za-z0-9._+-]{0,159}\z")
                || r.UpdateId.Length > 0 || r.HardwareId.Length > 0)
                throw new InvalidDataException("The package request is outside its fixed adapter scope.");
            return;
        }
        // Any kind other than Package reaches these checks. UpdateId must be a hyphenated,
        // non-empty GUID, and the revision must fall within 1 to 1,000,000.
        if (r.Domain is not ("Drivers" or "Firmware") || !Guid.TryParseExact(r.UpdateId, "D", out Guid updateId)
            || updateId == Guid.Empty || r.UpdateRevision is <= 0 or > 1_000_000
            || !Text(r.HardwareId, 512) || r.HardwareId.Length == 0 || r.PackageId.Length > 0)
            throw new InvalidDataException("The device request is outside its fixed adapter scope.");
    }
    /// <summary>
    /// The response must echo the request's transaction and candidate ids. Because the {Length:
    /// ...} patterns fail on null, each checked string must also be non-null.
    /// </summary>
    public static void Validate(DeviceBrokerResponse r, DeviceBrokerRequest request)
    {
        if (r.Format != ResponseFormat || r.TransactionId != request.TransactionId
            || r.CandidateId != request.CandidateId || r.State is not ("Ready" or "Running" or "Blocked" or "Succeeded" or "Cancelled" or "Failed" or "RestartRequired")
            || r.BlockedReason is not { Length: <= 2048 }
            || r.Evidence is not { Length: <= 4096 }
            || r.InstalledVersion is not { Length: <= 128 }
            || r.PlanFingerprint is not { Length: <= 128 }
            || r.ExecutorVersion is { Length: > 64 }
            || (request.Operation != DeviceBrokerOperation.Probe && r.ExecutorVersion is not null))
            throw new InvalidDataException("The maintenance response identity is invalid.");
    }
    // One pipe message: a little-endian 32-bit length, then that many bytes of UTF-8 JSON.
    public static async Task WriteMessageAsync<T>(Stream pipe, T message, CancellationToken token)
    {
        // The size is checked after serialization and before anything is written, so an oversized
        // message never reaches the pipe partially.
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        if (body.Length > MaximumMessageBytes) throw new InvalidDataException("The maintenance message exceeded its bounded size.");
        // The 4-byte header comes from BitConverter, which ReadMessageAsync reverses the same way.
        await pipe.WriteAsync(BitConverter.GetBytes(body.Length), token);
        await pipe.WriteAsync(body, token);
        await pipe.FlushAsync(token);
    }
    public static async Task<T> ReadMessageAsync<T>(Stream pipe, CancellationToken token)
    {
        byte[] header = new byte[4];
        // ReadExactlyAsync throws EndOfStreamException if the stream ends before 4 bytes arrive.
        await pipe.ReadExactlyAsync(header, token);
        int length = BitConverter.ToInt32(header);
        // The length is checked before the body is allocated. For example, a header of 70,000 or 0
        // is rejected without allocating a buffer.
        if (length is <= 0 or > MaximumMessageBytes) throw new InvalidDataException("The maintenance message exceeded its bounded size.");
        byte[] body = new byte[length];
        await pipe.ReadExactlyAsync(body, token);
        // A JSON body of literal null deserializes to null and is turned into an exception here.
        return JsonSerializer.Deserialize<T>(body, Json) ?? throw new InvalidDataException("The maintenance message is empty.");
    }
    /// <summary>
    /// Because the transaction must be 32 hex characters, it cannot contain separators or "..".
    /// </summary>
    public static string JobPath(string root, string transaction)
    {
        if (!Transaction(transaction)) throw new InvalidDataException("Invalid maintenance transaction.");
        var path = Path.GetFullPath(Path.Combine(root, transaction));
        // The trailing separator stops a sibling such as "Data2" from matching a root of "Data".
        // The comparison ignores case.
        if (!path.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Invalid maintenance job path.");
        NoReparseAncestors(path);
        return path;
    }
    /// <summary>
    /// Walks from the full path up to the volume root, skipping components that do not exist. It
    /// throws if any existing file or folder on the way is a reparse point.
    /// </summary>
    public static void NoReparseAncestors(string path)
    {
        for (DirectoryInfo? d = new(Path.GetFullPath(path)); d != null; d = d.Parent)
            if ((File.Exists(d.FullName) || Directory.Exists(d.FullName))
                && (File.GetAttributes(d.FullName) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Maintenance paths cannot contain links or junctions.");
    }
}
