namespace JalmeTia.App.Infrastructure;

using System.Globalization;
using System.Windows;
using System.Windows.Media;
using JalmeTia.Core.Reporting;

/// <summary>
/// Paints one report page (<see cref="ReportPage"/>) for the screen and the printer alike, from
/// the same numbers <see cref="ReportPdf"/> draws with: the title over a rule in the header band,
/// the lines in a fixed-pitch face, and the footer right-aligned under a rule. 1/96 inch per device
/// unit for whatever context draws it.
/// </summary>
public static class ReportPagePainter
{
    /// <summary>The report lines' face: fixed pitch, so the columns line up.</summary>
    public static readonly Typeface Body = new(new FontFamily("Courier New"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    private static readonly Typeface BodyBold = new(Body.FontFamily, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
    private static readonly FontFamily Sans = new("Segoe UI, Arial");
    private static readonly Typeface Title = new(Sans, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
    private static readonly Typeface Footer = new(Sans, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    /// <summary>Three quarters of a device unit, so one printer point at 96 units per inch.</summary>
    private const double Rule = 0.75;

    public static void Draw(DrawingContext dc, ReportPage page, PageGeometry geometry, Brush paper, Brush ink, double pixelsPerDip)
    {
        ArgumentNullException.ThrowIfNull(dc);
        ArgumentNullException.ThrowIfNull(page);
        ArgumentNullException.ThrowIfNull(geometry);

        var g = geometry;
        var left = g.Margin;
        var right = g.Width - g.Margin;
        var pen = new Pen(ink, Rule);
        dc.DrawRectangle(paper, null, new Rect(0, 0, g.Width, g.Height));

        // The title is cut with an ellipsis rather than run past the margin.
        var title = Text(page.Title, Title, g.FontSize * 1.35, ink, pixelsPerDip);
        title.MaxTextWidth = g.ContentWidth;
        title.MaxLineCount = 1;
        title.Trimming = TextTrimming.CharacterEllipsis;
        dc.DrawText(title, new Point(left, g.Margin));
        var divider = g.Margin + g.HeaderHeight - 6;
        dc.DrawLine(pen, new Point(left, divider), new Point(right, divider));

        for (var i = 0; i < page.Lines.Count; i++)
        {
            var line = page.Lines[i];
            // An empty line still takes its place on the page.
            if (line.Text.Length == 0) continue;
            dc.DrawText(Text(line.Text, line.Bold ? BodyBold : Body, g.FontSize, ink, pixelsPerDip),
                new Point(left, g.Margin + g.HeaderHeight + i * g.LineHeight));
        }

        var footerTop = g.Height - g.Margin - g.FooterHeight + 4;
        dc.DrawLine(pen, new Point(left, footerTop), new Point(right, footerTop));
        var footer = Text(page.Footer, Footer, g.FontSize * 0.9, ink, pixelsPerDip);
        dc.DrawText(footer, new Point(right - footer.WidthIncludingTrailingWhitespace, footerTop + 5));
    }

    private static FormattedText Text(string text, Typeface face, double size, Brush ink, double pixelsPerDip) =>
        new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, size, ink, pixelsPerDip);
}
