using JalmeTia.Core.Corrections;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Sales;

namespace JalmeTia.Core.Reporting;

/// <summary>
/// One dealer line of the vendor audit.
/// Everything is a vendor's amount: <paramref name="Commission"/> is the mall's share of
/// <paramref name="GrossSales"/> at <paramref name="CommissionPercent"/>, and <paramref name="NetDue"/>
/// is what the mall owes the vendor. When the vendor's commission changed within the period,
/// <see cref="ByMonth"/> carries one entry per month.
/// </summary>
public sealed record VendorAuditRow(string DealerCode, string DealerName, string Booth,
    int ItemsSold, decimal GrossSales, decimal CommissionPercent, decimal Commission, decimal NetDue)
{
    /// <summary>Sale discounts on the vendor's own lines.</summary>
    public decimal SaleDiscount { get; init; }

    /// <summary>Cash discounts earned by the vendor's own lines.</summary>
    public decimal CashDiscount { get; init; }

    /// <summary>Vendor returns that kept their receipt — kept separately from
    /// <see cref="NoReceiptReturns"/>.</summary>
    public decimal Returns { get; init; }

    /// <summary>Vendor returns without a receipt — kept separately from the receipt
    /// <see cref="Returns"/>.</summary>
    public decimal NoReceiptReturns { get; init; }

    /// <summary>
    /// Voided amounts are kept in their own total, apart from both kinds of return.
    /// </summary>
    public decimal Voids { get; init; }

    /// <summary>Post-sale corrections touching this vendor. <see cref="CorrectionCount"/> is the
    /// number of these events, and <see cref="CorrectionNote"/> describes them.</summary>
    public decimal Corrections { get; init; }

    /// <summary>
    /// This counts correction events, independent of the amount in Corrections, which can net to
    /// zero.
    /// </summary>
    public int CorrectionCount { get; init; }

    /// <summary>
    /// An empty string when there were no corrections. The note text for any nonzero count comes
    /// from CorrectionNotes.
    /// </summary>
    public string CorrectionNote => CorrectionCount == 0
        ? string.Empty
        : CorrectionNotes.Includes(CorrectionCount);

    /// <summary>One contribution per month of the vendor's period.</summary>
    public IReadOnlyList<MonthCommission> ByMonth { get; init; } = Array.Empty<MonthCommission>();

    /// <summary>True when more than one commission percentage applied within the period.</summary>
    public bool MixedRates => ByMonth.Select(m => m.Percent).Distinct().Count() > 1;
}

/// <summary>One month's share of a vendor's period — the gross that counted, the percentage that
/// applied, and the commission those produce.</summary>
public sealed record MonthCommission(BillingMonth Month, decimal Gross, decimal Percent, decimal Commission);

/// <summary>One entry of the vendor ledger the audit draws from — a vendor's amount on one day,
/// against one sold line. <paramref name="Sign"/> scales every figure of the line: positive adds it
/// to the vendor, negative takes it away. <see cref="Correction"/> marks a post-sale correction
/// that put the line in the ledger.</summary>
public sealed record VendorAuditEntry(DateOnly Day, CompletedSale Sale, InvoiceLine Line,
    string DealerCode, int Sign = 1)
{
    public SaleCorrection? Correction { get; init; }

    public int Quantity => Sign * Line.Quantity;
    /// <summary>
    /// Sign is the only thing that turns a removal into a subtraction. Summing Amount across a
    /// vendor's entries therefore nets corrections out, e.g. +40 in one booth and −40 in the other.
    /// </summary>
    public decimal Amount => Sign * Sale.VendorAmount(Line);
    /// <summary>
    /// Only discounts flagged as the dealer's own sale count. Any other discount on the line adds
    /// zero here.
    /// </summary>
    public decimal SaleDiscount => Sign * (Line.DiscountIsDealerSale ? Line.DiscountAmount : 0m);
    public decimal CashDiscount => Sign * Sale.VendorCashDiscount(Line);
    /// <summary>
    /// Correction entries never count as returns, even when the line is returned goods, so a
    /// corrected line is not taken off twice.
    /// </summary>
    public bool IsReturned => Correction is null && ReturnedGoods.IsReturned(Line);
    /// <summary>
    /// This only narrows IsReturned, so NoReceiptReturns is a subset of returned lines, split off
    /// by the sale's NoReceipt.
    /// </summary>
    public bool IsNoReceipt => IsReturned && Sale.NoReceipt is not null;
    /// <summary>
    /// A voided sale's ordinary entries count as voids. Correction entries stay outside Voids even
    /// on a void sale.
    /// </summary>
    public bool IsVoided => Correction is null && Sale.IsVoid;

    /// <summary>The vendor's line left the booth through a correction.</summary>
    public bool IsMovedAway => Correction is not null && Sign < 0;

    /// <summary>The line entered the booth through a correction.</summary>
    public bool IsMovedIn => Correction is not null && Sign > 0;
}
