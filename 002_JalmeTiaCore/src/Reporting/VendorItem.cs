using JalmeTia.Core.Corrections;

namespace JalmeTia.Core.Reporting;

/// <summary>
/// One line of a receipt that carries a vendor's Inventory #: the sale's date, invoice number,
/// the vendor, the item, how many, its discount and what it came to.
/// </summary>
public sealed record VendorItem(
    DateOnly Day,
    string Invoice,
    string DealerCode,
    string InventoryNumber,
    string Description,
    int Quantity,
    string Discount,
    decimal Amount)
{
    /// <summary>The corrections filed against the line - empty for a line nobody corrected.</summary>
    public IReadOnlyList<SaleCorrection> Corrections { get; init; } = [];

    /// <summary>
    /// The vendor the line was moved to, on a move's origin row and nowhere else.
    /// </summary>
    public string? MovedTo { get; init; }

    /// <summary>False on a move's origin row.</summary>
    public bool Counts => MovedTo is null;
}
