using System.Linq;
using JalmeTia.Core.Receipts;

namespace JalmeTia.Core.Payments;

/// <summary>
/// What the terminal said about a card charge: the amount, and how the card paid. The
/// last four digits are a spot to check the card, not an identifier: nobody stores a full
/// card number here.
///
/// The card processor's reference is required, and is kept apart from the last four
/// rather than inside it. A charge with no reference to print gets the "not known" mark.
/// </summary>
public sealed record CardPayment
{
    /// <summary>Appended to the brand of a charge whose last four digits were not given.</summary>
    public const string NoLastFourMark = "(last four not given)";

    /// <summary>
    /// A charge with no reference for it, printed in this form instead of a number.
    /// </summary>
    public const string NoReferenceMark = "(reference not known)";

    public CardPayment(decimal amount, string brand, string last4, string processorReference)
    {
        // Anything Money.Round would change is rejected, so an amount with a fraction of a cent
        // never gets in, and zero or negative amounts fail here too.
        if (amount <= 0 || amount != Money.Round(amount))
            throw new ArgumentOutOfRangeException(nameof(amount), "A card payment is a positive, whole-cent amount.");
        // The null test comes before Length. char.IsAsciiDigit accepts only 0-9, so full-width or
        // other Unicode digits are rejected even when there are four of them.
        if (last4 is null || last4.Length != 4 || !last4.All(char.IsAsciiDigit))
            throw new ArgumentException("Last four must be exactly four digits.", nameof(last4));
        ArgumentException.ThrowIfNullOrWhiteSpace(brand);
        ArgumentException.ThrowIfNullOrWhiteSpace(processorReference);
        Amount = amount;
        // The brand is trimmed so that a NoLastFourMark appended by WithoutLastFour stays the last
        // text, which HasLastFour relies on.
        Brand = brand.Trim();
        Last4 = last4;
        // Any reference that ends in NoReferenceMark or starts with SimulatedReferencePrefix is
        // read that way by HasReference and IsSimulated, whoever passed it.
        ProcessorReference = processorReference.Trim();
    }

    /// <summary>The whole amount charged to the card, fee included.</summary>
    public decimal Amount { get; }

    /// <summary>
    /// Everything charged on top of the sale, the terminal's own part included. Zero means
    /// none. The amount charged is Amount; Goods is the sale alone.
    /// </summary>
    public decimal Fee { get; private init; }

    /// <summary>
    /// The part of the fee the terminal takes itself. Zero unless the terminal reports its own fee.
    /// </summary>
    public decimal TerminalFee { get; private init; }

    /// <summary>The fee the shop records: everything on top of the sale that is not the terminal's.</summary>
    public decimal ShopFee => Fee - TerminalFee;

    /// <summary>Which brand tier this charge was put in. Unknown when none was recorded.</summary>
    public CardType CardType { get; private init; }

    /// <summary>The fee as a percentage of the whole charged, or zero when no percentage fee was charged.</summary>
    public decimal FeePercent { get; private init; }

    /// <summary>What the fee on this charge is called. Null when none was charged.</summary>
    public string? FeeName { get; private init; }

    /// <summary>The sale without <see cref="Fee"/>: what the shop keeps from this charge.</summary>
    public decimal Goods => Amount - Fee;

    /// <summary>
    /// How the fee is described on a receipt, or null when no fee was charged.
    /// </summary>
    public string? FeeLabel => Fee > 0 ? ShopCardFees.Describe(FeeName ?? "Card fee", TerminalFee == 0 ? FeePercent : 0m) : null;

    /// <summary>
    /// What the fee adds up to on its own: blank when no fee was taken, otherwise
    /// " with " followed by the fee's label and amount.
    /// </summary>
    public string FeeNote => FeeLabel is { } label ? $" with {label} {Money.Format(Fee)}" : string.Empty;

    /// <summary>
    /// The card's charge written so a reader can see the fee with it: the amount, then the
    /// sale and the fee in brackets, or just the amount when there is no fee.
    /// </summary>
    public string ChargedSaid(string forWhat) => Fee > 0
        ? $"{Money.Format(Amount)} ({Money.Format(Goods)} for {forWhat} and a {Money.Format(Fee)} {FeeName ?? "Card fee"})"
        : Money.Format(Amount);

    /// <summary>True when a brand tier or fee was recorded against this charge. A figure of zero is real data, not an absence of it, so the value itself cannot say.</summary>
    public bool FeeBooked => CardType != CardType.Unknown || ShopFee != 0 || FeeName is not null;

    /// <summary>
    /// The same charge with its fee recorded.
    ///
    /// The amount charged does not change: the fee is the part of <see cref="Amount"/>
    /// that is not the sale, and <see cref="Goods"/> is what remains.
    /// </summary>
    /// <param name="fee">The fee, in whole cents.</param>
    /// <param name="type">The brand tier the terminal charged, when one is reported; otherwise <see cref="CardType.Unknown"/>.</param>
    /// <param name="percent">The fee as a percentage of the whole charged.</param>
    /// <param name="name">What the fee is called on the receipt. Empty prints as plain "Card fee".</param>
    public CardPayment WithFee(decimal fee, CardType type, decimal percent = 0, string? name = null)
    {
        // A fee below TerminalFee would make ShopFee negative, and a fee as large as Amount would
        // leave Goods at zero or below. For example, Amount 103.00 and fee 3.00 give Goods 100.00.
        if (fee < TerminalFee || fee != Money.Round(fee) || fee >= Amount)
            throw new ArgumentOutOfRangeException(nameof(fee), "A card fee is whole cents, not below the terminal's own part of it, and less than the amount charged.");
        // Percent has no upper limit here, and it only affects the receipt label, not any amount.
        if (percent < 0)
            throw new ArgumentOutOfRangeException(nameof(percent), "A card fee's percent is not below zero.");
        // TerminalFee is carried over from this charge, not reset. The percent is kept only when
        // part of the fee is the shop's, and a zero fee drops the name. A zero fee with a tier
        // still counts as FeeBooked.
        return this with { Fee = fee, CardType = type, FeePercent = fee > TerminalFee ? percent : 0, FeeName = fee > 0 ? (string.IsNullOrWhiteSpace(name) ? "Card fee" : name.Trim()) : null };
    }

    /// <summary>
    /// Marks <paramref name="fee"/> as the terminal's own: it replaces any shop fee, and no
    /// tier, percentage or name is recorded for it.
    /// </summary>
    public CardPayment WithTerminalFee(decimal fee)
    {
        // Unlike WithFee, zero is allowed, which clears any fee already recorded.
        if (fee < 0 || fee != Money.Round(fee) || fee >= Amount)
            throw new ArgumentOutOfRangeException(nameof(fee), "A terminal's fee is whole cents, not below zero, and less than the amount charged.");
        // Fee and TerminalFee are set equal, so ShopFee is zero. For example, a terminal fee of
        // 2.50 on 52.50 gives Goods 50.00, and FeeLabel shows no percentage.
        return this with { Fee = fee, TerminalFee = fee, CardType = CardType.Unknown, FeePercent = 0, FeeName = null };
    }

    /// <summary>Brand, read from the terminal's own receipt (Visa, Mastercard, ...).</summary>
    public string Brand { get; }

    /// <summary>The last four digits of the card number. Not an identifier for the card: a spot check that the card a customer hands over is the one that paid.</summary>
    public string Last4 { get; }

    /// <summary>
    /// The processor's reference for this charge, trimmed. Ends in <see cref="NoReferenceMark"/>
    /// when there was no reference for the charge.
    /// </summary>
    public string ProcessorReference { get; }

    /// <summary>
    /// The charge has no last four, so Masked and HasLastFour read it from the mark on the brand.
    /// </summary>
    public static CardPayment WithoutLastFour(decimal amount, string brand, string processorReference)
    {
        // This check runs before the mark is added, because otherwise a blank brand would pass the
        // constructor once the mark made it non-blank.
        ArgumentException.ThrowIfNullOrWhiteSpace(brand);
        // "0000" only satisfies the four-digit rule. Masked never prints it, because HasLastFour
        // is false.
        return new CardPayment(amount, brand.Trim() + " " + NoLastFourMark, last4: "0000", processorReference);
    }

    /// <summary>False for a charge made with <see cref="WithoutLastFour"/>.</summary>
    public bool HasLastFour => !Brand.EndsWith(NoLastFourMark, StringComparison.Ordinal);

    /// <summary>
    /// How this charge is described: the brand and last four of the card, or just the brand
    /// when there is no last four. "Visa ****7777".
    /// </summary>
    public string Masked => HasLastFour ? $"{Brand} ****{Last4}" : Brand;

    /// <summary>
    /// A charge of <paramref name="amount"/> on the same card as <paramref name="of"/>, with no
    /// reference. A simulated charge stays marked as simulated.
    /// </summary>
    public static CardPayment WithoutReference(decimal amount, CardPayment of)
    {
        // Of is read for brand, last four and simulation, so the new charge keeps the same card
        // but none of its fees.
        ArgumentNullException.ThrowIfNull(of);
        // The simulated prefix goes first so that IsSimulated still holds and the slip still
        // carries SimulatedMark. The mark goes last so that HasReference is false.
        return new CardPayment(amount, of.Brand, of.Last4, (of.IsSimulated ? SimulatedReferencePrefix : string.Empty) + NoReferenceMark);
    }

    /// <summary>False for a charge whose reference is not known.</summary>
    public bool HasReference => !ProcessorReference.EndsWith(NoReferenceMark, StringComparison.Ordinal);

    /// <summary>The prefix every processor reference of a simulated charge starts with.</summary>
    public const string SimulatedReferencePrefix = "SIM-";

    /// <summary>True when this charge was simulated, read from its reference.</summary>
    public bool IsSimulated => ProcessorReference.StartsWith(SimulatedReferencePrefix, StringComparison.Ordinal);

    /// <summary>
    /// The notice printed on a slip for a simulated charge, so nobody reads it as a real one.
    /// </summary>
    public const string SimulatedMark = "SIMULATED - NOT CHARGED";

    /// <summary>The receipt lines to put wherever a slip for this charge is written. Nothing for a real charge.</summary>
    public static IEnumerable<ReceiptLine> MarkIfSimulated(CardPayment? card) =>
        card?.IsSimulated == true
            ? [new ReceiptLine(SimulatedMark, ReceiptLineStyle.Heading)]
            : [];
}
