namespace JalmeTia.Core.Site;

/// <summary>What the licence clock saves between sessions: its floor, the anchor and
/// its sequence, and the wall clock at the last save.</summary>
public sealed record LicenceClockState(
    DateTimeOffset Floor,
    DateTimeOffset? Anchor,
    long AnchorSequence,
    // The wall clock at the last save: on the next start, only wall-clock time that has
    // passed since then moves the saved floor forward.
    DateTimeOffset? Wall = null);

/// <summary>The register's notion of "now" for deciding a licence. It is the latest of
/// the saved floor, the anchor and recorded issue times, and the wall clock, and it only
/// ever moves forward: monotonic time since the last look advances it, and a wall clock
/// set back does not move it backward.</summary>
public sealed class LicenceClock
{
    /// <summary>How often the clock's state is meant to be saved.</summary>
    public static readonly TimeSpan SaveEvery = TimeSpan.FromMinutes(10);

    /// <summary>How far this clock may be ahead of the wall clock before
    /// <see cref="Behind"/> reports it.</summary>
    public static readonly TimeSpan BehindTolerance = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Never moves backward through Advance. Only Anchor replaces it outright.
    /// </summary>
    private DateTimeOffset _floor;
    private DateTimeOffset? _anchor;
    private long _anchorSequence;
    /// <summary>
    /// The monotonic reading the floor has been counted up to. A lower reading never replaces it.
    /// </summary>
    private TimeSpan _monotonic;
    private DateTimeOffset _wall;

    private LicenceClock(DateTimeOffset floor, DateTimeOffset? anchor, long anchorSequence,
        TimeSpan monotonic, DateTimeOffset wall)
    {
        _floor = floor;
        _anchor = anchor;
        _anchorSequence = anchorSequence;
        _monotonic = monotonic;
        _wall = wall;
    }

    /// <summary>The register's "now" to decide a licence by: never earlier than what the
    /// register has already known.</summary>
    public DateTimeOffset Now => _floor;

    /// <summary>The monotonic time the floor is counted up to.</summary>
    public TimeSpan MonotonicAt => _monotonic;

    /// <summary>What to save for next time.</summary>
    public LicenceClockState State => new(_floor, _anchor, _anchorSequence, _wall);

    /// <summary>Start this session's clock from the saved state (null for the first
    /// session), the held entries' issue times (<paramref name="heldIssued"/>), this
    /// machine's newest own entry above the saved anchor sequence
    /// (<paramref name="newestOwnEntryAbove"/>), optionally its newest own entry before
    /// <paramref name="heldUntil"/>, and the wall and monotonic clocks now.</summary>
    public static LicenceClock Start(LicenceClockState? stored,
        IEnumerable<DateTimeOffset?> heldIssued, Func<long, DateTimeOffset?> newestOwnEntryAbove,
        DateTimeOffset wallNow, TimeSpan monotonicNow, DateTimeOffset? heldUntil = null,
        Func<DateTimeOffset, DateTimeOffset?>? newestOwnEntryBefore = null)
    {
        ArgumentNullException.ThrowIfNull(heldIssued);
        ArgumentNullException.ThrowIfNull(newestOwnEntryAbove);
        var anchorSequence = stored?.AnchorSequence ?? 0;

        // The saved floor moves forward by the wall-clock time since the last save; a
        // wall clock earlier than the last save adds nothing.
        var elapsed = stored?.Wall is { } spoken && wallNow > spoken ? wallNow - spoken : TimeSpan.Zero;
        // An anchor can exceed the aged floor, so the later of the two wins.
        DateTimeOffset? seed = Max(stored is null ? null : stored.Floor + elapsed, stored?.Anchor);
        foreach (var issued in heldIssued)
        {
            seed = Max(seed, issued);
        }

        // Only own entries newer than the saved anchor sequence can prove time has passed since
        // the last anchor.
        seed = Max(seed, newestOwnEntryAbove(anchorSequence));

        if (heldUntil is { } until && newestOwnEntryBefore is not null)
        {
            seed = Max(seed, newestOwnEntryBefore(until));
        }

        // Seed is null only with no saved state and no entries, and then the wall clock is the
        // start.
        var clock = new LicenceClock(seed ?? wallNow, stored?.Anchor, anchorSequence,
            monotonicNow, wallNow);
        // The monotonic reading equals the stored one, so the step is zero. This call only raises
        // the floor to a later wall clock.
        clock.Advance(wallNow, monotonicNow);
        return clock;
    }

    /// <summary>Advance the floor by the monotonic time since the last look (never
    /// backward), then raise it to the wall clock now if that is later.</summary>
    public DateTimeOffset Advance(DateTimeOffset wallNow, TimeSpan monotonicNow)
    {
        // A lower monotonic reading, for example from a fresh counter, gives a negative step and
        // is ignored.
        var step = monotonicNow - _monotonic;
        if (step > TimeSpan.Zero)
        {
            _floor += step;
        }

        if (monotonicNow > _monotonic)
        {
            _monotonic = monotonicNow;
        }

        if (wallNow > _floor)
        {
            _floor = wallNow;
        }

        // The wall clock is saved even when it is behind the floor, so the next start ages the
        // floor only by wall time that really passes.
        _wall = wallNow;
        return _floor;
    }

    /// <summary>The register has recorded an issue at this time: the floor and the anchor
    /// are set to it, along with the register's highest own sequence.</summary>
    public void Anchor(DateTimeOffset issued, long ownHighestSequence, TimeSpan monotonicNow)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(ownHighestSequence);
        // The floor takes the issue time as it is, even if that is earlier than the current floor.
        _floor = issued;
        _anchor = issued;
        _anchorSequence = ownHighestSequence;
        _monotonic = monotonicNow;
    }

    /// <summary>How far this clock is ahead of the given wall clock, or null when it is
    /// within <see cref="BehindTolerance"/>.</summary>
    public TimeSpan? Behind(DateTimeOffset wallNow)
    {
        var ahead = _floor - wallNow;
        // For example, floor 10:25 against wall 10:10 reports 15 minutes. Against wall 10:20 it
        // reports null.
        return ahead > BehindTolerance ? ahead : null;
    }

    /// <summary>
    /// A null counts as lower than any time, so Max is null only when both are null.
    /// </summary>
    private static DateTimeOffset? Max(DateTimeOffset? a, DateTimeOffset? b) =>
        a is null ? b : b is null ? a : a > b ? a : b;
}
