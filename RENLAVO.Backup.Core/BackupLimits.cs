/*
 * Parses user-entered size limits and backup intervals, and models a schedule that validates
 * itself, compares timing and computes its next run. NextAfter calls Validate first, so a bad
 * schedule throws rather than yielding a time. Interval runs align to AnchorUtc, DriveAvailable
 * runs are spaced MinimumDays from the given instant, and calendar modes resolve in a time zone,
 * handling daylight-saving gaps and overlaps.
 */
namespace RENLAVO.Backup.Core;

public static class BackupLimits
{
    public static long ParseSize(string text, long bytesPerUnit)
    {
        if (bytesPerUnit <= 0) throw new ArgumentOutOfRangeException(nameof(bytesPerUnit));
        // Commas become points under invariant culture, so "1,5" and "1.5" both mean one and a
        // half units; with bytesPerUnit 1,048,576 that is 1,572,864 bytes.
        bool invalid = !decimal.TryParse(text.Trim().Replace(',', '.'),
            System.Globalization.NumberStyles.AllowLeadingSign |
            System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture, out decimal value) ||
            value < 0;
        if (invalid)
            throw new ArgumentException(
                "Enter a nonnegative size using a decimal point or comma, without thousands separators. Use 0 for unlimited.");
        // Checked before multiplying so the product fits in a long.
        if (value > long.MaxValue / (decimal)bytesPerUnit)
            throw new ArgumentException("The size limit is too large.");
        decimal bytes = value * bytesPerUnit;
        // A tiny positive value such as 0.0001 with 1024 gives 0.1024 bytes, which would truncate
        // to 0, the unlimited value; larger fractions truncate toward zero.
        if (value > 0 && bytes < 1)
            throw new ArgumentException("A positive size limit must be at least one byte. Only 0 means unlimited.");
        return (long)bytes;
    }

    public static int ParseInterval(string text)
    {
        // 525,600 minutes is 365 days; Integer style allows surrounding whitespace and a sign.
        bool invalid = !int.TryParse(text,
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out int value) ||
            value < 1 || value > 525_600;
        if (invalid)
            throw new ArgumentException("Enter a backup interval of 1–525600 whole minutes.");
        return value;
    }
}

public sealed record BackupSchedule
{
    public string Mode { get; set; } = "Daily";
    public string Time { get; set; } = "18:00";
    /// <summary>
    /// Uses DayOfWeek numbering with 0 for Sunday, so the default is Monday to Friday.
    /// </summary>
    public List<int> Weekdays { get; set; } = [1, 2, 3, 4, 5];
    public int MonthDay { get; set; } = 1;
    public int EveryMinutes { get; set; } = 60;
    public int MinimumDays { get; set; } = 7;
    public BoundPath? TriggerDrive { get; set; }
    public DateTimeOffset AnchorUtc { get; set; } = DateTimeOffset.UtcNow;

    public void Validate()
    {
        bool valid = Mode is "Daily" or "Weekly" or "Monthly" or "Interval" or
                   "Manual" or "DriveAvailable" &&
            TimeOnly.TryParseExact(Time, "HH:mm", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out _) &&
            MonthDay is >= 1 and <= 31 &&
            EveryMinutes is >= 1 and <= 525_600 &&
            Weekdays != null &&
            !Weekdays.Any(d => d is < 0 or > 6) &&
            (Mode != "Weekly" || Weekdays.Count > 0);
        if (!valid)
            throw new ArgumentException(
                "Choose a valid schedule, time and at least one weekday for weekly backups.");
        // A drive trigger must name a volume, a fully qualified path and the volume root itself,
        // not a folder on it.
        if (Mode == "DriveAvailable" &&
            (MinimumDays is < 1 or > 36_500 ||
             TriggerDrive is null ||
             string.IsNullOrWhiteSpace(TriggerDrive.VolumeId) ||
             !Path.IsPathFullyQualified(TriggerDrive.OriginalPath) ||
             TriggerDrive.RelativePath is not ("" or ".")))
            throw new ArgumentException(
                "Choose an available drive and a minimum interval of 1–36500 days.");
    }

    /// <summary>
    /// Weekdays compare as sets, ignoring order and duplicates; AnchorUtc is never compared, and
    /// Daily falls to comparing Time alone.
    /// </summary>
    public bool HasSameTiming(BackupSchedule? other) => other is not null && Mode == other.Mode && (Mode switch
        {
            "Manual" => true,
            "DriveAvailable" => MinimumDays == other.MinimumDays &&
                TriggerDrive?.VolumeId == other.TriggerDrive?.VolumeId &&
                TriggerDrive?.RelativePath == other.TriggerDrive?.RelativePath,
            "Weekly" => Time == other.Time &&
                Weekdays.ToHashSet().SetEquals(other.Weekdays),
            "Monthly" => Time == other.Time && MonthDay == other.MonthDay,
            "Interval" => Time == other.Time && EveryMinutes == other.EveryMinutes,
            _ => Time == other.Time
        });

    public DateTimeOffset NextAfter(
        DateTimeOffset after,
        TimeZoneInfo? zone = null)
    {
        Validate();
        if (Mode == "Manual") return DateTimeOffset.MaxValue;
        if (Mode == "DriveAvailable") return after.AddDays(MinimumDays);
        if (Mode == "Interval")
        {
            // Runs fall on AnchorUtc plus whole intervals: with anchor 12:00 and 60 minutes, after
            // 13:30 gives 1 + 1 steps, so 14:00; after exactly 13:00 also gives 14:00, since the
            // result must be later.
            if (after < AnchorUtc) return AnchorUtc;
            long span = TimeSpan.FromMinutes(EveryMinutes).Ticks;
            return AnchorUtc.AddTicks(((after - AnchorUtc).Ticks / span + 1) * span);
        }
        zone ??= TimeZoneInfo.Local;
        var time = TimeOnly.ParseExact(Time, "HH:mm",
            System.Globalization.CultureInfo.InvariantCulture);
        var localAfter = TimeZoneInfo.ConvertTime(after, zone).Date;
        // Scans from the local date of after; 370 days covers a year of weekly or monthly
        // candidates.
        for (int offset = 0; offset < 370; offset++)
        {
            var day = localAfter.AddDays(offset);
            if (Mode == "Weekly" && !Weekdays.Contains((int)day.DayOfWeek)) continue;
            // Days past a month's end clamp to its last day, so MonthDay 31 runs on April 30.
            if (Mode == "Monthly" && day.Day != Math.Min(MonthDay,
                DateTime.DaysInMonth(day.Year, day.Month))) continue;
            var local = DateTime.SpecifyKind(day.Add(time.ToTimeSpan()),
                DateTimeKind.Unspecified);
            while (zone.IsInvalidTime(local)) local = local.AddMinutes(1);
            // In a repeated hour the larger offset is taken, giving the earlier UTC instant.
            var offsetAt = zone.IsAmbiguousTime(local)
                ? zone.GetAmbiguousTimeOffsets(local).Max()
                : zone.GetUtcOffset(local);
            var occurrence = new DateTimeOffset(local, offsetAt).ToUniversalTime();
            if (occurrence > after) return occurrence;
        }
        throw new InvalidOperationException("The next backup time could not be calculated.");
    }

    /// <summary>
    /// Weekdays are listed Monday first: (d + 6) % 7 maps Monday to 0 and Sunday to 6.
    /// </summary>
    public string Description => Mode switch
    {
        "DriveAvailable" => L.F("When {0} is available · at least {1} days apart",
            TriggerDrive?.DriveLabel ?? "", MinimumDays),
        "Daily" => L.F("Daily at {0}", Time),
        "Weekly" => L.F("{0} at {1}",
            string.Join(", ", Weekdays.OrderBy(d => (d + 6) % 7)
                .Select(d => System.Globalization.CultureInfo.CurrentCulture
                    .DateTimeFormat.AbbreviatedDayNames[d])), Time),
        "Monthly" => L.F("Monthly · day {0} at {1}", MonthDay, Time),
        "Interval" => L.F("Every {0} minutes", EveryMinutes),
        _ => L.T("Run manually")
    };
}
