/*
 * Holds a saved BIOS update attempt that checks its own consistency, a snapshot of the running
 * board's firmware identity, and the platform interface for reading hardware and handling USB
 * drives. Guide delivery is stored as a per-language bit mask in a byte, which the JSON-ignored
 * properties read for the current language. The platform interface supplies default bodies for USB
 * choices and formatting, so an implementation needs only hardware reads, drive listing and volume
 * roots.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace RENLAVO.Backup.Core;

public sealed record BiosUpdateAttempt
{
    public required Guid Id { get; init; }
    public required MaintenanceBiosPackage Package { get; init; }
    public required string PreviousVersion { get; init; }
    public required string UsbVolumeId { get; init; }
    public required string CapsuleSha256 { get; init; }
    public required string BootId { get; init; }
    public required BiosUpdateStatus Status { get; init; }
    public static string CapsuleNameFor(MaintenanceBiosPackage package) => BiosUsbPreparation.CapsuleName(package);
    public string CapsuleName => CapsuleNameFor(Package);
    public string ObservedVersion { get; init; } = "";
    public string ObservedMeVersion { get; init; } = "";
    public byte PrintedGuideLanguages { get; init; }
    public byte EmailedGuideLanguages { get; init; }
    public bool RestartAccepted { get; init; }
    public string UsbIdentityHash { get; init; } = "";
    [System.Text.Json.Serialization.JsonIgnore]
    public bool InstructionsPrinted => InstructionsPrintedFor(L.Language);
    [System.Text.Json.Serialization.JsonIgnore]
    public bool InstructionsEmailed => InstructionsEmailedFor(L.Language);
    public bool InstructionsPrintedFor(string language) => (PrintedGuideLanguages & LanguageBit(language)) != 0;
    public bool InstructionsEmailedFor(string language) => (EmailedGuideLanguages & LanguageBit(language)) != 0;
    /// <summary>
    /// Each language gets its own bit, so all three together make 7; printed in en and ru gives 1|4
    /// = 5. An unknown language throws instead of reading as not delivered.
    /// </summary>
    internal static byte LanguageBit(string language) => language switch
    {
        "en" => 1,
        "pl" => 2,
        "ru" => 4,
        _ => throw new ArgumentException("Unknown BIOS instruction language.")
    };
    internal void Validate()
    {
        MaintenanceBiosDownloads.Validate(Package);
        // Both versions are four ASCII digits, so ordinal order matches numeric order: "3602"
        // before "3801" passes, an equal or older target fails. Installed needs the observed
        // version to equal the package version. NotInstalled needs a non-empty observed version
        // that differs from it. A restart may be accepted only while awaiting restart or once
        // installed. The USB identity hash is either empty or 64 lowercase hex digits.
        if (Id == Guid.Empty || !Enum.IsDefined(Status) || !BiosUsbDrive.ValidVolume(UsbVolumeId) ||
            !BiosHardwareSnapshot.IsVersion(PreviousVersion) ||
            string.CompareOrdinal(PreviousVersion, Package.Version) >= 0 ||
            !Guid.TryParseExact(BootId, "D", out var bootId) || bootId == Guid.Empty ||
            CapsuleSha256 == null || !System.Text.RegularExpressions.Regex.IsMatch(
                CapsuleSha256, @"\A[0-9a-f]{64}\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant) ||
            ObservedVersion == null || ObservedMeVersion == null ||
            ObservedMeVersion.Length > 64 ||
            PrintedGuideLanguages > 7 || EmailedGuideLanguages > 7 ||
            RestartAccepted && Status is not (BiosUpdateStatus.AwaitingRestart or BiosUpdateStatus.Installed) ||
            UsbIdentityHash == null ||
            UsbIdentityHash.Length is not (0 or 64) ||
            UsbIdentityHash.Length == 64 && !System.Text.RegularExpressions.Regex.IsMatch(
                UsbIdentityHash, @"\A[0-9a-f]{64}\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant) ||
            ObservedVersion.Length != 0 && !BiosHardwareSnapshot.IsVersion(ObservedVersion) ||
            Status == BiosUpdateStatus.Installed && ObservedVersion != Package.Version ||
            Status == BiosUpdateStatus.NotInstalled && (ObservedVersion.Length == 0 || ObservedVersion == Package.Version))
            throw new InvalidDataException("The saved BIOS update attempt is invalid.");
    }
}

public sealed record BiosHardwareSnapshot(
    string Manufacturer,
    string BoardModel,
    string Version,
    string MeVersion,
    string BootId)
{
    public string ReleaseDate { get; init; } = "";
    /// <summary>
    /// A null, a value of any other length, or any non-digit gives false.
    /// </summary>
    internal static bool IsVersion(string? value) =>
        value?.Length == 4 && value.All(char.IsAsciiDigit);

    public bool MatchesBoard(MaintenanceBiosPackage package)
    {
        var vendor = Normalize(Manufacturer);
        // Both known spellings of the vendor pass after normalizing. The board must also report a
        // valid four-digit version to count as a match.
        return (vendor is "ASUS" or "ASUSTEKCOMPUTERINC") &&
            Normalize(BoardModel) == Normalize(package.Board) &&
            IsVersion(Version);
    }
    /// <summary>
    /// Keeps only ASCII letters and digits, in upper case, so "ASUSTeK Computer Inc." becomes
    /// "ASUSTEKCOMPUTERINC"; null gives "".
    /// </summary>
    internal static string Normalize(string? value) =>
        new((value ?? "").Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
}

public interface IBiosUpdatePlatform
{
    Task<BiosHardwareSnapshot> ReadHardwareAsync(CancellationToken token);
    Task<IReadOnlyList<BiosUsbDrive>> ListUsbDrivesAsync(CancellationToken token);
    /// <summary>
    /// Wraps each listed drive as a choice, filling the other fields with fixed values instead of
    /// querying the drive.
    /// </summary>
    async Task<IReadOnlyList<BiosUsbChoice>> ListUsbChoicesAsync(CancellationToken token) =>
        (await ListUsbDrivesAsync(token)).Select(d => new BiosUsbChoice(
            d.Root, d.Label, "", "FAT32", "Healthy", "Healthy",
            1, d, [])).ToArray();
    /// <summary>
    /// The body throws at call time rather than returning a faulted task, so callers see the
    /// exception before any await.
    /// </summary>
    Task FormatUsbAsync(BiosUsbFormatTarget target) =>
        throw new NotSupportedException("USB formatting is unavailable.");
    string VolumeRoot(BiosUsbDrive selected);
}
