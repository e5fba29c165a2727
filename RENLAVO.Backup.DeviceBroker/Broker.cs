/*
 * Declares the checks and steps a firmware restart relies on, plus COM interop contracts for
 * starting a download and receiving callbacks. The restart side covers board and power readiness,
 * a protection query that also reports whether the current boot uses the controller, and arming,
 * suspending or restoring protection before a restart request returns an integer code.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;
using RENLAVO.Backup.Core;
namespace RENLAVO.Backup.DeviceBroker;
internal interface IBiosRestartOperations
{
	bool BoardMatches { get; }
	bool PowerReady { get; }
	(BiosProtectionState State, bool CurrentBootUsesController) Protection();
	void ArmRecovery();
	void SuspendOnce();
	void RestoreProtection();
	int RequestRestart(bool firmwareSetup);
}
/// <summary>
/// Calls go through IDispatch, so the DispId on BeginDownload selects the member invoked, not its
/// position in the interface.
/// </summary>
[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("68F1C6F9-7ECC-4666-A464-247FE12496C3")]
internal interface IUpdateDownloader
{
	[DispId(1610743813)]
	[return: MarshalAs(UnmanagedType.Interface)]
	object BeginDownload([MarshalAs(UnmanagedType.IUnknown)] object onProgressChanged, [MarshalAs(UnmanagedType.IUnknown)] object onCompleted, [MarshalAs(UnmanagedType.Struct)] object state);
}
[Guid("77254866-9F5B-4C8E-B9E2-C77A8530D64B"), ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDownloadCompletedCallback
{
	/// <summary>
	/// PreserveSig hands Invoke's int straight to the COM caller as an HRESULT instead of turning
	/// failures into exceptions.
	/// </summary>
	[PreserveSig]
	int Invoke([MarshalAs(UnmanagedType.Interface)] object job, [MarshalAs(UnmanagedType.Interface)] object args);
}
[Guid("8C3F1CDD-6173-4591-AEBD-A56A53CA77C1"), ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDownloadProgressChangedCallback
{
	[PreserveSig]
	int Invoke([MarshalAs(UnmanagedType.Interface)] object job, [MarshalAs(UnmanagedType.Interface)] object args);
}
[Guid("88AEE058-D4B0-4725-A2F1-814A67AE964C"), ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface ISearchCompletedCallback
{
	[PreserveSig]
	int Invoke([MarshalAs(UnmanagedType.Interface)] object job, [MarshalAs(UnmanagedType.Interface)] object args);
}
