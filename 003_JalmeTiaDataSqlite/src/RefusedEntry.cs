namespace JalmeTia.Data.Sqlite;

/// <summary>An entry that was not taken in, and why, in words a person can act on.</summary>
public sealed record RefusedEntry(LogEntry Entry, string Why)
{
    /// <summary>The refusal as one line: the register, its number for the entry, the kind and the reason.</summary>
    public override string ToString() =>
        FormattableString.Invariant($"Register {Entry.Station} #{Entry.Seq} ({Entry.Kind}) was not taken: {Why}");
}
