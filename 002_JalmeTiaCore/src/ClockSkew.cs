using System.Globalization;
using JalmeTia.Core.Sync;

namespace JalmeTia.Core;

/// <summary>
/// How far one register's clock is from this one's - the owner should hear of it the day
/// a date on a sale starts being wrong, not when a month's figures will not add up.
/// </summary>
public static class ClockSkew
{
    /// <summary>A minute of disagreement is normal; two is not.</summary>
    public static readonly TimeSpan WarnAbove = TimeSpan.FromMinutes(2);

    /// <summary>How far the peer's clock is from this one's - positive when it runs ahead.</summary>
    public static TimeSpan Between(PeerHeartbeat heartbeat)
    {
        ArgumentNullException.ThrowIfNull(heartbeat);
        // Subtracting the hearing time from the peer's reported time makes a peer that runs ahead
        // come out positive; a clock five minutes fast gives plus five minutes.
        return heartbeat.TheirClock - heartbeat.HeardAt;
    }

    /// <summary>The difference in whole minutes, whichever clock is ahead.</summary>
    public static long Minutes(PeerHeartbeat heartbeat) =>
        (long)Math.Round(Math.Abs(Between(heartbeat).TotalMinutes), MidpointRounding.AwayFromZero);

    /// <summary>A warning line the office should see, or null when the two clocks agree.</summary>
    public static string? Warning(PeerHeartbeat? heartbeat)
    {
        // Duration makes the test symmetric, and exactly two minutes either way still counts as
        // agreement; only more than that warns.
        if (heartbeat is null || Between(heartbeat).Duration() <= WarnAbove)
        {
            return null;
        }

        // Invariant culture keeps the minutes written the same on every register, whatever its
        // regional settings.
        return string.Create(
            CultureInfo.InvariantCulture,
            $"Register {heartbeat.Register}'s clock differs from this register's by {Minutes(heartbeat)} minutes (it is {(Between(heartbeat) > TimeSpan.Zero ? "ahead" : "behind")}). Dates on sales could be wrong. Ask GT to turn on Windows time sync.");
    }
}
