namespace JalmeTia.Core.Reporting;

/// <summary>
/// The opening float is counted at the start of a day and the closing count at the end.
/// </summary>
public enum DrawerCountKind
{
    OpeningFloat,
    Closing
}

/// <summary>How a drawer count compares with what was expected.</summary>
public enum DrawerTone
{
    /// <summary>
    /// Plain means the count matched what was expected.
    /// </summary>
    Plain,
    Over,
    Short
}
