/*
 * Defines the records returned by a file-version search, plus the settings that decide how often
 * files above a size threshold join a backup. Normalize turns an older stand-alone schedule into a
 * cadence relative to the primary backup: either chosen weekdays or every Nth primary run.
 * ValidateFor and Validate reject unusable settings. HasSameCadence compares two settings, and
 * Description renders one as text.
 */
namespace RENLAVO.Backup.Core;

public sealed record FileVersion(
    string JobId, string JobName, string SnapshotId, DateTimeOffset Captured,
    string Path, long Size);
public sealed record SearchIssue(string JobName, string Message);
public sealed record VersionSearchResult(
    IReadOnlyList<FileVersion> Versions, IReadOnlyList<SearchIssue> Unavailable);

public sealed record SecondaryFrequency
{
    public bool Enabled { get; set; }
    public long ThresholdBytes { get; set; } = 50_000_000;
    public BackupSchedule Schedule { get; set; } = new() { Mode = "Weekly", Weekdays = [5], Time = "19:00" };
    public string InclusionMode { get; set; } = "";
    public List<int> Weekdays { get; set; } = [5];
    public int EveryNthRun { get; set; } = 3;

    public static SecondaryFrequency Normalize(SecondaryFrequency frequency, BackupSchedule primary, int intervalMinutes = 1440)
    {
        // A non-empty mode means the settings are already normalized, so they are returned
        // unchanged.
        if (frequency.InclusionMode != "") return frequency;
        var schedule = frequency.Schedule;
        // Estimates the days between primary runs. A null primary falls back to intervalMinutes,
        // and Daily and unknown modes count as one day.
        double primaryDays = primary?.Mode switch
        {
            "Weekly" => 7.0 / primary.Weekdays.Distinct().Count(),
            "Monthly" => 30,
            "DriveAvailable" => primary.MinimumDays,
            "Interval" => primary.EveryMinutes / 1440.0,
            null => intervalMinutes / 1440.0,
            _ => 1,
        };
        double reserveDays = schedule.Mode switch
        {
            "Weekly" => 7.0 / schedule.Weekdays.Distinct().Count(),
            "Monthly" => 30,
            "Interval" => schedule.EveryMinutes / 1440.0,
            _ => 1,
        };
        // Weekday inclusion is only possible when the primary runs on whole weekdays.
        if (schedule.Mode == "Weekly" && primary?.Mode is "Daily" or "Weekly")
        {
            // A weekly primary must share at least one weekday with the reserve schedule. If none
            // is shared, the code falls through to the run-count form.
            if (primary.Mode == "Daily" || primary.Weekdays.Intersect(schedule.Weekdays).Any())
            {
                return frequency with
                {
                    InclusionMode = "Weekdays",
                    Weekdays = primary.Mode == "Weekly"
                        ? schedule.Weekdays.Intersect(primary.Weekdays).ToList()
                        : schedule.Weekdays.Distinct().ToList()
                };
            }
        }
        // Example: a weekly primary on days 1, 3 and 5 gives 7/3 ≈ 2.33 days, and a monthly
        // reserve gives 30 days. 30/2.33 ≈ 12.86 rounds to 13, which is then clamped to the range
        // 1 to 36500.
        int every = (int)Math.Clamp(Math.Round(reserveDays / primaryDays, MidpointRounding.AwayFromZero), 1, 36500);
        return frequency with { InclusionMode = "EveryNthRun", EveryNthRun = every };
    }
    /// <summary>
    /// Weekdays are compared as sets, so order and duplicates are ignored. In the other mode only
    /// EveryNthRun is compared.
    /// </summary>
    public bool HasSameCadence(SecondaryFrequency other)
        => InclusionMode == other.InclusionMode
           && (InclusionMode == "Weekdays" ? Weekdays.ToHashSet().SetEquals(other.Weekdays) : EveryNthRun == other.EveryNthRun);

    public void ValidateFor(BackupSchedule primary, long maximumFileBytes = 0)
    {
        Validate(maximumFileBytes);
        // Chosen weekdays must be a subset of a weekly primary's weekdays, and the primary must be
        // Daily or Weekly.
        if (Enabled && InclusionMode == "Weekdays"
            && (primary?.Mode is not ("Daily" or "Weekly")
                || (primary.Mode == "Weekly" && Weekdays.Except(primary.Weekdays).Any())))
            throw new ArgumentException("Choose weekdays included in the primary backup schedule.");
    }

    public void Validate(long maximumFileBytes = 0)
    {
        if (ThresholdBytes < 1 || InclusionMode is not ("" or "Weekdays" or "EveryNthRun")
            || Schedule is not { Mode: "Daily" or "Weekly" or "Monthly" or "Interval" })
            throw new ArgumentException("Choose a valid secondary frequency and a file size greater than zero.");
        // The old schedule only matters while the settings are still un-normalized.
        if (InclusionMode == "") Schedule.Validate();
        if (Weekdays is null || Weekdays.Any(day => day < 0 || day > 6) || (InclusionMode == "Weekdays" && Weekdays.Count == 0))
            throw new ArgumentException("Select at least one weekday for larger files.");
        if (EveryNthRun < 1 || EveryNthRun > 36500)
            throw new ArgumentException("Choose a primary backup interval from 1 to 36500.");
        // A maximum of zero or less means no maximum, so the check is skipped.
        if (Enabled && maximumFileBytes > 0 && maximumFileBytes <= ThresholdBytes)
            throw new ArgumentException("The maximum file size must exceed the large-file threshold, or be turned off.");
    }

    public string Description
    {
        get
        {
            // Example: 50,000,000 bytes becomes "50", and 1,500,000 bytes becomes "1.5".
            string megabytes = (ThresholdBytes / 1_000_000m).ToString("0.######",
                System.Globalization.CultureInfo.CurrentCulture);
            if (InclusionMode == "Weekdays")
                return L.F("Files over {0} MB: {1}", megabytes,
                    string.Join(", ", Weekdays.Distinct().OrderBy(d => (d + 6) % 7)
                      .Select(d => System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames[d])));
            return EveryNthRun == 1
                ? L.F("Files over {0} MB: every primary backup", megabytes)
                : L.F("Files over {0} MB: every {1} primary backups", megabytes, EveryNthRun);
        }
    }
}
