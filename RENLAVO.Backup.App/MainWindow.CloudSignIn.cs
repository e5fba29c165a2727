/*
 * Drives repository recovery, cloud sign-in, job card rows and the restore library for the main
 * window. Recovery and cloud connection await engine work and then refresh the interface.
 * ConnectCloud shares its cancellation source through the cloudSetupCancellation field, and its
 * token closes any cloud question dialog still open when sign-in ends. CreateJobRow turns a job
 * and the engine's state into a card row, dropping stale progress and deciding which actions are
 * allowed. LoadRestoreLibraryJobs reads each repository's catalog root, and marks a repository
 * whose catalog read fails instead of failing the whole list.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using RENLAVO.Backup.Core;

namespace RENLAVO.Backup.App
{
  public partial class MainWindow : Window
  {
    async Task RecoverRepositoryAsync(RecoveryDialog form)
    {
      // Runs the engine recovery on the thread pool with no cancellation token, then shows the
      // recovered job's root folder "/" in the restore view.
      BackupJob job = await Task.Run(() => engine.RecoverRepositoryAsync(form.RepositoryName, form.RepositoryPath, form.Password, CancellationToken.None, form.CloudConnectionId));
      Refresh();
      BeginRestoreRefresh();
      await SelectRestoreFolderAsync(job.Id, "/");
    }

    JobRow CreateJobRow(BackupJob j, AppState state, DateTimeOffset now)
    {
      bool active = engine.ActiveJobId == j.Id;
      JobProgress? progress = jobProgress.GetValueOrDefault(j.Id);
      var (status, detail) = CardAppearance.DescribeJob(j, state, active, now, driveAvailability.IsAvailable);
      // A job counts as running only while it is active, unpaused and in one of these working
      // phases; any other status, such as "Protected", clears its live progress below.
      bool running = active && !j.Paused && (status is "Preparing repository" or "Preparing" or "Checking limits" or "Backing up" or "Verifying" or "Maintaining");
      if (!running)
      {
        jobProgress.Remove(j.Id);
        pendingProgress.TryRemove(j.Id, out _);
        progress = null;
      }
      if (status == "Protected" && CardAppearance.IsOverdue(j, status, active, now)) status = "Overdue";
      bool waiting = CardAppearance.WaitingForSchedule(j, status, active, now);
      // Drops progress from a run other than the saved checkpoint's run, so a previous run's
      // fraction is not shown.
      if (j.Checkpoint is not null && progress?.RunId != j.Checkpoint.RunId) progress = null;
      string drive = j.IsCloud ? j.Destination.DriveLabel : Path.GetPathRoot(j.Destination.OriginalPath) + " · " + j.Destination.DriveLabel;
      // Without a checkpoint, an active job shows live progress or 0, and an idle "Protected" job
      // shows 1. With a checkpoint, the larger value wins, so the bar never moves backwards:
      // checkpoint 0.4 and live 0.35 gives 0.4.
      double fraction = j.Checkpoint is null
        ? active ? progress?.Fraction ?? 0 : status == "Protected" ? 1 : 0
        : Math.Max(j.Checkpoint.Fraction, progress?.Fraction ?? 0);
      // Without a schedule, the text uses IntervalMinutes if set, else IntervalHours times 60;
      // IntervalHours 2 gives "Every 120 minutes".
      string schedule = j.Schedule?.Description ?? L.F("Every {0} minutes", j.IntervalMinutes ?? j.IntervalHours * 60);
      JobRow row = new(
        j.Id,
        j.Name,
        drive,
        j.IsCloud ? j.CloudFolder : j.Destination.OriginalPath,
        L.T(status),
        j.LastSuccess?.ToLocalTime().ToString("g") ?? L.T("Never"),
        Tone(status),
        fraction,
        active && (progress is null || progress.Fraction <= 0),
        NextRun(j),
        Bytes(j.LogicalBytes) + " / " + (j.StoredBytes > 0 ? Bytes(j.StoredBytes) : "—"),
        L.F("{0} files", j.FileCount),
        schedule + (j.SecondaryFrequency.Enabled ? "\n" + j.SecondaryFrequency.Description : ""))
      {
        Background = CardAppearance.JobBackground(j, status, active, now),
        Icon = JobIcons.Get(DestinationIcons.Effective(j)),
        Detail = detail,
        Paused = j.Paused,
        Running = running
      };
      row.RunId = j.Checkpoint?.RunId ?? "";
      // A non-empty DeletionToken blocks run, pause, stop and manage. A pending update or shutdown
      // blocks most actions, but CanStop ignores both, so a job can still be stopped.
      row.CanRun = j.DeletionToken.Length == 0 && j.Sources.Count > 0 && !active && !waiting && !engine.UpdatePending && !engine.ShutdownPending;
      row.CanPause = j.DeletionToken.Length == 0 && j.Sources.Count > 0 && !j.Paused && !waiting && (!active || j.Checkpoint is not null || j.PendingCreation is not null) && !engine.UpdatePending && !engine.ShutdownPending;
      row.CanInspect = j.PendingCreation is null && !engine.UpdatePending && !engine.ShutdownPending;
      row.CanStop = j.DeletionToken.Length == 0 && (active || j.Paused || j.Checkpoint is not null || j.RunRequested || j.PendingCreation is not null);
      row.CanManage = j.DeletionToken.Length == 0 && j.PendingCreation is null && !engine.IsBusy && !engine.UpdatePending && !engine.ShutdownPending;
      row.CanDelete = !active && !engine.IsBusy && !engine.UpdatePending && !engine.ShutdownPending;
      row.EnableHint = L.T(j.Enabled ? "Disable job" : "Enable job");
      row.EnableTone = "White";
      row.EnableBackground = j.Enabled ? "#256B4E" : "#647080";
      // The estimate text takes the first matching case in this order: paused, repository
      // creation, running, protected, saved checkpoint, then the default. Progress is passed only
      // while running.
      row.Update(running ? progress : null,
        j.Paused ? L.T("Paused · estimate resumes with job")
        : j.PendingCreation is not null ? L.T(active ? "Creating encrypted repository…" : "Waiting to create the encrypted repository.")
        : running ? L.T("Estimating…")
        : status == "Protected" ? L.T("Complete")
        : j.Checkpoint is not null ? L.T("Saved progress · ready to resume")
        : L.T("Estimate appears when job starts"));
      return row;
    }

    async Task ConnectCloud(string provider, CloudConnection? previous)
    {
      using CancellationTokenSource cancellation = new();
      // Exposes the sign-in's cancellation source for as long as it lasts; the innermost finally
      // resets the field to null.
      cloudSetupCancellation = cancellation;
      CloudConnection? connected = null;
      RefreshConnectionControls();
      try
      {
        // Reuses the previous connection's name, or else the provider's default name. The browser
        // is opened on the UI thread through the shell.
        connected = await cloud.ConnectAsync(provider, previous?.Name ?? CloudProviders.Get(provider).Name, question => AskCloudQuestionAsync(question, cancellation.Token), uri => Dispatcher.BeginInvoke(() => Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })), cancellation.Token, previous?.Id);
        if (previous is not null)
        {
          // The message only informs the user; the replacement below is still awaited.
          if (engine.IsCloudConnectionInUse(previous.Id))
          {
            ShowSettingsMessage("Job pending. Sign-in is complete; waiting for this connection before reconnecting.", false);
          }
          await engine.ReplaceCloudConnectionAsync(previous.Id, connected, cancellation.Token);
        }
        SetCloudDashboardVisibility(provider, true);
        // Single throws if the new connection is not in the store.
        Notify(engine.Store.Read().CloudConnections.Single(item => item.Id == connected!.Id).Enabled
          ? "Cloud connected. Create a backup job to choose files and a schedule."
          : "Cloud connected. Select Enable to allow backup jobs to use it.", false);
        await RefreshStorage(true);
      }
      finally
      {
        // Cancels first, so any question dialog still open is completed through its token
        // registration before cleanup.
        cancellation.Cancel();
        try
        {
          // A connection that was obtained but never reached the store, because a later step
          // threw, has its config file deleted.
          if (connected is not null && !engine.Store.Read().CloudConnections.Any(item => item.Id == connected.Id))
          {
            string path = cloud.ConfigPath(connected.Id);
            PathSafety.NoReparseAncestors(path);
            File.Delete(path);
          }
        }
        finally { cloudSetupCancellation = null; }
      }
    }

    async Task<string?> AskCloudQuestionAsync(CloudQuestion question, CancellationToken token)
    {
      token.ThrowIfCancellationRequested();
      CloudQuestionDialog form = new(question);
      // On cancellation the dialog is completed with false, directly when already on the UI thread
      // and otherwise through the dispatcher.
      using var registration = token.Register(() =>
      {
        if (Dispatcher.CheckAccess())
        {
          form.Complete(false);
          return;
        }
        Dispatcher.BeginInvoke(() => form.Complete(false));
      });
      try
      {
        // Returns the answer only when the dialog reports success and null otherwise; the finally
        // completes the form even if showing it throws.
        return await ShowForm(form) ? form.Answer : null;
      }
      finally
      {
        form.Complete(false);
      }
    }

    RestoreLibraryJob[] LoadRestoreLibraryJobs(CancellationToken token)
    {
      return [.. engine.GetRestoreRepositories().Select(repository =>
      {
        BackupJob job = repository.Job;
        try
        {
          RestoreCatalogInfo? catalog = restoreCatalog.GetInfo(job, token);
          // Reads the root folder only when catalog info exists.
          RestoreCatalogEntry? entry = catalog is null ? null : restoreCatalog.GetFolder(job, "/", token);
          return new RestoreLibraryJob(repository, catalog, entry, false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
          // IO, access and invalid-data errors give an entry with no catalog, flagged true; any
          // other exception propagates.
          return new RestoreLibraryJob(repository, null, null, true);
        }
      })];
    }
  }
}
