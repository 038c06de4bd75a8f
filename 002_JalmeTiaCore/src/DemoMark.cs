using JalmeTia.Core.Checks;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Receipts;

namespace JalmeTia.Core;

/// <summary>
/// Every printed artefact in sample mode says DEMO, plainly: a marked line at the head and
/// foot of a receipt, a word at the head of the report title and on its first line, and a
/// void line twice on every check page - so no DEMO artefact can pass for a real one.
/// </summary>
public static class DemoMark
{
    /// <summary>The words every DEMO title starts with.</summary>
    public const string Prefix = "DEMO - ";

    /// <summary>The line at the head and foot of a DEMO receipt.</summary>
    public const string ReceiptLine = "*** DEMO - NOT A REAL SALE ***";

    /// <summary>The report's first line - short enough to fit any page.</summary>
    public const string ReportLine = "DEMO - sample mode: made-up data, not a real shop's figures.";

    /// <summary>The line printed twice on every DEMO check page.</summary>
    public const string CheckLine = "DEMO - VOID - NOT A REAL CHECK";

    /// <summary>The line a DEMO email's body opens with.</summary>
    public const string EmailLine = "DEMO - sent from sample mode: made-up data, not a real shop's.";

    public static Receipt Stamp(Receipt receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        // Stamping twice would add a second pair of marks, so a receipt that already carries the
        // line comes back as it is.
        if (receipt.Lines.Any(l => l.Text == ReceiptLine))
        {
            return receipt;
        }

        // Never wider than the receipt carrier - a narrow carrier prints what fits.
        var mark = new ReceiptLine(Fit(ReceiptLine, receipt.Width), ReceiptLineStyle.Heading);
        var lines = receipt.Lines.ToList();
        // The head mark goes after the first line when there is one, and at the top of an empty
        // receipt, so an empty receipt ends up with just the two marks.
        lines.Insert(Math.Min(1, lines.Count), mark);
        lines.Add(mark);

        // The list is a copy, so the receipt passed in keeps its own lines.
        return receipt with { Lines = lines };
    }

    public static ReportDocument Stamp(ReportDocument report)
    {
        ArgumentNullException.ThrowIfNull(report);
        // A report whose title already carries the prefix is taken as stamped and returned
        // unchanged, so stamping twice adds nothing.
        if (report.Title.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return report;
        }

        // The title and the first line change together; the row and bold indexes below must
        // follow, or they point one line too high.
        return report with
        {
            Title = Prefix + report.Title,
            Lines = [ReportLine, .. report.Lines],

            // The stamp's line pushes the table's column-title row one down. A report with no
            // header row maps null to null.
            TableHeaderLine = report.TableHeaderLine is { } row ? row + 1 : null,

            // The bold lines shift by the one line the stamp put before them.
            BoldLines = report.BoldAfterInsert(0, 1),
        };
    }

    /// <summary>The check sheet: the void line, every page.</summary>
    public static CheckPages Stamp(CheckPages pages)
    {
        ArgumentNullException.ThrowIfNull(pages);
        // Only the sheet title is checked for the prefix, so a sheet stamped once is never stamped
        // again page by page.
        if (pages.Title.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return pages;
        }

        return new CheckPages(Prefix + pages.Title, [.. pages.Pages.Select(Stamped)]);
    }

    /// <summary>The email's subject and body.</summary>
    public static string Subject(string subject) =>
        subject.StartsWith(Prefix, StringComparison.Ordinal) ? subject : Prefix + subject;

    /// <summary>
    /// A body that already opens with the line is left alone, and otherwise a blank line separates
    /// the mark from the text.
    /// </summary>
    public static string Body(string body) =>
        body.StartsWith(EmailLine, StringComparison.Ordinal) ? body : EmailLine + "\r\n\r\n" + body;

    /// <summary>Strips the mark off a title that already carries it.</summary>
    public static string Plain(string title) =>
        title.StartsWith(Prefix, StringComparison.Ordinal)
            ? title[Prefix.Length..]
            : title;

    /// <summary>
    /// A width of zero or less means no limit, and the text is cut only when a positive width is
    /// smaller.
    /// </summary>
    private static string Fit(string text, int width) =>
        width <= 0 || text.Length <= width ? text : text[..width];

    /// <summary>A check page with the void line placed twice on it.</summary>
    private static CheckPage Stamped(CheckPage page) => page with
    {
        Name = "DEMO - " + page.Name,
        Texts =
        [
            .. page.Texts,
            new PlacedText(48, 28.799999999999997, CheckLine, 14, 720, true, false),
            new PlacedText(48, 1008, CheckLine, 14, 720, true, false),
        ],
    };
}
