/*
 * Checks that BusinessDate.Of takes the calendar date from the moment's own offset rather than
 * from UTC, and that Today reads the same date from an injected clock, so one instant stated in
 * two offsets can land on two dates.
 */
using JalmeTia.Core;

namespace JalmeTia.Tests.Core;

public sealed class BusinessDateTests
{
    /// <summary>
    /// Clock whose Now never moves, so Today can be pinned to the late sale.
    /// </summary>
    private sealed class FixedClock(DateTimeOffset now) : IClock
    {
        public DateTimeOffset Now { get; } = now;
    }

    [Fact]
    public void A_moment_belongs_to_the_date_on_its_own_registers_clock()
    {
        var lateSale = new DateTimeOffset(2026, 3, 3, 23, 50, 0, TimeSpan.FromHours(-5));

        Assert.Equal(new DateOnly(2026, 3, 3), BusinessDate.Of(lateSale));
        // The same instant kept in UTC is already the 4th there.
        Assert.Equal(new DateOnly(2026, 3, 4), BusinessDate.Of(lateSale.ToUniversalTime()));
        // Ten minutes after 23:50 at UTC-5 is local midnight, so the local date moves on as well.
        Assert.Equal(new DateOnly(2026, 3, 4), BusinessDate.Of(lateSale.AddMinutes(10)));
        Assert.Equal(new DateOnly(2026, 3, 3), BusinessDate.Today(new FixedClock(lateSale)));
    }
}
