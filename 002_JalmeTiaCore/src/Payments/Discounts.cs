using System.Globalization;
using System.Linq;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Tax;

namespace JalmeTia.Core.Payments;

/// <summary>
/// A shop's lower price for paying without a card: a percent off the goods, the label it
/// prints under on the receipt, and which ways of paying earn it.
/// </summary>
public sealed record ShopCashDiscount
{
    /// <summary>A shop's rate: that much off the goods, in percent.</summary>
    public decimal Percent { init; get; }

    /// <summary>What it is called on the receipt ("Cash discount", "Cash price").</summary>
    public string Name { init; get; }

    public bool VendorsCarry { init; get; }

    /// <summary>Whether paying in cash earns the discount; on unless set otherwise.</summary>
    public bool OnCash { init; get; }

    /// <summary>Whether paying by check earns the discount; on unless set otherwise.</summary>
    public bool OnCheck { init; get; }

    /// <summary>Whether paying by gift card or store credit earns the discount; off unless set.</summary>
    public bool OnStoredValue { init; get; }

    /// <summary>The largest rate a shop may be given.</summary>
    public const decimal MaxPercent = 10m;

    /// <summary>The name a discount is given when none is chosen.</summary>
    public const string DefaultName = "Cash discount";

    /// <summary>Longest the printed label may be.</summary>
    public const int NameMaxLength = 30;

    /// <summary>No discount, named what a receipt carrying one would call it.</summary>
    public static ShopCashDiscount None { get; } = new() { Percent = 0m, Name = DefaultName };

    /// <summary>A discount at the given rate and name, earned by cash and by check.</summary>
    public ShopCashDiscount(decimal Percent = 0m, string Name = DefaultName)
    {
        // These defaults also run for object initializers, so None and any `new() { ... }` still
        // earn the discount on cash and check unless set otherwise.
        this.Percent = Percent;
        this.Name = Name;
        OnCash = true;
        OnCheck = true;
    }

    /// <summary>Whether there is a discount at all.</summary>
    public bool On => Percent > 0m;

    /// <summary>Whether paying this way earns the discount.</summary>
    public bool Eligible(TenderKind kind) => kind switch
    {
        TenderKind.Cash => OnCash,
        TenderKind.Check => OnCheck,
        TenderKind.GiftCard or TenderKind.StoreCredit => OnStoredValue,
        _ => false,
    };

    /// <summary>What the line is called on the receipt: the shop's own word, else the default - never blank.</summary>
    public string Label => string.IsNullOrWhiteSpace(Name) ? DefaultName : Name.Trim();

    /// <summary>The tenders that earn the discount, as one phrase.</summary>
    public string TendersText
    {
        get
        {
            var tenders = new List<string>();
            if (OnCash) tenders.Add("cash");
            if (OnCheck) tenders.Add("check");
            if (OnStoredValue) tenders.Add("gift card or store credit");
            return tenders.Count switch
            {
                0 => "no tender",
                1 => tenders[0],
                _ => string.Join(", ", tenders.Take(tenders.Count - 1)) + " or " + tenders[^1],
            };
        }
    }

    /// <summary>The name with its rate, as in "Cash discount (5%)"; the bare name when there is no rate.</summary>
    public static string Describe(string name, decimal percent) =>
        percent > 0m ? $"{name} ({percent.ToString("0.##", CultureInfo.InvariantCulture)}%)" : name;

    /// <summary>Why the settings cannot be kept - the rate out of range or too precise, no tender ticked, or a bad name. Null when they are usable.</summary>
    public string? Problem
    {
        get
        {
            // The range is checked before precision, so 12.345 is reported as out of range, not as
            // too precise.
            if (Percent < 0m || Percent > MaxPercent)
                return $"Cash discount: a percent from 0 to {MaxPercent.ToString(CultureInfo.InvariantCulture)}.";
            // Rejects more than two decimal places: 3.25 passes, while 3.255 rounds to 3.26,
            // differs from itself and is refused.
            if (Percent != decimal.Round(Percent, 2))
                return "Cash discount: the percent has at most two places (3.25).";
            // Only a live rate needs a tender ticked. A zero rate with every tender off is still
            // usable.
            if (On && !OnCash && !OnCheck && !OnStoredValue)
                return "Cash discount: tick at least one way to pay that gets it (cash, check, gift card or store credit).";
            // A name is required only when there is a rate. A zero-rate discount may have a blank
            // name, but it is still held to the length and card-number rules.
            return NameProblem(Name, needed: On);
        }
    }

    /// <summary>
    /// The label's rules, on their own so the field can check them as the cashier types.
    /// </summary>
    public static string? NameProblem(string? name, bool needed)
    {
        // A null name is checked as empty. Length is measured after trimming, so surrounding
        // spaces never count toward the 30.
        var text = name?.Trim() ?? string.Empty;
        if (needed && text.Length == 0)
            return "Cash discount: type what it is called on the receipt (Cash discount, Cash price).";
        if (text.Length > NameMaxLength)
            return $"Cash discount: the name holds at most {NameMaxLength} characters.";
        // The trimmed label is the last test. The filter's refusal, or null when it has none,
        // becomes the result.
        return CardNumberFilter.RefusalFor([text]);
    }
}

/// <summary>
/// A cash discount given on a sale: the terms it was given under and the amount taken off.
/// </summary>
/// <param name="Terms">What the discount was.</param>
/// <param name="Amount">What was taken off.</param>
public sealed record CashDiscountGiven(ShopCashDiscount Terms, decimal Amount)
{
    /// <summary>What it is called on the receipt.</summary>
    public string Label => ShopCashDiscount.Describe(Terms.Label, Terms.Percent);

    /// <summary>Why the line cannot be rung - nothing, a wrong rate, or an amount off the cent grid. Null when it can.</summary>
    public string? Problem
    {
        get
        {
            // Zero, negative and fractional-cent amounts are all refused with the same message.
            if (Amount <= 0m || Amount != Money.Round(Amount)) return "A cash discount is whole cents above zero.";
            // Terms that are usable but have no rate still cannot back a discount line.
            return Terms.Problem ?? (Terms.On ? null : "A cash discount names the percent it was given at.");
        }
    }
}

/// <summary>
/// Works out the cash discount a sale earns from how it is paid, from the sale's totals at the
/// card price and a way to total it with a given discount entered.
/// </summary>
public sealed class CashDiscountPlan
{
    /// <summary>A whole cent, and the dollar the downward search looks back over.</summary>
    private const decimal Cent = 0.01m, Window = 1.00m;

    private readonly Func<decimal, InvoiceTotals> _totalsWith;
    private readonly Dictionary<decimal, decimal> _totals = new();

    /// <param name="totalsWith">The sale's totals with the given discount entered.</param>
    public CashDiscountPlan(ShopCashDiscount terms, InvoiceTotals cardTotals, Func<decimal, InvoiceTotals> totalsWith)
    {
        ArgumentNullException.ThrowIfNull(terms);
        ArgumentNullException.ThrowIfNull(cardTotals);
        ArgumentNullException.ThrowIfNull(totalsWith);
        // Discounts are worked out from these totals, so a discount already in them would be taken
        // off twice.
        if (cardTotals.CashDiscount != decimal.Zero)
            throw new ArgumentException("The card price's totals carry no cash discount.", nameof(cardTotals));
        Terms = terms;
        CardTotals = cardTotals;
        _totalsWith = totalsWith;
        // Example: subtotal 120.00 less store discount 20.00 gives goods of 100.00.
        Goods = cardTotals.Subtotal - cardTotals.StoreDiscount;
    }

    /// <summary>A plan for an invoice, its card price being its totals with no cash discount.</summary>
    public static CashDiscountPlan For(Invoice invoice, ShopCashDiscount terms)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        return new CashDiscountPlan(terms, invoice.TotalsWithCashDiscount(0m), invoice.TotalsWithCashDiscount);
    }

    /// <summary>The discount's terms.</summary>
    public ShopCashDiscount Terms { get; }

    /// <summary>This sale's totals at the card price, with no cash discount in them.</summary>
    public InvoiceTotals CardTotals { get; }

    /// <summary>The sale's total at the card price.</summary>
    public decimal CardTotal => CardTotals.Total;

    /// <summary>The goods the discount is taken off: the subtotal less the store discount.</summary>
    public decimal Goods { get; }

    /// <summary>The gift cards sold on the sale.</summary>
    public decimal GiftCards => CardTotals.GiftCards;

    /// <summary>The card total with the gift cards sold held aside.</summary>
    public decimal GoodsCardTotal => CardTotal - GiftCards;

    /// <summary>Whether there is anything to work out - a usable rate in force and goods to discount.</summary>
    public bool Applies => Terms.On && Goods > 0m && GoodsCardTotal > 0m && Terms.Problem == null;

    /// <summary>The discount, to the cent, when nonEligible of the card total is paid in ways that do not earn it.</summary>
    public decimal DiscountFor(decimal nonEligible)
    {
        if (!Applies) return 0m;
        // Non-eligible money is counted against the gift cards sold first, since those carry no
        // discount. Only the rest reduces the discounted share. Example: goods 100, 5%, goods card
        // total 108, gift cards 20, non-eligible 74 gives 54, and the discount is
        // 100*5*(108-54)/(100*108) = 2.50.
        var eligible = Math.Clamp(nonEligible - GiftCards, 0m, GoodsCardTotal);
        return Money.Round(Goods * Terms.Percent * (GoodsCardTotal - eligible) / (100m * GoodsCardTotal));
    }

    /// <summary>The sale's totals with the discount for nonEligible entered; the card totals when there is none.</summary>
    public InvoiceTotals TotalsFor(decimal nonEligible)
    {
        var slice = DiscountFor(nonEligible);
        // With no discount, the card totals are returned without calling the totalling function.
        return slice == 0m ? CardTotals : _totalsWith(slice);
    }

    /// <summary>The sale's total with the discount for nonEligible entered, worked out once per discount.</summary>
    public decimal TotalFor(decimal nonEligible)
    {
        var slice = DiscountFor(nonEligible);
        // The searches below call this for many nearby amounts that round to the same discount.
        // The cache is keyed by discount, so each total is worked out once.
        if (!_totals.TryGetValue(slice, out var total))
            total = _totals[slice] = slice == 0m ? CardTotal : _totalsWith(slice).Total;
        return total;
    }

    /// <summary>What is left to pay in ways that earn the discount once nonEligible is paid in ways that do not.</summary>
    public decimal EligibleDue(decimal nonEligible) =>
        TotalFor(nonEligible) - nonEligible;

    /// <summary>The least non-eligible amount for which eligiblePaid covers what is left due; the card total when nothing eligible is paid.</summary>
    public decimal NonEligibleCovering(decimal eligiblePaid)
    {
        // Nothing eligible paid means the whole card total has to come from other tenders.
        if (eligiblePaid <= 0m) return CardTotal;
        var goodsDue = EligibleDue(0m);
        if (eligiblePaid >= goodsDue) return 0m;
        // The first guess treats the eligible part as proportional to the card total. Rounding of
        // the discount makes it only a starting point.
        var estimate = Math.Clamp(Money.Round(CardTotal - eligiblePaid * CardTotal / goodsDue), 0m, CardTotal);
        // Walks up a cent at a time until the eligible payment covers what is due. The walk is
        // capped at 100000 steps and at the card total.
        for (var steps = 0; steps < 100000 && estimate < CardTotal && EligibleDue(estimate) > eligiblePaid; estimate += Cent, steps++) ;
        var result = estimate;
        // What is due moves in cent steps of the rounded discount, so the walk looks back over
        // lower amounts for one that also covers. Each hit lowers estimate, so the dollar window
        // slides down with it.
        for (var back = estimate - Cent; back >= 0m && back >= estimate - Window; back -= Cent)
            if (EligibleDue(back) <= eligiblePaid) { result = back; estimate = back; }
        return Math.Min(result, CardTotal);
    }

    /// <summary>The most that may be paid in non-eligible ways while eligibleNonCash still covers what is left due.</summary>
    public decimal MostNonEligible(decimal eligibleNonCash)
    {
        if (eligibleNonCash <= 0m) return CardTotal;
        var estimate = NonEligibleCovering(eligibleNonCash);
        // Steps back one cent when the covering amount overshoots, so the climb below starts at or
        // under the answer.
        if (EligibleDue(estimate) < eligibleNonCash) estimate = Math.Max(0m, estimate - Cent);
        // Step up while the next cent still leaves the eligible payment covering what is due.
        for (var steps = 0; steps < 100000 && estimate < CardTotal && EligibleDue(estimate + Cent) >= eligibleNonCash; estimate += Cent, steps++) ;
        return estimate;
    }

    /// <summary>The non-eligible amount to price the sale at: the ineligible payments when cash earns the discount, else at least what the eligible non-cash payments leave uncovered.</summary>
    public decimal NonEligibleFor(decimal eligibleNonCash, decimal ineligibleNonCash)
    {
        // When cash does not earn the discount, whatever the eligible non-cash payments leave is
        // paid in cash or other ineligible ways. The non-eligible amount is therefore at least
        // that gap.
        if (!Terms.OnCash) return Math.Max(ineligibleNonCash, NonEligibleCovering(eligibleNonCash));
        return ineligibleNonCash;
    }

    /// <summary>The non-eligible amount for a settlement's non-cash payments.</summary>
    public decimal NonEligibleFor(Settlement settlement)
    {
        ArgumentNullException.ThrowIfNull(settlement);
        var (eligible, ineligible) = Split(settlement);
        return NonEligibleFor(eligible, ineligible);
    }

    /// <summary>A settlement's non-cash payments split into what earns the discount and what does not; bank cards never do.</summary>
    public (decimal eligible, decimal ineligible) Split(Settlement settlement)
    {
        ArgumentNullException.ThrowIfNull(settlement);
        var eligible = 0m;
        // Bank-card payments start on the ineligible side.
        var ineligible = settlement.CardTotal;
        if (Terms.OnCheck) eligible += settlement.Check;
        else ineligible += settlement.Check;
        foreach (var tender in settlement.StoredValue)
            if (Terms.Eligible(tender.Kind)) eligible += tender.Amount;
            else ineligible += tender.Amount;
        return (eligible, ineligible);
    }

    /// <summary>A cash discount shared over the sold lines in proportion to their amounts.</summary>
    public static IReadOnlyList<InvoiceLine> ShareOverLines(IReadOnlyList<InvoiceLine> lines, decimal discount)
    {
        ArgumentNullException.ThrowIfNull(lines);
        var sold = lines.Where(l => l.Quantity > 0).Sum(l => l.Amount);
        // Only lines with a positive quantity count toward the base. With no discount or nothing
        // sold, the same list is returned unchanged.
        if (discount == 0m || sold == 0m || lines.Count == 0) return lines;
        // Proportional shares, apportioned to whole cents.
        var shares = TaxCalculator.Apportion(
            discount, lines.Select(l => l.Quantity > 0 ? l.Amount * discount / sold : 0m).ToArray());
        return new List<InvoiceLine>(lines.Select((line, i) => line with { CashDiscount = shares[i] })).AsReadOnly();
    }
}
