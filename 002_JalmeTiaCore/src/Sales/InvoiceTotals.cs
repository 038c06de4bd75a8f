using System.Text.Json.Serialization;
using JalmeTia.Core.Tax;

namespace JalmeTia.Core.Sales;

/// <summary>Totals for the cashier's receipt and rung sale.</summary>
public sealed record InvoiceTotals(
    decimal Subtotal,
    decimal StoreDiscount,
    decimal TaxableAmount,
    decimal TaxRatePercent,
    decimal Tax,
    decimal Total,
    int ItemCount)
{
    // Left out of the JSON when zero. `GiftCards` is what stored value came to off the total.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public decimal GiftCards { get; init; }

    /// <summary>
    /// Left out of the JSON when zero, like GiftCards, so a sale without a cash discount writes no
    /// field for it.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public decimal CashDiscount { get; init; }

    // The detail behind `Tax`; `None` unless set.
    public TaxResult TaxDetail { get; init; } = TaxResult.None;

    /// <summary>
    /// All amounts and the count are zero, and TaxDetail keeps its TaxResult.None default.
    /// </summary>
    public static readonly InvoiceTotals Empty = new(0, 0, 0, 0, 0, 0, 0);
}
