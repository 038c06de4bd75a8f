using System.Globalization;

namespace JalmeTia.Core.TimeClock;

/// <summary>One wall-clock minute per item of the count, in the place both sides agree on.</summary>
/// <remarks>
/// Every total the mini PC shows is elapsed time between two of these marks. Minutes are
/// computed by scaling the UTC tick count down to whole minutes, so the offset either end
/// carried drops out: no zone has to be resolved, and crossing a DST transition adds or loses
/// no time.
/// </remarks>
public static class ClockMinutes
{
    /// <summary>A tick is one hundred nanoseconds — the same unit in every zone and before the epoch.</summary>
    private const long TicksPerMinute = TimeSpan.TicksPerMinute;

    /// <summary>A point in time as the minute it falls in — a position on the elapsed-time axis.</summary>
    public static long Of(DateTimeOffset at) => at.UtcTicks / TicksPerMinute;

    /// <summary>How many whole elapsed minutes separate two points in time — never negative.</summary>
    /// <remarks>Zone-independent: both ends are read as UTC.</remarks>
    public static long Between(DateTimeOffset clockIn, DateTimeOffset clockOut) =>
        Math.Max(0L, Of(clockOut) - Of(clockIn));

    /// <summary><paramref name="minutes"/> as hours and minutes: <c>7:45</c>, <c>0:03</c>.</summary>
    public static string Text(long minutes)
    {
        // C# division truncates toward zero, so a negative count gives a negative hour and a
        // negative minute, e.g. -75 gives -1:-15.
        var invariant = CultureInfo.InvariantCulture;
        // Example: 465 minutes gives 7:45; 3 gives 0:03.
        return string.Create(invariant, $"{minutes / 60}:{minutes % 60:00}");
    }

    /// <summary>
    /// <paramref name="minutes"/> in the unit a pay calculation multiplies — hours to two
    /// decimals, halves away from zero. It exists so that one definition is shared rather
    /// than to change an answer: hours are elapsed whole minutes rounded once, at two
    /// decimals.
    /// </summary>
    public static decimal Hours(long minutes) =>
        Math.Round(minutes / 60m, 2, MidpointRounding.AwayFromZero);

    /// <summary><paramref name="minutes"/> in words: <c>1 hour 3 minutes</c>, <c>42 minutes</c>.</summary>
    public static string Words(long minutes)
    {
        // Example: 63 minutes gives 1 hour 3 minutes; 120 gives 2 hours; 0 gives 0 minutes.
        var hours = minutes / 60;
        var remainder = minutes % 60;
        var hourText = hours == 1 ? "1 hour" : string.Create(CultureInfo.InvariantCulture, $"{hours} hours");
        var minuteText = remainder == 1 ? "1 minute" : string.Create(CultureInfo.InvariantCulture, $"{remainder} minutes");
        return hours == 0 ? minuteText : remainder == 0 ? hourText : $"{hourText} {minuteText}";
    }

    /// <summary>Local 12-hour clock time, e.g. <c>9:03 PM</c>.</summary>
    /// <remarks>
    /// The 12-hour form is fixed regardless of the machine's locale rather than left to the current
    /// culture: the clock is shown on registers whose culture setting the attendant never chooses,
    /// and a statement read aloud ("nine thirty-one PM") must match the mark in the record.
    /// </remarks>
    public static string Time(DateTimeOffset at) =>
        at.ToString("h:mm tt", CultureInfo.InvariantCulture);

    /// <summary>Local calendar day, e.g. <c>Mon 6 Oct</c>.</summary>
    public static string Day(DateTimeOffset at) =>
        at.ToString("ddd d MMM", CultureInfo.InvariantCulture);

    /// <summary>
    /// The instant on <paramref name="day"/> at <paramref name="time"/>, in <paramref name="zone"/> — how
    /// an edited mark is made: an attendant names a date and a clock time, never an offset.
    /// A clock time the zone skips or repeats takes the offset the zone reports for it rather
    /// than falling into an exception: the mark is for somebody whose shift is over.
    /// </summary>
    public static DateTimeOffset At(DateOnly day, TimeOnly time, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        // Unspecified kind makes GetUtcOffset read the value as the zone's own local time.
        var local = day.ToDateTime(time, DateTimeKind.Unspecified);
        // For a repeated time GetUtcOffset returns the zone's standard offset; for a skipped one
        // it returns the base offset, so this never throws.
        return new DateTimeOffset(local, zone.GetUtcOffset(local));
    }

    /// <summary>The local calendar day an instant falls on — the day an edited mark answers to.</summary>
    public static DateOnly DayOf(DateTimeOffset at) => DateOnly.FromDateTime(at.DateTime);
}
