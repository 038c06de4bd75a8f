using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using JalmeTia.Core;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Tax;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Sale;

/// <summary>One sale line as the cart shows it: the column values and the spoken line.</summary>
public sealed class LineRowViewModel : ObservableObject
{
    /// <summary>The label of the dealer-defined field, used only in the spoken line; an empty one is the generic "Dealer".</summary>
    private readonly string _dealerFieldLabel;

    public LineRowViewModel(InvoiceLine line, TaxLineResult? tax = null, string? taxCode = null, string? dealerFieldLabel = null)
    {
        // A blank label falls back to "Dealer", and the label is trimmed so the spoken line has no
        // stray spaces.
        _dealerFieldLabel = string.IsNullOrWhiteSpace(dealerFieldLabel) ? "Dealer" : dealerFieldLabel.Trim();
        TaxCode = taxCode ?? string.Empty;
        TaxResult = tax;
        Line = line;
    }

    public string TaxCode { get; }
    public TaxLineResult? TaxResult { get; }
    /// <summary>
    /// The tax result wins when there is one; without it the line's own taxable flag decides.
    /// </summary>
    public bool IsTaxed => TaxResult?.IsTaxed ?? Line.Taxable;
    public InvoiceLine Line { get; }
    public string Dealer => Line.DealerCode;
    /// <summary>The line's item type (bare code), empty when the line has none.</summary>
    public string Type => Line.TypeCode ?? string.Empty;
    /// <summary>The line's own dealer-defined value, bare ("CC-9921"); empty when the line has none.</summary>
    public string DealerField => Line.DealerField ?? string.Empty;
    /// <summary>The line's optional inventory-control number as it was typed; empty when the line has none.</summary>
    public string InventoryNumber => Line.InventoryNumber ?? string.Empty;
    public string Description => Line.Description;
    public string Quantity => Line.Quantity.ToString(CultureInfo.InvariantCulture);
    public string Price => Money.Format(Line.UnitPrice);

    public string Discount
    {
        get
        {
            // A dollar discount takes precedence over any percent.
            if (Line.HasDollarDiscount) return NumberText.Dollars(Line.DiscountOff);
            // A zero percent shows as empty, unless the line has a sale or changed tag, in which
            // case "0%" stays next to the tag.
            return Line.DiscountPercent == 0 && DiscountTag.Length == 0 ? string.Empty : NumberText.Percent(Line.DiscountPercent) + "%";
        }
    }

    public string DiscountTag => Line.DiscountIsDealerSale ? "sale" : Line.DealerSaleOverridden ? "changed" : string.Empty; // what a dealer-sale line shows in its own column

    public string Amount => Money.Format(Line.Amount);
    public string Tax => IsTaxed ? "✓" : string.Empty;

    /// <summary>The whole line as one spoken phrase.</summary>
    public string AccessibleName => $"{Dealer}{(InventoryNumber.Length == 0 ? string.Empty : ", inventory number " + InventoryNumber + ",")}{(DealerField.Length == 0 ? string.Empty : $", {_dealerFieldLabel.ToLowerInvariant()} {DealerField},")} {Description}, {Quantity} at {Price}"
        + (Line.HasDollarDiscount ? $" less {Money.Format(Line.DiscountOff)} dollars"
           : Line.DiscountPercent != 0 ? $" less {NumberText.Percent(Line.DiscountPercent)} percent" : string.Empty)
        + (Line.DiscountIsDealerSale ? " vendor sale" : Line.DealerSaleOverridden ? ", vendor sale changed" : string.Empty)
        + $", {Amount}" + (IsTaxed ? string.Empty : $", not taxed" + (TaxResult is null ? string.Empty : " - " + TaxResult.ReasonText))
        + (IsLargeQuantity ? ", quantity over 5" : string.Empty);

    public override string ToString() => AccessibleName;

    public bool IsLargeQuantity => Line.IsLargeQuantity;
}
