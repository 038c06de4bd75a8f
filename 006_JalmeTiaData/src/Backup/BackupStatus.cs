using System.Globalization;

namespace JalmeTia.Data.Backup;

/// <summary>
///   What the status bar should know about the last time anything was
///   backed up.
/// </summary>
/// <param name="On">Whether she has turned backups on at all.</param>
/// <param name="LastSuccessAt">
///   When every destination she turned on kept a copy, read from this computer's
///   clock. Null when none ever has.
/// </param>
/// <param name="LastRun">What the last go said, whether it worked or not. Null before the first one.</param>
/// <param name="NextDueAt">When the next scheduled run is due, or null.</param>
/// <param name="WarnAfter">How old a copy is allowed to grow to before the reading moves to warning.</param>
/// <param name="LastTest">The last test-restore, or null when none has been run.</param>
public sealed record BackupStatus(
    bool On,
    DateTimeOffset? LastSuccessAt,
    BackupRun? LastRun,
    DateTimeOffset? NextDueAt,
    TimeSpan WarnAfter,
    BackupRun? LastTest = null)
{
    /// <summary>How far ahead of this computer's clock a copy may run before the label says so.</summary>
    public static readonly TimeSpan AheadGrace = TimeSpan.FromMinutes(1);

    /// <summary>True when the bar should say look at this.</summary>
    public bool Warning(DateTimeOffset now) => Standing(now) is not BackupStanding.BackedUp;

    /// <summary>Where this sits on her words, and the test beside it.</summary>
    /// <remarks>
    ///   A last run that failed, with no copy kept since, is reported as failed
    ///   before the age of the last good copy is looked at. With no copies at
    ///   all the reading is "Not backed up yet".
    /// </remarks>
    public BackupStanding Standing(DateTimeOffset now)
    {
        // Off wins over everything, so a failed run or stale copy left behind never warns once she
        // turns backups off.
        if (!On)
        {
            return BackupStanding.Off;
        }

        // A failure counts only when no good copy came at or after it; a later success clears it,
        // so an old failure never hides a newer copy.
        if (LastRun is { AllOk: false } failed
            && (LastSuccessAt is null || failed.At >= LastSuccessAt))
        {
            return BackupStanding.Failed;
        }

        if (LastSuccessAt is { } at)
        {
            // The edge is inclusive: with WarnAfter of 24 hours, a copy exactly 24 hours old still
            // reads as backed up.
            if (now - at <= WarnAfter)
            {
                // A failed test-restore only shows while the copy is fresh; once it ages out,
                // Overdue takes its place.
                return LastTest is { AllOk: false }
                    ? BackupStanding.TestFailed
                    : BackupStanding.BackedUp;
            }

            // Reached only when the copy is older than WarnAfter; a copy dated ahead of the clock
            // gives a negative age and stays backed up.
            return BackupStanding.Overdue;
        }

        // On, with no failed run and no good copy ever, which includes a run with no destinations
        // before any success.
        return BackupStanding.NotYet;
    }

    /// <summary>
    ///   What the bar says, in her words.
    /// </summary>
    public string StatusBar(DateTimeOffset now) => Standing(now) switch
    {
        BackupStanding.Off => "Backup: off",
        // Each destination's own sentence, whichever one it was.
        BackupStanding.Failed => $"Backup failed: {LastRun!.Describe()}",
        BackupStanding.NotYet => "Not backed up yet",
        BackupStanding.Overdue => $"Not backed up since {When(LastSuccessAt!.Value, now)}",
        BackupStanding.TestFailed => $"Backup test restore failed: {LastTest!.Describe()}",
        _ when now - LastSuccessAt!.Value < -AheadGrace
            => $"Backed up {LastSuccessAt!.Value.ToString("h:mm tt, d MMM", CultureInfo.InvariantCulture)} - later than this computer's clock",
        _ => $"Backed up {Ago(now - LastSuccessAt!.Value)}",
    };

    /// <summary>
    /// Each step truncates: 59 seconds is "just now", 119 minutes is "1 hour ago", 47 hours is "1
    /// day ago".
    /// </summary>
    private static string Ago(TimeSpan since)
    {
        // "just now", not "0 min ago": the bar repaints on its own timer, so
        // four seconds after a backup "0 min ago" reads like an error.
        if (since.TotalMinutes < 1)
        {
            return "just now";
        }

        if (since.TotalHours < 1)
        {
            return string.Create(CultureInfo.InvariantCulture, $"{(int)since.TotalMinutes} min ago");
        }

        if (since.TotalDays < 1)
        {
            return string.Create(CultureInfo.InvariantCulture, $"{(int)since.TotalHours} {((int)since.TotalHours == 1 ? "hour" : "hours")} ago");
        }

        return string.Create(CultureInfo.InvariantCulture, $"{(int)since.TotalDays} {((int)since.TotalDays == 1 ? "day" : "days")} ago");
    }

    private static string When(DateTimeOffset at, DateTimeOffset now)
    {
        // Days are counted by calendar date, not elapsed hours: a copy at 23:50 read at 00:10 is
        // "yesterday" though only twenty minutes old.
        int days = DateOnly.FromDateTime(now.DateTime).DayNumber - DateOnly.FromDateTime(at.DateTime).DayNumber;
        return days == 0
            ? at.ToString("h:mm tt", CultureInfo.InvariantCulture)
            : days == 1 ? "yesterday" : at.ToString("d MMM", CultureInfo.InvariantCulture);
    }
}

/// <summary>
///   Where the backup's promise stands.
/// </summary>
public enum BackupStanding
{
    /// <summary>She has not turned backups on.</summary>
    Off,

    /// <summary>Backups are on and the reading is nothing for her to do.</summary>
    BackedUp,

    /// <summary>The last copy is older than the reading allows.</summary>
    Overdue,

    /// <summary>She turned backups on and there is no copy to show for it yet.</summary>
    NotYet,

    /// <summary>The last go at backing up said no.</summary>
    Failed,

    /// <summary>
    ///   The last test-restore said the copies kept will not open. The
    ///   promise has been tested and broken.
    /// </summary>
    TestFailed,
}
