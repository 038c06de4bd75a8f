using System.Globalization;
using JalmeTia.Core.Receipts;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Sales;

namespace JalmeTia.Devices.Printing;

/// <summary>
/// The printer test pages. One path proving a printer is usable should not
/// depend on another path also being usable, so each test page reaches its
/// printer directly rather than through the point-of-sale printing stack.
/// </summary>
public static class TestPages
{
    /// <summary>The receipt printer's test page, as wide as its paper.</summary>
    public static Receipt Receipt(string printerName, ReceiptPaper paper, DateTimeOffset now, ReceiptLogo? logo = null)
    {
        // Every line below is cut to the paper's width, so a missing paper has no width to cut to.
        ArgumentNullException.ThrowIfNull(paper);
        var width = paper.Characters;
        // A run of every digit, ending exactly on the far edge: the test for a
        // line that wraps because it is one character too long.
        var edge = new string(Enumerable.Range(1, width).Select(i => (char)('0' + i % 10)).ToArray());
        // Only the edge line and the fixed title and date lines are left uncut; the date format
        // always fits a narrow paper.
        List<ReceiptLine> lines =
        [
            new("Printer test page", ReceiptLineStyle.Heading),
            new(Fit(printerName, width)),
            new(Fit($"{paper.Name} paper, {width} characters", width)),
            new(now.ToString("ddd dd MMM yyyy HH:mm", CultureInfo.InvariantCulture)),
            new(string.Empty, ReceiptLineStyle.Rule),
            new(edge),
            new(Fit("Every digit above should print,", width)),
            new(Fit("the last one at the right edge.", width)),
        ];
        // With the logo on, the page says it prints at the head of the copies.
        if (logo is not null) lines.Add(new(Fit(LogoLine, width)));

        lines.Add(new(string.Empty, ReceiptLineStyle.Rule));
        // The footer is written as it stands and is not fitted, so it prints as it is on any
        // paper.
        lines.Add(new("GT-Mall-Manager", ReceiptLineStyle.Heading));
        // A test page belongs to no sale, so it carries the empty invoice number rather than one
        // from the sequence.
        return new Receipt(new InvoiceNumber(0, 0), lines, width) { Logo = logo };
    }

    /// <summary>The line that says what the logo button is doing.</summary>
    public const string LogoLine = "The shop's logo is at the top, if on.";

    /// <summary>The report printer's test page, 80 characters wide.</summary>
    public static ReportDocument Report(string printerName, DateTimeOffset now) => new(
        "Printer test page",
        [
            $"Printer: {printerName}",
            $"Printed: {now.ToString("ddd dd MMM yyyy HH:mm", CultureInfo.InvariantCulture)}",
            string.Empty,
            new string(Enumerable.Range(1, 80).Select(i => (char)('0' + i % 10)).ToArray()),
            "The line above should print whole, with the page's footer at the bottom.",
        ]);

    /// <summary>
    /// Cuts rather than wraps, so each text line stays one printed line; a name longer than the
    /// paper loses its tail.
    /// </summary>
    private static string Fit(string text, int width) =>
        text.Length <= width ? text : text[..width];

}
