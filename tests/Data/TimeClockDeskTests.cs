/*
 * Tests TimeClockDesk with one employee, Robin, code 4821, added under an admin authorization from
 * the Front station. Punches with one code alternate in and out as the clock moves. A code that
 * belongs to no one records no punch and adds a line to the security list.
 */
using JalmeTia.Core.Security;
using JalmeTia.Core.TimeClock;
using JalmeTia.Data;

namespace JalmeTia.Tests.Data;

public sealed class TimeClockDeskTests
{
    private sealed class Clock(DateTimeOffset now) : JalmeTia.Core.IClock
    {
        public DateTimeOffset Now { get; set; } = now;
    }

    private static (TimeClockDesk Desk, InMemoryTimeClockStore Store, Clock Clock, List<string> Security) Desk()
    {
        var clock = new Clock(new DateTimeOffset(2026, 3, 10, 9, 0, 0, TimeSpan.Zero));
        var store = new InMemoryTimeClockStore();
        var security = new List<string>();
        // The PIN vault and the desk share one clock, and both are given 1000 iterations.
        var desk = new TimeClockDesk(store, new PinVault(new InMemoryCredentialStore(), clock, iterations: 1000),
            () => clock.Now, () => (1, "Front"), () => TimeClockSettings.Default, recordSecurity: security.Add, iterations: 1000);
        desk.AddEmployee("Robin", "4821", AuthorizationResult.AllowedByAdmin(Operator.Station("Front")));
        return (desk, store, clock, security);
    }

    [Fact]
    public void A_clock_code_punches_in_then_out()
    {
        var (desk, store, clock, _) = Desk();

        Assert.True(desk.Punch("4821").Punched);
        clock.Now = clock.Now.AddHours(8);
        // The same code eight hours later is recorded as Out.
        Assert.True(desk.Punch("4821").Punched);

        Assert.Equal([PunchDirection.In, PunchDirection.Out], store.Punches().Select(p => p.Direction));
    }

    [Fact]
    public void A_code_that_is_nobodys_records_nothing_and_is_written_down()
    {
        var (desk, store, _, security) = Desk();

        // 0000 is no one's code: nothing is punched, and the last security line says "nobody's".
        Assert.False(desk.Punch("0000").Punched);

        Assert.Empty(store.Punches());
        Assert.Contains("nobody's", security[^1]);
    }
}
