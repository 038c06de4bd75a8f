using System.Text.Json.Serialization;

namespace JalmeTia.Core.DealerAccounts;

/// <summary>
/// What a handed over settlement credit records: the net settlement credits the dealer band. The
/// gross report totals and the terms used to work them out travel with it, so the dealer is handed
/// the settlement verbatim rather than re-worked out from sales that may have changed since.
/// </summary>
/// <param name="Month">Which month of sales the settlement is worked from (billing month).</param>
/// <param name="GrossSales">Sales in the month, from the rolling ledger.</param>
/// <param name="Commission">The commission taken out of them.</param>
/// <param name="NetDue">What those sales gross to the dealer, after commission.</param>
/// <param name="CardSales">The part of those gross sales paid in cards.</param>
/// <param name="ItemsSold">Items sold in the month, from the rolling ledger.</param>
public sealed record SettlementFacts(
    string Month,
    decimal GrossSales,
    decimal Commission,
    decimal NetDue,
    decimal CardSales,
    int ItemsSold)
{
    /// <summary>
    /// The commission rate that took the commission out, when there were any sales -- with none made
    /// there is nothing to work it out against, and no rate is right.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? CommissionPercent { get; init; }

    /// <summary>
    /// Left out of the JSON when false, so only held settlements carry the flag and records written
    /// before it read back as not held.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Held { get; init; }
}
