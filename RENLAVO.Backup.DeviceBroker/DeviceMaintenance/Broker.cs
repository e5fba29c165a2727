/*
 * Lists the broker's request operations and the two target kinds it handles.
 */
using System.Text.Json;
using RENLAVO.Backup.Core;
namespace RENLAVO.Backup.DeviceMaintenance;
public enum DeviceBrokerOperation
{
	Prepare,
	Commit,
	Status,
	CancelPreparation,
	Probe
}
public enum DeviceBrokerKind
{
	WindowsDevice,
	Package
}
