using System.Globalization;

namespace JalmeTia.Core.Checks;

/// <summary>
/// One drawn straight line: a receipt's divider rule, or the ruled outline around a company check. A value,
/// like <see cref="PlacedText"/>. <paramref name="Dashed"/> draws a dashed line (the perforation rule) rather
/// than a solid one.
/// </summary>
public sealed record PlacedLine(
    double X1,
    double Y1,
    double X2,
    double Y2,
    bool Dashed = false);

/// <summary>
/// One page of a report as the printer will see it: every piece of text <see cref="CheckLayout"/> put at an
/// exact spot, in the order it put them.
/// </summary>
public sealed record CheckPage(
    string Name,
    IReadOnlyList<PlacedText> Texts,
    IReadOnlyList<PlacedLine> Lines)
{
    /// <summary>The sheet's size: 8.5″ × 11″ at 96 dpi (as <see cref="CheckLayout"/> thinks of it).</summary>
    public const double Width = 816;
    /// <summary>
    /// 11″ × 96 dpi = 1056, as 8.5″ × 96 = 816 gives Width. Both are fixed numbers rather than
    /// worked out from CheckLayout.Inch, so a change to that value leaves them alone, while
    /// PrintableMargin follows it. Height is the bottom limit in Problems: a text is flagged once Y
    /// plus 1.2 times its Size passes Height less the margin. At 96 dpi that limit is 1056 − 14.4 =
    /// 1041.6, so 12-point text (14.4 tall) may start no lower than 1027.2.
    /// </summary>
    public const double Height = 1056;

    /// <summary>The strip round the edge no printer can put ink inside, at 96 dpi (0.15″).</summary>
    public const double PrintableMargin = 0.15 * CheckLayout.Inch;

    /// <summary>Everything that would be wrong with this page, said out loud — the thing a test fails with: a word too
    /// wide for its space, or a piece of it falling off the page.</summary>
    public IReadOnlyList<string> Problems => [.. Texts
        .Where(t => t.Text.Length > 0 && !t.Fits)
        .Select(t => string.Create(CultureInfo.InvariantCulture, $"\"{t.Text}\" does not fit: {t.Width:0} wide, room for {t.BoxWidth:0}")),
        .. Texts.Where(t => t.Text.Length > 0
            && (t.Left < PrintableMargin || t.Left + t.Width > Width - PrintableMargin
                || t.Y < PrintableMargin || t.Y + t.Size * 1.2 > Height - PrintableMargin))
            .Select(t => $"\"{t.Text}\" falls off the printable page (move it back in the check printer's settings)")];

    /// <summary>Every line, in the order drawn, as plain text — handy for a log, or for eye-balling a run.</summary>
    public string Text => string.Join(Environment.NewLine,
        Texts
            .Where(t => t.Text.Length > 0)
            .OrderBy(t => Math.Round(t.Y))
            .ThenBy(t => t.X)
            .Select(t => t.Text));
}

/// <summary>
/// What "print a check for the accountant" becomes before anything reaches a printer: a title and the pages,
/// each a list of pieces of text and rules at exact spots. Nothing else is in here — no fonts, no streams,
/// no reference to Win32 printing — so the layout can be tested on a build agent with no printer attached,
/// and the same pieces drawn two ways (to the screen, and to the print queue) can't drift apart.
/// </summary>
public sealed record CheckPages(string Title, IReadOnlyList<CheckPage> Pages);
