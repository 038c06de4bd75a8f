namespace JalmeTia.Data;

/// <summary>
/// What the answer to a clock question says: whether the clock was punched, and the lines to show.
/// </summary>
public sealed record ClockAnswer(bool Punched, IReadOnlyList<string> Lines)
{
    /// <summary>The lines joined by spaces.</summary>
    public string Text => string.Join(" ", Lines);
}
