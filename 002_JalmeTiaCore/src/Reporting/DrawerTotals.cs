namespace JalmeTia.Core.Reporting;

/// <summary>Every drawer a day had, and what they sum to.</summary>
/// <param name="Drawers">The per-register reconciliations, lowest register
/// first; one row when the mall counts as one (Part CXXX).</param>
/// <remarks>
/// There is no till called "the day" and none of these sums is a reading
/// anybody counted - a sum is a safe total, not a drawer (Part XCVIII) -
/// but comparing a total to a complete set of reconciliations is what a
/// mall's report is read for.
/// </remarks>
public sealed record DrawerTotals(IReadOnlyList<CashDrawer> Drawers)
{
    /// <summary>
    /// Null when any float is missing, so a partial total is never shown as the mall's float.
    /// </summary>
    public decimal? Float => Drawers.All(d => d.Float != null) ? Drawers.Sum(d => d.Float!.Amount) : null;
    public decimal CashIn => Drawers.Sum(d => d.CashIn);
    public decimal PaidOut => Drawers.Sum(d => d.PaidOut);

    /// <summary>Null when any drawer's float is unknown: a mall total that
    /// silently left a register out would be the arithmetic the whole
    /// report refuses to make.</summary>
    public decimal? Expected => Drawers.All(d => d.Expected != null) ? Drawers.Sum(d => d.Expected!.Value) : null;
    public decimal? Counted => Drawers.All(d => d.Count != null) ? Drawers.Sum(d => d.Count!.Amount) : null;
    /// <summary>
    /// Unlike the other nullable totals, an empty drawer list gives null here rather than zero.
    /// </summary>
    public decimal? OverShort => Drawers.Count > 0 && Drawers.All(d => d.OverShort != null)
        ? Drawers.Sum(d => d.OverShort!.Value) : null;

    /// <summary>
    /// These after-count sums are never null; a drawer with nothing after its count contributes
    /// zero.
    /// </summary>
    public int MovesAfterCount => Drawers.Sum(d => d.MovesAfterCount);
    public decimal CashAfterCount => Drawers.Sum(d => d.CashAfterCount);
    public decimal? ExpectedAtCount => Drawers.All(d => d.ExpectedAtCount != null)
        ? Drawers.Sum(d => d.ExpectedAtCount!.Value) : null;

    /// <summary>The drawers whose float is missing.</summary>
    public IReadOnlyList<CashDrawer> MissingFloat => [.. Drawers.Where(d => d.FloatMissing)];
    /// <summary>
    /// Listed separately from MissingFloat so a report can say which drawers made Counted null.
    /// </summary>
    public IReadOnlyList<CashDrawer> NotCounted => [.. Drawers.Where(d => d.Count is null)];
}
