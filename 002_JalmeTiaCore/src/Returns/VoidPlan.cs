using JalmeTia.Core.Payments;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.StoredValue;

namespace JalmeTia.Core.Returns;

/// <summary>The whole of a voiding, for the screen to show before it hands money
/// back: the original sale's history, the lines and totals of the void, the gift
/// card loads it takes back, and the tenders that reverse the original. It also
/// says why a set of tenders cannot make the void (see <see cref="ReversalProblem"/>)
/// and builds the void's own sale (see <see cref="ToSale"/>).</summary>
public sealed record VoidPlan(SaleHistory History,
                              IReadOnlyList<InvoiceLine> Lines,
                              InvoiceTotals Totals,
                              IReadOnlyList<GiftCardSale> GiftCards)
{
    /// <summary>The mark inside a cash tender's refund-of that it stands for the
    /// original's check: such a tender is counted against the check.</summary>
    public const string CheckKey = "check";

    /// <summary>The sale to be voided.</summary>
    public CompletedSale Original => History.Original;

    /// <summary>What goes back: the void's total with its sign turned.</summary>
    public decimal RefundDue => -Totals.Total;

    /// <summary>The card charges of the original that are to be given back.</summary>
    public IReadOnlyList<CardRefundable> Cards => History.Cards;

    /// <summary>The original's tenders other than cards, each reversed: same kind,
    /// negated amount, same check number and stored-value account. Tenders worth
    /// nothing are left out.</summary>
    public IReadOnlyList<Tender> Reversals => [.. Original.Tenders.Where(t => t.Kind != TenderKind.Card && t.Amount != 0m)
            .Select(t => new Tender(t.Kind, -t.Amount, t.CheckNumber)
                { StoredValue = t.StoredValue })];

    /// <summary>The cash among <see cref="Reversals"/>, as a positive amount.</summary>
    public decimal CashBack => -Reversals.Where(t => t.Kind == TenderKind.Cash).Sum(t => t.Amount);

    /// <summary>Cash, standing for the tender of the original it gives back
    /// (<paramref name="standsFor"/> is that tender's mark, set as its refund-of).</summary>
    public static Tender InCash(string standsFor, decimal amount)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(standsFor);
        // The amount given is positive and is stored negated, as a void holds only amounts below
        // zero.
        return new Tender(TenderKind.Cash, -amount, null) { RefundOf = standsFor };
    }

    /// <summary>Cash in place of a card charge: the card's paid amount plus the
    /// part of its fee not yet refunded, refund-of the card's key; the card's
    /// payment rides along when there is a fee in it.</summary>
    public static Tender InCash(CardRefundable card)
    {
        ArgumentNullException.ThrowIfNull(card);
        // The fee already refunded is taken off and the result is floored at zero, so a fee
        // refunded in full adds nothing. Example: fee 3.00, refunded 1.00 gives 2.00.
        decimal fee = Math.Max(0m, card.Fee - card.FeeRefunded);
        // The card payment is kept only when a fee is in the cash, and CardFeeInCash reads it back
        // from there.
        return new Tender(TenderKind.Cash, -(card.Paid + fee), null)
        {
            RefundOf = card.Key,
            Card = fee > 0m ? card.Card : null,
        };
    }

    /// <summary>What a card charge cost the shop, for the cash that took its
    /// place: the shop fee of the card payment carried on a cash tender; zero for
    /// everything else.</summary>
    public static decimal CardFeeInCash(Tender tender)
    {
        ArgumentNullException.ThrowIfNull(tender);
        // A card tender's own payment is not counted here; only cash carrying a card payment
        // counts.
        return tender is { Kind: TenderKind.Cash, Card: { } swiped } ? swiped.ShopFee : 0m;
    }

    /// <summary>A card given back on its terminal: the card's paid amount with its
    /// sign turned, refund-of its <see cref="CardRefundable.Key"/>, and the charge
    /// that reversed it.</summary>
    public static Tender CardBack(CardRefundable card, CardPayment reversed)
    {
        ArgumentNullException.ThrowIfNull(card);
        ArgumentNullException.ThrowIfNull(reversed);
        return new Tender(TenderKind.Card, -card.Paid, null, reversed) { RefundOf = card.Key };
    }

    /// <summary>Why these tenders cannot make the void (null when they can): an
    /// amount that is not a whole-cent amount below zero, a card given back here
    /// without its terminal's approval, or a tender of the original that does not
    /// get back exactly what it took, or a tender that gets something back without
    /// having paid for the sale.</summary>
    public string? ReversalProblem(IReadOnlyList<Tender> tenders)
    {
        ArgumentNullException.ThrowIfNull(tenders);
        // Each amount must equal its own rounding, so 1.005 is refused even though it is below
        // zero. A zero amount passes this check.
        if (tenders.Any(t => t.Amount > 0m || t.Amount != Money.Round(t.Amount)))
            return "A void gives money back: whole-cent amounts below zero.";
        // Only a card given back on its own terminal needs the charge that reversed it; a card on
        // a separate machine may have none.
        if (tenders.Any(t => t.Kind == TenderKind.Card && !t.SeparateMachine && t.Card is null))
            return "A card is given back on its terminal: the terminal's approval of it is needed.";
        // Cards are keyed by their refundable reference with a "card:" prefix, and other tenders
        // by kind plus stored-value account, so two gift accounts are never pooled.
        Dictionary<string, decimal> expected = Key(
            Original.Tenders.Where(t => t.Kind != TenderKind.Card).Select(t => (TenderKey(t), t.Amount))
            .Concat(Cards.Select(c => (Key: "card:" + c.Key, c.Paid))));
        // Cash standing for a card is stripped of that card's unrefunded fee before comparing, so
        // it counts as the card's paid amount. Example: paid 100.00, fee 2.50 gives cash of
        // 102.50, which counts as 100.00 against the card.
        Dictionary<string, decimal> produced = Key(tenders.Select(t => (GivenBackKey(t), -t.Amount - UnrefundedFeeInCash(t))));
        foreach ((string key, decimal owedThere) in expected)
        {
            decimal money = produced.GetValueOrDefault(key);
            if (money != owedThere)
                return $"{About(key)} took {Money.Format(owedThere)} on the sale; {Money.Format(money)} is "
                    + "given back. A void gives back each tender exactly what it took.";
        }
        // This runs after every expected tender has matched, so any key left over belongs to no
        // tender of the original.
        string? overdrawn = produced.Keys.FirstOrDefault(k => !expected.ContainsKey(k));
        if (overdrawn is not null)
            return $"{About(overdrawn)} did not pay for the sale: nothing goes back to it.";
        return null;

        string About(string key)
        {
            // Keys without the prefix are looked up among the original's tenders again; if none
            // matches, the raw key is shown.
            if (!key.StartsWith("card:", StringComparison.Ordinal))
                return Original.Tenders.FirstOrDefault(t => TenderKey(t) == key)?.Label ?? key;
            return Cards.FirstOrDefault(c => "card:" + c.Key == key)?.Label ?? "A card";
        }

        // Zero amounts are dropped before grouping, so an original tender worth nothing needs no
        // answer and a zero tender given back is never taken as overdrawn. Entries with the same
        // key are summed, so several tenders may share one original.
        static Dictionary<string, decimal> Key(IEnumerable<(string key, decimal money)> parts)
            => parts.Where(p => p.money != 0m)
                    .GroupBy(p => p.key, StringComparer.Ordinal)
                    .ToDictionary(g => g.Key, g => g.Sum(p => p.money), StringComparer.Ordinal);
        // A tender given back counts against the original tender it answers: a card by its reference,
        // cash standing for the check as the check, other cash standing for something as that card,
        // and everything else by its kind and stored-value account.
        static string GivenBackKey(Tender t) => t.Kind switch
        {
            TenderKind.Card => "card:" + t.RefundOf,
            TenderKind.Cash when t.RefundOf is { } key
                => key == CheckKey ? TenderKind.Check.ToString() : "card:" + key,
            _ => TenderKey(t)
        };

        static string TenderKey(Tender t)
            => t.StoredValue is { } account ? $"{t.Kind}:{account.AccountId}" : t.Kind.ToString();

        // The fee that cash standing for a card carries: the part of that card's fee not yet refunded.
        decimal UnrefundedFeeInCash(Tender t)
            => CardFeeInCash(t) is 0m ? 0m
                : Cards.FirstOrDefault(c => c.Key == t.RefundOf) is { } card
                    ? Math.Max(0m, card.Fee - card.FeeRefunded) : CardFeeInCash(t);
    }

    /// <summary>This plan as the void's own sale: <see cref="CompletedSale.ReturnOf"/>
    /// the sale being voided, marked with <paramref name="approval"/> (its reason
    /// trimmed), carrying <see cref="GiftCards"/> and the original's customer,
    /// discounts, tax exemption and layaway. The tenders are the given ones that
    /// are worth something. Nothing is stored here.</summary>
    public CompletedSale ToSale(InvoiceNumber number,
                                DateTimeOffset at,
                                string stationName,
                                IReadOnlyList<Tender> tenders,
                                VoidApproval approval,
                                Operator? cashier = null)
    {
        ArgumentNullException.ThrowIfNull(approval);
        // Asked again here so that no caller can build an unbalanced void.
        if (ReversalProblem(tenders) is { } problem)
            throw new InvalidOperationException(problem);
        if (SaleVoid.ReasonProblem(approval.Reason) is { } problem2)
            throw new InvalidOperationException(problem2);
        // Zero-amount tenders are dropped here, which matches ReversalProblem ignoring them.
        return new CompletedSale(number, at, stationName, Lines, Original.Customer,
            Original.StoreDiscountPercent, Original.TaxExempt, Totals,
            [.. tenders.Where(t => t.Amount != 0m)], 0m, cashier?.AsCashier())
            { ReturnOf = Original.Number, Void = approval with { Reason = approval.Reason.Trim() },
              GiftCards = GiftCards, LayawayOf = Original.LayawayOf,
              StoreDiscountAmount = Original.StoreDiscountAmount, CashDiscount = Original.CashDiscount };
    }
}
