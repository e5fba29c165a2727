using System.Security.Cryptography;
using System.Text;

namespace RENLAVO.Backup.Core;

/// <summary>Keeps passwords and tokens in the settings file encrypted for the current Windows user (DPAPI).
/// Without Windows there is no DPAPI: the secret is only encoded, and the settings file's own permissions protect it.</summary>
public static class SecretProtection
{
    /// <summary>
    /// Changing these bytes makes every secret protected earlier unreadable, because Unprotect must
    /// pass the same entropy.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RENLAVO Backup");

    public static string Protect(string secret)
    {
        var bytes = Encoding.UTF8.GetBytes(secret);
        return Convert.ToBase64String(OperatingSystem.IsWindows() ? ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser) : bytes);
    }

    /// <summary>
    /// Expects Base64 from Protect; a value protected on Windows cannot be read on another OS, and
    /// the reverse also fails.
    /// </summary>
    public static string Unprotect(string protectedSecret)
    {
        var bytes = Convert.FromBase64String(protectedSecret);
        return Encoding.UTF8.GetString(OperatingSystem.IsWindows() ? ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.CurrentUser) : bytes);
    }
}
