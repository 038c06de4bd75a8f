using System;
using System.Collections.Generic;
using System.Linq;

namespace JalmeTia.Core.Reporting;

/// <summary>
/// A letter page for printed reports: how many lines fit, and the paper
/// metrics a PDF renderer needs. Lines are monospaced; the column count
/// comes from the report's longest line so the widest table fits the width.
/// </summary>
public sealed record PageGeometry(
    double Width, double Height, double Margin, int Columns, double FontSize)
{
    /// <summary>Courier advance width relative to the font size (PDF spec).</summary>
    public const double CharacterWidth = 0.6;

    /// <summary>Line height relative to the font size.</summary>
    public double LineHeight => Math.Round(FontSize * 1.3, 2);

    /// <summary>
    /// At 14 pt this gives 14 × 1.35 × 1.4 + 10 = 36.46.
    /// </summary>
    public double HeaderHeight => Math.Round((FontSize * 1.35 * 1.4 + 10) , 2);
    public double FooterHeight => Math.Round(LineHeight + 10, 2);
    public double ContentWidth => Width - 2 * Margin;

    /// <summary>Lines that fit below the header and above the footer.</summary>
    public int LinesPerPage => (int)
        Math.Floor((Height - 2 * Margin - HeaderHeight - FooterHeight) / LineHeight);
}

/// <summary>
/// One line of a report page. <see cref="Repeated"/> marks the table
/// header the paginator repeats at the top of continuation pages;
/// <see cref="Bold"/> marks the lines printed bold.
/// </summary>
public sealed record ReportPageLine(string Text, bool Repeated = false, bool Bold = false);

/// <summary>A page of a report, the footer line ("Page N of M") already computed.</summary>
public sealed record ReportPage(
    int Number, int Count, string Title, IReadOnlyList<ReportPageLine> Lines)
{
    public string Footer => $"Page {Number} of {Count}";
}

/// <summary>The document's pages plus the geometry they were laid out for.</summary>
public sealed record ReportPages(PageGeometry Geometry, IReadOnlyList<ReportPage> Pages);

/// <summary>
/// Paper layout for printed reports: a letter page with a header band, a
/// one-line footer, and the body sized to the page. The paginator and the
/// PDF renderer draw from the same numbers.
/// </summary>
public static class ReportPageLayout
{
    public const double LetterWidth = 8.5 * 96;
    public const double LetterHeight = 11 * 96;
    public const double Margin = 72;
    /// <summary>
    /// This is the minimum column count. It sets the largest font size, 14 pt on letter paper.
    /// </summary>
    public const int MinColumns = 80;

    public static PageGeometry GeometryFor(ReportDocument report)
    {
        ArgumentNullException.ThrowIfNull(report);
        // Reports narrower than 80 columns still use 80, so short reports are not printed with an
        // oversized font.
        var longest = Math.Max(MinColumns, report.Lines.Count == 0
            ? 0 : report.Lines.Max(l => l.Length));
        var width = LetterWidth - 2 * Margin;
        // With 80 columns: 672 / (80 × 0.6) = 14, so the font is 14 pt. With 100 columns: 672 / 60
        // = 11.2, rounded down to 11.
        var fontSize = Math.Floor(width / (longest * PageGeometry.CharacterWidth) * 2) / 2; // rounded down to a half
        return new PageGeometry(LetterWidth, LetterHeight, Margin, longest, fontSize);
    }

    public static ReportPages Paginate(ReportDocument report)
    {
        ArgumentNullException.ThrowIfNull(report);
        var geometry = GeometryFor(report);
        var perPage = geometry.LinesPerPage;

        // Continuation pages repeat the table header.
        var heading = report.TableHeaderLine is { } at && at >= 0 && at + 1 < report.Lines.Count
            ? new[] { report.Lines[at], report.Lines[at + 1] }
            : [];

        var bodies = new List<List<ReportPageLine>>();
        // The "bodies.Count == 0" test makes an empty report still produce one page.
        for (var i = 0; i < report.Lines.Count || bodies.Count == 0; )
        {
            var lines = new List<ReportPageLine>();

            // The heading is repeated only on later pages, only after both heading lines have
            // printed, and only if the page still has room for at least two body lines. Repeated
            // lines count toward perPage.
            if (bodies.Count > 0 && heading.Length > 0 &&
                i > report.TableHeaderLine!.Value + 1 && perPage > heading.Length + 1)
                lines.AddRange(heading.Select(l => new ReportPageLine(l, Repeated: true)));

            while (lines.Count < perPage && i < report.Lines.Count)
                lines.Add(new ReportPageLine(report.Lines[i], Bold: report.BoldLines.Contains(i++)));

            bodies.Add(lines);
        }

        // Page numbers are 1-based, and every page carries the total page count for its footer.
        return new ReportPages(geometry,
            [.. bodies.Select((lines, i) => new ReportPage(i + 1, bodies.Count, report.Title, lines))]);
    }
}
