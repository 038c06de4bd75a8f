/*
 * Builds the printable vendor documents (a vendor statement, the month-end settlement summary, and
 * the rent report in store and single-vendor forms) as lists of text lines for a 92-column
 * printer, each wrapped in a ReportDocument. Every public method adds heading lines, then a table
 * drawn with the fixed-width helpers Left, Right and Fit, then totals and closing sentences.
 * Statement hands its list to AddAccountRows and AddAccountSummary, which append to it in place.
 * The index of the column-heading line is recorded and passed on as TableHeaderLine.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Reporting;

namespace JalmeTia.Core.DealerAccounts;

/// <summary>
/// The documents the accounts produce, made with <see cref="ReportDocument"/>; lines longer
/// than the printer width are cut short.
/// </summary>
public static class DealerAccountReports
{
    /// <summary>The printer width the statements are drawn for.</summary>
    public const int Width = 92;

    /// <summary>One vendor's statement for a period, ending with the balance.</summary>
    public static ReportDocument Statement(
        DealerStatement statement,
        string storeName,
        DateTimeOffset printedAt,
        string stationName,
        bool preview = false)
    {
        // Only the statement is checked for null; the name and station strings go straight into
        // the text.
        ArgumentNullException.ThrowIfNull(statement);
        var s = statement;
        var lines = new List<string> { storeName };
        // The preview suffix marks a statement built from figures that are not posted.
        lines.Add("Vendor statement - " + s.DealerCode + " " + s.DealerName + (preview ? "   PREVIEW - NOT POSTED" : string.Empty));
        lines.Add(Period(s.From, s.To));
        // An empty booth list gets a sentence instead of a blank "Booths:" line.
        if (s.Booths.Count == 0)
            lines.Add("No booth at the end of the period.");
        else
            lines.Add("Booths: " + string.Join(", ", s.Booths));
        // The time is converted to the machine's local time and formatted with the invariant
        // culture, so month names and AM/PM do not depend on regional settings.
        lines.Add("Printed " + printedAt.LocalDateTime.ToString("dd MMM yyyy h:mm tt", CultureInfo.InvariantCulture)
                  + " on " + stationName);
        lines.Add(string.Empty);
        // The words after the figure come from the sign of the balance (see Owed).
        lines.Add(Figure("Opening balance", s.Opening) + "   " + Owed(s.Opening));
        lines.Add(string.Empty);
        // AddAccountRows returns the index of its column-heading line, which becomes the
        // document's TableHeaderLine.
        var tableHeader = AddAccountRows(lines, s);
        lines.Add(string.Empty);
        foreach (var sale in s.Sales)
        {
            // A month string that BillingMonth cannot parse is printed as it stands.
            var monthName = BillingMonth.TryParse(sale.Month, out var month) ? month.Name : sale.Month;
            lines.Add("Sales for " + monthName);
            lines.Add(Figure("  Items sold", sale.ItemsSold));
            lines.Add(Figure("  Gross sales", sale.GrossSales));
            // Commission is shown negated, as a deduction, and the line is left out entirely when
            // it is zero.
            if (sale.Commission != 0m)
                lines.Add(Figure("  Commission", -sale.Commission));
            lines.Add(Figure("  Net sales due to you", sale.NetDue));
            if (sale.CardSales != 0m)
                lines.Add(Figure("  of which paid by card", sale.CardSales));
            lines.Add(string.Empty);
        }

        // Only the rows that still count are totalled; the others are listed but left out.
        var itemsPeriod = s.ItemsPeriod;
        // With no ItemsPeriod the whole items block is skipped; with a period but no items only
        // its heading is printed, ending in ": none.".
        if (itemsPeriod != null)
        {
            // Rows whose Counts is false are still listed below, but are left out of the line,
            // piece and amount totals; their number is reported as "moved".
            var counted = s.Items.Where(i => i.Counts).ToList();
            var sold = counted.Sum(i => i.Quantity);
            var total = counted.Sum(i => i.Amount);
            var moved = s.Items.Count - counted.Count;
            lines.Add("Items sold, " + itemsPeriod.Dates + (s.Items.Count == 0 ? ": none." : string.Empty));
            if (s.Items.Count > 0)
            {
                // Rows are built two columns narrower to make room for the two-space indent, then
                // Fit cuts anything still over Width.
                lines.AddRange(VendorItems.Rows(s.Items, Width - 2).Select(r => Fit("  " + r)));
                lines.Add(Fit(
                    $"  {counted.Count.ToString(CultureInfo.InvariantCulture)} lines, {sold.ToString(CultureInfo.InvariantCulture)} pieces, {Money.Format(total)} " +
                    "after discounts - as the registers hold them now."));
                // The wording is singular for exactly one moved line and plural otherwise.
                if (moved != 0)
                    lines.Add(moved == 1
                        ? "  1 more line moved to another vendor: listed above, not counted."
                        : "  " + moved.ToString(CultureInfo.InvariantCulture) + " more lines moved to other vendors: listed above, not counted.");
            }
            lines.Add(string.Empty);
        }

        lines.Add("Summary");
        AddAccountSummary(lines, s);
        lines.Add(string.Empty);
        // A positive closing balance is owed by the vendor, a negative one is owed to him, and
        // zero means nothing is owed.
        lines.Add(s.Closing > 0m
            ? "Amount owed: " + Money.Format(s.Closing) + ". Pay at the register by cash, check or card."
            : s.Closing < 0m
                ? "The store owes you " + Money.Format(-s.Closing) + "; it is paid with your next check."
                : "Nothing owed.");
        return new ReportDocument("Vendor statement - " + s.DealerCode + " - " + Period(s.From, s.To), lines)
        {
            TableHeaderLine = tableHeader
        };
    }

    /// <summary>
    /// The running statement: every charge and payment with its balance.
    /// </summary>
    internal static int AddAccountRows(List<string> lines, DealerStatement s)
    {
        // Taken before the heading is added, so it is the index the heading line will occupy.
        var header = lines.Count;
        // Column widths 12 + 44 + 11 + 11 + 12 add up to 90, inside the 92-column Width.
        lines.Add(
            Left("Date", 12) + Left("What", 44) + Right("Charge", 11) + Right("Credit", 11) + Right("Balance", 12));
        lines.Add(new string('-', Width));
        // Both rules and the heading are still printed when there are no rows.
        if (s.Rows.Count == 0)
            lines.Add("  Nothing in this period.");
        foreach (var row in s.Rows)
        {
            // The description depends on the line kind; a Payment with no Tender falls through to
            // the plain description.
            var what = row.Line.Kind switch
            {
                AccountLineKind.SettlementPayout =>
                    row.Line.Description + CheckNo(row.Line.CheckNumber) +
                    " - paid to you " + Money.Format(row.Line.Amount),
                AccountLineKind.Advance =>
                    row.Line.Description + CheckNo(row.Line.CheckNumber),
                AccountLineKind.DepositReturned =>
                    $"{row.Line.Description}{CheckNo(row.Line.CheckNumber)} - {Money.Format(row.Line.Amount)} back to you",
                AccountLineKind.Payment when row.Line.Tender != null =>
                    row.Line.Description + " (" + How(row.Line.Tender) + ")",
                _ =>
                    row.Line.Description
            };
            var note = row.Posting.Note;
            // The posting's note is added only to the posting's first line, and only when that
            // line's description does not already contain it (ordinal match), so a note is not
            // printed twice.
            if (note is { Length: > 0 } && row.Line == row.Posting.Lines[0] &&
                !row.Line.Description.Contains(note, StringComparison.Ordinal))
                what += " - " + note;
            // A positive effect goes in the Charge column and a negative one in the Credit column,
            // sign flipped; the Balance column always shows the running balance.
            var effect = row.Line.BalanceEffect;
            lines.Add(Fit(
                Left(Day(row.Posting.On), 12) +
                Left(Problems.Scrub(what), 44) +
                Right(effect > 0m ? Money.Format(effect) : string.Empty, 11) +
                Right(effect < 0m ? Money.Format(-effect) : string.Empty, 11) +
                Right(Money.Format(row.Balance), 12)));
        }

        // The closing rule is drawn whether or not any rows were printed.
        lines.Add(new string('-', Width));
        return header;
    }

    /// <summary>The totals under the running statement.</summary>
    internal static void AddAccountSummary(List<string> lines, DealerStatement s)
    {
        // Each figure is a 32-column label followed by a 12-column right-aligned amount (see
        // Figure).
        lines.Add(Figure("  Opening balance", s.Opening));
        lines.Add(Figure("  + Rent and charges", s.Charges));
        // Advances appear only when nonzero, and the reconcile sentence below then names them too.
        if (s.Advances != 0m)
            lines.Add(Figure("  + Advances paid to you", s.Advances) + "   taken off your next settlement");
        // Credits, payments and deductions are stored positive and printed negated to match the
        // minus in their labels.
        lines.Add(Figure("  - Credits", -s.Credits));
        lines.Add(Figure("  - Payments", -s.Payments));
        lines.Add(Figure("  - Taken from sales", -s.Deductions));
        lines.Add(Figure("  = Closing balance", s.Closing) + "   " + Owed(s.Closing));
        // Reconciles comes from the statement; this only chooses the wording.
        lines.Add(s.Reconciles
            ? "  " + (s.Advances != 0m ? "Opening + charges + advances" : "Opening + charges") +
              " - credits - payments - taken from sales = closing: it reconciles."
            : "  DIFFERENCE: the lines do not add up to the closing balance. Look into it.");
        // Checks and the held deposit are shown only when nonzero.
        if (s.Checks != 0m)
            lines.Add(Figure("  Paid to you by check", s.Checks));
        if (s.DepositHeld != 0m)
            lines.Add(Figure("  Security deposit held", s.DepositHeld));
    }

    /// <summary>
    /// The end-of-month summary: one row per vendor settlement - the month's net due, what was
    /// already owed, what is deducted, the check and its number - then how many checks and
    /// their total, what is still owed after it, and a note when any payout is held.
    /// </summary>
    public static ReportDocument Summary(MonthEndSettlement settlement, string storeName, DateTimeOffset printedAt, string stationName, bool posted)
    {
        ArgumentNullException.ThrowIfNull(settlement);
        // One row per settlement: a vendor settled in parts appears on more than one row,
        // the later ones marked "(part n)" in the name column.
        var lines = new List<string> { storeName };
        // The PREVIEW suffix is added when the settlement has not been posted.
        lines.Add($"Month-end settlement - {settlement.Month.Name.ToUpperInvariant()}" + (posted ? string.Empty : "   PREVIEW - NOT POSTED"));
        lines.Add((posted ? "Posted " : "To be posted ") + Day(settlement.On));
        lines.Add("Printed " + printedAt.LocalDateTime.ToString("dd MMM yyyy h:mm tt", CultureInfo.InvariantCulture) + " on " + stationName);
        lines.Add(string.Empty);
        // Taken before the heading is added, so it points at the heading row.
        var tableHeader = lines.Count;
        // The card-fee column is only filled when some vendor has a fee.
        var hasFees = settlement.Dealers.Any(d => d.CardFee != 0m);
        // When no vendor has a card fee, the fee heading, cells and total are all blank, so the
        // column prints as spaces.
        lines.Add(SummaryRow("Vendor", "Name", "Net sales", hasFees ? "Card fee" : string.Empty,
            "Owed", "Deducted", "Check", "Check #", "Owing"));
        lines.Add(new string('-', Width));
        // In the name column "(settled)" takes precedence over "(part n)"; the Owed column shows a
        // credit balance as zero through Math.Max; a held sale prints HELD instead of the check
        // amount, and a zero check prints "-".
        foreach (var d in settlement.Dealers)
            lines.Add(SummaryRow(
                d.DealerCode,
                d.DealerName + (d.AlreadySettled ? " (settled)" : d.Part > 1 ? $" (part {d.Part})" : string.Empty),
                Money.Format(d.Sales.NetDue),
                d.CardFee == 0m ? string.Empty : Money.Format(d.CardFee),
                Money.Format(System.Math.Max(0m, d.BalanceBefore)),
                Money.Format(d.Deduction),
                d.Sales.Held ? "HELD" : d.Check == 0m ? "-" : Money.Format(d.Check),
                d.CheckNumber ?? string.Empty,
                d.Owed == 0m ? string.Empty : Money.Format(d.Owed)));
        lines.Add(new string('-', Width));
        // The total row leaves the Owed and Check # columns blank.
        lines.Add(SummaryRow(string.Empty, $"TOTAL - {settlement.Dealers.Count} vendors",
            Money.Format(settlement.TotalNetSales), hasFees ? Money.Format(settlement.TotalCardFees) : string.Empty,
            string.Empty, Money.Format(settlement.TotalDeductions),
            Money.Format(settlement.TotalChecks), string.Empty, Money.Format(settlement.TotalOwed)));
        lines.Add(string.Empty);
        // string.Create with the invariant culture keeps the check count formatting independent of
        // the machine's culture.
        lines.Add(string.Create(CultureInfo.InvariantCulture, $"Checks to write: {settlement.CheckCount}, together {Money.Format(settlement.TotalChecks)}."));
        lines.Add("Still owed by vendors after it: " + Money.Format(settlement.TotalOwed) + " - on their statements.");
        // The HELD explanation is printed only if at least one row was held.
        if (settlement.Dealers.Any(d => d.Sales.Held))
            lines.Add("HELD: no check (the vendor's payouts are held) - their sales went onto their account as a credit.");
        lines.Add("Net sales are the vendor audit's net due for the month; each statement shows the lines.");
        return new ReportDocument("Month-end settlement - " + settlement.Month.Name, lines) { TableHeaderLine = tableHeader };
    }

    /// <summary>
    /// The rent report, store form - everyone, or only those who owed at the month-end and
    /// have paid it since.
    /// </summary>
    public static ReportDocument RentReportStore(RentReport report, bool paidUpOnly, string storeName, DateTimeOffset printedAt, string stationName)
    {
        ArgumentNullException.ThrowIfNull(report);
        // paidUpOnly swaps in the PaidUp rows, and the title changes to match.
        var rows = paidUpOnly ? report.PaidUp : report.Store;
        var title = paidUpOnly ? $"Rent report - paid up since - {report.Month.Name}" : $"Rent report - {report.Month.Name}";
        var lines = new List<string>
        {
            storeName,
            title.ToUpperInvariant() + (report.Posted ? string.Empty : "   MONTH NOT POSTED - FROM THE PREVIEW"),
            "As of " + Day(report.AsOf) + " - the month that has started since is not included (not due yet)",
            "Printed " + printedAt.LocalDateTime.ToString("dd MMM yyyy h:mm tt", CultureInfo.InvariantCulture) + " on " + stationName,
            string.Empty
        };
        // Index of the heading row, used as TableHeaderLine.
        var header = lines.Count;
        lines.Add(RentRow("Vendor", "Name", "At month-end", "In since", "Owes now", string.Empty));
        lines.Add(new string('-', Width));
        foreach (var row in rows)
        {
            // The "In since" column shows the negated sum of the later lines and stays blank when
            // they cancel to zero.
            var since = row.Since.Sum(l => l.Amount);
            // PAID UP wins over OWES, and CREDIT is shown only when neither applies and the
            // current balance is negative.
            lines.Add(RentRow(row.DealerCode, row.DealerName, Money.Format(row.AtMonthEnd),
                since == 0m ? string.Empty : Money.Format(-since), Money.Format(row.Now),
                row.PaidUpSince ? "PAID UP" : row.StillOwes ? "OWES" : row.Now < 0m ? "CREDIT" : string.Empty));
        }
        lines.Add(new string('-', Width));
        // The "Owes now" total adds only rows that still owe, so vendors in credit do not lower
        // it.
        lines.Add(RentRow(string.Empty, $"TOTAL - {rows.Count} vendors",
            Money.Format(rows.Sum(r => r.AtMonthEnd)),
            Money.Format(-rows.Sum(r => r.Since.Sum(l => l.Amount))),
            Money.Format(rows.Where(r => r.StillOwes).Sum(r => r.Now)), string.Empty));
        lines.Add(string.Empty);
        lines.Add(paidUpOnly
            ? "Only the vendors who owed at the month-end and have paid it since."
            : $"Still owed for {report.Month.Name}: {Money.Format(report.TotalStillOwed)}. Paid up since the month-end: {report.PaidUp.Count}.");
        lines.Add("\"In since\" is payments and credits after the month was settled. Nothing here is posted.");
        return new ReportDocument(title, lines) { TableHeaderLine = header };
    }

    /// <summary>One vendor's slice: what the month cost him, posted to date.</summary>
    public static ReportDocument RentReportVendor(RentReport report, RentReportRow row, string storeName, DateTimeOffset printedAt, string stationName)
    {
        // Both the report and the row must be non-null; the row is printed as given and is not
        // looked up in the report.
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(row);
        var lines = new List<string>
        {
            storeName,
            "RENT REPORT - " + report.Month.Name.ToUpperInvariant() + (report.Posted ? string.Empty : "   MONTH NOT POSTED - FROM THE PREVIEW"),
            "Vendor " + row.DealerCode + "  " + row.DealerName,
            "As of " + Day(report.AsOf),
            "Printed " + printedAt.LocalDateTime.ToString("dd MMM yyyy h:mm tt", CultureInfo.InvariantCulture) + " on " + stationName,
            string.Empty,
            VendorRow("Owed once " + report.Month.Name + " was settled", Money.Format(row.AtMonthEnd))
        };
        // Each later payment or credit gets a line of its own under the month-end figure.
        foreach (var line in row.Since)
            lines.Add(VendorRow(Day(line.On) + "  " + line.Description, Money.Format(line.Amount)));
        lines.Add(new string('-', 60));
        // The label follows the sign of the current balance.
        lines.Add(VendorRow(row.Now > 0m ? "Still owed" : row.Now < 0m ? "In credit" : "Owed now", Money.Format(row.Now)));
        lines.Add(string.Empty);
        // The paid-in-full banner needs something owed at month-end and a current balance of zero
        // or less.
        if (row.AtMonthEnd > 0m && row.Now <= 0m)
            lines.Add($"*** PAID IN FULL for {report.Month.Name} ***");
        lines.Add("The month that has started since is not included - it is not due yet.");
        return new ReportDocument("Rent report - " + row.DealerCode + " - " + report.Month.Name, lines);
    }

    /// <summary>
    /// Widths 8 + 28 + 14 + 12 + 12 plus two spaces put the mark at column 76; TrimEnd drops the
    /// padding when the mark is empty.
    /// </summary>
    private static string RentRow(string code, string name, string atEnd, string since, string now, string mark) =>
        (Left(code, 8) + Left(name, 28) + Right(atEnd, 14) + Right(since, 12) + Right(now, 12) + "  " + mark).TrimEnd();

    /// <summary>
    /// A 48-column label and 12-column amount; TrimEnd removes padding left by an empty amount.
    /// </summary>
    private static string VendorRow(string what, string amount) => (Left(what, 48) + Right(amount, 12)).TrimEnd();

    /// <summary>
    /// Column widths add up to exactly 92, the full Width.
    /// </summary>
    private static string SummaryRow(string code, string name, string net, string fee, string owed, string deducted, string check, string number, string still) =>
        (Left(code, 7) + Left(name, 19) + Right(net, 10) + Right(fee, 9) + Right(owed, 10)
            + Right(deducted, 10) + Right(check, 10) + Right(number, 8) + Right(still, 9)).TrimEnd();

    private static string CheckNo(string? number) => number == null ? string.Empty : " #" + number;

    /// <summary>
    /// A check shows its number if it has one; a card shows its masked number, else whether a
    /// separate machine was used; any other kind prints as cash.
    /// </summary>
    private static string How(Tender tender) => tender.Kind switch
    {
        TenderKind.Check => tender.CheckNumber == null ? "check" : "check #" + tender.CheckNumber,
        TenderKind.Card => tender.Card?.Masked ?? (tender.SeparateMachine ? "separate card machine" : "card"),
        _ => "cash",
    };

    private static string Owed(decimal balance) =>
        balance > 0m ? "owed to the store" : balance < 0m ? "owed to you (credit)" : "nothing owed";

    private static string Figure(string label, decimal amount) => Left(label, 32) + Right(Money.Format(amount), 12);

    private static string Figure(string label, int count) => Left(label, 32) + Right(count.ToString(CultureInfo.InvariantCulture), 12);

    private static string Period(DateOnly from, DateOnly to) => from == to ? Day(from) : Day(from) + " to " + Day(to);

    private static string Day(DateOnly day) => day.ToString("dd MMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Over-long text is cut to 89 characters plus "...", which is exactly Width.
    /// </summary>
    private static string Fit(string text) => text.Length <= Width ? text : text[..(Width - 3)] + "...";

    /// <summary>
    /// Text longer than width - 1 is cut to width - 2 plus "~", so a column always ends in at least
    /// one space; at width 12, an 11-character text is kept whole and a 12-character one becomes 10
    /// characters, then "~", then a space.
    /// </summary>
    private static string Left(string text, int width) =>
        (text.Length > width - 1 ? text[..(width - 2)] + "~" : text).PadRight(width);

    /// <summary>
    /// Text longer than width - 1 keeps only its first width - 1 characters, so at least one space
    /// is left on the left to separate it from the previous column.
    /// </summary>
    private static string Right(string text, int width) =>
        (text.Length > width - 1 ? text[..(width - 1)] : text).PadLeft(width);
}
