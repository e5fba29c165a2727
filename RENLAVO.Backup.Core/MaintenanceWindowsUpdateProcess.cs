/*
 * Validates a cancellation event name, splices it into an embedded PowerShell script and runs
 * Windows PowerShell with it. The script searches Windows Update through COM for updates that are
 * not installed and not hidden. It polls the named event while it waits and prints one compressed
 * JSON report. The regex check must run before the replacement, because the name ends up inside a
 * single-quoted PowerShell literal.
 */
using System.Text.RegularExpressions;

namespace RENLAVO.Backup.Core;

/// <summary>Runs the fixed read-only cached Windows Update search only.</summary>
public sealed class MaintenanceWindowsUpdateProcess : IMaintenanceWindowsUpdateProcess
{
    /// <summary>
    /// The event must already exist, because the script opens it with OpenExisting; signalling it
    /// stops the search. terminate is only passed on to ChildProcess.RunAsync.
    /// </summary>
    public Task<ProcessResult> RunAsync(string cancellationEventName, CancellationToken terminate)
    {
        // Accepts only "Local\DDBackup-WUA-" followed by exactly 32 lowercase hex digits. The \A
        // and \z anchors reject a trailing newline or uppercase digits, and the pattern allows no
        // quote characters.
        if (!Regex.IsMatch(cancellationEventName, @"\ALocal\\DDBackup-WUA-[a-f0-9]{32}\z", RegexOptions.CultureInvariant))
            throw new ArgumentException("Invalid cancellation event identity.");
        // The report starts as Unavailable. The script checks the event every 200 ms and aborts
        // after 30 seconds. ResultCode 2 marks the search Completed, and any other code marks it
        // Partial. With 60 updates, only 50 are written, limited becomes true and completed
        // becomes false. Titles are cut to 512 characters, and driver fields are filled only for
        // type 2. If the reboot query fails, the report drops to Partial. The finally block waits
        // up to 2 seconds for an aborted job before calling CleanUp.
        const string Script = """
$ErrorActionPreference='Stop'
$ProgressPreference='SilentlyContinue'
[Console]::OutputEncoding=[Text.UTF8Encoding]::new($false)
$OutputEncoding=[Console]::OutputEncoding
$cancel=[Threading.EventWaitHandle]::OpenExisting('__CANCEL_EVENT__')
$job=$null;$searcher=$null;$session=$null;$callback=$null
$report=[ordered]@{format='dd-backup-wua-1';completed=$false;limited=$false;status='Unavailable';rebootRequired=$null;updates=@()}
try {
  Add-Type -TypeDefinition @'
using System;
using System.Runtime.InteropServices;
[ComVisible(true),Guid("88AEE058-D4B0-4725-A2F1-814A67AE964C"),InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDDSearchCompleted { [PreserveSig] int Invoke([MarshalAs(UnmanagedType.Interface)]object job,[MarshalAs(UnmanagedType.Interface)]object args); }
[ComVisible(true),ClassInterface(ClassInterfaceType.None)]
public sealed class DDSearchCompleted : IDDSearchCompleted { public int Invoke(object job,object args){return 0;} }
'@
  if($cancel.WaitOne(0)){$report.status='Cancelled';throw [OperationCanceledException]::new()}
  $session=New-Object -ComObject Microsoft.Update.Session
  $session.ClientApplicationID='RENLAVO Backup read-only cached maintenance discovery'
  $searcher=$session.CreateUpdateSearcher()
  $searcher.Online=$false
  $searcher.CanAutomaticallyUpgradeService=$false
  $callback=New-Object DDSearchCompleted
  $job=$searcher.BeginSearch('IsInstalled=0 and IsHidden=0',$callback,$null)
  $watch=[Diagnostics.Stopwatch]::StartNew()
  while(-not $job.IsCompleted) {
    if($cancel.WaitOne(200)){$report.status='Cancelled';$job.RequestAbort();throw [OperationCanceledException]::new()}
    if($watch.Elapsed.TotalSeconds -ge 30){$report.status='TimedOut';$job.RequestAbort();throw [TimeoutException]::new()}
  }
  $result=$searcher.EndSearch($job)
  $report.completed=([int]$result.ResultCode -eq 2)
  $report.status=if($report.completed){'Completed'}else{'Partial'}
  if($result.Updates.Count -gt 50){$report.limited=$true;$report.completed=$false}
  for($index=0;$index -lt [Math]::Min(50,$result.Updates.Count);$index++) {
    if($cancel.WaitOne(0)){$report.status='Cancelled';throw [OperationCanceledException]::new()}
    $update=$result.Updates.Item($index)
    $driverClass='';$vendor='';$model=''
    if([int]$update.Type -eq 2){$driverClass=[string]$update.DriverClass;$vendor=[string]$update.DriverManufacturer;$model=[string]$update.DriverModel}
    $title=[string]$update.Title;if($title.Length -gt 512){$title=$title.Substring(0,512)}
    $report.updates+=[ordered]@{id=[string]$update.Identity.UpdateID;revision=[int]$update.Identity.RevisionNumber;
      title=$title;type=[int]$update.Type;driverClass=$driverClass;vendor=$vendor;model=$model}
  }
  try {$information=New-Object -ComObject Microsoft.Update.SystemInfo;$report.rebootRequired=[bool]$information.RebootRequired}
  catch {$report.completed=$false;$report.status='Partial'}
} catch {
  if($report.status -notin @('Cancelled','TimedOut')){$report.status='Unavailable'}
  $report.completed=$false
} finally {
  if($null -ne $job) {
    if(-not $job.IsCompleted){try{$job.RequestAbort()}catch{}}
    $cleanup=[Diagnostics.Stopwatch]::StartNew()
    while(-not $job.IsCompleted -and $cleanup.Elapsed.TotalSeconds -lt 2){Start-Sleep -Milliseconds 50}
    if($job.IsCompleted){try{$job.CleanUp()}catch{}}
  }
  [GC]::KeepAlive($callback)
  $cancel.Dispose()
}
$report | ConvertTo-Json -Depth 5 -Compress
""";
        // The whole script, with its placeholder replaced by ordinal comparison, is passed as one
        // -Command argument.
        ReadOnlyMemory<string> scriptArguments = new([
            "-NoLogo",
            "-NoProfile",
            "-NonInteractive",
            "-MTA",
            "-Command",
            Script
                .Replace("__CANCEL_EVENT__", cancellationEventName, StringComparison.Ordinal)
        ]);
        // The executable path is built from the Windows folder, so PowerShell is not looked up
        // through PATH.
        return ChildProcess.RunAsync(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "WindowsPowerShell", "v1.0", "powershell.exe"),
            scriptArguments.ToArray(),
            null,
            terminate);
    }
}
