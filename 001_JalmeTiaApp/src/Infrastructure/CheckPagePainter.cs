namespace JalmeTia.App.Infrastructure;

using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using JalmeTia.Core.Checks;

/// <summary>
/// Paints check pages (<see cref="CheckPage"/>) for the screen and the printer alike: each
/// lands at one known spot on a blank page, the opaque stock (when it is on) is only a reference
/// for the eye, and the printed words and lines are all of the check. Painting the very
/// <see cref="CheckPage"/> the printer sends is what keeps this on-screen preview true to the
/// paper. 1/96 inch per device unit for whatever context draws it.
/// </summary>
public static class CheckPagePainter
{
    /// <summary>The check type's face: fixed pitch, so alignment holds.</summary>
    public static readonly FontFamily Face = new("Courier New");

    private static readonly Typeface Regular = new(Face, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly Typeface Heavy = new(Face, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

    /// <summary>
    /// 816 by 1056 device units is a US Letter page, 8.5 by 11 inches at 96 units per inch.
    /// </summary>
    private const double LetterWidth = 816;
    private const double LetterHeight = 1056;
    /// <summary>
    /// Three quarters of a device unit, so one printer point at 96 units per inch.
    /// </summary>
    private const double Dot = 0.75;
    private const int Dpi = 96;

    public static void Draw(DrawingContext dc, CheckPage page, Brush paper, Brush ink, double pixelsPerDip, CheckStock? stock = null)
    {
        ArgumentNullException.ThrowIfNull(dc);
        ArgumentNullException.ThrowIfNull(page);

        // The paper is filled first so that the stock and ink, painted after it, stay on top.
        dc.DrawRectangle(paper, null, new Rect(0, 0, LetterWidth, LetterHeight));
        if (stock is not null) Stock(dc, stock, pixelsPerDip);

        var pen = new Pen(ink, Dot);
        var dashed = new Pen(ink, Dot) { DashStyle = DashStyles.Dash };
        // Lines are drawn before texts, so a text that crosses a line is painted over it.
        foreach (var l in page.Lines) dc.DrawLine(l.Dashed ? dashed : pen, new Point(l.X1, l.Y1), new Point(l.X2, l.Y2));
        // Empty texts are skipped here just as in Overflows, so both methods look at the same set
        // of values.
        foreach (var t in page.Texts.Where(t => t.Text.Length > 0))
        {
            var text = Text(t.Text, t.Bold ? Heavy : Regular, t.Size, ink, pixelsPerDip);
            // A right-aligned text ends at the box's right edge. With X 100, BoxWidth 120 and a
            // text 40 wide, it starts at 180.
            var x = t.AlignRight ? t.X + t.BoxWidth - text.WidthIncludingTrailingWhitespace : t.X;

            dc.DrawText(text, new Point(x, t.Y));
        }
    }

    /// <summary>Each check page as a visual of its own.</summary>
    public static List<DrawingVisual> DrawAll(CheckPages pages)
    {
        ArgumentNullException.ThrowIfNull(pages);

        return pages.Pages.Select(page =>
        {
            var visual = new DrawingVisual();
            using var dc = visual.RenderOpen();
            // Printer visuals are always white paper with black ink at a pixelsPerDip of 1, and
            // they never carry stock guides.
            Draw(dc, page, Brushes.White, Brushes.Black, 1);
            return visual;
        }).ToList();
    }

    /// <summary>What would spill off a check if <paramref name="page"/> were printed at this scale: a value wider than its box,
    /// and so clipped on the paper.</summary>
    public static IEnumerable<string> Overflows(CheckPage page, double pixelsPerDip = 1)
    {
        ArgumentNullException.ThrowIfNull(page);

        foreach (var t in page.Texts.Where(t => t.Text.Length > 0))
        {
            var width = Text(t.Text, t.Bold ? Heavy : Regular, t.Size, Brushes.Black, pixelsPerDip).WidthIncludingTrailingWhitespace;
            // The half-unit allowance keeps rounding in text measurement from reporting a text
            // that only just fits.
            if (width <= t.BoxWidth + 0.5) continue;

            // The invariant culture keeps the decimal point the same whatever the register's
            // locale is.
            yield return string.Create(CultureInfo.InvariantCulture, $"\"{t.Text}\" is {width:0.0} wide in its box of {t.BoxWidth:0.0}");
        }
    }

    /// <summary>What a check is drawn on: the fold lines, the labels and the guide lines
    /// it prints against. They are a reference only, never
    /// part of the <see cref="CheckPage"/> the printer is sent; the page is all of the check.</summary>
    private static void Stock(DrawingContext dc, CheckStock stock, double pixelsPerDip)
    {
        var grey = new SolidColorBrush(Color.FromRgb(184, 184, 184));
        var pen = new Pen(grey, Dot);
        var dots = new Pen(grey, Dot) { DashStyle = DashStyles.Dot };
        var inch = (double)Dpi;
        // The first item of CheckPart is the check's top offset in inches. Every stock label and
        // guide below is measured down from it.
        var y = CheckLayout.CheckPart(stock).Item1 * inch;
        // The fold lines are measured from the page top, not from the check, and the second fold
        // depends on where the check sits.
        double[] folds = stock.Position == CheckPosition.Top ? [3.5, 7.5] : [3.5, 7];

        foreach (var fold in folds) dc.DrawLine(dots, new Point(0, fold * inch), new Point(LetterWidth, fold * inch));
        void Label(string text, double x, double atY) => dc.DrawText(Text(text, Regular, 8, grey, pixelsPerDip), new Point(x * inch, y + (atY * inch)));

        Label("DATE", 5.85, 0.62);
        Label("PAY TO THE", 0.35, 1.18);
        Label("ORDER OF", 0.35, 1.30);
        dc.DrawRectangle(null, pen, new Rect(6.45 * inch, y + (1.12 * inch), 1.70 * inch, 0.32 * inch));
        dc.DrawLine(pen, new Point(1.00 * inch, y + (1.42 * inch)), new Point(6.30 * inch, y + (1.42 * inch)));
        dc.DrawLine(pen, new Point(0.30 * inch, y + (1.84 * inch)), new Point(7.60 * inch, y + (1.84 * inch)));
        Label("DOLLARS", 7.65, 1.72);
        Label("MEMO", 0.30, 2.84);
        dc.DrawLine(pen, new Point(0.60 * inch, y + (2.98 * inch)), new Point(4.10 * inch, y + (2.98 * inch)));
        dc.DrawLine(pen, new Point(4.90 * inch, y + (2.98 * inch)), new Point(8 * inch, y + (2.98 * inch)));
        Label("(check stock: bank, number and signature line are printed on it)", 0.30, 3.20);
    }

    private static FormattedText Text(string text, Typeface face, double size, Brush ink, double pixelsPerDip) =>
        new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, size, ink, pixelsPerDip);
}
