/*
 * Tests IssueDesk sending queued issue reports to SimulatedIssueChannel, with a clock the test can
 * move. Submit puts a report in the queue and the desk's Sender delivers it. SendAllNowAsync sends
 * whatever waits. SendDueAsync is called only after the clock moves two hours.
 */
using JalmeTia.Core;
using JalmeTia.Core.Issues;
using JalmeTia.Data.Issues;

namespace JalmeTia.Tests.Data;

public sealed class IssueSenderTests
{
    private sealed class Clock : IClock
    {
        public DateTimeOffset Now { get; set; } = new(2026, 3, 10, 12, 0, 0, TimeSpan.Zero);
    }

    private static readonly DeviceSnapshot Device = new("None", "Absent", string.Empty);

    /// <summary>
    /// The channel lists the first line of the description as the title, as the first test asserts.
    /// </summary>
    private static IssueReport Report(DateTimeOffset at) => new(Guid.NewGuid(), IssueKind.Problem, IssueSeverity.Annoying,
        "Receipt printer stops after lunch\nThe light stays green.", at, null,
        new IssueDiagnostics(1, "Register 1", "clerk", "1.0", "release", "Sale", string.Empty, true,
            Device, string.Empty, Device, Device, []));

    [Fact]
    public async Task A_queued_report_is_sent_to_the_simulated_site_and_leaves_the_queue()
    {
        var clock = new Clock();
        var channel = new SimulatedIssueChannel(null, () => clock.Now, []);
        var desk = new IssueDesk(new IssueQueue(null), channel, clock);

        desk.Submit(Report(clock.Now));
        var pass = await desk.Sender.SendAllNowAsync();

        // One sent, none failed and none waiting after the pass.
        Assert.Equal((1, 0, 0), (pass.Sent, pass.Failed, pass.StillWaiting));
        Assert.Equal(1, channel.ReceivedCount);
        var listed = await channel.ListAsync();
        Assert.Equal("Receipt printer stops after lunch", Assert.Single(listed.Items).Title);
    }

    [Fact]
    public async Task While_the_site_cannot_be_reached_the_report_waits_and_goes_once_it_can()
    {
        var clock = new Clock();
        // Offline makes every send fail to reach the site.
        var channel = new SimulatedIssueChannel(null, () => clock.Now, []) { Offline = true };
        var desk = new IssueDesk(new IssueQueue(null), channel, clock);
        desk.Submit(Report(clock.Now));

        var first = await desk.Sender.SendAllNowAsync();
        // An unreachable site leaves the report waiting rather than failed, and the channel
        // receives nothing.
        Assert.Equal(1, first.StillWaiting);
        Assert.Equal(0, channel.ReceivedCount);

        channel.Offline = false;
        // Two hours later, with the site back, SendDueAsync finds the report due and sends it,
        // leaving nothing waiting.
        clock.Now = clock.Now.AddHours(2);
        var later = await desk.Sender.SendDueAsync();
        Assert.Equal((1, 0), (later.Sent, later.StillWaiting));
    }
}
