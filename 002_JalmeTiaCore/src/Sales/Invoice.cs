using JalmeTia.Core.Payments;
using JalmeTia.Core.StoredValue;
using JalmeTia.Core.Tax;

namespace JalmeTia.Core.Sales;

/// <summary>
/// One sale in progress at the register. Holds the lines being rung up,
/// who the sale is for, the store discount, the cash discount, loaded gift
/// cards and the company's tax setup. The totals run through TaxCalculator.
/// </summary>
public sealed class Invoice
{
    private readonly List<InvoiceLine> _lines = [];

    /// <summary>One key per sale.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    public Invoice(TaxSetup tax, bool storeDiscountsAllowed = true)
    {
        ArgumentNullException.ThrowIfNull(tax);
        TaxSetup = tax;
        StoreDiscountsAllowed = storeDiscountsAllowed;
    }

    /// <summary>A sale at one flat tax rate.</summary>
    public Invoice(decimal taxRatePercent)
        : this(TaxSetup.Flat(taxRatePercent, false))
    { }

    /// <summary>Features: Allow Store Discounts. Turned off, only a zero store
    /// discount is accepted.</summary>
    public bool StoreDiscountsAllowed { get; set; }

    /// <summary>The company's tax setup.</summary>
    public TaxSetup TaxSetup { get; }

    public IReadOnlyList<InvoiceLine> Lines => _lines;

    /// <summary>The customer the sale is for.</summary>
    public Customer? Customer { get; private set; }

    /// <summary>A store discount off the whole sale: a percent, or a fixed
    /// amount in dollars.</summary>
    public decimal StoreDiscountPercent { get; private set; }
    public decimal StoreDiscountAmount { get; private set; }
    /// <summary>Who approved the fixed amount, when a fixed amount is on the sale (null otherwise).</summary>
    public DiscountApproval? StoreDiscountApproval { get; private set; }
    public decimal StoreDiscountDropped { get; private set; }

    /// <summary>The rate the totals run at: the company rate, or the one rung
    /// over it.</summary>
    public decimal TaxRatePercent => RateOverride ?? TaxSetup.LocationRatePercent;

    /// <summary>The rung rate, or null when the company rate stands.</summary>
    public decimal? RateOverride { get; private set; }

    /// <summary>Tax exempt. Only when the setting allows it, and only where
    /// the customer has a tax ID.</summary>
    public bool TaxExempt { get; private set; }

    /// <summary>When the first line went on: the transaction started.</summary>
    public DateTimeOffset? StartedAt { get; private set; }

    /// <summary>Gift cards the customer loaded on this sale; they add to the total.</summary>
    private readonly List<GiftCardSale> _giftCards = [];
    public IReadOnlyList<GiftCardSale> GiftCards => _giftCards;

    /// <summary>
    /// The totals, with the cash discount given (if any) off.
    /// </summary>
    public InvoiceTotals Totals => TotalsWithCashDiscount(CashDiscount?.Amount ?? 0m);

    /// <summary>The totals with the given cash discount off. Loaded gift cards
    /// are added to the total.</summary>
    public InvoiceTotals TotalsWithCashDiscount(decimal cashDiscount)
    {
        // The cash discount is passed in rather than read, so a candidate discount can be priced
        // without giving it.
        var due = TaxCalculator.Calculate(
            TaxSetup, _lines, StoreDiscountPercent, RateOverride, TaxExempt,
            StoreDiscountAmount, cashDiscount);
        var cards = _giftCards.Sum(c => c.Amount);
        // With no cards the totals come back as calculated; otherwise the card amounts go on after
        // tax and discounts, so cards are never taxed or discounted.
        return cards == 0m ? due : due with
        {
            GiftCards = cards,
            Total = due.Total + cards,
        };
    }

    /// <summary>The cash discount given, or null when none is.</summary>
    public CashDiscountGiven? CashDiscount { get; private set; }

    /// <summary>Give a cash discount on the sale, or null to drop one. One
    /// that carries a problem is turned away.</summary>
    public void SetCashDiscount(CashDiscountGiven? given)
    {
        // A given discount that carries a Problem is refused whole; the current one is kept.
        if (given?.Problem is { } problem)
            throw new ArgumentException(problem, nameof(given));

        CashDiscount = given;
    }

    /// <summary>
    /// A sale with only gift cards loaded is not empty.
    /// </summary>
    public bool IsEmpty => _lines.Count == 0 && _giftCards.Count == 0;

    /// <summary>
    /// Add a gift card the customer loaded. It is not a line item: it
    /// goes on the sale's own totals.
    /// </summary>
    public void AddGiftCard(GiftCardSale card, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(card);
        // The amount must be above zero, in whole cents.
        if (card.Amount <= 0m || card.Amount != Money.Round(card.Amount))
            throw new ArgumentOutOfRangeException(
                nameof(card), "A gift card is loaded with an amount above zero, in whole cents.");
        // One load per card account on a sale; a second load of the same account is refused rather
        // than added.
        if (_giftCards.Any(c => c.Card.AccountId == card.Card.AccountId))
            throw new InvalidOperationException("That gift card is on this sale already.");

        StartedAt ??= now; // the transaction started now
        _giftCards.Add(card);
        // The total changes, so the cash discount is dropped.
        CashDiscount = null;
    }

    public bool RemoveGiftCard(string accountId)
    {
        // The total changes, so the cash discount is dropped before the card goes.
        CashDiscount = null;
        // Removing a card that is not on the sale still drops the cash discount, and returns
        // false.
        return _giftCards.RemoveAll(c => c.Card.AccountId == accountId) > 0;
    }

    /// <summary>True when the setting allows exempt sales and the customer
    /// has a tax ID.</summary>
    public bool CanExempt => TaxSetup.AllowExemptSales && Customer?.HasTaxId == true;

    /// <summary>Add a rung line. A line with a dollar discount must carry an admin's approval.</summary>
    public void AddLine(InvoiceLine line, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(line);
        // Checked before StartedAt is set, so a refused line does not start the transaction.
        Approved(line);
        StartedAt ??= now; // the transaction started now
        _lines.Add(line);
        // The goods changed, so the store discount is checked again.
        KeepStoreDiscountCovered();
    }

    /// <summary>Replace a rung line with a corrected one in place (an edited qty).</summary>
    public void ReplaceLine(InvoiceLine line)
    {
        ArgumentNullException.ThrowIfNull(line);
        Approved(line);
        // Lines are matched by Id, so the corrected line must keep the Id of the one it replaces.
        int i = _lines.FindIndex(l => l.Id == line.Id);
        if (i < 0) throw new InvalidOperationException("That line is not on this invoice.");
        _lines[i] = line;
        // A quantity can fall, so the discount may no longer fit the goods.
        KeepStoreDiscountCovered();
    }

    /// <summary>
    /// Void a rung line.
    /// </summary>
    public bool RemoveLine(Guid lineId)
    {
        // Voiding an unknown id is not an error: it returns false, but the discount check still
        // runs.
        bool removed = _lines.RemoveAll(l => l.Id == lineId) > 0;
        KeepStoreDiscountCovered();
        return removed;
    }

    private static void Approved(InvoiceLine line)
    {
        if (line.HasDollarDiscount && line.DiscountApproval is null)
            throw new InvalidOperationException("A dollar discount needs an admin's approval (the admin PIN).");
    }

    // What the goods come to before the store discount: the sum of the line amounts.
    private decimal Goods => _lines.Sum(l => l.Amount);

    // A fixed amount off the whole sale is kept while the goods cover it;
    // one bigger than the goods is dropped (and recorded as dropped).
    // The cash discount is dropped either way.
    private void KeepStoreDiscountCovered()
    {
        // Every change to the lines clears any cash discount first, even when the store discount
        // stays, because the totals it was worked out on have changed.
        CashDiscount = null;
        StoreDiscountDropped = 0m;
        // Goods is clamped at zero, so a negative sum of lines (returns outweighing sales) lets
        // only a zero amount stand. Example: goods 40.00 and 50.00 off drops the 50.00.
        if (StoreDiscountAmount <= Math.Max(0m, Goods)) return;

        // The dropped amount is kept so the register can say what was taken off; it is reset at
        // each check and by SetStoreDiscountAmount.
        StoreDiscountDropped = StoreDiscountAmount;
        StoreDiscountAmount = 0m;
        StoreDiscountApproval = null;
    }

    /// <summary>Attach the customer as held on a sale. When exemption is no
    /// longer allowed, the sale stops being exempt.</summary>
    public void SetCustomer(Customer? customer)
    {
        // Customer is held as returned by AsOnASale, not as passed in; null detaches the customer.
        Customer = customer?.AsOnASale();
        // Detaching the customer, or one without a tax ID, ends exemption; the totals change, so
        // the cash discount goes too.
        if (!CanExempt)
        {
            TaxExempt = false;
            CashDiscount = null;
        }
    }

    public void SetStoreDiscount(decimal percent)
    {
        if (percent < 0m || percent > 100m)
            throw new ArgumentOutOfRangeException(nameof(percent), "Store discount must be between 0 and 100 percent.");
        // Zero is always accepted, so a discount can be cleared even with store discounts turned
        // off.
        if (percent != 0m && !StoreDiscountsAllowed)
            throw new InvalidOperationException(
                "Store discounts are turned off for this company (Settings, Features).");

        StoreDiscountPercent = percent;
        StoreDiscountAmount = 0m;
        StoreDiscountApproval = null;
        CashDiscount = null;
    }

    /// <summary>Why a fixed amount of dollars off the whole sale cannot be taken, or
    /// null when this sale can take it. It can never be more than the goods on it.</summary>
    public string? StoreDiscountAmountProblem(decimal amount)
    {
        // The feature check comes first, so with store discounts off any nonzero amount gets that
        // message, even a bad one.
        if (amount != 0m && !StoreDiscountsAllowed)
            return "Store discounts are turned off for this company (Settings, Features).";

        // Whole cents only: 5.005 is turned away, 5.01 is accepted.
        if (amount < 0m || amount != Money.Round(amount))
            return "Type the dollars off the whole sale, in dollars and cents.";

        decimal goods = Math.Max(0m, Goods);
        return amount <= goods
            ? null
            : "The discount cannot be more than the goods: at most " + Money.Format(goods) + ".";
    }

    public void SetStoreDiscountAmount(decimal amount, DiscountApproval? approval)
    {
        if (StoreDiscountAmountProblem(amount) is { } problem)
            throw new ArgumentOutOfRangeException(nameof(amount), problem);
        // A nonzero amount always carries who allowed it. Zero keeps no approval.
        if (amount != 0m && approval is null)
            throw new InvalidOperationException("A dollar discount needs an admin's approval (the admin PIN).");

        // A fixed amount and a percent never stand together: setting one zeroes the other, and
        // SetStoreDiscount clears the amount and its approval the same way.
        StoreDiscountPercent = 0m;
        StoreDiscountAmount = amount;
        // Zero keeps no approval, so StoreDiscountApproval is non-null only while a nonzero amount
        // is on the sale.
        StoreDiscountApproval = amount == 0m ? null : approval;
        StoreDiscountDropped = 0m;
        CashDiscount = null;
    }

    /// <summary>
    /// Override the tax rate for this sale only.
    /// The company rate itself clears the override.
    /// </summary>
    public void SetTaxRate(decimal percent)
    {
        if (percent < 0m || percent > 100m)
            throw new ArgumentOutOfRangeException(nameof(percent), "Tax rate must be between 0 and 100 percent.");

        // Back to the rate the office set is not an override at all.
        RateOverride = percent == TaxSetup.LocationRatePercent ? null : percent;
        // The totals change, so the cash discount is dropped.
        CashDiscount = null;
    }

    public void SetTaxExempt(bool exempt)
    {
        // The setting is checked before the customer, so each refusal names its own cause.
        // Clearing exemption is always allowed.
        if (exempt && !TaxSetup.AllowExemptSales)
            throw new InvalidOperationException("Tax-exempt sales are turned off for this company (Settings, Item types and tax).");
        if (exempt && !CanExempt)
            throw new InvalidOperationException("Tax exemption needs a customer with a tax ID. Attach one first (F3 finds them).");

        TaxExempt = exempt;
        CashDiscount = null;
    }
}
