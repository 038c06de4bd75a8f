using System.Linq;

namespace JalmeTia.ViewModels.Dialogs;

/// <summary>
/// One entry a lookup can offer - kept free of any user-interface type, so the search list can be
/// tested and built here, and only the view maps the rows onto a grid.
/// </summary>
/// <param name="Value">What the caller gets back when this row is chosen.</param>
/// <param name="Code">The lookup code, when there is one.</param>
/// <param name="Name">The short name read by a person and read out by a screen reader.</param>
/// <param name="Detail">Everything else worth reading aloud.</param>
/// <param name="Dimmed">Shown dimmed.</param>
/// <param name="Extra">A further field read out with the row; empty by default.</param>
public sealed record LookupRow(object? Value, string Code, string Name, string Detail, bool Dimmed = false, string Extra = "")
{
    /// <summary>What a screen reader is told about the row.</summary>
    public string AccessibleName => string.Join(", ",
        new[] { Code, Name, Extra, Detail }.Where(p => !string.IsNullOrWhiteSpace(p)));
}
