namespace JalmeTia.Core.Reporting;

using System.Globalization;
using JalmeTia.Core.Corrections;

/// <summary>The period sales summary: what a day, a week, or a month sold, by item type and by Tax Code, what was re-typed since, and what every vendor sold,
/// in the same tape column figures the rest of the print book use (<see cref="Money.Format" />).</summary>
public static class PeriodSummaryReport
{
    private const int TableWidth = 84;
    private const int LabelWidth = 36;

    /// <summary>Render a period summary, using the paper the print book uses.</summary>
    public static ReportDocument Render(PeriodSummary summary, string storeName, DateTimeOffset printedAt, string printedOn)
    {
        ArgumentNullException.ThrowIfNull(summary);
        var lines = new List<string>
        {
            storeName,
            $"Period sales summary, {summary.Period.Label.ToUpperInvariant()}, EVERY REGISTER",
            summary.Period.Dates,
            $"Printed {printedAt.LocalDateTime.ToString("dd MMM yyyy h:mm tt", CultureInfo.InvariantCulture)} on {printedOn}",
        };
        // The period totals print in the same layout as the day's close, so the two agree figure
        // for figure.
        DailyCloseReport.AppendBody(lines, summary.Totals, false, null, null, null, true, summary.ReturnInvoices);
        if (summary.Totals.LayawaysApplied != decimal.Zero)
        {
            lines.Add("Tax here is what the period's sales recorded; the sales tax summary (F11 T) counts a layaway's tax when it was");
            lines.Add("opened, for the return - the two differ where a layaway was opened in one period and completed in another.");
            lines.Add(string.Empty);
        }

        lines.Add("By item type (line amounts: after each line's discount, before the store and cash discounts)");
        AppendTable(lines, summary.ByType, "Type");
        AddTypeMoves(lines, summary.TypeMoves);
        lines.Add(string.Empty);
        lines.Add("By Tax Code (line amounts, as by item type)");
        AppendTable(lines, summary.ByTaxCode, null);
        lines.Add(string.Empty);
        lines.Add($"By vendor ({Count(summary.Vendors.Rows.Count)})");
        var vendorHeaderLine = lines.Count;
        // Vendor 8 plus Name 24 make the 32 the total row's label uses, keeping its figures under
        // the dealer columns.
        lines.Add($"  {Left("Vendor", 8)}{Left("Name", 24)}{Right("Items", 7)}{Right("Net sales", 13)}{Right("Returns", 13)}{Right("Vendor sale", 13)}");
        lines.Add("  " + new string('-', 78));
        foreach (var dealer in summary.Vendors.Rows)
        {
            // Sales and returns are the gross flows here, both as stored; the sale discount is what the dealer-sale line decreased sales by.
            lines.Add($"  {Left(dealer.DealerCode, 8)}{Left(dealer.DealerName, 24)}{Right(Count(dealer.ItemsSold), 7)}{Right(Money.Format(dealer.GrossSales), 13)}{Right(Money.Format(dealer.Returns), 13)}{Right(Money.Format(-dealer.SaleDiscount), 13)}");
            if (dealer.CorrectionCount != 0)
            {
                lines.Add($"          ({dealer.CorrectionNote} - on the vendor audit, F11 A)");
            }
        }

        lines.Add("  " + new string('-', 78));
        lines.Add($"  {Left("Every vendor", 32)}{Right(Count(summary.Vendors.ItemsSold), 7)}{Right(Money.Format(summary.Vendors.GrossSales), 13)}{Right(Money.Format(summary.Vendors.Returns), 13)}{Right(Money.Format(-summary.Vendors.SaleDiscount), 13)}");
        lines.Add("Commission and what each vendor is owed are on the vendor audit (F11 A).");
        // TableHeaderLine is the index the vendor heading was added at, taken before the heading
        // is added.
        return new ReportDocument($"Period sales summary - {summary.Period.Dates}", lines) { TableHeaderLine = vendorHeaderLine };
    }

    /// <summary>The type changes since the sale - what moved, when the money didn't - with the notes each one carries.</summary>
    private static void AddTypeMoves(List<string> lines, IReadOnlyList<TypeMove> moves)
    {
        if (moves.Count == 0)
        {
            return;
        }

        lines.Add("Type changes since the sale (no money moved; each line counts under its Type now):");
        foreach (var move in moves)
        {
            // An empty From prints as "(no type)", the same label the summary gives untyped lines.
            var current = move.From.Length == 0 ? "(no type)" : move.From;
            lines.AddRange(CorrectionNotes.Wrap($"{move.Correction.Invoice}E {move.Description}: {current} -> {move.To}", 2, TableWidth));
            lines.AddRange(CorrectionNotes.Lines([move.Correction], 6, TableWidth));
        }
    }

    /// <summary>The column heading and a rule, one row per key, then a rule and the total.
    /// A row whose lines have been re-typed since the sale says so after it.</summary>
    private static IEnumerable<string> AppendTable(List<string> lines, IReadOnlyList<SummaryRow> rows, string? keyHeading)
    {
        var columns = $"{Right("Items", 7)}{Right("Sold", 13)}{Right("Returned", 13)}{Right("Net", 13)}";
        // Both layouts make a 36-character label, 8 for the key and 28 for the name, so the figure
        // columns line up between the two tables and the Total row.
        lines.Add(keyHeading is null ? $"  {Left("Tax Code", LabelWidth)}{columns}" : $"  {Left(keyHeading, 8)}{Left("Name", 28)}{columns}");
        var rule = "  " + new string('-', 82);
        lines.Add(rule);
        foreach (var row in rows)
        {
            // An empty key prints as a dash so the untyped row, sorted last, still has a visible
            // key.
            var label = keyHeading is null ? Left(row.Name, LabelWidth) : Left(row.Key.Length == 0 ? "-" : row.Key, 8) + Left(row.Name, 28);
            lines.Add($"  {label}{Right(Count(row.Items), 7)}{Right(Money.Format(row.Sold), 13)}{Right(Money.Format(row.Returned), 13)}{Right(Money.Format(row.Net), 13)}");
            if (row.CorrectionCount != 0)
            {
                lines.Add($"          ({row.CorrectionNote} - listed below)");
            }
        }

        lines.Add(rule);
        // The totals add up the rows shown; every line lands in exactly one row, so they match the
        // sums of the lines across the period.
        lines.Add($"  {Left("Total", LabelWidth)}{Right(Count(rows.Sum(r => r.Items)), 7)}{Right(Money.Format(rows.Sum(r => r.Sold)), 13)}{Right(Money.Format(rows.Sum(r => r.Returned)), 13)}{Right(Money.Format(rows.Sum(r => r.Net)), 13)}");
        return lines;
    }

    private static string Count(int n) => n.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Left keeps at least one trailing space: a 10-character text at width 8 is cut to 7 and
    /// padded to 8, so adjacent columns never run together.
    /// </summary>
    private static string Left(string text, int width) => (text.Length > width - 1 ? text[..(width - 1)] : text).PadRight(width);

    /// <summary>
    /// Right cuts without a gap, so an overlong figure fills its column to the edge, abutting the
    /// column before it.
    /// </summary>
    private static string Right(string text, int width) => (text.Length > width ? text[..width] : text).PadLeft(width);
}
