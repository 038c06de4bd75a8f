using System.Globalization;
using JalmeTia.Core;

namespace JalmeTia.Core.Payments;

/// <summary>
/// The percent the shop takes on a card sale, credit and debit apart.
///
/// <para>Percents have two decimal places at most and are capped at
/// <see cref="MaxPercent"/>. <see cref="Split"/> divides a charged gross
/// back into the goods and the fee; <see cref="Quote"/> prices a charge
/// from the goods.</para>
///
/// <para>The label defaults to "Card fee"; <see cref="Describe"/> appends
/// the percent when there is one, and a name with no percent prints
/// simply as the name.</para>
/// </summary>
public sealed record ShopCardFees(
    decimal CreditPercent = 0m,
    decimal DebitPercent = 0m,
    string Name = ShopCardFees.DefaultName)
{
    /// <summary>What the fee is called when no name was set.</summary>
    public const string DefaultName = "Card fee";

    /// <summary>The most the name holds — it is a receipt fragment, not an essay.</summary>
    public const int NameMaxLength = 30;

    /// <summary>The most either percent may be.</summary>
    public const decimal MaxPercent = 10m;

    /// <summary>No fee on either card type.</summary>
    public static ShopCardFees None { get; } = new(0m, 0m, DefaultName);

    /// <summary>
    /// A fee counts as on when either percent is above zero; only then is the name required.
    /// </summary>
    public bool On => CreditPercent > 0 || DebitPercent > 0;

    /// <summary>Whether a card refund gives the shop's fee back too.</summary>
    public bool RefundFee { get; init; }

    /// <summary>
    /// Whether the same percent also applies to vendor and layaway money.
    /// On by default.
    /// </summary>
    public bool OnVendorAndLayawayMoney { get; init; } = true;

    /// <summary>
    /// Whether the card batch is closed with the shop's fee at the Z.
    /// Off by default.
    /// </summary>
    public bool CloseCardBatchAtZ { get; init; }

    /// <summary>
    /// What the name prints as, falling back on the default when it is
    /// blank. Trimmed too, so a name typed with a stray space does not
    /// print with it.
    /// </summary>
    public string Label => string.IsNullOrWhiteSpace(Name) ? DefaultName : Name.Trim();

    /// <summary>
    /// Prices a charge on this card type: the goods, the fee on them, the
    /// percent and the label.
    /// </summary>
    public CardFeeCharge Quote(decimal goods, CardType type) =>
        new(type, goods, FeeOn(goods, type), PercentFor(type), Label);

    /// <summary>
    /// Any card type other than credit or debit gets a zero percent, so it carries no fee and is
    /// never split.
    /// </summary>
    public decimal PercentFor(CardType type) => type switch
    {
        CardType.Credit => CreditPercent,
        CardType.Debit => DebitPercent,
        _ => 0m,
    };

    /// <summary>The fee on a charge on that card type; nothing for any other type.</summary>
    public decimal FeeOn(decimal amount, CardType type) =>
        Money.Round(amount * PercentFor(type) / 100m);

    /// <summary>
    /// Both halves of a charge of <paramref name="charged"/> on a card
    /// type: the money for the goods first and the fee second. A type
    /// without a percent is the goods, no fee.
    /// </summary>
    public (decimal Goods, decimal Fee) Split(decimal charged, CardType type)
    {
        var percent = PercentFor(type);
        // A zero or negative percent leaves the whole charge as goods.
        if (percent <= 0) return (charged, 0m);
        // Split undoes Quote by dividing by one plus the rate and rounding the goods; the fee is
        // the remainder, so goods plus fee always equals the charge. At 3% a 103.00 charge gives
        // 100.00 goods and 3.00 fee.
        var goods = Money.Round(charged / (1 + percent / 100m));
        return (goods, charged - goods);
    }

    /// <summary>The receipt label for the charge — the name, with the percent when there is one.</summary>
    public static string Describe(string name, decimal percent) =>
        percent > 0 ? string.Create(CultureInfo.InvariantCulture, $"{name} ({percent:0.##}%)") : name;

    /// <summary>Why saving the fees is refused, or null when they are fine.</summary>
    public string? Problem
    {
        get
        {
            // Range is checked before places, so an out-of-range percent gets the range message
            // even when it also has too many places.
            if (CreditPercent < 0 || CreditPercent > MaxPercent
                || DebitPercent < 0 || DebitPercent > MaxPercent)
            {
                return string.Create(CultureInfo.InvariantCulture, $"Card fees: each is a percent from 0 to {MaxPercent:0}.");
            }
            // A percent with a third decimal place is refused, not rounded, so the saved value is
            // the one the shop typed.
            if (CreditPercent != decimal.Round(CreditPercent, 2)
                || DebitPercent != decimal.Round(DebitPercent, 2))
            {
                return "Card fees: a percent has at most two places (3.25).";
            }
            return NameProblem(Name, On);
        }
    }

    /// <summary>
    /// Why the name is refused, or null: it has to say something once a
    /// fee is on — a blank line there would print "(3.25%)" with nothing
    /// before it — and it is a receipt fragment, not an essay. Trimmed
    /// first, so a name with a stray space counts by what it says.
    /// </summary>
    public static string? NameProblem(string? name, bool needed)
    {
        // A null name is treated like a blank one, and the length limit counts the trimmed text.
        var trimmed = name?.Trim() ?? string.Empty;
        if (needed && trimmed.Length == 0)
            return "Card fees: type what the fee is called on the receipt (Card fee, Convenience fee).";
        if (trimmed.Length > NameMaxLength)
            return $"Card fees: the name holds at most {NameMaxLength} characters.";

        // The name goes through CardNumberFilter last, and only after it has passed the blank and
        // length checks.
        return CardNumberFilter.RefusalFor(trimmed);
    }
}
