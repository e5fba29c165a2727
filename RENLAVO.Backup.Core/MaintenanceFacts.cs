/*
 * Decides whether a free-text error message signals an integrity failure by checking it for any of
 * a fixed set of phrases, ignoring case.
 */
namespace RENLAVO.Backup.Core;

/// <summary>Recognises error messages that indicate an integrity failure.</summary>
internal static class MaintenanceFacts
{
    private static readonly string[] IntegrityMarkers =
    [
        "hash mismatch",
        "hash does not match",
        "data corruption",
        "corrupted blob",
        "ciphertext verification failed",
        "invalid data returned"
    ];

    internal static bool IsIntegrityFailure(string message)
    {
        // The check is a substring match, so "Upload failed: Hash Mismatch on chunk" counts.
        return IntegrityMarkers.Any(pattern => message.Contains(pattern, StringComparison.OrdinalIgnoreCase));
    }
}
