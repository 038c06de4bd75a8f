using JalmeTia.Core.Corrections;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Returns;
using JalmeTia.Core.Sales;

namespace JalmeTia.Core.Reporting;

/// <summary>
/// Every dollar that crossed the register during a period, grouped by the
/// dealer whose goods they sold. The bottom has to foot: gross sales, minus
/// what each dealer keeps per the CommissionRule in force, must equal the
/// take, which is split across the sale-level tenders.
/// </summary>
/// <remarks>
/// <para>A retail store runs two reports. The end-of-day report is the
/// register's till — every sale, every tender, when it crossed, sliced by
/// hour. That is <see cref="Register"/>.</para>
/// <para>This report is for the people who rent the space. A vendor grinds an
/// eight-hour shift in a booth off the main corridor and wants one number at
/// the bottom — what they made, what was taken out, what is left to cut them
/// a check. So this file groups by DEALER, in a date range, and says nothing
/// about tendering days or register drift. A vendor working Thursday–Sunday
/// and one working Friday–Tuesday share a date range even though they never
/// shared a till day, and both are reconciled against the same commission
/// rate, which is the landlord's rule and not tonight's close.</para>
/// </remarks>
public sealed record VendorAudit
{
    public const string UnknownDealerName = "(not on file)";

    public VendorAudit(ReportPeriod Period, IReadOnlyList<VendorAuditRow> Rows, int SaleCount, int ItemsSold,
                       decimal GrossSales, decimal Commission, decimal NetDue,
                       decimal StoreDiscount, decimal Tax, decimal SalesTotal,
                       decimal Cash, decimal Check, decimal Card)
    {
        this.Period = Period;
        this.Rows = Rows;
        this.SaleCount = SaleCount;
        this.ItemsSold = ItemsSold;
        this.GrossSales = GrossSales;
        this.Commission = Commission;
        this.NetDue = NetDue;
        this.StoreDiscount = StoreDiscount;
        this.Tax = Tax;
        this.SalesTotal = SalesTotal;
        this.Cash = Cash;
        this.Check = Check;
        this.Card = Card;

        // Everything not set below defaults to empty, so a VendorAudit built by hand reads the same as one built by For.
        CommissionRule = CommissionRule.None;
        NoReceiptReturns = [];
        SaleVoids = [];
        CardsBack = [];
        Corrections = [];
        InventoryItems = [];
        Entries = [];
    }

    public ReportPeriod Period { get; init; }
    public IReadOnlyList<VendorAuditRow> Rows { get; init; }

    public int SaleCount { get; init; }
    public int ItemsSold { get; init; }
    public decimal GrossSales { get; init; }
    public decimal Commission { get; init; }
    public decimal NetDue { get; init; }

    /// <summary>
    /// What shopped the store's own "Discount $" button off sales before the dealer's take was set.
    /// </summary>
    /// <remarks>
    /// The CASH adjustment is NOT in this number. It is <see cref="VendorCashDiscount"/>, named the way the
    /// statement calls the customer's side of it.
    /// </remarks>
    public decimal StoreDiscount { get; init; }

    public decimal Tax { get; init; }
    public decimal SalesTotal { get; init; }
    public decimal Cash { get; init; }
    public decimal Check { get; init; }
    public decimal Card { get; init; }

    /// <summary>The commission schedule this statement was computed against.</summary>
    /// <remarks>
    /// Carried so the report can say so. A landlord on a graduated schedule is charged the WHOLE sale at the
    /// BRACKET it landed in — which is either side of a line nobody can eyeball — so the statement writes the
    /// rate it took next to the amount it took it from, every line.
    /// </remarks>
    public CommissionRule CommissionRule { get; init; }

    // ── Tender accounts ────────────────────────────────────────────
    //
    // Cash, Check and Card are what a VENDOR walks away with — the till has to foot. Three more tenders
    // move money that never was a vendor's: these are ACCOUNTS, and they run alongside the column they
    // were taken in instead of inside it. HOW the value got to the counter, not what it bought and not
    // what the booth was owed for it.

    /// <summary>Tendered off a store credit or a gift card on hand. Money the landlord holds, not money this booth earned.</summary>
    public decimal StoredValueSpent { get; init; }

    /// <summary>Tendered as a prior layaway's deposit, its balance carried onto this order. Money the store already counted, in the month it arrived.</summary>
    public decimal LayawaysApplied { get; init; }

    /// <summary>Gift cards sold here — they go off the shelf at the store's mark-up, not the booth's, so no one is owed anything on them.</summary>
    public decimal GiftCardsSold { get; init; }

    /// <summary>
    /// Everything handed across a counter as payment, whatever it was for and whose it ended up with.
    /// </summary>
    /// <remarks>
    /// A means-of-payment figure, not a SalesTotal: nothing here is something a vendor took in, and nothing in it is something they are cutting a check for.
    /// The store-value legs are part of it: <see cref="StoredValueSpent"/> and <see cref="LayawaysApplied"/>.
    /// </remarks>
    public decimal Tendered => Cash + Check + Card + StoredValueSpent + LayawaysApplied;

    public bool IsEmpty => Rows.Count == 0;

    /// <summary>
    /// Whether ANY booth on the page keeps part of its own sales — the column becomes the difference between what rang
    /// up and what the store takes.
    /// </summary>
    public bool ShowsCommission => Rows.Any(r => r.CommissionPercent is not 0 || r.Commission is not 0);

    /// <summary>What shopped the store's own button off each dealer's sales — the store's money, held back from the vendor.</summary>
    public decimal SaleDiscount { get; init; }

    /// <summary>What the store's CASH PRICE cost on the cash that came in: the same cut <see cref="Register"/>'s
    /// TOTAL DUE wears.</summary>
    /// <remarks>
    /// Not subtracted from the vendor. Still the money that is NOT vendor money, so SalesTotal keeps balancing: TAKE +
    /// TAX + DISCOUNT + CASH DISCOUNT + RETURNS = the total the tenders footed to.
    /// </remarks>
    public decimal CashDiscount { get; init; }

    /// <summary>The cash discount as it fell on each dealer's sales, summed across the rows.</summary>
    public decimal VendorCashDiscount { get; init; }

    /// <summary>
    /// The on-paper tax pools behind <see cref="Tax"/>.
    /// </summary>
    public TaxSummary TaxSummary { get; init; }

    /// <summary>Returns in the period.</summary>
    public int ReturnCount { get; init; }

    /// <summary>Lines on sales in the period that were returned.</summary>
    public int ReturnedLines { get; init; }

    /// <summary>
    /// What came back across the period, at selling price, summed over the dealers' rows.
    /// </summary>
    public decimal Returns { get; init; }

    /// <summary>Returns taken without a receipt in the period.</summary>
    public IReadOnlyList<NoReceiptReturnTaken> NoReceiptReturns { get; init; }

    /// <summary>The selling price of goods returned without a receipt, summed over the dealers' rows.</summary>
    public decimal NoReceiptGoods => Rows.Sum(r => r.NoReceiptReturns);

    /// <summary>Whole sales voided in the period.</summary>
    public IReadOnlyList<SaleVoidTaken> SaleVoids { get; init; }

    /// <summary>Cards a customer handed back — refunded to the card.</summary>
    public IReadOnlyList<CardsBackTaken> CardsBack { get; init; }

    /// <summary>The money a card-shaped return sent back with it.</summary>
    public decimal CardsBackRefunds => CardsBack.Sum(c => c.Refund);

    /// <summary>The selling price of lines taken off of sales for the whole period.</summary>
    public decimal VoidedGoods => Rows.Sum(r => r.Voids);

    /// <summary>
    /// Corrections that changed who a sold line belongs to (#281).
    /// </summary>
    /// <remarks>
    /// One per correction that landed in the period; a <see cref="VendorAuditRow.Corrections"/> shows each as the
    /// amount it moved on that dealer.
    /// </remarks>
    public IReadOnlyList<JalmeTia.Core.Corrections.SaleCorrection> Corrections { get; init; }

    /// <summary>
    /// The merchandise vendors brought to the place, as it stands for the period.
    /// </summary>
    /// <remarks>
    /// Not part of <see cref="GrossSales"/>, and not part of <see cref="NetDue"/>.
    /// </remarks>
    public IReadOnlyList<VendorItem> InventoryItems { get; init; }

    /// <summary>One entry per line per dealer, for handing to the vendor or loading into the bookkeeper's own system: a fully itemized sales log by vendor for the days sold.</summary>
    /// <remarks>
    /// <see cref="Rows"/> is this summed by dealer; this is the same dealing one level down. An entry is a LINE, tied to the
    /// invoice and the day it SETTLED on, and signed: a correction that moves a line between dealers is two — the
    /// taking-off charged to the giver, its mirror to the receiver. The dealer's rows foot to the whole.
    /// </remarks>
    public IReadOnlyList<VendorAuditEntry> Entries { get; init; }

    /// <summary>Every period line one dealer is credited with, in the order they dealt.</summary>
    public IReadOnlyList<VendorAuditEntry> EntriesFor(string dealerCode)
        => [.. Entries.Where(e => Dealer.CodeComparer.Equals(e.DealerCode, dealerCode))
                      .OrderBy(e => e.Day)
                      .ThenBy(e => e.Correction?.RecordedAt ?? e.Sale.CompletedAt)];

    public static VendorAudit For(IEnumerable<CompletedSale> sales, IEnumerable<Dealer> dealers,
                                  CommissionRule commission, ReportPeriod period,
                                  IEnumerable<SaleCorrection> corrections = null,
                                  CommissionHistory history = null)
    {
        ArgumentNullException.ThrowIfNull(sales);
        ArgumentNullException.ThrowIfNull(dealers);
        ArgumentNullException.ThrowIfNull(commission);
        ArgumentNullException.ThrowIfNull(period);

        // Materialized once because the sales are walked several times below: the main loop, each
        // correction's Moves, TaxSummary, the three Taken lists and VendorItems. A one-shot
        // sequence would come up empty after the first walk.
        var all = sales as IReadOnlyCollection<CompletedSale> ?? [.. sales];
        // ToDictionary throws on two dealers whose codes match under Dealer.CodeComparer, so the
        // dealer list must be unique by code. Keying by the same comparer as the tally lets a
        // line's code find its dealer whatever the comparer treats as equal.
        var byCode = dealers.ToDictionary(d => d.Code, Dealer.CodeComparer);

        var entries = new List<VendorAuditEntry>();

        int count = 0;
        int returns = 0;
        int returnedLines = 0;
        int quantity = 0;
        decimal store = 0, due = 0, total = 0, cash = 0, check = 0, card = 0, cashDiscount = 0;
        decimal stored = 0, layaways = 0, giftCards = 0;

        // Only a sale's own Day decides whether it belongs to the period. Corrections are placed
        // separately below, on the day they land.
        foreach (var sale in all.Where(s => period.Covers(s.Day)))
        {
            // A return counts toward ReturnCount and never toward SaleCount, so SaleCount is
            // forward sales only.
            if (sale.IsReturn) returns++; else count++;

            store += sale.Totals.StoreDiscount;
            // The cash discount is added unless the sale's terms say vendors carry it. A sale with
            // no CashDiscount terms at all falls to the default arm and is counted. What vendors
            // carry reaches the statement per dealer through the entries as VendorCashDiscount,
            // not here.
            if (sale.CashDiscount switch { { Terms.VendorsCarry: true } => false, _ => true })
                cashDiscount += sale.Totals.CashDiscount;
            due += sale.Totals.Tax;
            total += sale.Totals.Total;
            giftCards += sale.Totals.GiftCards;

            foreach (var tender in sale.Tenders)
            {
                switch (tender.Kind)
                {
                    // The card fee VoidPlan reports as sitting in this cash tender is added back
                    // onto the cash column.
                    case TenderKind.Cash:     cash += tender.Amount + VoidPlan.CardFeeInCash(tender); break;
                    case TenderKind.Check:    check += tender.Amount; break;
                    case TenderKind.Card:     card += tender.Amount; break;

                    // What the customer spent, by how they spent it: stored value the store holds, and
                    // layaway deposits carried onto this order.
                    case TenderKind.GiftCard:
                    // Gift cards and store credit both land in StoredValueSpent. Neither touches
                    // Cash, Check or Card, so the three vendor columns stay apart from these
                    // accounts.
                    case TenderKind.StoreCredit: stored += tender.Amount; break;
                    // Any tender kind not named in this switch is dropped from every column.
                    case TenderKind.Layaway:     layaways += tender.Amount; break;
                }
            }

            foreach (var line in sale.Lines)
            {
                quantity += line.Quantity;
                // One entry per line with no sign argument. Corrections below add their own signed
                // pairs to the same list, and the tally reads both alike.
                entries.Add(new VendorAuditEntry(sale.Day, sale, line, line.DealerCode));

                if (ReturnedGoods.IsReturned(line)) returnedLines++;
            }
        }

        // #281. A correction moves one line between dealers, on the day it lands.
        var inPeriod = new List<SaleCorrection>();
        // Corrections are applied in the order they were recorded, so Entries and the Corrections
        // list come out in that order too.
        foreach (var c in (corrections ?? []).OrderBy(c => c.RecordedAt))
        {
            bool landed = false;
            // A single correction can yield several moves: the line on the original sale, and the
            // matching line on each return of that sale. Each move is placed on its own day.
            foreach (var (sale, original, day) in Moves(c, all))
            {
                // A move outside the period is skipped, but other moves from the same correction
                // may still land inside it.
                if (!period.Covers(day)) continue;
                landed = true;

                // The pair nets to zero across dealers. Taken from FromDealer (-1) and given to
                // ToDealer (+1) on the same day, so GrossSales across all rows is unchanged by a
                // reassignment.
                entries.Add(new VendorAuditEntry(day, sale, original, c.FromDealer, -1) { Correction = c });
                entries.Add(new VendorAuditEntry(day, sale, original, c.ToDealer, +1) { Correction = c });
            }
            // Only corrections with at least one move in the period are listed. A correction that
            // moved nothing here is left off.
            if (landed) inPeriod.Add(c);
        }

        var tally = new Dictionary<string, DealerTotals>(Dealer.CodeComparer);
        foreach (var entry in entries)
        {
            // A dealer gets a row only if at least one entry names it, so a dealer on file with no
            // activity is absent from Rows.
            if (!tally.TryGetValue(entry.DealerCode, out var t)) tally[entry.DealerCode] = t = new();
            t.Add(entry);
        }

        // A monthly split happens only when a history is supplied and the period's two ends fall
        // in different billing months. Without a history, a period spanning months still uses the
        // single rate.
        bool spansMonths = history is not null && BillingMonth.Of(period.From) != BillingMonth.Of(period.To);

        var rows = new List<VendorAuditRow>(tally.Count);
        foreach (var (code, t) in tally)
        {
            var dealer = byCode.GetValueOrDefault(code);
            // A code with no dealer on file reaches RateFor as null, and its row's name becomes
            // UnknownDealerName.
            decimal percent = commission.RateFor(dealer);

            // A single commission on a period two schedules cover is stated for one of them — the other half is
            // computed against a rate it was never billed at. So each month is stated at the rate in force for it.
            // A single-month period is unchanged; it has one line and it carries no months.
            IReadOnlyList<MonthCommission> byMonth = spansMonths
                ? [.. t.GrossByMonth.OrderBy(m => m.Key).Select(m =>
                {
                    // With no dealer, the month's rule is asked for its rate for null, which
                    // matches how percent is found for an unknown code above.
                    var rate = dealer is null
                        ? history.RuleFor(m.Key, commission).RateFor(null)
                        : history.RateFor(dealer, m.Key, commission);

                    // Suppose March holds 600 of gross and April holds 400. Each month is charged
                    // at its own rate, and the row's fee is the sum of the two.
                    return new MonthCommission(m.Key, m.Value, rate, Money.Percent(m.Value, rate));
                })]
                : [];

            // Row percent is still the current rule's single rate even when fee was built month by
            // month, so percent times gross need not equal fee on a split row.
            decimal fee = spansMonths ? byMonth.Sum(m => m.Commission) : Money.Percent(t.Gross, percent);

            var row = new VendorAuditRow(code, dealer?.Name ?? UnknownDealerName, dealer?.Booth, t.Items, t.Gross,
                                         percent, fee, t.Gross - fee)
            {
                ByMonth = byMonth,
                SaleDiscount = t.SaleDiscount,
                CashDiscount = t.CashDiscount,
                Returns = t.Returns,
                NoReceiptReturns = t.NoReceiptReturns,
                Voids = t.Voids,
                Corrections = t.Corrections,
                CorrectionCount = t.CorrectionIds.Count,
            };

            rows.Add(row);
        }

        // Rows are ordered by dealer code under the dealer comparer, not by name or booth.
        rows.Sort((a, b) => Dealer.CodeComparer.Compare(a.DealerCode, b.DealerCode));

        // GrossSales, Commission and NetDue are summed from the rows, so the header always foots
        // to its rows. SalesTotal and the tenders come from the sale totals instead.
        return new VendorAudit(period, rows,
            SaleCount: count, ItemsSold: quantity,
            GrossSales: rows.Sum(r => r.GrossSales),
            Commission: rows.Sum(r => r.Commission),
            NetDue: rows.Sum(r => r.NetDue),
            StoreDiscount: store, Tax: due, SalesTotal: total,
            Cash: cash, Check: check, Card: card)
        {
            CommissionRule = commission,

            TaxSummary = TaxSummary.For(all, period),

            SaleDiscount = rows.Sum(r => r.SaleDiscount),
            CashDiscount = cashDiscount,
            VendorCashDiscount = rows.Sum(r => r.CashDiscount),
            ReturnCount = returns,
            ReturnedLines = returnedLines,
            Returns = rows.Sum(r => r.Returns),
            NoReceiptReturns = NoReceiptReturnTaken.Of(all.Where(s => period.Covers(s.Day))),
            SaleVoids = SaleVoidTaken.Of(all.Where(s => period.Covers(s.Day))),
            CardsBack = CardsBackTaken.Of(all.Where(s => period.Covers(s.Day))),
            Corrections = inPeriod,

            InventoryItems = VendorItems.For(all, corrections ?? [], period),

            Entries = entries,

            StoredValueSpent = stored,
            LayawaysApplied = layaways,
            GiftCardsSold = giftCards,
        };
    }

    /// <summary>The lines a correction means on this sale, and the day each of them settled on.</summary>
    /// <remarks>
    /// The line is found by its id on the sale the correction names, or by the line it returns on a return of that
    /// sale recorded no later than the correction.
    /// </remarks>
    private static IEnumerable<(CompletedSale Sale, InvoiceLine Line, DateOnly Day)> Moves(
        SaleCorrection correction, IEnumerable<CompletedSale> sales)
    {
        // Only a dealer change on a line moves money between dealers. Every other correction kind
        // yields nothing.
        if (correction.Kind is not CorrectionKind.ReassignDealer)
            yield break;

        foreach (var sale in sales)
        {
            // Each move lands on the later of the sale's own day and the day the correction lands on.
            if (sale.Number == correction.Invoice && !sale.IsReturn)
            {
                foreach (var line in sale.Lines.Where(l => l.Id == correction.LineId))
                    yield return (sale, line, Later(sale.Day, correction.LandsOn));
            }
            else if (sale.ReturnOf == correction.Invoice && sale.CompletedAt <= correction.RecordedAt)
            {
                foreach (var line in sale.Lines.Where(l => l.ReturnsLineId == correction.LineId))
                    yield return (sale, line, Later(sale.Day, correction.LandsOn));
            }
        }
    }

    /// <summary>
    /// For example, a line sold on the 3rd under a correction that lands on the 10th settles on the
    /// 10th, while a line sold on the 12th keeps the 12th. The move is never dated before the sale
    /// it changes.
    /// </summary>
    private static DateOnly Later(DateOnly a, DateOnly b) => a > b ? a : b;

    private sealed class DealerTotals
    {
        public int Items { get; set; }
        public decimal Gross { get; set; }
        public decimal SaleDiscount { get; set; }
        public decimal CashDiscount { get; set; }
        public decimal Returns { get; set; }
        public decimal NoReceiptReturns { get; set; }
        public decimal Voids { get; set; }
        public decimal Corrections { get; set; }
        public HashSet<Guid> CorrectionIds { get; } = [];

        /// <summary>Gross, by the month each line settled in — the months this dealer's single commission has to be stated over.</summary>
        public Dictionary<BillingMonth, decimal> GrossByMonth { get; } = [];

        public void Add(VendorAuditEntry entry)
        {
            // Entry quantity and amount carry the entry's sign, so a correction's -1 side reduces
            // the giver's items and gross.
            Items += entry.Quantity;
            Gross += entry.Amount;

            var month = BillingMonth.Of(entry.Day);
            // Each month is keyed by the entry's settled day, not the sale's. A correction that
            // lands in a later month moves gross into that month.
            GrossByMonth[month] = GrossByMonth.GetValueOrDefault(month) + entry.Amount;

            SaleDiscount       += entry.SaleDiscount;
            CashDiscount       += entry.CashDiscount;

            // Returns and NoReceiptReturns are subsets of Gross for this dealer, not amounts
            // deducted from it here.
            if (entry.IsReturned)
            {
                Returns += entry.Amount;

                if (entry.IsNoReceipt)
                    NoReceiptReturns += entry.Amount;
            }

            if (entry.IsVoided)
                Voids += entry.Amount;

            // Corrections sums both signed sides. The set counts each correction once per dealer,
            // even when it moved several lines.
            if (entry.Correction is { } c)
            {
                Corrections += entry.Amount;
                CorrectionIds.Add(c.Id);
            }
        }
    }
}
