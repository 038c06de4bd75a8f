namespace JalmeTia.ViewModels.Sync;

/// <summary>
/// One line of the status report, and whether it is a warning.
/// </summary>
public sealed record StatusLine(string Text, bool Warning = false, StatusKind Kind = StatusKind.Other, string? Value = null)
{
    /// <summary>
    /// The mark includes its trailing space so it can be placed directly in front of the text.
    /// </summary>
    public string Symbol => Warning ? "! " : string.Empty;

    /// <summary>The value the Value column shows: the row's own short value where one was given, otherwise its text.</summary>
    public string RowValue => Value ?? Text;
}
