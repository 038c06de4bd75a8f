namespace JalmeTia.Core.TimeClock;

/// <summary>
/// How the business counts its hours: the length of one count, the day a week begins on,
/// and - for a fortnight - a date that one of them began on.
/// </summary>
public sealed record TimeClockSettings(
    PayPeriodLength Length = PayPeriodLength.Weekly,
    DayOfWeek WeekStarts = DayOfWeek.Monday,
    DateOnly? FirstDay = null)
{
    /// <summary>The default: a week starting Monday.</summary>
    public static TimeClockSettings Default { get; } = new();

    /// <summary>
    /// What a fortnight that has not been told otherwise is counted from. A Monday.
    /// </summary>
    public static DateOnly DefaultFirstDay { get; } = new(2026, 1, 5);

    /// <summary>The pay period a day falls in, first day through last.</summary>
    public (DateOnly First, DateOnly Last) PeriodOf(DateOnly day)
    {
        switch (Length)
        {
            case PayPeriodLength.EveryTwoWeeks:
                var first = FirstDay ?? DefaultFirstDay;
                // Floor, not truncate: a day before the anchored start belongs to the fortnight
                // before, not to the one that begins afterwards.
                var diff = day.DayNumber - first.DayNumber;
                // Example: anchored Mon 5 Jan 2026, the day Sun 4 Jan gives diff -1, floor(-1/14)
                // = -1, so the block starts Mon 22 Dec 2025.
                var block = first.AddDays((int)Math.Floor(diff / 14.0) * 14);
                return (block, block.AddDays(13));

            case PayPeriodLength.TwiceAMonth:
                // The first half is always the 1st to the 15th; the second half runs to 28, 29, 30
                // or 31 as the month has.
                return day.Day <= 15
                    ? (new DateOnly(day.Year, day.Month, 1), new DateOnly(day.Year, day.Month, 15))
                    : (new DateOnly(day.Year, day.Month, 16), new DateOnly(day.Year, day.Month, DateTime.DaysInMonth(day.Year, day.Month)));

            case PayPeriodLength.Monthly:
                return (new DateOnly(day.Year, day.Month, 1), new DateOnly(day.Year, day.Month, DateTime.DaysInMonth(day.Year, day.Month)));

            default:
                // Adding 7 before the modulo keeps the offset from 0 to 6 when the day's number is
                // lower than the start's. With a Sunday start, a Wednesday is 3 days in.
                var offset = ((int)day.DayOfWeek - (int)WeekStarts + 7) % 7;
                // Holds the first day of the week, which is a Monday only when WeekStarts is.
                var monday = day.AddDays(-offset);
                return (monday, monday.AddDays(6));
        }
    }

    /// <summary>The pay period before the one a day falls in.</summary>
    public (DateOnly First, DateOnly Last) PeriodBefore(DateOnly day)
    {
        var (first, _) = PeriodOf(day);
        // The day before this period's first day always lies in the period before, for every
        // length.
        return PeriodOf(first.AddDays(-1));
    }

    /// <summary>The count for the Settings page.</summary>
    public string Describe() => Length switch
    {
        PayPeriodLength.EveryTwoWeeks =>
            $"Every two weeks, counted from {(FirstDay ?? DefaultFirstDay).ToString("ddd d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture)}",
        PayPeriodLength.TwiceAMonth => "Twice a month (the 1st to the 15th, the 16th to the month's end)",
        PayPeriodLength.Monthly => "Monthly (the calendar month)",
        _ => $"Weekly, {WeekStarts} to {(DayOfWeek)(((int)WeekStarts + 6) % 7)}",
    };

    /// <summary>
    /// The year is printed once when both ends share it, and on both ends when the period crosses
    /// New Year.
    /// </summary>
    public static string Dates((DateOnly First, DateOnly Last) period)
        => period.First.Year == period.Last.Year
            ? $"{period.First.ToString("ddd d MMM", System.Globalization.CultureInfo.InvariantCulture)} - {period.Last.ToString("ddd d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture)}"
            : $"{period.First.ToString("ddd d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture)} - {period.Last.ToString("ddd d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture)}";
}
