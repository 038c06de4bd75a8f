using System.Globalization;
using JalmeTia.Core.Corrections;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Diagnostics;

namespace JalmeTia.Core.Reporting;

/// <summary>
/// F11 A's printed counterpart: the same audit the screen works out for one vendor, set out line by
/// line, followed by the row's figures, the vendor's account for the same days and where that leaves them.
/// </summary>
public static class OneVendorAuditReport
{
    /// <summary>
    /// Every line is cut to this width by Fit; the table columns add up to 92, so a full row fills
    /// the page exactly.
    /// </summary>
    public const int Width = 92;
    private const int DateW = 9;
    private const int InvoiceW = 11;
    private const int NumberW = 9;
    private const int TypeW = 6;
    private const int DescriptionW = 23;
    private const int QtyW = 5;
    private const int PriceW = 10;
    private const int DiscW = 8;
    private const int AmountW = 11;
    private const int MarkIndent = 20;

    public static ReportDocument Render(OneVendorAudit audit, string storeName, DateTimeOffset printedAt, string stationName)
    {
        ArgumentNullException.ThrowIfNull(audit);
        var booths = audit.Booths.Count == 0 ? "no booth" : (audit.Booths.Count == 1 ? "booth " : "booths ") + string.Join(", ", audit.Booths);
        var lines = new List<string>
        {
            storeName,
            Fit("Vendor audit - " + audit.DealerCode + " " + Problems.Scrub(audit.DealerName) + ", " + booths + " - " + audit.Period.Label.ToUpperInvariant()),
            audit.Period.Dates,
            "Printed " + printedAt.LocalDateTime.ToString("dd MMM yyyy h:mm tt", CultureInfo.InvariantCulture) + " on " + stationName,
            string.Empty,
        };
        int? tableHeaderLine = null;
        if (audit.Lines.Count == 0) {
            lines.Add("No sales in this period.");
        }
        else
        {
            lines.Add("Every piece sold, given back or moved by a correction, on the day it counts:");
            // Records the index the header row is about to take, so the document can find it;
            // stays null when there is no table.
            tableHeaderLine = lines.Count;
            lines.Add(Left("Date", DateW) + Left("Invoice", InvoiceW) + Left("Inv #", NumberW) + Left("Type", TypeW) + Left("Item", DescriptionW) + Right("Qty", QtyW) + Right("Price", PriceW) + Right("Disc", DiscW) + Right("Amount", AmountW));
            lines.Add(new('-', Width));
            foreach (var line in audit.Lines)
            {
                var entry = line.Entry;
                // TrimEnd drops the padding of the last columns so printed rows carry no trailing
                // blanks.
                lines.Add((
                    Left(entry.Day.ToString("MM/dd/yy", CultureInfo.InvariantCulture), DateW)
                    + Left(line.Reads.Invoice, InvoiceW)
                    + Left(Problems.Scrub(line.Reads.InventoryNumber ?? "-"), NumberW)
                    + Left(line.Reads.Type ?? "-", TypeW)
                    + Left(Problems.Scrub(line.Reads.Description), DescriptionW)
                    + Right(entry.Quantity.ToString(CultureInfo.InvariantCulture), QtyW)
                    + Right(Money.Format(entry.Line.UnitPrice), PriceW)
                    + Right(entry.Line.DiscountText, DiscW)
                    + Right(Money.Format(entry.Amount), AmountW)).TrimEnd());
                // Marks and correction notes are indented under the row so they read as belonging
                // to it, not as new rows.
                lines.AddRange(Marks(line).Select(m => Fit(new string(' ', MarkIndent) + m)));
                lines.AddRange(CorrectionNotes.Lines(line.Reads.Corrections, MarkIndent, Width));
            }
            lines.Add(new('-', Width));
            // Totals are summed from the printed lines, so they match the table above; the note
            // says they should equal the vendor's row on F11 A.
            lines.Add(Fit((audit.Lines.Count.ToString(CultureInfo.InvariantCulture)) + " lines, " + audit.Lines.Sum(l => l.Entry.Quantity).ToString(CultureInfo.InvariantCulture) + " items, " + Money.Format(audit.Lines.Sum(l => l.Entry.Amount)) + " - their row on the vendor audit (F11 A)"));
        }

        lines.Add(string.Empty);
        AddFigures(lines, audit);
        lines.Add(string.Empty);
        AddAccount(lines, audit);
        lines.Add(string.Empty);
        AddStanding(lines, audit);
        return new ReportDocument("Vendor audit - " + audit.DealerCode + " - " + audit.Period.Dates, lines) { TableHeaderLine = tableHeaderLine };
    }

    /// <summary>
    /// The second line set under a sale line: what the column cannot say. A void undoes its sale
    /// (nothing sold, nothing to give back), a line given back is a return or a sale marked back, and
    /// a correction that moves a line names the other vendor.
    /// </summary>
    internal static IEnumerable<string> Marks(OneVendorLine line)
    {
        ArgumentNullException.ThrowIfNull(line);
        var entry = line.Entry;
        // Void is checked first: a voided line is neither sold nor given back, so it must not also
        // be marked as returned.
        if (entry.IsVoided) {
            yield return "voided - sale " + entry.Sale.ReturnOf + " undone";
        }
        else if (entry.IsNoReceipt) {
            yield return "given back - a return with no receipt";
        }
        else if (entry.IsReturned) {
            yield return entry.Sale.IsReturn ? "given back - a return" : "given back on a sale";
        }
        // A correction mark is added on top of any void or return mark, so a line can carry two
        // marks.
        if (entry.Correction is { } correction) {
            yield return entry.IsMovedAway ? "moved to " + correction.ToDealer + ": off this vendor's figures here" : "moved here from " + correction.FromDealer + ": on this vendor's figures here";
        }
    }

    /// <summary>
    /// Both figures this vendor is paid on, in the order the audit has them: the row's own parts
    /// and then less the commission.
    /// </summary>
    private static void AddFigures(List<string> lines, OneVendorAudit audit)
    {
        var row = audit.Row;
        lines.Add("Sales, as their row on the vendor audit has them:");
        lines.Add(Figure("  Items", (row?.ItemsSold ?? 0).ToString(CultureInfo.InvariantCulture)));
        lines.Add(Figure("  Gross, after line discounts", Money.Format(row?.GrossSales ?? 0m)));
        // With no row the vendor had nothing to be paid on, so items and gross print as zero and
        // the breakdown and commission are skipped.
        if (row is null) {
            lines.Add(Figure("  Net due from sales", Money.Format(0m)));
            return;
        }
        if (row.SaleDiscount != 0m) {
            // The discount is shown negated because it was taken off the gross.
            lines.Add(Figure("  of which their own sale took off", Money.Format(-row.SaleDiscount)));
        }
        if (row.Returns != 0m) {
            var returned = audit.Lines.Count(l => l.Entry.IsReturned);
            lines.Add(Figure("  of which given back", Money.Format(row.Returns)) + "   " + (returned == 1 ? "1 returned line" : returned.ToString(CultureInfo.InvariantCulture) + " returned lines"));
        }
        if (row.Corrections != 0m) {
            // Only a positive move gets an explicit "+", so additions read differently from the
            // amounts taken off.
            lines.Add(Figure("  of which moved by corrections", (row.Corrections > 0m ? "+" : string.Empty) + Money.Format(row.Corrections)) + "   " + CorrectionNotes.Includes(row.CorrectionCount));
        }
        // The commission line appears only when the audit is set to show it; the net due printed
        // below is the same either way.
        if (audit.Audit.ShowsCommission) {
            lines.Add(Figure("  Commission " + row.CommissionPercent.ToString("0.##", CultureInfo.InvariantCulture) + "%", Money.Format(-row.Commission)));
        }
        lines.Add(Figure("  Net due from sales", Money.Format(row.NetDue)));
    }

    /// <summary>
    /// The vendor's account for these same days. The rows and the summary come from the shared account
    /// statement reports, so the vendor's copy and the dealer statement (F11 D) word and order everything alike.
    /// </summary>
    private static void AddAccount(List<string> lines, OneVendorAudit audit)
    {
        lines.Add("Their account in these days - rent, fees, charges, credits, deposits, advances, payments");
        lines.Add("and checks - as their statement (F11 D) has it:");
        DealerAccountReports.AddAccountRows(lines, audit.Account);
        DealerAccountReports.AddAccountSummary(lines, audit.Account);
        // Only noted when a deposit exists, so the reader does not count it as money owed back
        // now.
        if (audit.Account.DepositHeld != 0m) {
            lines.Add("  The deposit is held, not owed to them: it is returned or applied when they leave.");
        }
    }

    /// <summary>
    /// The whole of the page's point, after both figurings: the net due, what the
    /// account says, and the number that says who owes and to whom.
    /// </summary>
    private static void AddStanding(List<string> lines, OneVendorAudit audit)
    {
        lines.Add("Where these days leave them:");
        lines.Add(Figure("  Net due from sales in these days", Money.Format(audit.NetDue)));
        // The settled and unsettled lines are shown only when some of the net due falls in months
        // already settled.
        if (audit.SettledNetDue != 0m) {
            lines.Add(Figure("  - in months already settled", Money.Format(-audit.SettledNetDue)) + "   paid by those settlements");
            lines.Add(Figure("  = Net due not yet settled", Money.Format(audit.UnsettledNetDue)));
        }
        var closing = audit.Account.Closing;
        // The closing balance is subtracted: a positive balance is what they owe and reduces what
        // the shop owes them.
        lines.Add(Figure("  - Balance on the account at the end", Money.Format(-closing)) + (closing > 0m ? "   they owe it" : closing < 0m ? "   in credit" : string.Empty));
        // Standing's sign decides the wording; the amount is always printed as positive.
        lines.Add(
            audit.Standing > 0m ? Figure("  = The shop owes them", Money.Format(audit.Standing))
            : audit.Standing < 0m ? Figure("  = They owe the shop", Money.Format(-audit.Standing))
            : Figure("  = Nothing owed either way", Money.Format(0m)));
        // A settled whole month points to that settlement as the record; otherwise the page points
        // to the month-end settlement.
        if (audit.WholeMonth is { } month && audit.MonthSettledOn is { } settledOn) {
            lines.Add(Fit("This is not the settlement: " + month.Name + " was settled on " + settledOn.ToString("dd MMM yyyy", CultureInfo.InvariantCulture) + ", and its"));
            lines.Add("settlement and statement are the record of what was paid.");
        }
        else {
            lines.Add("This is not a settlement: the month-end settlement (F11 S) pays what is owed, and it and its");
            lines.Add("statement are the record of what was paid.");
        }
    }

    /// <summary>
    /// Labels fill 44 columns and values 12, so every figure line is 56 wide and the values line
    /// up.
    /// </summary>
    private static string Figure(string label, string value) => Left(label, 44) + Right(value, 12);

    /// <summary>
    /// Over-long text is cut to 89 characters plus "...", so the result is exactly Width.
    /// </summary>
    private static string Fit(string text) => text.Length <= Width ? text : text[..(Width - 3)] + "...";

    /// <summary>
    /// Keeps at least one blank at the right so neighbouring columns never touch: "Invoice" in an
    /// 11-wide column stays whole, but a 12-character invoice is cut to 10 and padded to 11.
    /// </summary>
    private static string Left(string text, int width) => (text.Length > width - 1 ? text[..(width - 1)] : text).PadRight(width);

    /// <summary>
    /// Right-aligned twin of Left, also leaving one blank at the left, so amounts in adjacent
    /// columns stay apart.
    /// </summary>
    private static string Right(string text, int width) => (text.Length > width - 1 ? text[..(width - 1)] : text).PadLeft(width);
}
