/*
 * Declares enums for the two broker kinds and five broker operations; no behaviour lives here.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RENLAVO.Backup.DeviceMaintenance
{
    public enum DeviceBrokerKind
    {
        WindowsDevice,
        Package
    }

    public enum DeviceBrokerOperation
    {
        Prepare,
        Commit,
        Status,
        CancelPreparation,
        Probe
    }

}
