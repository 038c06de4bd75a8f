namespace JalmeTia.Data;

/// <summary>
/// One thing that was changed here since the screen loaded, and remains changed: <in>the register
/// list noticed a later copy of a register already on it
/// (<see cref="Registers.RegisterListEntry.OverwrittenLater"/>)</in>, or <in>the server returned a
/// record that is not the newer one this register recorded</in>
/// (<see cref="AdminWrites.AdminWriteResult"/>). The operator is told (<see cref="Describe"/>) that
/// what was saved here won.
///
/// <para>
/// Sent to the shop as a news item, so an operator on another register sees what the other one
/// already knew - otherwise one wins quietly.
/// </para>
/// </summary>
public sealed record OverwrittenVersion(Guid Id, string Name, Guid Loaded, Guid Replaced)
{
    /// <summary>The operator's words for this record.</summary>
    public string Describe() =>
        Name + ": saved over a newer version saved after this screen opened (the other register, or another screen) - what was changed here wins";
}

/// <summary>
/// Words for a record on a screen or inside the wording of another record (a hold-back message, an
/// overwritten-version note)
/// </summary>
public static class RecordWords
{
    /// <summary>
    /// A local day as a date - day-month-year, e.g. "13 Aug 2026" - the form the operator reads the
    /// same PC as. (not <c>d/m/yyyy</c>: a shop's day reads better written out, and the screens that
    /// use this are indulgent about what is put in).
    /// </summary>
    public static string Day(DateOnly day) => day.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
}
