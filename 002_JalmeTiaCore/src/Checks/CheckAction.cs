namespace JalmeTia.Core.Checks;

/// <summary>The three things that can happen to a check.</summary>
public enum CheckAction
{
    /// <summary>
    /// Each action is a separate audit entry, so a reprint never replaces the record of the first
    /// issue.
    /// </summary>
    Issued,
    Reprinted,
    Voided
}
