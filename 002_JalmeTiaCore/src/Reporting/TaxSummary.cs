using System.Text;
using JalmeTia.Core.Layaways;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Tax;

namespace JalmeTia.Core.Reporting;

/// <summary>
/// A report about nothing but the tax: what was sold, what was charged, broken down by the taxing
/// authority it is owed to and then by why the rest was not taxed.
/// </summary>
/// <remarks>
/// Every figure comes off the recorded sale totals, so the report cannot disagree with what each
/// sale charged.  Tax is totalled per taxing authority and rate.  What is listed as not taxed is
/// the line amounts left out of the taxable sales: merchandise marked not taxable, whole sales the
/// cashier exempted (Alt-F9), sales made where the state has no sales tax at all, and exempt
/// categories.  Store and cash discounts are taken off the net sales, which is why those two can
/// differ.
/// </remarks>
public sealed record TaxSummary(
    ReportPeriod Period,
    int SaleCount,
    decimal NetSales,
    decimal TaxableSales,
    decimal NonTaxableSales,
    decimal Tax,
    IReadOnlyList<TaxSummaryRow> Authorities,
    IReadOnlyList<NonTaxableRow> NonTaxable)
{
    /// <summary>
    /// Whether the layaway figures count each layaway's tax in the period it was opened rather than
    /// with the sales that belong to it.
    /// </summary>
    public bool LayawaysByOpening { get; init; }

    /// <summary>Totals the journal for <paramref name="period"/>.</summary>
    public static TaxSummary For(IEnumerable<CompletedSale> sales, ReportPeriod period) =>
        For(sales, period, layaways: null);

    /// <summary>
    /// Totals the journal for <paramref name="period"/>, counting each layaway's tax in the period
    /// the layaway was opened instead of with the sales that belong to it.
    /// </summary>
    /// <param name="layaways">The layaway ledger; null for none.</param>
    /// <remarks>
    /// A layaway cancelled in the period with neither a fee nor store credit is a sale that never
    /// happened and stays out.
    /// </remarks>
    public static TaxSummary For(IEnumerable<CompletedSale> sales, ReportPeriod period,
        IEnumerable<Layaway>? layaways)
    {
        // Layaways may be null, and that means no ledger. Sales and period must be given.
        ArgumentNullException.ThrowIfNull(sales);
        ArgumentNullException.ThrowIfNull(period);

        int count = 0;
        decimal net = 0, taxableSales = 0, tax = 0;
        var rows = new List<TaxSummaryRow>();
        var nonTaxable = new List<NonTaxableRow>();

        // With a ledger, sales that belong to a layaway are left out here; the layaway counts
        // instead with its opening totals, in the period it was opened.
        var counted = sales
            .Where(s => period.Covers(s.Day) && (layaways is null || s.LayawayOf is null))
            .Select(s => (s.Totals, Sales: 1))
            .ToList();

        foreach (var layaway in layaways ?? Array.Empty<Layaway>())
        {
            // Only a cancellation dated inside this period with neither a fee nor store credit
            // drops the layaway. A cancellation in another period leaves it counted.
            bool cancelled = layaway.Cancellations.Any(c =>
                period.Covers(c.Day) && c.Fee == 0m && c.ToStoreCredit == 0m);
            // The layaway counts once, in the period of its opening, with its opening totals. Its
            // later sales were left out of the list above.
            if (period.Covers(layaway.Opened.CountedOn) && !cancelled)
                counted.Add((layaway.Opened.Totals, Sales: 1));
        }

        // Every entry stands for one sale, so the count below also counts layaways.
        foreach (var (totals, _) in counted)
        {
            count++;
            var t = totals;
            var detail = t.TaxDetail;

            // Net is taken after both discounts. Taxable amounts are not, which is why net and
            // taxable can differ even when everything is taxed.
            net += t.Subtotal - t.StoreDiscount - t.CashDiscount;
            tax += t.Tax;

            // An empty profile id means the sale has no per-authority detail. Its whole taxable
            // amount then goes to a single "?" row at the sale's own rate.
            if (detail.ProfileId.Length == 0)
            {
                // No profile: one sales tax for the whole sale.
                taxableSales += t.TaxableAmount;
                Add(rows, new AuthorityTax("?", "Sales tax", t.TaxRatePercent, t.TaxableAmount, t.Tax));
                continue;
            }

            // With a profile, the taxable figure comes from the detail and not from the sale
            // totals.
            taxableSales += detail.TaxableAmount;
            foreach (var authority in detail.Authorities)
                Add(rows, authority);

            // Untaxed lines are grouped by why they were not taxed; an exempt category is listed
            // under its own name.
            foreach (var line in detail.Lines.Where(l => !l.IsTaxed))
            {
                string reason = line.Reason switch
                {
                    TaxReason.MarkedNotTaxable => "marked not taxable",
                    TaxReason.InvoiceExempt    => "tax-exempt sale (Alt-F9)",
                    TaxReason.NoSalesTax       => "no sales tax in the state",
                    _                          => $"{line.CategoryName} - exempt",
                };

                // Rows merge on the printed reason text. Two exempt categories with the same name
                // therefore share one row.
                int at = nonTaxable.FindIndex(r => r.Reason == reason);
                if (at < 0) nonTaxable.Add(new NonTaxableRow(reason, line.Amount));
                else nonTaxable[at] = nonTaxable[at] with { Amount = nonTaxable[at].Amount + line.Amount };
            }
        }

        // Ordinal order keeps the printed list the same on every machine, whatever the culture.
        nonTaxable.Sort((a, b) => string.CompareOrdinal(a.Reason, b.Reason));

        // Not taxed is derived as net minus taxable, so it absorbs the store and cash discounts.
        // For example, net 100.00 with taxable 60.00 gives 40.00 here, even when the reason rows
        // below add up to more.
        return new TaxSummary(period, count, net, taxableSales, net - taxableSales, tax, rows, nonTaxable)
        {
            LayawaysByOpening = layaways is not null,
        };
    }

    /// <summary>Adds one sale's authority to the rows for its rate.</summary>
    private static void Add(List<TaxSummaryRow> rows, AuthorityTax tax)
    {
        // Rows are keyed by authority and rate together. A rate that changed during the period
        // gives the same authority two rows.
        int at = rows.FindIndex(r => r.AuthorityId == tax.AuthorityId && r.Percent == tax.Percent);
        if (at < 0) rows.Add(new TaxSummaryRow(tax.AuthorityId, tax.AuthorityName, tax.Percent, tax.TaxableAmount, tax.Tax));
        else rows[at] = rows[at] with
        {
            TaxableSales = rows[at].TaxableSales + tax.TaxableAmount,
            Tax = rows[at].Tax + tax.Tax
        };
    }
}

/// <summary>One taxing authority's column of the tax summary.</summary>
public sealed record TaxSummaryRow(string AuthorityId, string AuthorityName, decimal Percent, decimal TaxableSales, decimal Tax);

/// <summary>One reason a line was left out of the taxable sales, and the amount left out.</summary>
public sealed record NonTaxableRow(string Reason, decimal Amount);

/// <summary>Lays a <see cref="TaxSummary"/> out for the printer.</summary>
public static class TaxSummaryReport
{
    /// <summary>Width of the tax report, in columns.</summary>
    public const int Width = 92;

    /// <summary>Lays the summary out for the printer.</summary>
    public static ReportDocument Render(TaxSummary summary, string storeName, DateTimeOffset printedAt, string stationName)
    {
        ArgumentNullException.ThrowIfNull(summary);

        var lines = new List<string>
        {
            storeName,
            $"Sales tax summary, {summary.Period.Label.ToUpperInvariant()}",
            summary.Period.Dates,
            $"Printed {printedAt.LocalDateTime.ToString("dd MMM yyyy h:mm tt", System.Globalization.CultureInfo.InvariantCulture)} on {stationName}",
            string.Empty,
            Figure("Sales", summary.SaleCount.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            Figure("Gross sales", Money.Format(summary.NetSales)) + "   (after store discounts, before tax)",
            Figure("Taxable sales", Money.Format(summary.TaxableSales)),
            Figure("Not taxed", Money.Format(summary.NonTaxableSales)),
            Figure("Tax collected", Money.Format(summary.Tax)),
            string.Empty
        };

        int? headerLine = null;
        if (summary.Authorities.Count > 0)
        {
            // This is the index of the header row within the lines. It stays null when there is no
            // authority table.
            headerLine = lines.Count;
            lines.Add(Row("Authority", "Rate", "Taxable sales", "Tax"));
            // 70 dashes match the 36 + 8 + 14 + 12 columns of a row.
            lines.Add(new string('-', 70));
            foreach (var row in summary.Authorities)
                lines.Add(Row(
                    row.AuthorityName,
                    row.Percent.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + "%",
                    Money.Format(row.TaxableSales),
                    Money.Format(row.Tax)));
            lines.Add(new string('-', 70));
            lines.Add(Row("Tax, every authority", string.Empty, string.Empty, Money.Format(summary.Tax)));

            // Layaways counted by their opening are explained under the table.
            if (summary.LayawaysByOpening)
            {
                lines.Add("Layaways count here, with their whole tax, in the period they were opened (due with the first");
                lines.Add("payment, 61 Pa. Code 33.4); a layaway completed later is not counted again.");
            }

            lines.Add(string.Empty);
        }

        if (summary.NonTaxable.Count > 0)
        {
            // These are line amounts, so their total need not equal the "Not taxed" figure above.
            lines.Add("Not taxed, by reason (line amounts, before the store and cash discounts):");
            foreach (var row in summary.NonTaxable)
                lines.Add(Row("  " + row.Reason, string.Empty, Money.Format(row.Amount), string.Empty));
            lines.Add(string.Empty);
        }

        lines.Add("Figures are the tax each sale recorded when it was rung up, at that day's rates.");

        return new ReportDocument($"Sales tax summary - {summary.Period.Dates}", lines)
        {
            TableHeaderLine = headerLine
        };
    }

    /// <summary>One figure line: label then value.</summary>
    private static string Figure(string label, string value) => label.PadRight(23) + value;

    /// <summary>One table row: authority, rate, taxable sales, tax.</summary>
    private static string Row(string name, string rate, string taxable, string tax)
    {
        var sb = new StringBuilder();
        // Each column is cut to one less than its width, which leaves at least one space between
        // columns. A 40-character authority name prints as its first 35 characters plus a space. A
        // value too long for its right-aligned column loses its trailing characters, not its
        // leading ones.
        sb.Append(Left(name, 36)).Append(Right(rate, 8)).Append(Right(taxable, 14)).Append(Right(tax, 12));
        // Trimming drops the padding that empty trailing columns would leave, as in the total and
        // reason rows.
        return sb.ToString().TrimEnd();
    }

    /// <summary>Truncates/pads to width with a trailing space.</summary>
    private static string Left(string text, int width) =>
        (text.Length > width - 1 ? text[..(width - 1)] : text).PadRight(width);

    /// <summary>Truncates to width-1 then right-aligns.</summary>
    private static string Right(string text, int width) =>
        (text.Length > width - 1 ? text[..(width - 1)] : text).PadLeft(width);
}
