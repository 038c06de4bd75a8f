/*
 * Tests the time clock screen. An employee's code, typed digit by digit and accepted, punches them
 * in and shows them in the hours report. A code that belongs to no one is refused with a message,
 * and nothing is booked.
 */
using JalmeTia.Core.Security;
using JalmeTia.ViewModels.TimeClock;

namespace JalmeTia.Tests.ViewModels;

public sealed class TimeClockTests
{
    [Fact]
    public void A_code_typed_at_the_time_clock_clocks_in_and_the_hours_report_shows_who_is_in()
    {
        var dialogs = new DialogScript();
        var s = DialogScript.Register(dialogs);
        // The employee is added under an admin authorization from station "Register 1", and the
        // code registered here is the one typed below.
        s.TimeClock.AddEmployee("Robin", "4821", AuthorizationResult.AllowedByAdmin(Operator.Station("Register 1")));
        var clock = new TimeClockViewModel(s.TimeClock, "Register 1");

        foreach (char digit in "4821") clock.Type(digit);
        clock.Accept();

        Assert.True(clock.Punched);
        Assert.Null(clock.Result);   // the clock stays open for the next person
        var clockedIn = new HoursReportViewModel(s).Figures.Single(f => f.Label == "Clocked in now");
        Assert.Equal("1", clockedIn.Value);
        Assert.Contains("Robin", clockedIn.Note);
    }

    [Fact]
    public void A_code_that_is_nobodys_is_refused_on_the_clock_in_words()
    {
        var s = DialogScript.Register(new DialogScript());
        var clock = new TimeClockViewModel(s.TimeClock, "Register 1");

        foreach (char digit in "0000") clock.Type(digit);
        clock.Accept();

        Assert.False(clock.Punched);
        Assert.NotEmpty(clock.Message);
        // An empty Effective book confirms that the refused code recorded no punch.
        Assert.Empty(s.TimeClock.Book().Effective);
    }
}
