namespace JalmeTia.Core.TimeClock;

/// <summary>
/// The business corrections on a punch, folded in by time. The history is
/// immutable - each change is another row - so the punch shown as correct is
/// computed here, and an audit can still cite the original.
/// </summary>
public sealed record EffectivePunch(
    ClockPunch Current,
    // The punch as first taken - what the audit shows first.
    ClockPunch First,
    IReadOnlyList<ClockPunch> Corrections)
{
    // One pairing, first punch to last: a line's punches - one original and
    // its corrections - share the original's id.
    public Guid Line => First.Id;

    /// <summary>
    /// Direction comes from the current punch, so a correction can turn an in into an out.
    /// </summary>
    public PunchDirection Direction => Current.Direction;
    public DateTimeOffset At => Current.At;

    // Touched from the admin page rather than tapped into the clock: added
    // outright, or corrected after the fact.
    public bool ByAdmin =>
        First.Source == PunchSource.Added || Corrections.Count > 0;

    // The row strip's label: the punch as it now stands, and how it stood.
    public string Describe() =>
        $"{(Direction == PunchDirection.In ? "in" : "out")} "
        + $"{ClockMinutes.Time(At)} ({Current.RegisterName})"
        + (Corrections.Count > 0 ? " - corrected" :
            First.Source == PunchSource.Added ? " - added" : string.Empty);

    // The record's own account of how the punch changed: a correction as
    // from - to, an added punch as who did it and why. Null for a punch
    // taken at the clock.
    public string? AdminNote()
    {
        // With no corrections the current punch is the first, so At and Direction here are the
        // punch as added.
        if (Corrections.Count == 0)
        {
            if (First.Source != PunchSource.Added)
                return null;
            return $"{(Direction == PunchDirection.In ? "In" : "Out")} "
                + $"{ClockMinutes.Time(At)} added by "
                + $"{First.By?.Name ?? "an admin"}: {First.Reason}";
        }
        // Only the latest correction supplies the name and reason, while the "was" part always
        // cites the first punch, so a chain of corrections reads as first value to current value.
        var last = Corrections[^1];
        // The from side carries the day as well as the time, because a correction can move the
        // punch onto another day.
        var from = $"{(First.Direction == PunchDirection.In ? "in" : "out")} "
            + $"{ClockMinutes.Day(First.At)} {ClockMinutes.Time(First.At)}";
        return $"{(Direction == PunchDirection.In ? "In" : "Out")} "
            + $"{ClockMinutes.Time(At)} corrected by "
            + $"{last.By?.Name ?? "an admin"} (was {from}): {last.Reason}";
    }
}
