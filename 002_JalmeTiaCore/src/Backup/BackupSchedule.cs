namespace JalmeTia.Core.Backup;

/// <summary>
/// When each destination's backup is due, and the key the schedule keeps it
/// under.
/// </summary>
public static class BackupSchedule
{
    /// <summary>The schedule's own job key for a destination's backup on a day.</summary>
    public static string JobKey(string day, BackupDestinationSettings destination)
    {
        ArgumentNullException.ThrowIfNull(destination);

        // A folder's Key hashes its trimmed, upper-cased path. Paths that differ only in case or
        // in surrounding spaces therefore share one job per day.
        return "backup:" + day + ":" + destination.Key;
    }

    /// <summary>
    /// The moment a destination is due on a day, or null if it does not
    /// take a backup that day at all.
    /// </summary>
    public static DateTimeOffset? DueOn(BackupSettings settings, BackupDestinationSettings destination, DateOnly day, TimeSpan offset)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(destination);

        // Null Days means every day. Otherwise a day not in the list has nothing due, whatever the
        // hour.
        return destination.Days is { } days && !days.Contains(day.DayOfWeek)
            ? null
            : new DateTimeOffset(day, settings.AtFor(destination), offset);
    }

    /// <summary>The moment a destination's next backup is due: the next of its days after today, at its hour.</summary>
    public static DateTimeOffset NextAfterToday(
        BackupSettings settings, BackupDestinationSettings destination, DateTimeOffset now)
    {
        // Strictly after today, so a day tried already is not tried again.
        // Seven days ahead: a destination that runs only on today's weekday
        // is next due a week from today.
        var today = DateOnly.FromDateTime(now.DateTime);
        // This tries tomorrow through seven days ahead. For example, on a Wednesday, a destination
        // set to Wednesday only is found at ahead = 7, next Wednesday at its hour.
        for (var ahead = 1; ahead <= 7; ahead++)
            if (DueOn(settings, destination, today.AddDays(ahead), now.Offset) is { } due) return due;

        // Unreachable once empty day lists are refused, but a wrong date
        // beats an exception.
        return new DateTimeOffset(today.AddDays(7), settings.AtFor(destination), now.Offset);
    }
}
