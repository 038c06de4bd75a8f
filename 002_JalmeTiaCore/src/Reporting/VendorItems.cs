using System.Globalization;
using JalmeTia.Core.Corrections;
using JalmeTia.Core.Sales;

namespace JalmeTia.Core.Reporting;

/// <summary>The vendor item report: one row for each line of every invoice sold in the period</summary>
public static class VendorItems
{
    /// <summary>The report, one row per line of every invoice rung in the period, in the order the sales were completed</summary>
    /// <param name="sales">All of the shop's completed sales</param>
    /// <param name="corrections">Every correction ever made - the report is recalculated, never stored</param>
    /// <param name="period">The days to report on - cut on when the sale was rung</param>
    /// <param name="dealerCode">A dealer code to report on, <c>null</c> for the whole shop</param>
    /// <param name="withInventoryNumberOnly">Leave out the lines without an inventory number - the vendor sheet's input</param>
    public static IReadOnlyList<VendorItem> For(
        IEnumerable<CompletedSale> sales,
        IEnumerable<SaleCorrection> corrections,
        ReportPeriod period,
        string? dealerCode = null,
        bool withInventoryNumberOnly = false)
    {
        ArgumentNullException.ThrowIfNull(sales);
        ArgumentNullException.ThrowIfNull(corrections);
        ArgumentNullException.ThrowIfNull(period);

        // The sales are enumerated twice, once for the line lookup and once for the report, so a
        // one-shot sequence is copied first; a collection already in hand is used as it is.
        IReadOnlyCollection<CompletedSale> whole = sales as IReadOnlyCollection<CompletedSale>
            ?? [.. sales];
        // The reader gets every sale, not just the period's, so a return in the period can still
        // find the line it returns from an earlier sale.
        var reads = new LinesAsTheyReadNow(whole, corrections);
        var items = new List<VendorItem>();
        // The period cuts on the day the sale was rung, not on when it was completed.
        foreach (var sale in whole.Where(s => period.Covers(s.Day)).OrderBy(s => s.CompletedAt))
        {
            foreach (var line in sale.Lines)
            {
                LineReading read = reads.Of(sale, line);
                string? movedTo = null;
                // The dealer is compared as it reads after corrections, so a line moved to this
                // dealer shows here and the one it left no longer counts it.
                if (dealerCode is not null && !Dealer.CodeComparer.Equals(read.Vendor, dealerCode))
                {
                    // A line a dealer correction moved away from this dealer still shows, marked with where it went
                    if (!read.Corrections.Any(c => c.Kind == CorrectionKind.ReassignDealer
                                                   && Dealer.CodeComparer.Equals(c.FromDealer, dealerCode)))
                    {
                        continue;
                    }

                    // Moved-away rows are kept for the trail only; the row printer says they are
                    // not in the totals.
                    movedTo = read.Vendor;
                }

                // This filter runs after the dealer check, so a moved-away line without an
                // inventory number is left out too.
                if (withInventoryNumberOnly && read.InventoryNumber is null)
                {
                    continue;
                }

                var item = new VendorItem(sale.Day, read.Invoice, read.Vendor, read.InventoryNumber,
                                          read.Description, line.Quantity, line.DiscountText,
                                          sale.VendorAmount(line));
                // Corrections and MovedTo are set through with because the constructor takes only
                // the printed columns.
                items.Add(item with { Corrections = read.Corrections, MovedTo = movedTo });
            }
        }

        return items;
    }

    /// <summary>
    /// The item list as fixed-width text, one row per item - the vendor sheet's body.
    /// With <paramref name="withVendor"/> the dealer's code goes in after the invoice number, to tell a
    /// dealer all their vendors' sold items in one list.
    /// </summary>
    public static IEnumerable<string> Rows(IReadOnlyList<VendorItem> items, int width, bool withVendor = false)
    {
        ArgumentNullException.ThrowIfNull(items);
        int vendor = withVendor ? 8 : 0;
        int invoice = 11;
        int inventoryNumber = 13;
        int quantity = 5;
        int discount = 10;
        int amount = 11;
        int date = 10;
        // The description takes whatever width the fixed columns leave, never under 10, so a
        // narrow width makes rows wider than asked; at 80 without vendor it gets 80-60 = 20.
        int description = Math.Max(10,
            width - date - invoice - vendor - inventoryNumber - quantity - discount - amount);

        yield return $"{Left("Date", date)}{Left("Invoice", invoice)}"
                     + $"{(withVendor ? Left("Vendor", vendor) : string.Empty)}"
                     + $"{Left("Inventory #", inventoryNumber)}{Left("Item", description)}"
                     + $"{Right("Qty", quantity)}{Right("Disc", discount)}{Right("Amount", amount)}";

        foreach (VendorItem item in items)
        {
            yield return $"{Left(item.Day.ToString("MM/dd/yy", CultureInfo.InvariantCulture), date)}{Left(item.Invoice, invoice)}"
                         + $"{(withVendor ? Left(item.DealerCode, vendor) : string.Empty)}"
                         + $"{Left(item.InventoryNumber ?? "-", inventoryNumber)}{Left(item.Description, description)}"
                         + $"{Right(item.Quantity.ToString(CultureInfo.InvariantCulture), quantity)}{Right(item.Discount, discount)}"
                         + $"{Right(Money.Format(item.Amount), amount)}";
            // Notes start under the inventory number column, past date, invoice and the vendor
            // column when shown.
            int indent = date + invoice + vendor;
            if (item.MovedTo is { } dealer)
            {
                yield return new string(' ', indent) + "moved to " + dealer + ": theirs now, not in the totals";
            }

            foreach (string note in CorrectionNotes.Lines(item.Corrections, indent, width))
            {
                yield return note;
            }
        }
    }

    /// <summary>
    /// Text is cut to width - 1 so at least one space always separates columns: "Inventory #" (11)
    /// fits in 13, a 13-character number is cut to 12.
    /// </summary>
    private static string Left(string text, int width) =>
        (text.Length > width - 1 ? text[..(width - 1)] : text).PadRight(width);

    private static string Right(string text, int width) =>
        (text.Length > width - 1 ? text[..(width - 1)] : text).PadLeft(width);
}
