using System.Globalization;
using JalmeTia.Core.Corrections;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Sales;

namespace JalmeTia.Core.Reporting;

/// <summary>
/// Taking End of Day locks on. What's locked and when, built once so every read
/// asks the same question and gets the same answer.
/// </summary>
public sealed class DayLocks
{
    private readonly Dictionary<DateOnly, List<EndOfDayTaken>> _closes;
    private readonly Dictionary<DateOnly, List<EndOfDayReopened>> _reopens;
    private readonly DateOnly _last;

    private DayLocks(IEnumerable<EndOfDayTaken> closes, IEnumerable<EndOfDayReopened> reopens)
    {
        // Closes are grouped by day and kept in TakenAt order, so ClosesOf and LockOf see the
        // earliest close first.
        _closes = closes.GroupBy(c => c.Day).ToDictionary(g => g.Key, g => g.OrderBy(c => c.TakenAt).ToList());
        // Reopens are likewise kept in At order, so ReopeningOf returns the earliest reopen that
        // holds a close off.
        _reopens = reopens.GroupBy(r => r.Day).ToDictionary(g => g.Key, g => g.OrderBy(r => r.At).ToList());
        // The latest day with any close. Nothing past it can be locked, so Place stops walking
        // there. With no closes it is MinValue and every day is past it.
        _last = _closes.Count == 0 ? DateOnly.MinValue : _closes.Keys.Max();
    }

    public static DayLocks None { get; } = new([], []);

    /// <param name="closes">Every lock, standing or replaced.</param>
    /// <param name="reopens">The reopens; omit for no reopens at all.</param>
    public static DayLocks From(IEnumerable<EndOfDayTaken> closes, IEnumerable<EndOfDayReopened>? reopens = null)
    {
        ArgumentNullException.ThrowIfNull(closes);
        // Both are copied into lists first, so a lazy sequence is read only once.
        return new DayLocks(closes.ToList(), (reopens ?? []).ToList());
    }

    public IReadOnlyList<EndOfDayTaken> ClosesOf(DateOnly day) => _closes.TryGetValue(day, out var all) ? all : [];
    public IReadOnlyList<EndOfDayReopened> ReopensOf(DateOnly day) => _reopens.TryGetValue(day, out var found) ? found : [];

    /// <summary>Whether a reopen on its day holds this close off.</summary>
    public bool Reopened(EndOfDayTaken close)
    {
        ArgumentNullException.ThrowIfNull(close);
        return ReopensOf(close.Day).Any(r => Held(r.Covers, r.At, close.Order, close.TakenAt));
    }

    /// <summary>The reopen that holds this one off.</summary>
    public EndOfDayReopened? ReopeningOf(EndOfDayTaken close)
    {
        ArgumentNullException.ThrowIfNull(close);
        return ReopensOf(close.Day).FirstOrDefault(r => Held(r.Covers, r.At, close.Order, close.TakenAt));
    }

    /// <summary>What's locked this day, or null if nothing is - the lock with a reopen on it doesn't count.</summary>
    public EndOfDayTaken? LockOf(DateOnly day)
        => ClosesOf(day).FirstOrDefault(c => c.Locks && !Reopened(c));

    public bool IsLocked(DateOnly day) => LockOf(day) is not null;

    /// <summary>
    /// The closes that actually stand this day: not one a reopen has put back.
    /// </summary>
    public IReadOnlyList<EndOfDayTaken> Standing(DateOnly day)
        => ClosesOf(day).Where(c => !Reopened(c)).ToList();

    /// <summary>
    /// Whether an entry with this stamp can still go on this day.
    /// </summary>
    public bool Admits(DateOnly day, EntryOrder? origin, DateTimeOffset at)
        => Admission(day, origin, at) != Taken.No;

    private enum Taken { No, Yes, WhileReopened }

    /// <summary>
    /// Whether this day takes an entry with this stamp, and whether only because a
    /// reopen stands over the lock that would have held it.
    /// </summary>
    private Taken Admission(DateOnly day, EntryOrder? origin, DateTimeOffset at)
    {
        // on: some lock has no reopen over it. off: one of those unreopened locks holds this
        // entry. held: any lock holds it. any: the day has a lock at all.
        var on = false;
        var off = false;
        var held = false;
        var any = false;
        foreach (var close in ClosesOf(day).Where(c => c.Locks))
        {
            any = true;
            var here = Held(close.Covers, close.TakenAt, origin, at);
            held |= here;
            var after = ReopensOf(day).Where(r => Held(r.Covers, r.At, close.Order, close.TakenAt)).ToList();
            // An unreopened lock that doesn't hold the entry shuts the day to it; this is settled
            // after the loop.
            if (after.Count == 0) { on = true; off |= here; continue; }
            // The lock doesn't hold the entry, but a reopen over it does. The entry falls between
            // the close and the reopen, so it can't go on this day.
            if (!here && after.Any(r => Held(r.Covers, r.At, origin, at))) return Taken.No;
        }
        if (on && !off) return Taken.No;
        // With no locks the day takes the entry outright. If locks exist but none holds it, it is
        // taken only because a reopen stands.
        return !any || held ? Taken.Yes : Taken.WhileReopened;
    }

    /// <summary>
    /// Whether a standing lock on this day holds this entry.
    /// </summary>
    public bool HeldByStanding(DateOnly day, EntryOrder? origin, DateTimeOffset at)
        => ClosesOf(day).Any(c => c.Locks && !Reopened(c) && Held(c.Covers, c.TakenAt, origin, at));

    /// <summary>Whether an entry with this stamp is on its own register's page for this day.</summary>
    public bool OnPage(DateOnly day, EntryOrder? origin, DateTimeOffset at) => Place(day, origin, at) == day;

    /// <summary>
    /// The day an entry taken on <paramref name="day"/> belongs on.
    /// </summary>
    public DateOnly Place(DateOnly day, EntryOrder? origin, DateTimeOffset at)
    {
        // This always ends, because every step moves forward one day and any day past _last
        // returns at once.
        while (true)
        {
            if (day > _last) return day;
            if (Admission(day, origin, at) != Taken.No)
            {
                // These are the reopens over locks that don't hold the entry, where the reopen
                // itself doesn't hold it either. They are the reopens the entry came after.
                var after = ClosesOf(day)
                    .Where(c => c.Locks && !Held(c.Covers, c.TakenAt, origin, at))
                    .SelectMany(c => ReopensOf(day).Where(r => Held(r.Covers, r.At, c.Order, c.TakenAt)
                        && !Held(r.Covers, r.At, origin, at)))
                    .ToList();
                if (after.Count == 0 || day.AddDays(1) > _last) return day;
                var next = Place(day.AddDays(1), origin, at);
                // The entry moves on only when the next day's standing lock holds it and comes
                // before one of those reopens. Otherwise it stays here.
                return ClosesOf(next).Any(c => c.Locks && !Reopened(c)
                    && Held(c.Covers, c.TakenAt, origin, at)
                    && after.Any(r => !Held(c.Covers, c.TakenAt, r.Order, r.At)))
                    ? next : day;
            }
            day = day.AddDays(1);
        }
    }

    /// <summary>A correction that landed on a locked day moved to the next one; null when it didn't.</summary>
    public DateOnly? Moved(DateTimeOffset at, EntryOrder? origin)
    {
        var landsOn = BusinessDate.Of(at);
        var day = Place(landsOn, origin, at);
        return day == landsOn ? null : day;
    }

    /// <summary>
    /// A correction with the day it lands on worked out against these locks. Only an
    /// adjustment is moved; any other kind is returned as it is.
    /// </summary>
    public SaleCorrection Placed(SaleCorrection correction, EntryOrder? origin, IEnumerable<DateOnly>? pieceDays = null)
    {
        ArgumentNullException.ThrowIfNull(correction);
        if (correction.Kind != CorrectionKind.ReassignDealer) return correction;
        var landsOn = correction.LandsOn;
        // A piece day before the correction's own counts as the correction's own day.
        var days = new List<DateOnly> { landsOn }
            .Concat((pieceDays ?? []).Select(d => d > landsOn ? d : landsOn)).ToList();
        // The move starts from the latest day, so the correction is not put before any of its
        // pieces.
        return days.All(d => Admits(d, origin, correction.RecordedAt)) ? correction
            : Place(days.Max(), origin, correction.RecordedAt) is var next && next != landsOn
                ? correction with { LandsOn = next, MovedFrom = landsOn }
                : correction;
    }

    /// <summary>The pieces a correction's sales converted into, for where it lands.</summary>
    public static IReadOnlyList<DateOnly> PieceDays(SaleCorrection correction, IEnumerable<CompletedSale> sales)
    {
        ArgumentNullException.ThrowIfNull(correction);
        ArgumentNullException.ThrowIfNull(sales);
        // The corrected sale itself, and returns of the corrected line completed no
        // later than the correction was recorded.
        var days = new List<DateOnly>();
        // The && binds tighter than ||. A non-return sale of the invoice counts whatever its time;
        // a return counts only if it was completed by RecordedAt and returns the corrected line.
        days.AddRange(sales.Where(s => s.Number == correction.Invoice && !s.IsReturn
                || s.ReturnOf == correction.Invoice && s.CompletedAt <= correction.RecordedAt
                   && s.Lines.Any(l => l.ReturnsLineId == correction.LineId))
            .Select(s => s.Day));
        return days;
    }

    /// <summary>
    /// The next day from this one that an entry no lock can hold lands on.
    /// </summary>
    public DateOnly NextOpen(DateOnly day) => Place(day, origin: null, DateTimeOffset.MaxValue);

    /// <summary>The sentence saying this day is locked, or null when it isn't.</summary>
    public string? LockedWords(DateOnly day)
    {
        var close = LockOf(day);
        if (close is null) return null;
        return string.Create(CultureInfo.InvariantCulture,
            $"End of Day for {day:ddd d MMM yyyy} is taken ({close.Name}, {close.TakenAt.ToLocalTime():h:mm tt}) and locks the day");
    }

    private static bool Held(IReadOnlyList<HeldThrough>? covers, DateTimeOffset then, EntryOrder? origin, DateTimeOffset at)
    {
        // A whole-day lock holds any stamp up to and including the moment it was taken.
        if (covers is null) return at <= then;
        // A register-limited lock can't hold an entry that has no register position.
        if (origin is not { } o) return false;
        return covers.Any(h => h.Register == o.Register && h.Holds(o.Seq));
    }
}
