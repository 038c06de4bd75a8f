using JalmeTia.Core;

namespace JalmeTia.Core.Payments;

/// <summary>
/// How the money for a sale came in, and what the till owes back.
///
/// <para>This models every tender the customer has put on the counter
/// for the sale in front of them: cash, a check, card payments (on this
/// till's machines or on a separate card-only terminal), and gift card or
/// store credit. It answers the one question the total keys on: whether
/// the tenders pay it in full, and if they do, how much change is
/// owed.</para>
///
/// <para>Change is only ever given in cash: check, card, gift card and
/// store credit together may not come to more than the total.</para>
/// </summary>
public sealed record Settlement
{
    public Settlement(
        decimal total,
        decimal cash,
        decimal check,
        string? checkNumber,
        IReadOnlyList<CardPayment> cards,
        IReadOnlyList<Tender>? storedValue = null,
        IReadOnlyList<decimal>? separateMachineCards = null)
    {
        ArgumentNullException.ThrowIfNull(cards);
        // Null lists become empty ones, so every sum and check below can run without a null test.
        StoredValue = storedValue ?? Array.Empty<Tender>();
        SeparateMachineCards = separateMachineCards ?? Array.Empty<decimal>();

        // A stored-value tender without an account, or of any other kind, is refused here rather
        // than reported by Problem, so a settlement never holds one.
        if (StoredValue.Any(t => t.StoredValue is null || t.Kind is not (TenderKind.GiftCard or TenderKind.StoreCredit)))
        {
            throw new ArgumentException(
                "Only gift card and store credit tenders, each naming its account.",
                nameof(storedValue));
        }

        // A negative total throws, but negative or fractional cash and check amounts are kept and
        // reported by ProblemBesidesDue instead, so a half-typed entry can still be shown.
        if (total < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(total), "Refund sales are not handled by a settlement yet.");
        }

        Total = total;
        Cash = cash;
        Check = check;
        // A blank check number is kept as null, so the check tender carries no empty reference.
        CheckNumber = string.IsNullOrWhiteSpace(checkNumber) ? null : checkNumber.Trim();
        Cards = cards;
    }

    /// <summary>Nothing paid, nothing rung in yet.</summary>
    public static Settlement For(decimal total) =>
        new(total, 0, 0, null, Array.Empty<CardPayment>());

    /// <summary>What the sale owes.</summary>
    public decimal Total { get; }

    public decimal Cash { get; }
    public decimal Check { get; }
    public string? CheckNumber { get; }

    /// <summary>One per card the customer put through.</summary>
    public IReadOnlyList<CardPayment> Cards { get; }

    /// <summary>
    /// Card payments taken on a separate, card-only terminal that is not
    /// hooked up to this till. Each is its own card tender and carries
    /// no fee.
    /// </summary>
    public IReadOnlyList<decimal> SeparateMachineCards { get; }

    /// <summary>The goods part of every card already taken, fees left out.</summary>
    public decimal CardTotal => Cards.Sum(c => c.Goods) + SeparateMachineCards.Sum();

    /// <summary>What the card fees add up to.</summary>
    public decimal CardFees => Cards.Sum(c => c.Fee);

    /// <summary>Amounts taken against a gift card or store credit account.</summary>
    public IReadOnlyList<Tender> StoredValue { get; }

    /// <summary>
    /// Stored value amounts are summed as given; a negative one would lower NonCash, which is why
    /// ProblemBesidesDue refuses it.
    /// </summary>
    public decimal StoredValueTotal => StoredValue.Sum(t => t.Amount);

    /// <summary>Everything taken other than cash.</summary>
    public decimal NonCash => Check + CardTotal + StoredValueTotal;

    /// <summary>Everything put on the counter toward the total so far.</summary>
    public decimal Paid => Cash + NonCash;

    /// <summary>What is still owed, never less than nothing.</summary>
    public decimal Remaining => Math.Max(0, Total - Paid);

    /// <summary>
    /// What is owed back, never less than nothing. Paying past the total
    /// is not rounded off — the exact difference is given back as change.
    /// </summary>
    public decimal ChangeDue => Math.Max(0, Paid - Total);

    /// <summary>
    /// True while check, card, gift card and store credit together come
    /// to more than the total.
    /// </summary>
    public bool NonCashOverTotal => NonCash > Total;

    /// <summary>
    /// The most any one card may be charged — what is left of the total
    /// once the check, the cards and the stored value have been counted.
    /// </summary>
    public decimal CardChargeLimit => Math.Max(0, Total - NonCash);

    /// <summary>Why the sale is not ready to close, or null when it is.</summary>
    public string? Problem
    {
        get
        {
            // Any other problem is reported before money still due, so a sale with a bad amount
            // never shows just a balance.
            if (ProblemBesidesDue is { } other) return other;
            // Remaining is clamped at zero, so an overpaid sale gives null here and its
            // overpayment shows up only as ChangeDue.
            return Remaining <= 0 ? null : $"{Money.Format(Remaining)} still due.";
        }
    }

    /// <summary>
    /// The parts of <see cref="Problem"/> other than money still due.
    /// </summary>
    public string? ProblemBesidesDue
    {
        get
        {
            // The checks run in this order and only the first failure is returned; fixing it may
            // reveal the next.
            if (Cash < 0 || Check < 0) return "Amounts cannot be negative.";
            if (Cash != Money.Round(Cash) || Check != Money.Round(Check))
                return "Amounts must be whole cents.";
            if (StoredValue.Any(t => t.Amount < 0 || t.Amount != Money.Round(t.Amount)))
                return "Gift card and store credit amounts are whole cents, not below zero.";
            if (SeparateMachineCards.Any(a => a <= 0 || a != Money.Round(a)))
                return "A card machine payment is a whole-cent amount above zero.";
            // Since non-cash may not pass the total, any overpayment comes from cash alone, so
            // ChangeDue never exceeds Cash. With a total of 20.00, a 15.00 card and 10.00 cash,
            // change is 5.00 and cash nets to 5.00.
            if (NonCashOverTotal)
                return "Check, card, gift card and store credit cannot be more than the total; change is only given in cash.";
            return null;
        }
    }

    /// <summary>True when the sale is paid and can go.</summary>
    public bool CanComplete => Problem is null;

    /// <summary>
    /// Every tender the sale is rung for: cash net of the change given
    /// back first, then the check, then one <c>Card</c> tender per card,
    /// then cards from a separate machine, then gift card and store credit.
    /// </summary>
    public IReadOnlyList<Tender> Tenders()
    {
        // Tenders are built in a fixed order: net cash, check, till cards, separate-machine cards,
        // then stored value.
        var tenders = new List<Tender>();

        // Cash as kept in the drawer: what was handed over, less the change.
        var cash = Cash - ChangeDue;
        // With change subtracted first, the tenders add up to the total on a settled sale; cash
        // that is entirely change back adds no tender.
        if (cash > 0) tenders.Add(new Tender(TenderKind.Cash, cash));
        if (Check > 0) tenders.Add(new Tender(TenderKind.Check, Check, CheckNumber));
        // The tender records only the goods part of each card; the fee stays on the CardPayment
        // attached to it.
        tenders.AddRange(Cards.Select(c => new Tender(TenderKind.Card, c.Goods, null, c)));

        // Part of the sale may have been paid on another card machine,
        // one that is not hooked up to this till. It is a card tender all
        // the same.
        tenders.AddRange(SeparateMachineCards.Select(Tender.OnSeparateMachine));

        // Gift card and store credit, each to its own account.
        tenders.AddRange(StoredValue.Where(t => t.Amount != 0));
        // Zero-amount stored value entries were left out above, so they do not print as empty
        // lines.
        return tenders;
    }
}
