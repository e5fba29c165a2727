using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RENLAVO.Backup.Core;

/// <summary>
/// Binds a manufacturer package to the exact BIOS observed during preparation so a later
/// installer can distinguish an in-progress update from stale or downgraded media.
/// </summary>
public sealed record BiosInstructionReceipt(
    MaintenanceBiosPackage Package,
    string InstalledVersion,
    byte PrintedGuideLanguages = 0,
    byte EmailedGuideLanguages = 0)
{
    public bool InstructionsPrintedFor(string language) =>
        (PrintedGuideLanguages & BiosUpdateAttempt.LanguageBit(language)) != 0;

    public bool InstructionsEmailedFor(string language) =>
        (EmailedGuideLanguages & BiosUpdateAttempt.LanguageBit(language)) != 0;

    internal void Validate()
    {
        MaintenanceBiosDownloads.Validate(Package);
        // Rejects any receipt whose installed version sorts ordinally at or above the package
        // version. Masks above 7 are also rejected, which leaves only the three lowest bits
        // usable.
        if (!BiosHardwareSnapshot.IsVersion(InstalledVersion) ||
            string.CompareOrdinal(InstalledVersion, Package.Version) >= 0 ||
            PrintedGuideLanguages > 7 ||
            EmailedGuideLanguages > 7)
        {
            throw new InvalidDataException("The saved BIOS instruction receipt is invalid.");
        }
    }
}
