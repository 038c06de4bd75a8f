using System.Globalization;
using JalmeTia.Core.Corrections;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Checks;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;

namespace JalmeTia.Core.VendorPortal;

/// <summary>
/// What a vendor portal shows, decided once.
/// </summary>
/// <remarks>
/// <para>
/// A sale line that a correction moved between dealers is listed under <b>both</b> dealers: under the
/// dealer it is with now, and, marked with where it went, under each dealer it was moved away from.
/// </para>
/// <para>
/// The notes of the corrections made to a line ride with that line in the portal block, and so are
/// counted into its hash.
/// </para>
/// </remarks>
public static class VendorPortalProjection
{
    /// <summary>How many months a vendor can look back at.</summary>
    public const int WindowMonths = 24;

    /// <summary>How many years a 1099 is shown for.</summary>
    public const int Form1099Years = 3;

    /// <summary>How many correction notes are carried with any one sale, so a badly corrected month cannot bloat a batch.</summary>
    public const int MaxNotes = 20;

    /// <summary>How long any one note may be, before it is truncated with an ellipsis.</summary>
    public const int MaxNoteLength = 600;

    /// <summary>The <see cref="WindowMonths"/> months up to and including today's, oldest first.</summary>
    public static IReadOnlyList<BillingMonth> Window(DateOnly today)
    {
        var last = BillingMonth.Of(today);
        var window = new List<BillingMonth>();
        // The offsets run from -23 to 0, so the window ends at today's month. For a day in March
        // 2025 that is April 2023 through March 2025.
        window.AddRange(Enumerable.Range(0, WindowMonths)
            .Select(i => BillingMonth.Of(last.First.AddMonths(i - WindowMonths + 1))));
        return window;
    }

    /// <summary>The months the register reports a recent sales history for — the month before and the month now.</summary>
    public static IReadOnlyList<BillingMonth> Recent(DateOnly today) => [BillingMonth.Of(today).Previous, BillingMonth.Of(today)];

    /// <summary>
    /// The months, within the <see cref="Window"/>, in which an invoice was <b>sold</b> that has a
    /// correction <b>recorded</b> since the start of last month.
    /// </summary>
    /// <remarks>
    /// The recorded side is bounded by the first day of the month before today, so a correction stamped
    /// with an older time does not keep its sale's month in the set forever. A return counts under the
    /// invoice it returns.
    /// </remarks>
    public static IReadOnlyList<BillingMonth> Corrected(
        IEnumerable<CompletedSale> sales, IEnumerable<SaleCorrection> corrections, DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(sales);
        ArgumentNullException.ThrowIfNull(corrections);
        // This is the first day of last month. In January it falls in December of the year before.
        var since = BillingMonth.Of(today).Previous.First;
        // Only corrections recorded since the first day of last month count, whatever month their
        // sale was in.
        var invoices = corrections.Where(c => c.RecordedOn >= since).Select(c => c.Invoice).ToHashSet();
        if (invoices.Count == 0) return [];

        var window = Window(today).ToHashSet();
        var stale = new List<BillingMonth>();
        // A return is mapped to the invoice it returns, so it matches the corrections filed there.
        // The month used is still the return's own sale day.
        stale.AddRange(sales.Where(s => invoices.Contains(s.ReturnOf ?? s.Number)).Select(s => BillingMonth.Of(s.Day))
            .Distinct().Where(window.Contains).Order());
        return stale;
    }

    /// <summary>
    /// Each line published to each vendor whose dealings the line is part of, keyed by the vendor's
    /// code — the line once under the dealer it is with now, and once more, marked with where it went,
    /// under each dealer a correction moved it away from.
    /// </summary>
    /// <remarks>
    /// Every copy of a line shows the same money; only the copies under the dealers it left carry the
    /// dealer it moved to.
    /// </remarks>
    public static IReadOnlyDictionary<string, List<PortalSaleLine>> SaleLines(
        IReadOnlyCollection<CompletedSale> sales, IReadOnlyCollection<SaleCorrection> corrections,
        BillingMonth month, IReadOnlySet<string> vendorCodes, string defaultTaxCategory)
    {
        ArgumentNullException.ThrowIfNull(sales);
        ArgumentNullException.ThrowIfNull(corrections);
        ArgumentNullException.ThrowIfNull(vendorCodes);
        var byVendor = new Dictionary<string, List<PortalSaleLine>>(Dealer.CodeComparer);
        var byInvoice = corrections.ToLookup(c => c.Invoice);

        // A sale's own corrections are found by its own invoice, a return's by the sale it returns, so
        // index the original sales' lines first and resolve a returned line against the line it returns,
        // which is the line the corrections name.
        var original = new Dictionary<Guid, (CompletedSale Sale, InvoiceLine Line)>();
        // Only non-return sales are indexed. TryAdd keeps the first sale seen for a line id, so a
        // repeated id does not throw.
        foreach (var s in sales.Where(s => !s.IsReturn))
            foreach (var l in s.Lines) original.TryAdd(l.Id, (s, l));

        // This month's sales, in the order they were sold.
        foreach (var sale in sales.Where(s => s.Day >= month.First && s.Day <= month.Last).OrderBy(s => s.CompletedAt))
        {
            // A return's corrections are filed under the invoice it returns, so it looks them up
            // by that number and not by its own.
            var fixes = byInvoice[sale.ReturnOf ?? sale.Number].ToList();
            foreach (var line in sale.Lines)
            {
                // A returned line looks up the original line it returns, because the corrections
                // name the original line's id. If the original sale is not among the sales given,
                // the return line stands for itself.
                var (sold, soldLine) = line.ReturnsLineId is { } id && original.TryGetValue(id, out var back)
                    ? back
                    : (sale, line);
                var dealer = SaleCorrection.DealerOf(soldLine, fixes);

                // Every correction recorded against this line, oldest first — carried with the line, so
                // the portal's block is self-explanatory and the hash pins it.
                var notes = fixes.Where(c => c.LineId == soldLine.Id).OrderBy(c => c.RecordedAt).ToList();

                // Every vendor this line's amounts appear under, once: the dealer the corrections leave it
                // with, and each dealer a correction moved it away from. A dealer that is not one of the
                // vendors gets none.
                var homes = new List<(string Vendor, string? MovedTo)>();
                if (vendorCodes.Contains(dealer)) homes.Add((dealer, null));
                // Each dealer a reassignment moved the line away from gets a copy marked with the
                // dealer it is with now. Distinct makes a dealer that was left twice get only one
                // copy, and a line that came back to a dealer it left is listed there once,
                // unmarked.
                foreach (var b in notes.Where(c => c.Kind == CorrectionKind.ReassignDealer).Select(c => c.FromDealer).Distinct(Dealer.CodeComparer))
                    if (!Dealer.CodeComparer.Equals(b, dealer) && vendorCodes.Contains(b)) homes.Add((b, dealer));
                // A line whose current and former dealers are all outside the vendor set is
                // published to no one.
                if (homes.Count == 0) continue;

                // The vendor's share is the line total less the provision, so every copy of the
                // line carries the same two amounts.
                var lineTotal = line.UnitPrice * line.Quantity;
                var provision = sale.VendorAmount(line);
                var row = new PortalSaleLine(
                    PortalWire.Day(sale.Day),
                    Clean(sale.IsReturn ? sale.Number.ToString() : SaleCorrection.NumberText(sale.Number, corrections)),
                    sale.Number.Register,
                    sale.IsReturn ? "return" : "sale",
                    Clean(SaleCorrection.DescriptionOf(soldLine, fixes)),
                    CleanOrNull(SaleCorrection.InventoryNumberOf(soldLine, fixes) ?? line.InventoryNumber),
                    CleanOrNull(SaleCorrection.TypeOf(soldLine, fixes) ?? line.TypeCode),
                    line.Taxable ? CleanOrNull(SaleCorrection.TaxCodeOf(sold, soldLine, defaultTaxCategory)) : "not taxed",
                    line.Quantity,
                    PortalWire.Money(Math.Abs(line.UnitPrice)),
                    Clean(line.DiscountText),
                    PortalWire.Money(lineTotal - provision),
                    PortalWire.Money(provision))
                { Notes = notes.Count == 0 ? null : Notes(notes) };

                foreach (var (vendor, movedTo) in homes)
                {
                    if (!byVendor.TryGetValue(vendor, out var list)) byVendor[vendor] = list = [];
                    // The copies share one row and differ only in MovedTo, so the money and notes
                    // can never differ between dealers.
                    list.Add(movedTo is null ? row : row with { MovedTo = movedTo });
                }
            }
        }
        return byVendor;
    }

    private static List<string> Notes(IReadOnlyList<SaleCorrection> fixes)
    {
        // Past MaxNotes (20), only 19 notes are kept and the twentieth slot says how many were
        // left out. With 25 corrections that gives 19 notes plus "and 6 more corrections", so the
        // list never holds more than 20 entries.
        var notes = fixes.Take(fixes.Count > MaxNotes ? MaxNotes - 1 : MaxNotes)
            .Select(c => Cap(Clean(CorrectionNotes.For(c)))).ToList();
        if (fixes.Count > MaxNotes) notes.Add($"and {fixes.Count - notes.Count} more corrections");
        return notes;
    }

    /// <summary>
    /// A note over 600 characters keeps its first 597, trimmed at the end, and then gets "...". The
    /// result is at most 600 characters, and less when trailing whitespace was trimmed.
    /// </summary>
    internal static string Cap(string note) => note.Length > MaxNoteLength ? note[..(MaxNoteLength - 3)].TrimEnd() + "..." : note;

    /// <summary>
    /// One month's charges against the vendor, in the order the account was worked.
    /// </summary>
    public static List<PortalCharge> Charges(DealerLedger ledger, BillingMonth month)
    {
        ArgumentNullException.ThrowIfNull(ledger);
        // Postings are in date order, and within one day in the account's own order. Their lines
        // are flattened in place, and that order goes into the hash too.
        return ledger.Postings.Where(p => p.On >= month.First && p.On <= month.Last)
            .OrderBy(p => p.On).ThenBy(p => p.Order)
            .SelectMany(p => p.Lines.Select(l => new PortalCharge(
                PortalWire.Day(p.On), l.Kind.ToString(), Clean(l.Description), PortalWire.Money(l.BalanceEffect))))
            .ToList();
    }

    /// <summary>
    /// The checks that paid this vendor's account in the month — a void is shown, and flagged, because it
    /// is what restored the balance.
    /// </summary>
    /// <remarks>
    /// The check's <i>date</i> decides which month a check belongs to. A check with no date is dated by
    /// the day its entry was made.
    /// </remarks>
    public static List<PortalCheck> Checks(
        IEnumerable<CheckEntry> entries, string vendorCode, BillingMonth month,
        IReadOnlyList<CheckBook> books)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(books);
        var bookNames = books.ToDictionary(b => b.Id, b => b.Name);
        var shown = new List<PortalCheck>();
        foreach (var history in entries.GroupBy(e => (e.BookId, e.Number)))
        {
            var ordered = history.OrderBy(e => e.Order).ToList();
            // The issue is the last entry in the check's history that is not a void. A number that
            // was only ever voided has none and is skipped.
            var issue = ordered.LastOrDefault(e => e.Action != CheckAction.Voided);
            if (issue is null || !Dealer.CodeComparer.Equals(issue.DealerCode, vendorCode)) continue;
            // The check's own date decides its month. Only when it has none is the day the entry
            // was made used.
            var day = issue.CheckDate ?? issue.By.Day;
            if (day < month.First || day > month.Last) continue;
            // A check counts as voided only when the void comes after the issue. A void before a
            // reissue leaves the reissued check unflagged.
            var voided = ordered.Any(e => e.Action == CheckAction.Voided && e.Order.CompareTo(issue.Order) > 0);

            // What the check paid for: an advance, or the month of the settlement it paid.
            var covered = issue.PaysFor?.StartsWith("advance:", StringComparison.Ordinal) == true
                ? "an advance"
                : issue.Month is not null && BillingMonth.TryParse(issue.Month, out var s) ? s.Name + " settlement" : "a settlement";

            // A missing book name, whether the entry has no book or the id is not in the list, is
            // shown as null.
            shown.Add(new PortalCheck(
                issue.Book is null ? null : CleanOrNull(bookNames.GetValueOrDefault(issue.BookId)),
                issue.NumberText, PortalWire.Day(day), PortalWire.Money(issue.Amount), covered, voided));
        }
        // Sorting by the rendered day and then the number text, both ordinal, gives a fixed order
        // across runs. That order counts because these lists go into the block's hash.
        return shown.OrderBy(c => c.Day, StringComparer.Ordinal).ThenBy(c => c.Number, StringComparer.Ordinal).ToList();
    }

    /// <summary>A month of one vendor's portal, with the hash it is recorded under in the database.</summary>
    public static PortalBlock Block(
        Guid vendorId, BillingMonth month,
        IReadOnlyList<PortalSaleLine> sales, IReadOnlyList<PortalCharge> charges, IReadOnlyList<PortalCheck> checks) =>
        new(vendorId, month.ToString(), PortalWire.Hash(sales, charges, checks), sales, charges, checks);

    // Text that happens to hold a tax ID is redacted before it is published.
    public static string Clean(string text) => TaxIdFilter.Redact(text ?? string.Empty).Trim();

    /// <summary>
    /// Null, empty or all-whitespace text becomes null rather than an empty string.
    /// </summary>
    private static string? CleanOrNull(string? text) => string.IsNullOrWhiteSpace(text) ? null : Clean(text);

    /// <summary>A month key rendered the way a vendor reads it.</summary>
    public static string MonthName(string month) =>
        BillingMonth.TryParse(month, out var parsed) ? parsed.Name : month.ToString(CultureInfo.InvariantCulture);
}
