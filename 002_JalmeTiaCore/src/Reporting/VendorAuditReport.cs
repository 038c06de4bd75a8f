using System.Globalization;
using System.Text;
using JalmeTia.Core.Sales;

namespace JalmeTia.Core.Reporting;

/// <summary>
/// The audit, printed: what each vendor sold, the store's share, and what the mall owes to whom,
/// as ninety-two-wide lines so there is a paper copy to keep and to hand over at the settlement.
/// </summary>
/// <remarks>
/// Nothing is rung twice here. The audit already carries every amount a vendor is owed and every
/// sum a till holds, and those are put down exactly as the <see cref="VendorAudit"/> holds them.
/// </remarks>
public static class VendorAuditReport
{
    /// <summary>Columns in a line.</summary>
    public const int Width = 92;

    /// <summary>
    /// Lays the audit out, one page's worth of lines.
    /// </summary>
    /// <param name="audit">The audit for the period.</param>
    /// <param name="storeName">At the top, as every report's is.</param>
    /// <param name="printedAt">Stamped in the station's own time.</param>
    /// <param name="stationName">Whose till printed it.</param>
    public static ReportDocument Render(VendorAudit audit, string storeName, DateTimeOffset printedAt, string stationName)
    {
        ArgumentNullException.ThrowIfNull(audit);

        int? tableHeader = null;
        var lines = new List<string>
        {
            storeName,
            "Vendor audit - money per vendor, " + audit.Period.Label.ToUpperInvariant(),
            audit.Period.Dates,
            $"Printed {printedAt.LocalDateTime.ToString("dd MMM yyyy h:mm tt", CultureInfo.InvariantCulture)} on {stationName}",
            string.Empty,
        };

        // An empty audit skips the vendor table and the returns section. The summary figures and
        // the journals below are still printed.
        if (audit.IsEmpty)
        {
            lines.Add("No sales in this period.");
            lines.Add(string.Empty);
        }
        else
        {
            var showsCommission = audit.ShowsCommission;
            // Records the index of the column header line before it is added. It stays null for an
            // empty audit, which has no table.
            tableHeader = lines.Count;
            lines.Add(Row(showsCommission, "Vendor", "Name", "Booth", "Items", "Sale disc", "Gross", "Comm %", "Commission", "Net due"));
            lines.Add(new string('-', Width));
            foreach (var r in audit.Rows)
            {
                // A vendor with no booth shows "-" so the column is not left empty.
                lines.Add(Row(showsCommission, r.DealerCode, r.DealerName, r.Booth ?? "-", r.ItemsSold.ToString(CultureInfo.InvariantCulture), SaleDiscount(r.SaleDiscount), Money.Format(r.GrossSales), Percent(r.CommissionPercent), Money.Format(r.Commission), Money.Format(r.NetDue)));
                if (r.CorrectionCount != 0)
                {
                    // The indent of 7 places the note under the Name column, after the 7-wide
                    // code.
                    lines.Add($"{Dots(7)}({r.CorrectionNote} - listed below)");
                }
                if (r.MixedRates)
                {
                    // One line per month at the rate it was settled at.
                    lines.Add($"{Dots(7)}(commission by month, as settled:");
                    lines.AddRange(r.ByMonth.Select(m => Fit($"{Dots(9)}{m.Month.Name}: {Percent(m.Percent)} of {Money.Format(m.Gross)} = {Money.Format(m.Commission)}")));
                    // Closes the bracket opened two lines up by adding ")" to the last line
                    // already added. When ByMonth is empty, that is the "(commission by month, as
                    // settled:" line itself.
                    lines[^1] += ")";
                }
            }

            lines.Add(new string('-', Width));
            // The rate cell is left blank on the total because each vendor has its own rate.
            lines.Add(Row(showsCommission, string.Empty, $"TOTAL - {audit.Rows.Count} vendors", string.Empty, audit.ItemsSold.ToString(CultureInfo.InvariantCulture), SaleDiscount(audit.SaleDiscount), Money.Format(audit.GrossSales), string.Empty, Money.Format(audit.Commission), Money.Format(audit.NetDue)));
            lines.Add(string.Empty);
            AddReturnsAndCorrections(lines, audit);
        }

        // The labels on these lines are padded with blanks to 23 columns so every figure starts in
        // the same column.
        lines.Add("Sales" + Dots(18) + audit.SaleCount.ToString(CultureInfo.InvariantCulture));
        // What came back already came off the vendors' gross.
        if (audit.ReturnedLines != 0)
        {
            AddWithNote(lines, "Returns" + Dots(16) + ReturnedGoods.Text(audit.ReturnCount, audit.ReturnedLines, audit.Returns), "(already out of the vendors' gross)");
        }
        // Returns with no receipt: counted here, listed below.
        if (audit.NoReceiptReturns.Count != 0)
        {
            lines.Add("  no receipt" + Dots(11) + audit.NoReceiptReturns.Count.ToString(CultureInfo.InvariantCulture) + "   (" + Money.Format(audit.NoReceiptGoods) + " of them - listed below)");
        }
        // Voided sales: counted here, listed below.
        if (audit.SaleVoids.Count != 0)
        {
            lines.Add("  voided sales" + Dots(9) + audit.SaleVoids.Count.ToString(CultureInfo.InvariantCulture) + "   (" + Money.Format(audit.VoidedGoods) + " of the vendors' goods - listed below)");
        }
        lines.Add("Vendor gross" + Dots(11) + Money.Format(audit.GrossSales));
        if (audit.SaleDiscount != 0)
        {
            lines.Add("Vendor sales" + Dots(11) + Money.Format(audit.SaleDiscount) + "   (borne by the vendors, already out of their gross)");
        }
        // This is the vendors' cash discount. The shop's own cash discount is the separate line
        // below with the same label.
        if (audit.VendorCashDiscount != 0)
        {
            lines.Add("Cash discounts" + Dots(9) + Money.Format(audit.VendorCashDiscount) + "   (borne by the vendors, already out of their gross)");
        }
        // Store discounts are always printed, even at zero. The vendor-borne and cash discounts
        // appear only when nonzero.
        lines.Add("Store discounts" + Dots(8) + Money.Format(audit.StoreDiscount) + "   (charged to the store, not to vendors)");
        if (audit.CashDiscount != 0)
        {
            lines.Add("Cash discounts" + Dots(9) + Money.Format(audit.CashDiscount) + "   (the shop's, not charged to vendors)");
        }
        lines.Add("Sales tax" + Dots(14) + Money.Format(audit.Tax));
        AddTaxSplit(lines, audit.TaxSummary);
        if (audit.GiftCardsSold != 0)
        {
            lines.Add("Gift cards sold" + Dots(8) + Money.Format(audit.GiftCardsSold) + "   (not the vendors', not taxed)");
        }
        // Card money taken back with no goods: the note says what it was, listed below.
        if (audit.CardsBack.Count != 0)
        {
            // The amount is printed with the opposite sign to CardsBackRefunds.
            lines.Add("Card money back" + Dots(8) + Money.Format(-audit.CardsBackRefunds) + "   (no goods: " + audit.CardsBack.Count.ToString(CultureInfo.InvariantCulture) + " void(s) that could not go on - listed below)");
        }
        lines.Add("Taken from customers" + Dots(3) + Money.Format(audit.SalesTotal));
        lines.Add(string.Empty);
        lines.Add("Cash" + Dots(19) + Money.Format(audit.Cash));
        lines.Add("Checks" + Dots(17) + Money.Format(audit.Check));
        lines.Add("Cards" + Dots(18) + Money.Format(audit.Card));
        // Gift card and credit spent is not money taken, so it is its own line.
        if (audit.StoredValueSpent != 0)
        {
            lines.Add("Gift cards, credit" + Dots(5) + Money.Format(audit.StoredValueSpent) + "   (spent, not money taken)");
        }
        // A layaway was paid earlier, in its own payments.
        if (audit.LayawaysApplied != 0)
        {
            lines.Add("Layaways completed" + Dots(4) + Money.Format(audit.LayawaysApplied) + "   (paid earlier, in their payments)");
        }
        lines.Add("Tendered" + Dots(15) + Money.Format(audit.Tendered));
        lines.Add(string.Empty);
        // The journals follow the summary in this order: no-receipt returns, voids, card money
        // back, corrections, inventory pieces. Each one adds nothing when it is empty.
        AddNoReceiptReturns(lines, audit);
        AddSaleVoids(lines, audit);
        AddCardsBack(lines, audit);
        AddCorrectionTrail(lines, audit);
        AddInventoryItems(lines, audit);
        lines.Add("Booth rent, fees and vendor payments are not in this report: they are on each");
        lines.Add("vendor's account, and the month-end settlement deducts them from the net due.");

        // The title repeats the period's dates. TableHeaderLine is null when no table was printed.
        return new ReportDocument("Vendor audit - " + audit.Period.Dates, lines) { TableHeaderLine = tableHeader };
    }

    /// <summary>Taxable and untaxed sales under the sales-tax line, and each authority's tax when there is more than one; silent when no sale was taxed.</summary>
    private static void AddTaxSplit(List<string> lines, TaxSummary? tax)
    {
        // Nothing is printed when there is no summary or no sale in it was taxed.
        if (tax is null || tax.SaleCount == 0)
        {
            return;
        }
        lines.Add("  taxable sales" + Dots(8) + Money.Format(tax.TaxableSales));
        lines.Add("  not taxed" + Dots(12) + Money.Format(tax.NonTaxableSales));
        // Each authority is listed only when there are at least two. With one authority, its tax
        // is the same as the Sales tax line.
        if (tax.Authorities.Count > 1)
        {
            foreach (var authority in tax.Authorities)
            {
                // Pads the authority name and rate to 23 columns so each authority's tax sits in
                // the same column as the other summary figures.
                lines.Add(Left($"  {authority.AuthorityName} {authority.Percent.ToString("0.####", CultureInfo.InvariantCulture)}%", 23) + Money.Format(authority.Tax));
            }
        }
    }

    /// <summary>
    /// Each vendor's returns and corrections, so the book's figures are its own.
    /// Silent on a period where neither was touched.
    /// </summary>
    private static void AddReturnsAndCorrections(List<string> lines, VendorAudit audit)
    {
        // Voids also make a vendor "touched", even though the vendor's main line shows only
        // returns and corrections. The voided amount goes on its own line further down.
        var touched = audit.Rows.Where(r => r.Returns != 0 || r.Corrections != 0 || r.Voids != 0).ToList();
        if (touched.Count == 0)
        {
            return;
        }
        lines.Add("Returns and corrections, already in the figures above:");
        foreach (var r in touched)
        {
            var line = new StringBuilder();
            line.Append(Left(r.DealerCode, 7)).Append(Left(r.DealerName, 23));
            line.Append(Left("returns", 8)).Append(Right(Money.Format(r.Returns), 11)).Append("   ");
            line.Append(Left("corrections", 12)).Append(Right(Signed(r.Corrections), 11));
            lines.Add(line.ToString().TrimEnd());
            // The dealer's share of the period's no-receipt returns, already among the returns.
            if (r.NoReceiptReturns != 0)
            {
                // The 28 leading blanks, the 10-character label and an 11-wide cell end at column
                // 49. That is where the returns amount on the vendor's line above ends
                // (7+23+8+11), so the two figures align.
                lines.Add(Dots(28) + "no receipt" + Right(Money.Format(r.NoReceiptReturns), 11) + "   (of the returns)");
            }
            // A voided sale's goods, listed below.
            if (r.Voids != 0)
            {
                // 28 + 6 ("voided") + 15 also ends at column 49, under the returns amount.
                lines.Add(Dots(28) + "voided" + Right(Money.Format(r.Voids), 15) + "   (sales undone - listed below)");
            }
        }
        // The explanation of returns is printed only when at least one listed vendor has returns.
        // A period with only corrections or voids leaves it out.
        if (touched.Any(r => r.Returns != 0))
        {
            lines.Add("Returns are lines on a return invoice and minus lines rung up on a sale. Items is what sold");
            lines.Add("less what came back, so a vendor with returns can show 0 items, or fewer, beside a sale.");
        }
        lines.Add(string.Empty);
    }

    /// <summary>
    /// The readable trail behind each correction in the period: what it was, when and where it
    /// was made, by whom, and why. Silent when the period has no corrections.
    /// </summary>
    private static void AddCorrectionTrail(List<string> lines, VendorAudit audit)
    {
        if (audit.Corrections.Count == 0)
        {
            return;
        }
        lines.Add("Corrections in this period (the sales themselves are never changed):");
        foreach (var correction in audit.Corrections)
        {
            lines.Add(Fit("  " + correction.Summary));
            // The station name and MadeBy are joined with nothing between them.
            lines.Add(Fit(string.Create(CultureInfo.InvariantCulture, $"    made {correction.RecordedAt.LocalDateTime:dd MMM yyyy h:mm tt} on {correction.StationName}{correction.MadeBy}: {correction.Reason}")));
        }
        lines.Add(string.Empty);
    }

    /// <summary>
    /// The void journal for the period: one stanza per voided sale, dated and where, with what
    /// the customer got back and the approval. Silent when nothing was voided.
    /// </summary>
    private static void AddSaleVoids(List<string> lines, VendorAudit audit)
    {
        if (audit.SaleVoids.Count == 0)
        {
            return;
        }
        lines.Add("Voided sales in this period (already in each vendor's gross - a sale and its void come to nothing):");
        foreach (var taken in audit.SaleVoids)
        {
            lines.Add(Fit(string.Create(CultureInfo.InvariantCulture, $"  {taken.Invoice} void of {taken.Sale}, {taken.At.LocalDateTime:dd MMM yyyy h:mm tt} on {taken.StationName}: {Money.Format(taken.Refund)} back")));
            lines.Add(Fit("    " + taken.Approval.Summary));
        }
        lines.Add(string.Empty);
    }

    /// <summary>
    /// Card money taken back with no goods in the period, listed without disturbing the vendor
    /// figures above. Silent when there were none.
    /// </summary>
    private static void AddCardsBack(List<string> lines, VendorAudit audit)
    {
        if (audit.CardsBack.Count == 0)
        {
            return;
        }
        lines.Add("Card money back with no goods in this period (voids that could not go on - no vendor's goods):");
        foreach (var taken in audit.CardsBack)
        {
            lines.Add(Fit(string.Create(CultureInfo.InvariantCulture, $"  {taken.Invoice} of {taken.Sale}, {taken.At.LocalDateTime:dd MMM yyyy h:mm tt} on {taken.StationName}: {taken.PaidBack}")));
            lines.Add(Fit("    " + taken.Approval.Summary));
        }
        lines.Add(string.Empty);
    }

    /// <summary>
    /// The return journal for the period: one stanza per no-receipt return, dated and where,
    /// with how the customer was refunded and the approval. Silent when there were none.
    /// </summary>
    private static void AddNoReceiptReturns(List<string> lines, VendorAudit audit)
    {
        if (audit.NoReceiptReturns.Count == 0)
        {
            return;
        }
        lines.Add("Returns with no receipt in this period (already in the returns and each vendor's gross):");
        foreach (var taken in audit.NoReceiptReturns)
        {
            // Approval.RefundAs picks the wording: store credit or cash. Any other value reads as
            // cash.
            lines.Add(Fit(string.Create(CultureInfo.InvariantCulture, $"  {taken.Invoice} {taken.At.LocalDateTime:dd MMM yyyy h:mm tt} on {taken.StationName}: {taken.Items}, {Money.Format(taken.Refund)} ") + (taken.Approval.RefundAs == JalmeTia.Core.Returns.NoReceiptRefund.StoreCredit ? "as store credit" : "in cash")));
            lines.Add(Fit("    " + taken.Approval.Summary));
        }
        lines.Add(string.Empty);
    }

    /// <summary>The period's pieces with a vendor's Inventory #, each under its own vendor; silent when there were none.</summary>
    private static void AddInventoryItems(List<string> lines, VendorAudit audit)
    {
        if (audit.InventoryItems.Count == 0)
        {
            return;
        }
        lines.Add("Pieces with the vendor's Inventory # (already in each vendor's figures above):");
        // Sorting by dealer code with Dealer.CodeComparer keeps each vendor's pieces together, in
        // the order that comparer gives. Every resulting line is cut to Width.
        lines.AddRange(VendorItems.Rows(audit.InventoryItems.OrderBy(i => i.DealerCode, Dealer.CodeComparer).ToList(), Width, true).Select(Fit));
        lines.Add(string.Empty);
    }

    /// <summary>The note on the figure's own line, or wrapped on to its own when the pair will not fit one.</summary>
    private static void AddWithNote(List<string> lines, string figure, string note)
    {
        // The figure, three blanks and the note go on one line only if that line fits in 92
        // columns. Otherwise the note moves to its own line.
        if (figure.Length + 3 + note.Length <= Width)
        {
            lines.Add(figure + "   " + note);
            return;
        }
        lines.Add(Fit(figure));
        // Labels are padded to 23 columns (for example "Returns" with 16 blanks), so the wrapped
        // note starts where the figures start.
        lines.Add(Dots(23) + note);
    }

    /// <summary>Cut to the report's ninety-two columns, reading on with an ellipsis.</summary>
    private static string Fit(string text) => text.Length > Width ? text[..(Width - 3)] + "..." : text;

    /// <summary>A correction's amount, with a plus sign when it is positive.</summary>
    private static string Signed(decimal amount) => amount > 0 ? "+" + Money.Format(amount) : Money.Format(amount);

    /// <summary>Blanks across a term's own width, so a second line under a figure sits in that figure's column.</summary>
    private static string Dots(int count) => new(' ', count);

    /// <summary>The rate as it is set, with up to two decimals.</summary>
    private static string Percent(decimal percent) => percent.ToString("0.##", CultureInfo.InvariantCulture) + "%";

    /// <summary>The discount column's cell - blank where there was no discount.</summary>
    private static string SaleDiscount(decimal amount) => amount == 0 ? string.Empty : Money.Format(amount);

    /// <summary>
    /// The column widths sum to 7+23+6+6+10+11+7+11+11 = 92, which is Width. Without the commission
    /// columns a row is 74 wide. Keep the header, the data rows and the total row on this one
    /// method so their columns line up.
    /// </summary>
    private static string Row(bool withCommission, string code, string name, string booth, string items, string saleDiscount, string gross, string rate, string commission, string net)
    {
        var line = new StringBuilder();
        line.Append(Left(code, 7)).Append(Left(name, 23)).Append(Left(booth, 6));
        line.Append(Right(items, 6)).Append(Right(saleDiscount, 10)).Append(Right(gross, 11));
        if (withCommission)
        {
            line.Append(Right(rate, 7)).Append(Right(commission, 11));
        }
        line.Append(Right(net, 11));
        // Trailing padding is dropped, so a row whose last cells are blank ends at its last
        // figure.
        return line.ToString().TrimEnd();
    }

    /// <summary>
    /// Cuts the text to width - 1 so that at least one blank always separates it from the next
    /// column. With width 7, "ABCDEFGH" becomes "ABCDEF" plus one pad space.
    /// </summary>
    private static string Left(string text, int width)
        => (text.Length > width - 1 ? text[..(width - 1)] : text).PadRight(width);

    /// <summary>
    /// Cuts the text to width - 1 for the same reason as Left, so a right-aligned figure never runs
    /// into the cell to its left.
    /// </summary>
    private static string Right(string text, int width)
        => (text.Length > width - 1 ? text[..(width - 1)] : text).PadLeft(width);
}
