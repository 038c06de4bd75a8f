/*
 * Tests RegisterEventSender. It queues a register event, sends it through a channel that can be
 * switched down, waits out a retry by moving a settable clock, and reconciles the register list
 * with the site once the event is delivered.
 */
using JalmeTia.Core;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
using JalmeTia.Data.Site;

namespace JalmeTia.Tests.Data;

public sealed class RegisterEventSenderTests : IDisposable
{
    private static readonly DateTimeOffset Nine = new(2026, 5, 4, 9, 0, 0, TimeSpan.Zero);

    private readonly EphemeralRegisterSigner _front = new(1);

    public void Dispose() => _front.Dispose();

    private sealed class Clock : IClock
    {
        public DateTimeOffset Now { get; set; } = Nine;
    }

    /// <summary>The site's register door: it takes a change once it is up, and lists what it holds.</summary>
    private sealed class Door : IRegisterEventChannel
    {
        /// <summary>
        /// Up switches both calls between success and a "no route to host" failure.
        /// </summary>
        public bool Up { get; set; }
        public string Name => "the site";
        public Task<EventDelivery> SendAsync(RegisterEvent e, CancellationToken cancellationToken = default) =>
            Task.FromResult(Up ? EventDelivery.Done("applied", "renamed") : EventDelivery.NotYet("no route to host"));
        public Task<ReconcileResult> ReconcileAsync(RegisterListSnapshot snapshot, CancellationToken cancellationToken = default) =>
            Task.FromResult(Up ? ReconcileResult.Of(new SiteRegisterList(Nine, null, [], 2, 1)) : ReconcileResult.Unreachable("no route to host"));
    }

    [Fact]
    public async Task A_change_waits_out_a_site_that_cannot_be_reached_and_goes_once_it_can()
    {
        var clock = new Clock();
        var door = new Door();
        var front = new RegisterRecord(1, [], "Front", null).Admit(_front.Identity.PublicKey, "Ada", Nine);
        // The sender sees a list holding only register 1 and takes 1 as its own station.
        var sender = new RegisterEventSender(new RegisterEventQueue(null), door, clock, () => new RegisterList([front]), () => 1);
        var renamed = RegisterEvent.Renamed(front with { Name = "Till 1" }, 1, "Ada", Nine);

        sender.Enqueue(renamed);
        // With the site down nothing is sent, one event waits, nothing is reconciled, and the
        // status holds the channel's reason.
        var down = await sender.SendDueAsync();
        Assert.Equal((0, 1, false), (down.Sent, down.StillWaiting, down.Reconciled));
        Assert.Contains("no route to host", sender.Status(renamed.Id));

        door.Up = true;
        // The site is up, but the clock has not moved, so the event is not yet due and nothing
        // goes.
        Assert.Equal(0, (await sender.SendDueAsync()).Sent);
        // Moving the clock to Nine plus FirstRetry makes the event due.
        clock.Now = Nine + RegisterEventSender.FirstRetry;
        var up = await sender.SendDueAsync();

        // The event goes, the queue empties, and reconciling succeeds.
        Assert.Equal((1, 0, true), (up.Sent, up.StillWaiting, up.Reconciled));
        Assert.StartsWith("Told Lakeshore's site: renamed", sender.Status(renamed.Id));
        // State keeps the site's list from the reconcile, whose seat count is 2.
        Assert.Equal(2, sender.State!.Site.SeatsLicensed);
    }
}
