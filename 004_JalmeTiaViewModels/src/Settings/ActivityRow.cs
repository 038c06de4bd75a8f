using System.Globalization;
using System.Linq;
using JalmeTia.Data.Activity;

namespace JalmeTia.ViewModels.Settings;

/// <summary>
/// One display row: an <see cref="ActivityItem"/> already split into the columns the
/// table and the export both use, while the untouched item is kept underneath.
/// </summary>
public sealed record ActivityRow(ActivityItem Item, string When, string Who, string Register)
{
    /// <summary>
    /// What is a pass-through, so the table column, Summary and InFull all show the item's own text
    /// and never a copy that could drift from it.
    /// </summary>
    public string What => Item.What;

    /// <summary>
    /// The whole event on one line, for the screen-reader rows—a grid cell and its
    /// header are announced apart and in reading order, not as one sentence.
    /// </summary>
    public string Summary => $"{When}, {Register}, {(Who == "-" ? "who not recorded" : Who)}: {What}";

    /// <summary>
    /// The date on its own, for the slip-width listing—a thin tape has no room for
    /// When, Register, Who and What on one line.
    /// </summary>
    public string Day => Item.At.ToString("ddd d MMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>The clock time on its own, paired with <see cref="Day"/>.</summary>
    public string Time => Item.At.ToString("h:mm tt", CultureInfo.InvariantCulture);

    /// <summary>
    /// Every field of the row, with each detail line cleaned through
    /// <see cref="ActivityText.Clean"/>. The table's <see cref="What"/> column keeps its
    /// joined one-liner.
    /// </summary>
    public string InFull =>
        $"{When} · {Register} · {(Who == "-" ? "who not recorded" : Who)} · {What}" +
        string.Concat(Item.Detail.Select(d => " " + ActivityText.Clean(d)));
}
