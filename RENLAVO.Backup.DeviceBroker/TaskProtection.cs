/*
 * Supplies the registration flags, a missing-folder error test and the security descriptor for a
 * protected task. Validate rejects any SDDL descriptor whose owner is not Administrators or
 * SYSTEM, whose DACL is absent or unprotected, or that grants another SID rights within a fixed
 * mask.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace RENLAVO.Backup.DeviceBroker;

internal static class TaskProtection
{
    // TASK_CREATE_OR_UPDATE | TASK_DONT_ADD_PRINCIPAL_ACE | TASK_IGNORE_REGISTRATION_TRIGGERS
    public const int RegistrationFlags = 0x6 | 0x10 | 0x20;

    /// <summary>
    /// True only when the type matches and the HResult is the Win32 file-not-found or
    /// path-not-found code; the &amp;&amp; condition applies to all three types.
    /// </summary>
    public static bool IsMissingFolder(Exception error) =>
        error is FileNotFoundException or DirectoryNotFoundException or System.Runtime.InteropServices.COMException &&
        (error.HResult == unchecked((int)0x80070002) ||
            error.HResult == unchecked((int)0x80070003));

    /// <summary>
    /// Administrators own the descriptor, and the protected DACL grants full access to SYSTEM and
    /// Administrators and generic read and execute to the given SID.
    /// </summary>
    public static string Descriptor(string sid) =>
        $"O:BAG:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;GRGX;;;{sid})";

    public static void Validate(string sddl)
    {
        var security = new RawSecurityDescriptor(sddl);
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var localSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        SecurityIdentifier? owner = security.Owner;
        if (owner is null || (!administrators.Equals(owner) && !localSystem.Equals(owner)))
        {
            throw new UnauthorizedAccessException("The protected task has an unprivileged owner.");
        }
        if ((security.ControlFlags & ControlFlags.DiscretionaryAclProtected) == 0 ||
            security.DiscretionaryAcl is null)
        {
            throw new UnauthorizedAccessException("The protected task requires an explicit, protected access policy.");
        }
        foreach (GenericAce entry in security.DiscretionaryAcl)
        {
            if (entry is not QualifiedAce ace) { throw new UnauthorizedAccessException("The task has an unknown access-control entry."); }
            // Deny entries pass, as do allow entries for Administrators or SYSTEM; any other allow
            // entry fails if its mask shares a bit with 0x5FEDFF56.
            if (ace.AceQualifier == AceQualifier.AccessAllowed &&
                !administrators.Equals(ace.SecurityIdentifier) &&
                !localSystem.Equals(ace.SecurityIdentifier) &&
                (ace.AccessMask & 0x5FEDFF56) != 0)
            {
                throw new UnauthorizedAccessException("The protected task permits unprivileged modification.");
            }
        }
    }
}
