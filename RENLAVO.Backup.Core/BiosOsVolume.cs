/*
 * Finds the WMI encryptable-volume object for the Windows system drive, then reads, suspends and
 * resumes its BitLocker key protectors through late-bound COM calls. Open must run first, because
 * every other method works on the object it stores. Status turns the volume's protection and
 * conversion results into a state and a flag. SuspendOnce and Resume each change the protectors
 * and then call Status again to confirm the result, throwing IOException if it cannot be
 * confirmed.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace RENLAVO.Backup.Core;

internal sealed class BiosOsVolume
{
    /// <summary>
    /// The one WMI object matched in Open, which every method calls through dynamic.
    /// </summary>
    private readonly object volume;

    private BiosOsVolume(object volume) => this.volume = volume;

    internal static BiosOsVolume Open()
    {
        // A root such as "C:\" becomes "C:" here, and only that letter-colon form is let into the
        // query below.
        var system = Path.GetPathRoot(Environment.SystemDirectory)!.TrimEnd('\\');
        if (system.Length != 2 || !char.IsAsciiLetter(system[0]) || system[1] != ':')
        {
            throw new IOException("Unknown Windows system volume.");
        }
        var locator = Activator.CreateInstance(Type.GetTypeFromProgID("WbemScripting.SWbemLocator", true)!)!;
        dynamic locatorDynamic = locator;
        dynamic services = locatorDynamic.ConnectServer(".", @"root\CIMV2\Security\MicrosoftVolumeEncryption");
        services.Security_.AuthenticationLevel = 6;
        var items = (System.Collections.IEnumerable)services.ExecQuery("SELECT * FROM Win32_EncryptableVolume WHERE DriveLetter='" + system + "'");
        // Single throws if the query matches no volume or more than one.
        return new BiosOsVolume(items.Cast<object>().Single());
    }

    internal (BiosProtectionState State, bool OneBoot) Status()
    {
        dynamic status = volume;
        var protection = status.ExecMethod_("GetProtectionStatus");
        if ((uint)protection.ReturnValue != 0)
        {
            return (BiosProtectionState.Unknown, false);
        }
        // The flag is true only when protection status is 1; any other nonzero status or failing
        // call gives Unknown with false.
        if ((uint)protection.ProtectionStatus == 1)
        {
            return (BiosProtectionState.On, true);
        }
        if ((uint)protection.ProtectionStatus != 0)
        {
            return (BiosProtectionState.Unknown, false);
        }
        // Only reached when protection is 0, so a conversion status of 1 here yields (On, false),
        // the pair SuspendOnce accepts as suspended.
        var request = status.Methods_.Item("GetConversionStatus").InParameters.SpawnInstance_();
        request.Properties_.Item("PrecisionFactor").Value = 0U;
        var actual = status.ExecMethod_("GetConversionStatus", request);
        if ((uint)actual.ReturnValue != 0)
        {
            return (BiosProtectionState.Unknown, false);
        }
        return (uint)actual.ConversionStatus switch
        {
            0 => (BiosProtectionState.Off, false),
            1 => (BiosProtectionState.On, false),
            _ => (BiosProtectionState.Unknown, false),
        };
    }

    internal void SuspendOnce()
    {
        dynamic status = volume;
        var request = status.Methods_.Item("DisableKeyProtectors").InParameters.SpawnInstance_();
        request.Properties_.Item("DisableCount").Value = 1U;
        var result = status.ExecMethod_("DisableKeyProtectors", request);
        if ((uint)result.ReturnValue == 0)
        {
            // Success needs both a zero return code and a fresh status of (On, false).
            var actual = Status();
            if (actual.State == BiosProtectionState.On && !actual.OneBoot)
            {
                return;
            }
        }
        throw new IOException("One-boot suspension could not be verified.");
    }

    internal void Resume()
    {
        // A true flag means protection is already reported on, so there is nothing to enable.
        if (Status().OneBoot)
        {
            return;
        }
        dynamic status = volume;
        var result = status.ExecMethod_("EnableKeyProtectors");
        if ((uint)result.ReturnValue != 0 || !Status().OneBoot)
        {
            throw new IOException("BitLocker resumption could not be verified.");
        }
    }
}
