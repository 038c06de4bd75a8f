using JalmeTia.Core.Sales;

namespace JalmeTia.Core.Search;

/// <summary>What to look up. Everything's optional, a blank one matches everything.</summary>
/// <remarks>
/// The two date fields are calendar dates only, not points in time.
/// </remarks>
public sealed record SaleQuery
{
    public string Words { get; init; } = string.Empty;
    public string Invoice { get; init; } = string.Empty;
    public decimal? Amount { get; init; }
    /// <summary>
    /// From and To are DateOnly, so a query carries no time zone of its own.
    /// </summary>
    public DateOnly? From { get; init; }
    public DateOnly? To { get; init; }
    public string Vendor { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    public string Inventory { get; init; } = string.Empty;
    public Payments.TenderKind? PaidBy { get; init; }
    public string CardLastFour { get; init; } = string.Empty;
    /// <summary>"Sales", leaving out the returns.</summary>
    public bool SalesOnly { get; init; }

    /// <summary>
    /// Whitespace-only text counts as blank; SalesOnly is not checked, so a query with only that
    /// flag set is still empty.
    /// </summary>
    public bool IsEmpty => Words.Trim().Length == 0 && Invoice.Trim().Length == 0 && Amount is null
        && From is null && To is null && Vendor.Trim().Length == 0 && Type.Trim().Length == 0
        && Inventory.Trim().Length == 0 && PaidBy is null && CardLastFour.Trim().Length == 0;
}

/// <summary>
/// One receipt found, its number as shown, how well it matched and why.
/// </summary>
public sealed record SaleSearchHit(CompletedSale Sale, string NumberText, double Score, string Why)
{
    /// <summary>
    /// A no-receipt return is reported as such even when ReturnOf is also set.
    /// </summary>
    public string Kind => Sale.NoReceipt is null
        ? Sale.ReturnOf is { } parent ? $"Return of {parent}" : "Sale"
        : "No-receipt return";
}

/// <summary>A page of a <see cref="SaleQuery"/>, and how many there actually were before paging.</summary>
public sealed record SaleSearchResult(IReadOnlyList<SaleSearchHit> Hits, int Total);
