/*
 * Builds and holds the close-out figures for one period, usually one day, at one station or for
 * all stations. Over first turns the register and station filter from Mine into a predicate. It
 * then makes one pass over the matching sales and separate passes over dealer payments, layaway
 * payments and store-credit adjustments, adding into local totals that become the record's init
 * properties. The computed properties (Discounts, NetSales, Taken, Tendered, Difference and the
 * rest) are worked out from those stored totals each time they are read. Cash moves always use the
 * moment money changed hands, while the totals use either the rung date or the recorded business
 * day.
 */
using System.Globalization;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Returns;
using JalmeTia.Core.Sales;
using JalmeTia.Core.StoredValue;

namespace JalmeTia.Core.Reporting;

/// <summary>The close-out report: one business day, everything that happened in it.</summary>
public sealed record DailyClose
{
    /// <summary>
    /// Over sets this to period.From, so for a multi-day period it is the first day.
    /// </summary>
    public required DateOnly Day { get; init; }
    public ReportPeriod Period { get; init; }
    public string? StationName { get; init; }
    public int SaleCount { get; init; }
    public int ItemsSold { get; init; }
    public decimal Gross { get; init; }
    public decimal DealerSaleDiscounts { get; init; }
    public decimal LineDiscounts { get; init; }
    public decimal StoreDiscounts { get; init; }
    /// <summary>
    /// A return subtracts its store discount here, so this figure has the opposite sign to the
    /// store discount carried on the returned sale.
    /// </summary>
    public decimal StoreDiscountsGivenBack { get; init; }
    public decimal DollarStoreDiscountsGivenBack { get; init; }
    /// <summary>
    /// These are part of LineDiscounts already, because both are added in the same step, so they
    /// are not counted again in Discounts.
    /// </summary>
    public decimal DollarLineDiscounts { get; init; }
    /// <summary>
    /// These are part of StoreDiscounts, and they cover only sales whose StoreDiscountAmount is not
    /// zero.
    /// </summary>
    public decimal DollarStoreDiscounts { get; init; }
    public IReadOnlyList<DollarDiscountTaken> DollarDiscounts { get; init; } = [];
    public decimal CashDiscounts { get; init; }
    public decimal CashDiscountsGivenBack { get; init; }
    public decimal VendorCashDiscounts { get; init; }
    public string CashDiscountName { get; init; } = "Cash discounts";
    /// <summary>
    /// The dollar and given-back figures are subsets of these four or kept beside them, so they are
    /// left out here to avoid counting them twice.
    /// </summary>
    public decimal Discounts => DealerSaleDiscounts + LineDiscounts + StoreDiscounts + CashDiscounts;
    public decimal Returns { get; init; }
    public int ReturnCount { get; init; }
    public IReadOnlyList<NoReceiptReturnTaken> NoReceiptReturns { get; init; } = [];
    public int NoReceiptReturnCount => NoReceiptReturns.Count;
    /// <summary>
    /// This is summed again on every read, and so is each of the sums that follow.
    /// </summary>
    public decimal NoReceiptGoods => NoReceiptReturns.Sum(r => r.Goods);
    public decimal NoReceiptRefunds => NoReceiptReturns.Sum(r => r.Refund);
    public IReadOnlyList<SaleVoidTaken> SaleVoids { get; init; } = [];
    public int SaleVoidCount => SaleVoids.Count;
    public decimal SaleVoidGoods => SaleVoids.Sum(v => v.Goods);
    public decimal SaleVoidRefunds => SaleVoids.Sum(v => v.Refund);
    public IReadOnlyList<CardsBackTaken> CardsBack { get; init; } = [];
    public decimal CardsBackRefunds => CardsBack.Sum(c => c.Refund);
    /// <summary>
    /// Example: Gross 100, Discounts 10 and Returns 5 give NetSales 85.
    /// </summary>
    public decimal NetSales => Gross - Discounts - Returns;
    public decimal Tax { get; init; }
    public required TaxSummary TaxSummary { get; init; }
    public decimal GiftCardsSold { get; init; }
    /// <summary>
    /// Continuing that example with Tax 6.80, GiftCardsSold 25 and CardsBackRefunds 0, Taken is 85
    /// + 6.80 + 25 = 116.80.
    /// </summary>
    public decimal Taken => NetSales + Tax + GiftCardsSold - CardsBackRefunds;
    public decimal SalesTotal { get; init; }
    public decimal Cash { get; init; }
    public decimal Check { get; init; }
    public decimal Card { get; init; }
    public decimal SeparateMachineCard { get; init; }
    public decimal CardFees { get; init; }
    public string CardFeeName { get; init; } = "Card fees";
    public decimal GiftCardsRedeemed { get; init; }
    public decimal StoreCreditRedeemed { get; init; }
    public decimal LayawaysApplied { get; init; }
    public decimal StoreCreditIssued { get; init; }
    /// <summary>
    /// SeparateMachineCard is not added here because Over already counts those tenders in Card.
    /// Card fees given back in cash are added back on top of Cash.
    /// </summary>
    public decimal Tendered => Cash + CardFeesBackInCash + Check + Card + GiftCardsRedeemed + StoreCreditRedeemed + LayawaysApplied;
    public decimal CardFeesBackInCash { get; init; }
    /// <summary>
    /// A positive value means more was tendered than the sales account for, and a negative value
    /// means less.
    /// </summary>
    public decimal Difference => Tendered - Taken;
    public decimal DealerPaymentCash { get; init; }
    public decimal DealerPaymentCheck { get; init; }
    public decimal DealerPaymentCard { get; init; }
    public decimal DealerPaymentSeparateMachineCard { get; init; }
    public int DealerPaymentCount { get; init; }
    /// <summary>
    /// The separate-machine dealer amount is already inside DealerPaymentCard, so it is not added
    /// here.
    /// </summary>
    public decimal DealerPayments => DealerPaymentCash + DealerPaymentCheck + DealerPaymentCard;
    /// <summary>
    /// Only cash, check and card from sales, dealer payments and layaway payments count here. Gift
    /// cards, store credit, layaways applied and card fees taken back in cash are left out.
    /// </summary>
    public decimal TakenIn => Cash + Check + Card + DealerPayments + LayawayPayments;
    public decimal LayawayCash { get; init; }
    public decimal LayawayCheck { get; init; }
    public decimal LayawayCard { get; init; }
    public decimal LayawaySeparateMachineCard { get; init; }
    /// <summary>
    /// Brings together the card amounts run on a separate machine from sales, layaway payments and
    /// dealer payments. Each one is also part of its own card total.
    /// </summary>
    public decimal SeparateMachineAllTogether => SeparateMachineCard + LayawaySeparateMachineCard + DealerPaymentSeparateMachineCard;
    public int LayawayPaymentCount { get; init; }
    public decimal LayawayPayments => LayawayCash + LayawayCheck + LayawayCard;
    /// <summary>
    /// Only sale cash plus dealer and layaway cash counts here. CardFeesBackInCash is not included.
    /// </summary>
    public decimal ExpectedCash => Cash + DealerPaymentCash + LayawayCash;
    public IReadOnlyList<CashMove> CashMoves { get; init; } = [];
    public IReadOnlyList<CashierTakings> ByCashier { get; init; } = [];
    public int VoidCount { get; init; }
    public decimal VoidTotal { get; init; }
    /// <summary>
    /// This is null when there are no sales or when the sales come from more than one register.
    /// </summary>
    public (InvoiceNumber, InvoiceNumber)? InvoiceRange { get; init; }
    public IReadOnlyList<CheckTaken> Checks { get; init; } = [];
    public IReadOnlyList<CloseSaleLine> Sales { get; init; } = [];

    /// <summary>
    /// Builds the close-out report for <paramref name="day"/> from the <i>given</i> sales
    /// and voids.
    /// </summary>
    /// <remarks>
    /// <paramref name="sales"/> and <paramref name="voids"/> are whatever the caller chose to
    /// look at. It is a pure function of the collections, so the same day fetched in different
    /// ways gives the same figures.
    ///
    /// <paramref name="drawerOf"/> lets the caller say which drawer a register number belongs
    /// to; without it every register is its own drawer.
    /// </remarks>
    public static DailyClose For(IEnumerable<CompletedSale> sales, IEnumerable<VoidEntry> voids, DateOnly day,
        string? stationName, IEnumerable<DealerPaymentTaken>? dealerPayments = null,
        IEnumerable<LayawayPaymentTaken>? layawayPayments = null,
        IEnumerable<StoredValueAdjustment>? storeCreditIssued = null, int register = 0,
        Func<int, int>? drawerOf = null, bool? byDayRung = null)
        => Over(sales, voids, ReportPeriod.Day(day, day.ToString("dddd", CultureInfo.InvariantCulture)),
            stationName, dealerPayments, layawayPayments, storeCreditIssued, register, drawerOf, byDayRung);

    /// <summary>
    /// Takes the same inputs as For, but for any ReportPeriod. Every collection is only read, and
    /// the result depends on nothing but the arguments.
    /// </summary>
    public static DailyClose Over(IEnumerable<CompletedSale> sales, IEnumerable<VoidEntry> voids, ReportPeriod period,
        string? stationName, IEnumerable<DealerPaymentTaken>? dealerPayments = null,
        IEnumerable<LayawayPaymentTaken>? layawayPayments = null,
        IEnumerable<StoredValueAdjustment>? storeCreditIssued = null, int register = 0,
        Func<int, int>? drawerOf = null, bool? byDayRung = null)
    {
        ArgumentNullException.ThrowIfNull(sales);
        ArgumentNullException.ThrowIfNull(voids);
        ArgumentNullException.ThrowIfNull(period);

        // Sales are enumerated several times below, here, in Mine and in each filtering pass.
        // Turning a lazy sequence into a collection once means it is not run again for each pass.
        var all = sales as IReadOnlyCollection<CompletedSale> ?? [.. sales];
        // A null dealer or layaway collection becomes an empty one, so the loops below need no
        // null checks.
        var paidOut = dealerPayments as IReadOnlyCollection<DealerPaymentTaken> ?? [.. dealerPayments ?? []];
        var paidAhead = layawayPayments as IReadOnlyCollection<LayawayPaymentTaken> ?? [.. layawayPayments ?? []];
        // When no mapping is given, each register number is its own drawer.
        var drawer = drawerOf ?? (static n => n);

        // Callers that must read a specific grouping (a re-print of a saved close-out)
        // pass it through; otherwise a station's close groups by the day the sale was rung.
        var rung = byDayRung ?? stationName is not null;
        // The predicate takes a register number and a station name. Voids and store-credit
        // adjustments have no register, so they pass 0.
        var mine = Mine(all, period, stationName, register, paidOut, paidAhead, drawer);

        // Sorting by CompletedAt puts the per-sale lines and the cashier breakdown in time order.
        var sold = all
            .Where(s => period.Covers(rung ? s.RungOn : s.Day) && mine(s.Number.Register, s.StationName))
            .OrderBy(s => s.CompletedAt)
            .ToList();
        // When grouping by the rung date, a void's day comes from BusinessDate.Of(v.At) rather
        // than its recorded Day.
        var voided = voids.Where(v => period.Covers(rung ? BusinessDate.Of(v.At) : v.Day)
            && mine(0, v.StationName)).ToList();

        var itemsSold = 0;
        var returnCount = 0;
        var gross = 0m;
        var dealerSaleDiscounts = 0m;
        var lineDiscounts = 0m;
        var storeDiscounts = 0m;
        var dollarLineDiscounts = 0m;
        var dollarStoreDiscounts = 0m;
        var returns = 0m;
        var tax = 0m;
        var salesTotal = 0m;

        var cash = 0m;
        var check = 0m;
        var card = 0m;
        var separate = 0m;
        var giftCardsSold = 0m;
        var giftCardsRedeemed = 0m;
        var storeCreditRedeemed = 0m;
        var layawaysApplied = 0m;
        var checks = new List<CheckTaken>();
        var cardFees = 0m;
        var cardFeesInCash = 0m;
        var storeDiscountsGivenBack = 0m;
        var dollarStoreDiscountsGivenBack = 0m;
        var cashDiscounts = 0m;
        var cashDiscountsGivenBack = 0m;
        var vendorCashDiscounts = 0m;
        var feeNames = new HashSet<string>(StringComparer.Ordinal);
        var cashDiscountNames = new HashSet<string>(StringComparer.Ordinal);

        // Each sale rung in this period, with what it was settled with in front of it.
        var list = new List<CloseSaleLine>();

        // Cash that went into the drawers, each at its own register.
        var cashMoves = new List<CashMove>();

        // Each cashier's business in it.
        var byCashier = new List<CashierTakings>();

        // Adds a card tender's fee to the total, with the sign following the tender. For example,
        // a fee of 2.50 on a tender of -40 takes 2.50 off cardFees.
        void NoteCardFee(Tender tender)
        {
            // Tenders that are not card payments, and card payments with a fee of zero or less,
            // leave the fee total and the fee names unchanged.
            if (tender.Card is { } payment && payment.Fee > 0)
            {
                cardFees += tender.Amount < 0 ? -payment.Fee : payment.Fee;
                feeNames.Add(payment.FeeName ?? "Card fee");
            }
        }

        // This pass always filters on RungOn, whatever rung is, so a sale's cash move can fall in
        // the period even when its totals are grouped by Day. Each sale with non-zero net cash
        // adds one move at its register.
        foreach (var sale in all.Where(s => period.Covers(s.RungOn) && mine(s.Number.Register, s.StationName)))
        {
            var cashIn = sale.Tenders.Where(t => t.Kind == TenderKind.Cash).Sum(t => t.Amount);
            if (cashIn != 0) cashMoves.Add(new(sale.CompletedAt, sale.StationName, cashIn, sale.Number.Register));
        }

        foreach (var sale in sold)
        {
            // This is called once per sale in CompletedAt order.
            CashierTakings.Add(byCashier, sale);

            if (sale.Totals.CashDiscount != 0)
            {
                // A return gives the discount back.
                cashDiscounts += sale.Totals.CashDiscount;
                // Only returns add to the given-back figure, subtracting their cash discount.
                // Ordinary sales add nothing to it.
                cashDiscountsGivenBack -= sale.IsReturn ? sale.Totals.CashDiscount : 0;
                // Only sales whose cash-discount terms have VendorsCarry set add here. Their full
                // cash discount is counted.
                vendorCashDiscounts += sale.CashDiscount?.Terms is { VendorsCarry: true } ? sale.Totals.CashDiscount : 0;
                // The distinct labels decide the final CashDiscountName. Exactly one label gives
                // that label; none or several give the generic name.
                cashDiscountNames.Add(sale.CashDiscount?.Terms.Label ?? "Cash discount");
            }

            // A dollar store discount is the same record with its own memory.
            storeDiscounts += sale.Totals.StoreDiscount;
            // Every sale adds its store discount to storeDiscounts, and only returns also subtract
            // it into the given-back figure.
            storeDiscountsGivenBack -= sale.IsReturn ? sale.Totals.StoreDiscount : 0;
            if (sale.StoreDiscountAmount != 0)
            {
                dollarStoreDiscounts += sale.Totals.StoreDiscount;
                dollarStoreDiscountsGivenBack -= sale.IsReturn ? sale.Totals.StoreDiscount : 0;
            }

            tax += sale.Totals.Tax;
            salesTotal += sale.Totals.Total;
            giftCardsSold += sale.Totals.GiftCards;

            foreach (var line in sale.Lines)
            {
                // Quantity is counted before the returned-goods check, so returned lines also add
                // to ItemsSold.
                itemsSold += line.Quantity;

                // Returned goods count as returns, not in the gross or the discounts.
                if (ReturnedGoods.IsReturned(line))
                {
                    // A returned line goes only into returns. It never adds to the gross or to any
                    // discount.
                    returnCount++;
                    returns -= line.Amount;
                    continue;
                }

                // Gross uses the list amount, and the discount is taken off separately through
                // Discounts.
                gross += line.ListAmount;

                // A dealer-sale discount is kept apart from the line discounts.
                var discount = line.DiscountAmount;
                // A line's discount goes into exactly one of dealerSaleDiscounts or lineDiscounts.
                if (line.DiscountIsDealerSale) dealerSaleDiscounts += discount;
                else
                {
                    lineDiscounts += discount;
                    dollarLineDiscounts += line.HasDollarDiscount ? discount : 0;
                }
            }

            foreach (var tender in sale.Tenders)
            {
                switch (tender.Kind)
                {
                    case TenderKind.Cash:
                        cash += tender.Amount;
                        // A card fee given back in cash is moved from cardFees into
                        // cardFeesInCash, so it is not counted as a fee and as cash twice.
                        var giving = VoidPlan.CardFeeInCash(tender);
                        cardFees -= giving;
                        cardFeesInCash += giving;
                        break;
                    case TenderKind.Check:
                        check += tender.Amount;
                        // Each sale check is listed with its invoice number, and dealer and
                        // layaway checks are added to the same list later.
                        checks.Add(new(sale.Number, tender.CheckNumber, tender.Amount));
                        break;
                    case TenderKind.Card:
                        card += tender.Amount;
                        NoteCardFee(tender);
                        // The separate-machine amount is a subset of card and is not a further
                        // tender.
                        if (tender.SeparateMachine) separate += tender.Amount;
                        break;
                    case TenderKind.GiftCard:
                        giftCardsRedeemed += tender.Amount;
                        break;
                    case TenderKind.StoreCredit:
                        storeCreditRedeemed += tender.Amount;
                        break;
                    case TenderKind.Layaway:
                        layawaysApplied += tender.Amount;
                        break;
                }
            }

            // What this one sale was settled with, from its own tenders.
            var paidWith = sale.Tenders.Select(t => t.Kind).Distinct().Select(k => k.ToString()).ToList();
            list.Add(new(sale.Number, sale.CompletedAt, sale.Lines.Sum(l => l.Quantity), sale.Totals.Total,
                paidWith.Count == 0 ? "-" : string.Join(" + ", paidWith))
            {
                NoReceipt = sale.NoReceipt is not null,
                VoidOf = sale.IsVoid ? sale.ReturnOf : null,
            });
        }

        var dealerPaymentCash = 0m;
        var dealerPaymentCheck = 0m;
        var dealerPaymentCard = 0m;
        var dealerPaymentSeparateMachineCard = 0m;
        var dealerN = 0;
        // Dealer cash moves use the payment's actual time, whatever rung is.
        foreach (var p in paidOut.Where(p => period.Covers(p.At)
            && p.Tender.Kind == TenderKind.Cash && mine(p.Register, p.StationName)))
            cashMoves.Add(new(p.At, p.StationName, p.Tender.Amount, p.Register));

        // Every matching dealer payment counts in dealerN. Tender kinds other than cash, check or
        // card add to no amount.
        foreach (var p in paidOut.Where(p => period.Covers(rung ? BusinessDate.Of(p.At) : p.Day)
            && mine(p.Register, p.StationName)).OrderBy(p => p.At))
        {
            dealerN++;
            switch (p.Tender.Kind)
            {
                case TenderKind.Cash: dealerPaymentCash += p.Tender.Amount; break;
                case TenderKind.Check:
                    dealerPaymentCheck += p.Tender.Amount;
                    // A dealer check has no invoice, so it takes the default InvoiceNumber and is
                    // tagged with the dealer code instead.
                    checks.Add(new(default(InvoiceNumber), p.Tender.CheckNumber, p.Tender.Amount) { DealerPayment = p.DealerCode });
                    break;
                case TenderKind.Card:
                    dealerPaymentCard += p.Tender.Amount;
                    NoteCardFee(p.Tender);
                    dealerPaymentSeparateMachineCard += p.Tender.SeparateMachine ? p.Tender.Amount : 0;
                    break;
            }
        }

        var layawayN = 0;
        var layawayCash = 0m;
        var layawayCheck = 0m;
        var layawayCard = 0m;
        var layawaySeparateMachineCard = 0m;

        // Layaway cash moves follow the same rule as dealer cash, using the actual time of
        // payment.
        foreach (var p in paidAhead.Where(p => period.Covers(p.At)
            && p.Tender.Kind == TenderKind.Cash && mine(p.Register, p.StationName)))
            cashMoves.Add(new(p.At, p.StationName, p.Tender.Amount, p.Register));

        // As with dealer payments, tender kinds other than cash, check or card count in layawayN
        // but add no amount.
        foreach (var p in paidAhead.Where(p => period.Covers(rung ? BusinessDate.Of(p.At) : p.Day)
            && mine(p.Register, p.StationName)).OrderBy(p => p.At))
        {
            layawayN++;
            switch (p.Tender.Kind)
            {
                case TenderKind.Cash: layawayCash += p.Tender.Amount; break;
                case TenderKind.Check:
                    layawayCheck += p.Tender.Amount;
                    // A layaway check takes the default invoice number and is tagged with its
                    // layaway.
                    checks.Add(new(default(InvoiceNumber), p.Tender.CheckNumber, p.Tender.Amount) { Layaway = p.Layaway });
                    break;
                case TenderKind.Card:
                    layawayCard += p.Tender.Amount;
                    NoteCardFee(p.Tender);
                    layawaySeparateMachineCard += p.Tender.SeparateMachine ? p.Tender.Amount : 0;
                    break;
            }
        }

        // Store credit issued in the period: positive store-credit adjustments only.
        var issued = (storeCreditIssued ?? [])
            .Where(a => a.Account.Kind == StoredValueKind.StoreCredit && a.Amount > 0
                && period.Covers(rung ? BusinessDate.Of(a.By.At) : a.Day)
                && mine(0, a.By.StationName))
            .Sum(a => a.Amount);

        // The record takes the period's first day as Day. The station name is kept exactly as
        // passed, including null.
        return new()
        {
            Day = period.From,
            Period = period,
            StationName = stationName,
            SaleCount = sold.Count,
            ItemsSold = itemsSold,
            Gross = gross,
            DealerSaleDiscounts = dealerSaleDiscounts,
            LineDiscounts = lineDiscounts,
            StoreDiscounts = storeDiscounts,
            StoreDiscountsGivenBack = storeDiscountsGivenBack,
            CashDiscounts = cashDiscounts,
            CashDiscountsGivenBack = cashDiscountsGivenBack,
            VendorCashDiscounts = vendorCashDiscounts,
            CashDiscountName = cashDiscountNames.Count == 1 ? cashDiscountNames.Single() : "Cash discounts",
            DollarStoreDiscountsGivenBack = dollarStoreDiscountsGivenBack,
            DollarLineDiscounts = dollarLineDiscounts,
            DollarStoreDiscounts = dollarStoreDiscounts,
            DollarDiscounts = DollarDiscountTaken.Of(sold),
            Returns = returns,
            ReturnCount = returnCount,
            NoReceiptReturns = NoReceiptReturnTaken.Of(sold),
            SaleVoids = SaleVoidTaken.Of(sold),
            CardsBack = CardsBackTaken.Of(sold),
            Tax = tax,
            TaxSummary = TaxSummary.For(sold, period),
            SalesTotal = salesTotal,
            Cash = cash,
            Check = check,
            Card = card,
            SeparateMachineCard = separate,
            CardFees = cardFees,
            CardFeesBackInCash = cardFeesInCash,
            CardFeeName = feeNames.Count == 1 ? feeNames.Single() : "Card fees",
            GiftCardsSold = giftCardsSold,
            GiftCardsRedeemed = giftCardsRedeemed,
            StoreCreditRedeemed = storeCreditRedeemed,
            LayawaysApplied = layawaysApplied,
            StoreCreditIssued = issued,
            DealerPaymentCash = dealerPaymentCash,
            DealerPaymentCheck = dealerPaymentCheck,
            DealerPaymentCard = dealerPaymentCard,
            DealerPaymentSeparateMachineCard = dealerPaymentSeparateMachineCard,
            DealerPaymentCount = dealerN,
            LayawayCash = layawayCash,
            LayawayCheck = layawayCheck,
            LayawayCard = layawayCard,
            LayawaySeparateMachineCard = layawaySeparateMachineCard,
            LayawayPaymentCount = layawayN,
            Checks = checks,
            VoidCount = voided.Count,
            VoidTotal = voided.Sum(v => v.Total),
            // Only a range when all the sales were numbered by one register.
            InvoiceRange = sold.Count != 0 && sold.Select(s => s.Number.Register).Distinct().Count() <= 1
                ? (sold.MinBy(s => s.Number.Sequence)!.Number, sold.MaxBy(s => s.Number.Sequence)!.Number)
                : null,
            Sales = list,
            CashMoves = [.. cashMoves.OrderBy(m => m.At)],
            ByCashier = byCashier,
        };
    }

    /// <summary>
    /// What belongs in a close-out made AT <paramref name="register"/>. Without a station
    /// or a register, an entry belongs when its station name matches. Otherwise the drawers
    /// that takings landed in during the period, together with this station and register,
    /// decide which entries are this desk's.
    /// </summary>
    private static Func<int, string, bool> Mine(IReadOnlyCollection<CompletedSale> sales, ReportPeriod period,
        string? stationName, int register, IReadOnlyCollection<DealerPaymentTaken> dealerPayments,
        IReadOnlyCollection<LayawayPaymentTaken> layawayPayments, Func<int, int> drawerOf)
    {
        // Without both a station and a positive register, only the station name is checked. A null
        // station then matches every entry.
        if (stationName is null || register <= 0) return (_, name) => Matches(name, stationName);

        // The drawer a sale or takings entry landed in; 0 (back office takings) stays 0.
        int Drawer(int number) => number > 0 ? drawerOf(number) : 0;

        // Every drawer that takings landed in, taken from the entries themselves, plus
        // this station at its own register.
        var owners = RegisterNames.Owners(
        [
            .. sales.Where(s => period.Covers(s.CompletedAt)).Select(s => (s.StationName, Drawer(s.Number.Register))),
            .. dealerPayments.Where(p => period.Covers(p.At)).Select(p => (p.StationName, Drawer(p.Register))),
            .. layawayPayments.Where(p => period.Covers(p.At)).Select(p => (p.StationName, Drawer(p.Register))),
            (stationName, register),
        ]);

        // The predicate compares each entry's drawer and station name against the owners found
        // above, for this register.
        return (number, name) => RegisterNames.Belongs(register, Drawer(number), name, owners);
    }

    /// <summary>
    /// A null wanted station matches any entry. Otherwise the names must match exactly, ignoring
    /// case.
    /// </summary>
    private static bool Matches(string? saleStation, string? wanted)
        => wanted is null || string.Equals(saleStation, wanted, StringComparison.OrdinalIgnoreCase);
}
