/*
 * Works out the status text, message and card colours shown for backup jobs and cloud connections.
 * DescribeJob runs through checks in priority order and returns at the first one that matches,
 * with storage bindings probed through the supplied callback. The status strings it produces are
 * the ones WaitingForSchedule, JobBackground and IsOverdue test against. Border then maps a
 * background constant to its outline colour.
 */
using RENLAVO.Backup.Core;

namespace RENLAVO.Backup.App;

internal static class CardAppearance
{
    internal const string Neutral = "#FFFFFF";
    internal const string Protected = "#E7F4EC";
    internal const string Paused = "#FFF4DC";
    internal const string Failed = "#FFF0E8";

    /// <summary>
    /// True only for a job that has succeeded before, is idle and enabled, has nothing queued or
    /// half-done, is not manual, and whose next due time is still ahead.
    /// </summary>
    internal static bool WaitingForSchedule(BackupJob job, string status, bool active, DateTimeOffset now) =>
        status == "Protected" && !active && job.Enabled && !job.Paused &&
        job.LastSuccess is not null && job.PendingCreation is null && job.Checkpoint is null &&
        !job.RunRequested && job.Schedule?.Mode != "Manual" && job.DueAt > now;

    internal static (string Status, string Message) DescribeJob(BackupJob job, AppState state,
        bool active, DateTimeOffset now, Func<BoundPath, bool?> available)
    {
        var message = L.Message(job.Detail);
        // Puts the saved-sources notice and then any storage warning in front of the text, joined
        // by " · ". With both set and text "X", the result is "warning · notice · X". Empty text
        // leaves just the prefixes.
        string Note(string text)
        {
            if (job.NextRunSources is not null)
                text = L.T("Source changes saved for the next run.") + (text.Length == 0 ? "" : " · " + text);
            return job.StorageWarning.Length != 0
                ? L.Message(job.StorageWarning) + (text.Length == 0 ? "" : " · " + text)
                : text;
        }
        // An unfinished deletion outranks every other state, pause included, and its message skips
        // the Note prefixes.
        if (job.DeletionToken.Length > 0) return ("Deletion incomplete", message);
        if (job.Paused) return ("Paused", Note(message));
        if (!job.Enabled) return (job.Sources.Count == 0 ? "Recovery only" : "Disabled", Note(message));
        if (active) return (job.Status, Note(message));
        if (job.Status is "Error" or "Failed") return (job.Status, Note(message));
        if (job.RestoreVerificationFailed) return ("Error", Note(L.T("Repository verification failed.")));
        if (job.IsCloud && !state.CloudConnections.Any(c => c.Id == job.CloudConnectionId && c.Enabled))
            return ("Cloud disabled", Note(message));
        if (job.PendingCreation is not null) return (job.Status, Note(message));
        var drive = job.Schedule?.Mode == "DriveAvailable";
        var unknown = false;
        BoundPath? missing = null;
        // The callback returns false for a binding that is definitely absent and null when it
        // cannot tell. The first false stops the loop, so unknown only reflects the bindings
        // checked before it.
        foreach (var binding in StorageInventory.Bindings(job, true))
        {
            var found = available(binding);
            if (found == false) { missing = binding; break; }
            unknown |= found is null;
        }
        // Unless the stored status is already about a drive, a job with nothing missing keeps its
        // stored status.
        if (job.Status is not ("Waiting for drive" or "Missing drive" or "Drive disconnected")
            && missing is null) return (job.Status, Note(message));
        var waiting = job.NeedsStorageNow(now, state.Settings.Paused);
        if (missing is not null)
        {
            // Falls back to the original path when the drive has no usable label.
            var name = string.IsNullOrWhiteSpace(missing.DriveLabel) ? missing.OriginalPath : missing.DriveLabel;
            if (waiting) return ("Waiting for drive", Note(L.F("Connect {0}", name)));
            message = Note(L.F("Drive disconnected · {0}", name));
            if (job.Status is "Interrupted" or "Stopped" or "Cancelled") return (job.Status, message);
            // The card only says "Drive disconnected" when the job would need the drive now.
            // Otherwise it keeps Ready or Protected and puts the disconnection in the message.
            if (drive || job.Schedule?.Mode == "Manual" || job.Checkpoint is not null
                || job.RunRequested || job.DueAt <= now) return ("Drive disconnected", message);
            return (job.LastSuccess is null ? "Ready" : "Protected", message);
        }
        if (waiting && unknown) return (job.Status, Note(L.T("Checking backup availability.")));
        if (job.RunRequested || job.Checkpoint is not null)
            return ("Queued", Note(job.Checkpoint is null ? "" : L.T("Saved progress · ready to resume")));
        if (unknown && job.Schedule?.Mode is "DriveAvailable" or "Manual")
            return ("Ready", Note(L.T("Checking backup availability.")));
        // A null schedule falls through to the default line.
        var detail = job.Schedule?.Mode switch
        {
            "Manual" => "Starts when you choose Run now.",
            "DriveAvailable" => "When drive is available",
            _ => "Waiting for the next scheduled backup."
        };
        return (job.LastSuccess is null ? "Ready" : "Protected", Note(L.T(detail)));
    }

    /// <summary>
    /// Checks run in priority order, so a paused job still gets the paused colour even if its
    /// status says Error.
    /// </summary>
    internal static string JobBackground(BackupJob job, string status, bool active, DateTimeOffset now)
    {
        if (job.DeletionToken.Length > 0) return Failed;
        if (job.Paused || status == "Paused") return Paused;
        if (active) return Neutral;
        if (status is "Error" or "Failed") return Failed;
        if (status is "Interrupted" or "Waiting for drive" || IsOverdue(job, status, active, now)) return Paused;
        return status == "Protected" && job.Enabled && job.LastSuccess is not null
            && job.Checkpoint is null && !job.RunRequested && job.DueAt > now ? Protected : Neutral;
    }

    internal static bool IsOverdue(BackupJob job, string status, bool active, DateTimeOffset now)
    {
        if (!job.Enabled || active || job.Paused || status is "Disabled" or "Cloud disabled" or "Recovery only"
            or "Drive disconnected") return false;
        var due = job.DueAt;
        if (due == DateTimeOffset.MinValue || due == DateTimeOffset.MaxValue) return false;
        // Interval mode uses EveryMinutes, and any other schedule mode gives 0. With no schedule
        // at all, the older IntervalMinutes field is used, or else IntervalHours converted to
        // minutes.
        var interval = job.Schedule is { Mode: "Interval" } schedule ? schedule.EveryMinutes
            : job.Schedule is not null ? 0 : job.IntervalMinutes ?? job.IntervalHours * 60;
        // Grace is half the interval, clamped to between 1 and 5 minutes, or 5 when there is no
        // interval. For example, 6 minutes gives 3, 60 gives 5, and 1 gives 1.
        var grace = TimeSpan.FromMinutes(interval > 0 ? Math.Clamp(interval / 2d, 1d, 5d) : 5d);
        return due <= now - grace;
    }

    /// <summary>
    /// An active connection shows Failed when it needs attention and Protected otherwise. An
    /// inactive one shows Neutral.
    /// </summary>
    internal static string CloudBackground(bool active, bool needsAttention) =>
        active ? needsAttention ? Failed : Protected : Neutral;

    /// <summary>
    /// Any background other than the three named constants gets the default border.
    /// </summary>
    internal static string Border(string background) => background switch
    {
        Protected => "#25805B",
        Paused => "#9B790C",
        Failed => "#C34232",
        _ => "#D7DDE6"
    };
}
