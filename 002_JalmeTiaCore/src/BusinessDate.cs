namespace JalmeTia.Core;

/// <summary>
/// The day a moment belongs to in the shop's books: the calendar date on the clock of the
/// register it happened on, so every register files the same moment under the same day.
/// </summary>
public static class BusinessDate
{
    /// <summary>
    /// The date of <paramref name="at"/> in its own offset - a sale rung at 23:50 on the 3rd
    /// belongs to the 3rd on whichever register reads it. An instant kept in another offset (UTC
    /// from the site) is put into local time by its caller first.
    /// </summary>
    public static DateOnly Of(DateTimeOffset at) => DateOnly.FromDateTime(at.DateTime);

    /// <summary>Today, by the register's clock.</summary>
    public static DateOnly Today(IClock clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        return Of(clock.Now);
    }
}
