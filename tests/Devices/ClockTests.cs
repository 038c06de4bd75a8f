/*
 * Checks how WindowsClockSyncCheck.Evaluate grades Windows time settings against a fixed noon.
 * Disabled settings or NoSync give Off, NTP last synced 8 days ago is still Synchronising, and NTP
 * last synced 9 days ago is Stale.
 */
using JalmeTia.Core;
using JalmeTia.Devices.Clock;

namespace JalmeTia.Tests.Devices;

public sealed class ClockTests
{
    private static readonly DateTimeOffset Now = new(2026, 3, 14, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds an event XML whose TimeCreated SystemTime is the given instant's clock time followed
    /// by a Z, which is correct here because Now is UTC.
    /// </summary>
    private static string Synced(DateTimeOffset at) =>
        $"<Event><System><TimeCreated SystemTime='{at:yyyy-MM-ddTHH:mm:ss}Z'/></System></Event>";

    [Fact]
    public void Windows_time_is_read_as_off_in_sync_or_stale()
    {
        Assert.Equal(ClockSyncState.Off, WindowsClockSyncCheck.Evaluate(new(false, null, null, null, null), Now).State);
        Assert.Equal(ClockSyncState.Off, WindowsClockSyncCheck.Evaluate(new(true, 3, "NoSync", null, null), Now).State);
        Assert.Equal(ClockSyncState.Synchronising,
            WindowsClockSyncCheck.Evaluate(new(true, 3, "NTP", null, Synced(Now.AddDays(-8))), Now).State);
        Assert.Equal(ClockSyncState.Stale,
            WindowsClockSyncCheck.Evaluate(new(true, 3, "NTP", null, Synced(Now.AddDays(-9))), Now).State);
    }
}
