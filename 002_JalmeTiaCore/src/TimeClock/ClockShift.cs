namespace JalmeTia.Core.TimeClock;

/// <summary>
/// One in and its out - the row a shift paper prints - with the notes
/// gathered on the pairing.
/// </summary>
public sealed record ClockShift(
    Guid PersonId,
    EffectivePunch? In,
    EffectivePunch? Out,
    IReadOnlyList<string> Notes)
{
    // The day the in falls on, or the out's when there is no in.
    public DateOnly Day => ClockMinutes.DayOf((In ?? Out)!.At);

    // Worked time between the in and the out. No in or no out, no time.
    public long Minutes => In == null || Out == null
        ? 0
        : ClockMinutes.Between(In.At, Out.At);

    // An in with no out yet.
    public bool IsOpen => In != null && Out == null;

    // A missing punch on either side, or any note on the pairing.
    public bool Flagged => In == null || Out == null || Notes.Count > 0;

    // Either punch added or corrected by an admin.
    public bool ByAdmin => In?.ByAdmin == true || Out?.ByAdmin == true;
}
