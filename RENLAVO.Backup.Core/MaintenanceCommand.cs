/*
 * Declares the value sets and service contracts for maintenance work: request and update states,
 * action kinds, health and severity levels, and interfaces for running restic, Windows Update,
 * diagnostics, device brokers and package discovery. None of the enums gives explicit values, so
 * each starts at zero with its first member and counts up in declared order. Most operations are
 * asynchronous and take a CancellationToken, while inventory reading, startup inspection and
 * repair, telemetry and volume resolution are synchronous.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RENLAVO.Backup.DeviceMaintenance;
using RENLAVO.Backup.PackageMaintenance;

namespace RENLAVO.Backup.Core;

/// <summary>
/// The default value is Queued, so an unset request state reads as queued.
/// </summary>
public enum MaintenanceRequestState { Queued, Running, Succeeded, Failed, Cancelled, Deferred }
public enum MaintenanceActionKind { Assess, CheckRepository, FullVerification, TestRestore, CleanTemporaryFiles, RepairStartup, DiscoverWindowsUpdates, DiscoverVendorUpdates, DiscoverApplicationUpdates, Credentials, DetachedVerify, MetadataVerification, CleanExpiredState, RepairSavedStatus, VerifyLocalFull, VerifyRepository }
public enum MaintenanceBiosDownloadStatus { Pending, Downloading, Ready, Deferred, Failed, Cancelled }
public enum MaintenanceHealthColor { Gray, Green, Amber, Red }
public enum MaintenanceInstallerState { Unknown, NotStarted, Running, Succeeded, Failed, RestartRequired, RollbackRequired, RollbackSucceeded }
public enum MaintenanceJournalKind { Assessment, Queue, Started, Deferred, Completed, Failed, Cancelled, Policy, Approval, Discovery, Preparation, Health, Incident, Activity, Decision, Waiting, Integrity, Settings, Maintenance }
public enum MaintenanceMetricTrend { Unknown, Similar, Faster, Slower }
/// <summary>
/// None is declared last, so default(MaintenanceSeverity) is Info rather than None, and a field
/// left unset reads as Info.
/// </summary>
public enum MaintenanceSeverity { Info, Warning, Error, None }
public enum MaintenanceSuggestionType { WindowsSoftwareUpdate, WindowsDriverUpdate, WindowsFirmwareUpdate, BiosFirmware, StorageFirmware, PendingRestart, ApplicationUpdate }
public enum MaintenanceUpdateCapability { Unsupported, Interactive, RequiresAdministrator, Silent, PluginRequired, UserActionRequired }
public enum MaintenanceUpdateDomain { Applications, Drivers, Firmware }
/// <summary>
/// Integer values rise from Unknown at 0 to Security at 6, so numeric comparisons follow this
/// declared order.
/// </summary>
public enum MaintenanceUpdateImportance { Unknown, Optional, Recommended, Cumulative, Important, Critical, Security }
public enum MaintenanceUpdatePhase { Queued, Preparing, Committed, AwaitingVerification, AwaitingRestart, Blocked, Failed, Succeeded, NotApplicable, Superseded, AutomationUnsupported }
public enum MaintenanceUpdateResolution { None, AdministratorSetup, CloseApplication, Restart, VendorGuide, OpenSource, RestartWhenReady, Unavailable, Url }
public enum RestoreRepositoryHealth { Available, Warning, Attention, Error, Unavailable, Offline }
public interface IChannelPublisher { Task SendAsync(ViberSettings settings, string message, CancellationToken token); }
public interface IResticRunner { Task<ProcessResult> RunAsync(ResticRequest request, Action<string> progress, CancellationToken token); }
/// <summary>
/// This record has no members, so any two instances compare equal and share the same hash code.
/// </summary>
public sealed record MaintenanceContentRecovery;
public interface IMaintenanceContentRunner { Task<MaintenanceContentRecovery> RecoverContentAsync(ResticRequest request, string destination, long expectedBytes, CancellationToken token); }
public interface IMaintenanceApplicationInventory { MaintenanceApplicationInventoryReport Read(CancellationToken token); }
public interface IMaintenanceApplicationUpdateReader { Task<MaintenanceSuggestionDomainReport> ReadAsync(CancellationToken token); }
/// <summary>
/// IsAvailable is a separate property, and nothing in the contract stops SendAsync from being
/// called when it is false.
/// </summary>
public interface IMaintenanceDeviceBroker { bool IsAvailable { get; } Task<DeviceBrokerResponse> SendAsync(DeviceBrokerRequest request, CancellationToken token); }
public interface IMaintenanceDiagnosticRunner { Task<ProcessResult> RunAsync(CancellationToken token); }
public interface IMaintenancePackageInventory { Task<PackageInventoryReport> DiscoverAsync(PackageInventoryRequest request, CancellationToken token); }
/// <summary>
/// Repair returns nothing, so a caller that needs the resulting state must call Inspect again
/// afterwards.
/// </summary>
public interface IMaintenanceStartup
{
    MaintenanceStartupAssessment Inspect(AppSettings settings);
    void Repair(AppSettings settings);
}
public interface IMaintenanceTelemetry { MaintenanceTelemetrySample Read(); }
/// <summary>
/// Discovery for one update domain also receives the device scan and the diagnostic report as
/// inputs.
/// </summary>
public interface IMaintenanceVendorDeviceUpdates { Task<MaintenanceVendorDeviceReport> DiscoverAsync(MaintenanceUpdateDomain domain, DeviceUpdateScan inventory, MaintenanceDiagnosticReport diagnostics, CancellationToken token); }
public interface IMaintenanceWindowsReleaseReader { Task<MaintenanceWindowsReleaseReport> ReadAsync(MaintenanceDiagnosticOperatingSystem os, CancellationToken token); }
/// <summary>
/// The run receives a cancellation event name as a string in addition to the token, which here is
/// called terminate.
/// </summary>
public interface IMaintenanceWindowsUpdateProcess { Task<ProcessResult> RunAsync(string cancellationEventName, CancellationToken terminate); }
public interface IMaintenanceWindowsUpdateReader { Task<ProcessResult> ReadAsync(CancellationToken token); }
/// <summary>
/// Capture turns a path string into a BoundPath, and Resolve turns one back into a string.
/// </summary>
public interface IVolumeResolver
{
    BoundPath Capture(string path);
    string Resolve(BoundPath path);
}
