/*
 * Collects the diagnostic report by running an embedded Windows PowerShell script as a
 * low-priority child process and returning its raw result. The script builds one ordered hashtable
 * whose keys mirror MaintenanceDiagnosticReport, fills it probe by probe, and prints it as a
 * single compressed JSON line. Each probe runs in its own try block, so a failing probe leaves its
 * default values in place and adds an entry to issues while the later probes still run. Parsing
 * the output is left to the caller.
 */
namespace RENLAVO.Backup.Core;

/// <summary>
/// The optional callback is passed unchanged to ChildProcess.RunAsync as its process-started hook.
/// When it is null, no start notification is given.
/// </summary>
public sealed class WindowsMaintenanceDiagnosticRunner(Action<int>? started = null) : IMaintenanceDiagnosticRunner
{
    /// <summary>
    /// 256 * 1024 = 262144. This is the output capacity handed to ChildProcess. The script limits
    /// how many items each probe collects, which bounds the size of the JSON it prints.
    /// </summary>
    public const int OutputLimit = 256 * 1024;
    /// <summary>
    /// ErrorActionPreference Stop turns every probe error into a caught exception. Add-Issue marks
    /// a failure as AccessDenied when any of its permission checks match, and as Unavailable
    /// otherwise. The lists are capped at 17 GPUs, 8 CPU names joined by "; ", and 65 memory
    /// modules or disks. A failed reliability query records "Reliability:" plus the DeviceId, but
    /// the disk row is still added with status Unknown. Events are limited to 604800000 ms, which
    /// is seven days. The script asks for 81 of them, and receiving the 81st sets eventsLimited
    /// while only 80 are kept. NoMatchingEventsFound counts as an empty result, not a failure.
    /// </summary>
    internal const string Script = """
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
$WarningPreference = 'SilentlyContinue'
$InformationPreference = 'SilentlyContinue'
[Console]::OutputEncoding = [Text.UTF8Encoding]::new($false)
$OutputEncoding = [Console]::OutputEncoding
$now = [DateTimeOffset]::UtcNow
$report = [ordered]@{
  format = 'dd-backup-diagnostics-1'
  collectedUtc = $now.ToString('o')
  windowStartUtc = $now.AddDays(-7).ToString('o')
  systemInventoryVersion = 2
  operatingSystem = [ordered]@{ caption=''; edition=''; displayVersion=''; version=''; buildNumber=$null; revision=$null; architecture=''; productType=$null; servicePackMajor=$null; servicePackMinor=$null; lastBootUtc=$null; restartPending=$null; systemDriveFreeBytes=$null; systemDriveTotalBytes=$null }
  gpus = @()
  cpuModel = ''
  bios = [ordered]@{ manufacturer = ''; boardModel = ''; version = ''; releaseDate = '' }
  memoryModules = @()
  devices = @()
  events = @()
  eventsLimited = $false
  issues = @()
}
function Add-Issue([string]$probe, $failure) {
  $status = 'Unavailable'
  if ($failure.Exception -is [UnauthorizedAccessException] -or
      [string]$failure.Exception.NativeErrorCode -eq 'AccessDenied' -or
      [string]$failure.CategoryInfo.Category -eq 'PermissionDenied' -or
      $failure.FullyQualifiedErrorId -match 'AccessDenied|UnauthorizedAccess|0x80070005|0x80041003' -or
      $failure.Exception.HResult -in @(-2147024891, -2147217405)) { $status = 'AccessDenied' }
  $report.issues += [ordered]@{ probe = $probe; status = $status }
}
try {
  $os = Get-CimInstance -ClassName Win32_OperatingSystem -OperationTimeoutSec 7 -ErrorAction Stop | Select-Object -First 1
  $cv = Get-ItemProperty -LiteralPath 'HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion' -ErrorAction Stop
  $architecture = if ([Environment]::Is64BitOperatingSystem) { '64-bit' } else { '32-bit' }
  $restart = (Test-Path -LiteralPath 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending') -or (Test-Path -LiteralPath 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired')
  $boot = $null; if ($null -ne $os.LastBootUpTime) { $boot=$os.LastBootUpTime.ToUniversalTime().ToString('o') }
  $report.operatingSystem = [ordered]@{ caption=[string]$os.Caption; edition=[string]$cv.EditionID; displayVersion=[string]$cv.DisplayVersion; version=[string]$os.Version; buildNumber=[int]$os.BuildNumber; revision=$cv.UBR; architecture=$architecture; productType=[int]$os.ProductType; servicePackMajor=[int]$os.ServicePackMajorVersion; servicePackMinor=[int]$os.ServicePackMinorVersion; lastBootUtc=$boot; restartPending=[bool]$restart; systemDriveFreeBytes=$null; systemDriveTotalBytes=$null }
  if ([string]$os.SystemDrive -match '^[A-Z]:$') { $drive=[IO.DriveInfo]::new([string]$os.SystemDrive); if ($drive.IsReady) { $report.operatingSystem.systemDriveFreeBytes=$drive.AvailableFreeSpace; $report.operatingSystem.systemDriveTotalBytes=$drive.TotalSize } }
} catch { Add-Issue 'OperatingSystem' $_ }
try {
  $report.gpus = @(Get-CimInstance -ClassName Win32_VideoController -OperationTimeoutSec 7 -ErrorAction Stop | Select-Object -First 17 | ForEach-Object { [ordered]@{ model=[string]$_.Name; driverVersion=[string]$_.DriverVersion } })
} catch { Add-Issue 'GPU' $_ }
try {
  $report.cpuModel = (@(Get-CimInstance -ClassName Win32_Processor -OperationTimeoutSec 7 -ErrorAction Stop |
    Select-Object -First 8 | ForEach-Object { [string]$_.Name }) -join '; ')
} catch { Add-Issue 'CPU' $_ }
try {
  $board = Get-CimInstance -ClassName Win32_BaseBoard -OperationTimeoutSec 7 -ErrorAction Stop | Select-Object -First 1
  $bios = Get-CimInstance -ClassName Win32_BIOS -OperationTimeoutSec 7 -ErrorAction Stop | Select-Object -First 1
  $date = ''; if ($null -ne $bios.ReleaseDate) { $date = $bios.ReleaseDate.ToUniversalTime().ToString('yyyy-MM-dd') }
  $report.bios = [ordered]@{ manufacturer = [string]$board.Manufacturer; boardModel = [string]$board.Product;
    version = [string]$bios.SMBIOSBIOSVersion; releaseDate = $date }
} catch { Add-Issue 'BIOS' $_ }
try {
  $report.memoryModules = @(Get-CimInstance -ClassName Win32_PhysicalMemory -OperationTimeoutSec 7 -ErrorAction Stop |
    Select-Object -First 65 | ForEach-Object {
      [ordered]@{ slot = [string]$_.DeviceLocator; manufacturer = [string]$_.Manufacturer;
        partNumber = [string]$_.PartNumber; capacityBytes = $_.Capacity; configuredMHz = $_.ConfiguredClockSpeed }
    })
} catch { Add-Issue 'Memory' $_ }
try {
  $physical = @(Get-PhysicalDisk -ErrorAction Stop | Select-Object -First 65)
  foreach ($disk in $physical) {
    $row = [ordered]@{ deviceId = [string]$disk.DeviceId; uniqueId = [string]$disk.UniqueId;
      model = [string]$disk.FriendlyName; firmware = [string]$disk.FirmwareVersion; busType = [string]$disk.BusType;
      providerHealthStatus = [string]$disk.HealthStatus;
      providerOperationalStatus = (@($disk.OperationalStatus) -join ', ');
      reliabilityStatus = 'Unknown'; temperatureC = $null; readErrors = $null; writeErrors = $null; powerOnHours = $null }
    try {
      $counter = $disk | Get-StorageReliabilityCounter -ErrorAction Stop
      if ($null -ne $counter) {
        $row.reliabilityStatus = 'Available'
        $row.temperatureC = $counter.Temperature
        $row.readErrors = $counter.ReadErrorsTotal
        $row.writeErrors = $counter.WriteErrorsTotal
        $row.powerOnHours = $counter.PowerOnHours
      }
    } catch { Add-Issue ('Reliability:' + [string]$disk.DeviceId) $_ }
    $report.devices += $row
  }
} catch { Add-Issue 'Storage' $_ }
try {
  $xpath = "*[System[(Level=1 or Level=2 or Level=3) and TimeCreated[timediff(@SystemTime) <= 604800000] and (Provider[@Name='Microsoft-Windows-WHEA-Logger'] or Provider[@Name='disk'] or Provider[@Name='stornvme'] or Provider[@Name='storahci'] or Provider[@Name='storport'] or Provider[@Name='Microsoft-Windows-StorPort'] or Provider[@Name='Ntfs'] or Provider[@Name='Microsoft-Windows-Ntfs'])]]"
  $events = @(Get-WinEvent -LogName System -FilterXPath $xpath -MaxEvents 81 -ErrorAction Stop)
  if ($events.Count -gt 80) { $report.eventsLimited = $true }
  foreach ($event in @($events | Select-Object -First 80)) {
    $context = @()
    try {
      [xml]$xml = $event.ToXml()
      foreach ($data in @($xml.Event.EventData.Data)) {
        if ([string]$data.Name -in @('DeviceName','DeviceId','DeviceID','DiskNumber','PortNumber','PrimaryDeviceName','SecondaryDeviceName','Bus','Device','Function','VendorID','ClassCode')) {
          $value = [string]$data.'#text'
          if ($value.Length -gt 96) { $value = $value.Substring(0, 96) }
          $context += ([string]$data.Name + '=' + $value)
          if ($context.Count -ge 6) { break }
        }
      }
    } catch { }
    $report.events += [ordered]@{ timeUtc = $event.TimeCreated.ToUniversalTime().ToString('o');
      provider = [string]$event.ProviderName; eventId = [int]$event.Id; recordId = $event.RecordId;
      level = [int]$event.Level; deviceContext = ($context -join '; ') }
  }
} catch {
  if ($_.FullyQualifiedErrorId -notmatch '^NoMatchingEventsFound') { Add-Issue 'SystemEvents' $_ }
}
$report | ConvertTo-Json -Depth 7 -Compress
""";

    /// <summary>
    /// The cancellation token is forwarded, and ChildProcess's task is returned directly without
    /// awaiting or inspecting it.
    /// </summary>
    public Task<ProcessResult> RunAsync(CancellationToken token)
    {
        // The executable is resolved from the Windows folder as a full path, so no PATH search
        // decides which PowerShell runs.
        string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            "System32", "WindowsPowerShell", "v1.0", "powershell.exe");
        // -NoProfile keeps profile scripts from running and mixing their output into the JSON.
        // -NonInteractive stops the script from waiting on a prompt. The whole script travels as
        // the single -Command argument. The ProcessResult comes back untouched, so exit status and
        // output are interpreted by the caller.
        return ChildProcess.RunAsync(powershell,
            new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-Command", Script },
            token: token, outputCapacity: OutputLimit, onProcessStarted: started,
            throwOnFailure: false, runAtLowPriority: true, runInProcessGroup: true);
    }
}
