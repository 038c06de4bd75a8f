using JalmeTia.Core.Payments;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sales;
using JalmeTia.Core.StoredValue;
using JalmeTia.Core.Tax;

namespace JalmeTia.Core.Returns;

/// <summary>
/// what an account manager decides while a sale is being voided: who, and why.
/// </summary>
public sealed record VoidApproval(Operator ApprovedBy, bool AdminPinEntered, string Reason)
{
    public string Summary => ForTheLog + ": " + Reason;
    public string ForTheLog => $"approved by {ApprovedBy.Name}" + (AdminPinEntered ? " (admin PIN)" : "");
}

/// <summary>
/// voiding a sale that has just happened and has not been given back in any way: the whole of it,
/// every item, every charge and the gift cards it loaded. Anything short of that is a
/// return, and is done as one.
///
/// The lines come back as voided lines rather than as returns. Voiding has to be switched on in
/// the company's settings, and a sale is voided only within <see cref="Window"/> of it.
/// </summary>
public static class SaleVoid
{
    public const int MaximumReasonLength = 200;

    public static readonly TimeSpan Window = TimeSpan.FromHours(24);

    public static string? Problem(SaleHistory history, DateTimeOffset now, SaleVoidSettings settings)
    {
        ArgumentNullException.ThrowIfNull(history);
        ArgumentNullException.ThrowIfNull(settings);

        CompletedSale original = history.Original;
        if (!settings.On)
            return "Voiding sales is turned off for this company (Settings > Features). Use a return.";
        // A void already on record is reported before any other return, so a second void names the
        // earlier void rather than calling it a return.
        if (history.Returns.FirstOrDefault(r => r.IsVoid) is { } earlier)
            return $"Invoice {original.Number} was voided already ({earlier.Number}).";
        if (history.Returns.Count > 0)
            return $"Invoice {original.Number} has had a return ({history.Returns[0].Number}): a void undoes a whole sale, so this one is not " +
                   "voided. Return the rest of it instead.";
        // The window is measured from completion to now and is inclusive: a sale exactly 24 hours
        // old can still be voided.
        if (now - original.CompletedAt > Window)
            return $"Invoice {original.Number} was sold {Ago(now - original.CompletedAt)} ago: a sale is voided only within 24 hours of it. Use a return.";
        return null;
    }

    /// <summary>
    /// a sale that loaded gift cards is voided only if none of what it loaded has been spent since:
    /// each card's balance must still hold at least what the sale put on it.
    /// </summary>
    public static string? GiftCardProblem(CompletedSale sale, IEnumerable<StoredValueMove> moves)
    {
        ArgumentNullException.ThrowIfNull(sale);
        ArgumentNullException.ThrowIfNull(moves);

        // read once and kept: a query that only knows how to be done once is done by the
        // second thing to look at it.
        IReadOnlyCollection<StoredValueMove> ledger = moves as IReadOnlyCollection<StoredValueMove>
                                                      ?? [.. moves];
        // Several loads onto one account in the same sale are summed and checked against a single
        // balance: two loads of 25 need a balance of at least 50.
        foreach (var group in sale.GiftCards.GroupBy(c => c.Card.AccountId, StringComparer.Ordinal))
        {
            decimal loaded = group.Sum(c => c.Amount);
            decimal held = StoredValueLedger.Balance(ledger, group.Key);
            // A balance above what was loaded passes; only a balance short of the loaded total
            // refuses the void.
            if (held < loaded)
                return $"{group.First().Card.Label} was loaded with {Money.Format(loaded)} on invoice {sale.Number} and holds {Money.Format(held)} now: " +
                       "part of it has been spent, so the sale is not voided. Return the goods instead.";
        }
        return null;
    }

    public static string? ReasonProblem(string? reason)
    {
        // The length rules use the trimmed reason, so padding neither reaches the minimum of 3 nor
        // counts toward the maximum.
        if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 3)
            return "Say why the sale is voided - it is kept with the void.";
        if (reason.Trim().Length > MaximumReasonLength)
            return $"Keep the reason to {MaximumReasonLength} characters.";
        // Null from the filter means the reason passes.
        return CardNumberFilter.RefusalFor(reason);
    }

    public static VoidPlan Plan(SaleHistory history)
    {
        ArgumentNullException.ThrowIfNull(history);

        var lines = history.Lines.Select(l =>
            l.Line.Voided(l.DealerCode, l.Description) with
            {
                DealerField = l.DealerField,
                InventoryNumber = l.InventoryNumber,
                TypeCode = l.TypeCode,
            }).ToList();

        // Each voided line carries the id of the line it undoes in ReturnsLineId; this maps old id
        // to new so the negated tax lines point at the voided lines. A duplicate original id would
        // throw here.
        var ids = lines.ToDictionary(l => l.ReturnsLineId!.Value, l => l.Id);
        // Gift card loads are written back as negative amounts against the same cards.
        return new VoidPlan(history, lines, Negate(history.Original.Totals, ids), [.. history.Original.GiftCards.Select(c => new GiftCardSale(c.Card, -c.Amount))]);
    }

    /// <summary>
    /// the half that goes back on the cards that paid. The goods do not go back, so the sale
    /// written here has no lines, no points and no store discount: only the card refunds, each
    /// naming the payment of the original it goes back to.
    /// </summary>
    public static CompletedSale CardsBackOnly(CompletedSale original, IReadOnlyList<Tender> cardsBack,
                                              InvoiceNumber number, DateTimeOffset at,
                                              string stationName, VoidApproval approval, Operator? cashier = null)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(cardsBack);
        ArgumentNullException.ThrowIfNull(approval);

        if (original.IsReturn)
            throw new ArgumentException("A return is not given back again.", nameof(original));
        // Refunds must be negative, whole to the cent as Money.Round sees it, and each must name
        // the payment it refunds; a positive or unnamed card amount is refused.
        if (cardsBack.Count == 0 || cardsBack.Any(t =>
                t.Kind != TenderKind.Card || t.Amount >= 0 || t.RefundOf is null || t.Amount != Money.Round(t.Amount)))
            throw new ArgumentException("Only cards given back, each naming the payment it went back to.", nameof(cardsBack));

        // every card given back must name one of the original's card payments: by its processor
        // reference, or by the separate card machine marker for a payment taken on another machine.
        var payments = original.Tenders.Where(t => t.Kind == TenderKind.Card).Select(t => t.SeparateMachine
                                                      ? "separate-card-machine" : t.Card?.ProcessorReference).OfType<string>().ToHashSet(StringComparer.Ordinal);
        // RefundOf is known to be non-null here because the check above refused any tender without
        // it.
        if (cardsBack.FirstOrDefault(t => !payments.Contains(t.RefundOf!)) is { } other)
            throw new ArgumentException($"{other.Label} did not pay invoice {original.Number}: nothing went back to it from this sale.", nameof(cardsBack));
        string? problem = ReasonProblem(approval.Reason);
        if (problem is not null)
            throw new ArgumentException(problem, nameof(approval));

        // The written sale has no lines and zero change and store discount; its total is the sum
        // of the negative card refunds, so it is negative too.
        return new CompletedSale(number, at, stationName, [], original.Customer,
                                 StoreDiscountPercent: 0, original.TaxExempt,
                                 InvoiceTotals.Empty with { Total = cardsBack.Sum(t => t.Amount) },
                                 [.. cardsBack], ChangeDue: 0, Cashier: cashier?.AsCashier())
        {
            ReturnOf = original.Number,
            CardsBack = approval with { Reason = approval.Reason.Trim() },
        };
    }

    private static InvoiceTotals Negate(InvoiceTotals t, IReadOnlyDictionary<Guid, Guid> lineIds)
    {
        TaxResult tax = t.TaxDetail;
        TaxResult detail = tax with
        {
            Lines = tax.Lines.Select(l => l with
            {
                LineId = lineIds.GetValueOrDefault(l.LineId, l.LineId),
                Amount = -l.Amount,
                Tax = l.Tax is { } tx ? -tx : null,
            }).ToList(),
            Authorities = tax.Authorities.Select(a => a with { TaxableAmount = -a.TaxableAmount, Tax = -a.Tax }).ToList(),
            TaxableAmount = -tax.TaxableAmount,
            NonTaxableAmount = -tax.NonTaxableAmount,
            Tax = -tax.Tax,
        };
        // The tax rate is a percentage, not an amount, so it keeps its sign; every amount and the
        // item count are negated, so a total of 42.50 becomes -42.50.
        return new InvoiceTotals(-t.Subtotal, -t.StoreDiscount, -t.TaxableAmount, t.TaxRatePercent, -t.Tax, -t.Total, -t.ItemCount)
        { TaxDetail = detail, GiftCards = -t.GiftCards, CashDiscount = -t.CashDiscount };
    }

    /// <summary>
    /// Under two days the age reads in whole hours, so 30.5 hours shows as "30 hours"; from two
    /// days on it reads in whole days.
    /// </summary>
    private static string Ago(TimeSpan span) =>
        span.TotalDays < 2 ? $"{(int)span.TotalHours} hours" : $"{(int)span.TotalDays} days";
}
