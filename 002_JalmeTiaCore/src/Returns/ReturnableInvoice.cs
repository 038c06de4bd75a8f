using JalmeTia.Core.Payments;
using JalmeTia.Core.Sales;
using JalmeTia.Core.StoredValue;

namespace JalmeTia.Core.Returns;

/// <summary>One invoice line, with how much of it has come back.</summary>
/// <param name="Returned">Units already credited under <see cref="DealerCode"/>.</param>
public sealed record ReturnableLine(InvoiceLine Line, string DealerCode, int Returned)
{
    /// <summary>What can still come back on this line, in this dealer's name.</summary>
    public int Remaining => Line.Quantity > 0 ? Line.Quantity - Returned : 0;

    /// <summary>
    /// The line's current dealer code is not the one this return settles with.
    /// </summary>
    public bool WasReassigned => !Dealer.CodeComparer.Equals(DealerCode, Line.DealerCode);

    /// <summary>What the drawer will show; the register's words until one is given.</summary>
    public string Description { get => _description ?? Line.Description; init => _description = value; }
    /// <summary>
    /// Null means no override. An override equal to the line's own words does not count as an edit.
    /// </summary>
    private readonly string? _description;

    /// <summary>
    /// These start as the sale line's values and may be overridden. WasEdited compares them
    /// ordinally, so a change in case alone counts as an edit.
    /// </summary>
    public string DealerField { get; init; } = Line.DealerField;
    public string InventoryNumber { get; init; } = Line.InventoryNumber;
    public string TypeCode { get; init; } = Line.TypeCode;

    /// <summary>Anything off the original line: they are settling something else now.</summary>
    public bool WasEdited =>
        !string.Equals(Description, Line.Description, StringComparison.Ordinal) ||
        !string.Equals(DealerField, Line.DealerField, StringComparison.Ordinal) ||
        !string.Equals(InventoryNumber, Line.InventoryNumber, StringComparison.Ordinal) ||
        !string.Equals(TypeCode, Line.TypeCode, StringComparison.Ordinal);
}

/// <summary>
/// One card on a sale, and what can still go back on it.
/// </summary>
public sealed record CardRefundable(CardPayment? Card, decimal Paid, decimal AlreadyRefunded)
{
    /// <summary>
    /// A card from the sale: what it paid comes off the <see cref="CardPayment"/> itself.
    /// </summary>
    public CardRefundable(CardPayment card, decimal alreadyRefunded)
        : this(card ?? throw new ArgumentNullException(nameof(card)), card.Goods, alreadyRefunded) { }

    /// <summary>No card went through ours: a separate terminal took it.</summary>
    public bool SeparateMachine => Card is null;

    /// <summary>
    /// Identifies this card: the processor's reference, or a fixed key for a
    /// separate machine, which recorded none.
    /// </summary>
    public string Key => Card?.ProcessorReference ?? "separate-card-machine";

    /// <summary>What the drawer says this card is.</summary>
    public string Label => Card?.Masked ?? Tender.OnSeparateMachine(Paid).Label;

    /// <summary>What can still go back on this card here: only what came off it.</summary>
    public decimal Refundable => Paid - AlreadyRefunded;

    /// <summary>
    /// The shop's fee recorded on the card; a separate machine recorded none.
    /// </summary>
    public decimal Fee => Card?.ShopFee ?? decimal.Zero;

    /// <summary>
    /// Fee already given back on this card. It starts at zero unless the caller sets it.
    /// </summary>
    public decimal FeeRefunded { get; init; }

    /// <summary>
    /// The fee owed against <paramref name="goods"/> of this card's goods: all
    /// that is left of it when the rest of the card goes back, else the same
    /// share of the fee, never more than what is left.
    /// </summary>
    public decimal FeeShareFor(decimal goods)
    {
        // The fee still owed back on this card. Earlier partial refunds have already taken their
        // shares.
        var fee = Fee - FeeRefunded;
        // A zero Paid would otherwise divide by zero below. With no fee left, or nothing being
        // returned, nothing is owed.
        if (fee <= decimal.Zero || goods <= decimal.Zero || Paid <= decimal.Zero) return decimal.Zero;
        // The share is taken against the whole fee and what the card paid, not against what is
        // left. For example, a 3.00 fee on 100.00 paid gives 1.20 for 40.00 of goods, capped at
        // the unrefunded fee. When the goods cover everything still refundable, all the remaining
        // fee goes back, so rounding leftovers end up on the last refund.
        return goods >= Refundable ? fee : Math.Min(fee, Money.Round(goods * Fee / Paid));
    }
}

/// <summary>One stored-value account used on a sale, and what can still go back to it.</summary>
public sealed record StoredValueRefundable(StoredValueRef Account, decimal Paid, decimal AlreadyRefunded)
{
    /// <summary>
    /// As with cards, only what came off the account can go back to it.
    /// </summary>
    public decimal Refundable => Paid - AlreadyRefunded;
}
