using System;

namespace JalmeTia.ViewModels.Updates;

/// <summary>
/// The stuck register tries for an update on its own at most this often - kept apart so tests
/// drive the cadence without a real clock.
/// </summary>
public sealed class StuckUpdateChecks
{
    public static readonly TimeSpan Every = TimeSpan.FromMinutes(30);

    private DateTimeOffset? _last;

    /// <summary>True when this tick is one a check is due: at once on getting stuck, then at most
    /// every <see cref="Every"/> while it stays so. Not being stuck resets the cadence.</summary>
    public bool Due(bool stuck, DateTimeOffset now)
    {
        // Leaving the stuck state clears the last time, so the next stuck tick checks at once.
        if (!stuck)
        {
            _last = null;
            return false;
        }

        // Example: checked at 10:00; a tick at 10:29 is refused, one at 10:30 is due and becomes
        // the new last time.
        if (_last is { } last && now - last < Every)
        {
            return false;
        }

        _last = now;
        return true;
    }
}
