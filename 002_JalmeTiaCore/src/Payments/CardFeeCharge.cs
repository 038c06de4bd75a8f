namespace JalmeTia.Core.Payments;
using System;

/// <summary>
/// What a card payment added to the bill, as quoted to the cashier.
/// <see cref="Goods"/> is what the sale was billed before the charge, and is the base the fee
/// percentage is taken from.
/// </summary>
public sealed record CardFeeCharge(CardType Type, decimal Goods, decimal Fee, decimal Percent, string Name)
{
    /// <summary>
    /// A charge that adds no fee and names no card type.
    /// </summary>
    public static CardFeeCharge None(decimal goods, string name = "Card fee") =>
        new(CardType.Unknown, goods, 0m, 0m, name);

    /// <summary>What a completed sale is billed: the goods and the charge for taking them like this.</summary>
    public decimal Total => Goods + Fee;

    /// <summary>
    /// Books the fee onto an approved payment: the part of this charge's fee that the amount taken
    /// carries, plus the fee the terminal itself reported.
    /// <para />
    /// A payment whose fee is booked already is refused, since booking it again would count the
    /// fee twice.
    /// </summary>
    public CardPayment Book(CardPayment approved)
    {
        ArgumentNullException.ThrowIfNull(approved);
        if (approved.FeeBooked) throw new InvalidOperationException("This card payment's fee is booked already; booking it again would count the fee twice.");
        var terminal = approved.TerminalFee;

        // Worked out from the amount actually taken, so the fee booked is the share of it that
        // the customer paid on top of the goods.
        var additional = approved.Amount - terminal;
        // When the whole total was taken, the whole fee is deferred. Otherwise the goods share is
        // rounded and the rest is the fee. Example: Goods 100, Fee 2, taken 51: 51 -
        // Round(51*100/102 = 50) = 1.
        var deferred = Fee is 0 || Total <= 0 ? 0m : additional == Total ? Fee : additional - Money.Round(additional * Goods / Total);
        // A payment with no quoted fee, no terminal fee and no card type is returned unchanged, so
        // it is never marked booked.
        if (deferred <= 0 && terminal == 0 && Type is CardType.Unknown) return approved;
        // A negative deferred share is floored at zero, so the terminal fee is never reduced by
        // it.
        var booked = Math.Max(0m, deferred) + terminal;

        // A percentage is recorded only when a quoted fee was booked, and a name only when any
        // fee was.
        return approved.WithFee(booked, Type,
            deferred > 0 ? Percent : 0m,
            booked > 0 ? Name : null);
    }
}
