using System.Text.Json.Serialization;

namespace JalmeTia.Core.Tax;

/// <summary>
/// What must be true of a line, beyond the item's own tax code, for a treatment to apply.
/// </summary>
/// <remarks>
/// Each condition carries the treatment it applies. A rule is a condition paired with the rate it
/// yields, and writing that pair once keeps the two from drifting apart.
/// </remarks>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(UnitPriceThreshold), "unitPriceThreshold")]
public abstract record TaxCondition(
    TaxTreatment Then,
    IReadOnlyList<TaxRateEntry>? Rates = null,
    string?                      Note  = null)
{
    /// <summary>Whether the condition holds for <paramref name="line"/>.</summary>
    public abstract bool AppliesTo(TaxLineFacts line);

    /// <summary>A line a cashier can read, saying what had to hold and what it produced.</summary>
    public abstract string Describe();
}

/// <summary>
/// True when a line's net unit price falls on one side of a threshold.
/// </summary>
/// <remarks>
/// Compares <see cref="TaxLineFacts.NetUnitPrice"/> rather than the line's total, so the quantity on
/// a line does not change which side it sits on.
/// </remarks>
public sealed record UnitPriceThreshold(
    decimal              Amount,
    ThresholdSide        Side,
    TaxTreatment         Then,
    IReadOnlyList<TaxRateEntry>? Rates = null,
    string?              Note  = null)
    : TaxCondition(Then, Rates, Note)
{
    public override bool AppliesTo(TaxLineFacts line)
    {
        // Throws on a null line before its price is read, instead of failing inside the
        // comparison.
        ArgumentNullException.ThrowIfNull(line);
        // For one Amount the two sides are exact complements: a price equal to Amount never counts
        // as below, so every price lands on exactly one side.
        return Side == ThresholdSide.Below
            ? line.NetUnitPrice <  Amount
            : line.NetUnitPrice >= Amount;
    }

    /// <summary>
    /// This wording must follow the comparisons in AppliesTo, so a price equal to Amount reads as
    /// "or more".
    /// </summary>
    public override string Describe() => Side == ThresholdSide.Below
        ? $"under {Money.Format(Amount)} each"
        : $"{Money.Format(Amount)} or more each";
}
