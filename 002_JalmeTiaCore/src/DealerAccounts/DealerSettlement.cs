namespace JalmeTia.Core.DealerAccounts;

/// <summary>
/// One dealer's part of a billing cycle — the single authority for what a weekend
/// let is settled at, so the ledger page and the CSV cannot disagree about a booth.
/// </summary>
/// <param name="Sales">Gross lettable sales by share — the agreement's percentage
/// base. Card-fee share is part of it; when the saving is credited back it enlarges
/// the base like any other adjustment (see <see cref="SettlementLine.DueAmount"/>).</param>
/// <param name="Part">The truncated total of <c>Due</c>.</param>
/// <param name="CardFee">Customer card-fee share, taken from the booth's share when
/// fees are on, added when credited back.</param>
/// <param name="BalanceBefore">Owed on earlier weekends not yet settled, signed
/// (negative = mall owes the dealer).</param>
/// <param name="Deduction">What is taken from what the sales produced this cycle;
/// <c>Part + Deduction</c> is the sales still due after the rest.</param>
/// <param name="Check">What the mall pays this cycle; negative when the cycle's own
/// deduction exceeded the sales, until later cycles work it off.</param>
/// <param name="BalanceAfter"><c>BalanceBefore + Deduction + Check</c> — what ages
/// into next period.</param>
/// <param name="Posting">What settled it already, else null.</param>
public sealed record DealerSettlement(
    string DealerCode,
    string DealerName,
    SettlementFacts Sales,
    int Part,
    decimal CardFee,
    decimal BalanceBefore,
    decimal Deduction,
    decimal Check,
    decimal BalanceAfter,
    AccountPosting? Posting,
    bool AlreadySettled)
{
    /// <summary>
    /// What the dealer owes the mall at the end of all this, so what the mall pays next
    /// must cover it before anything goes out. Zero when the mall owes them.
    /// </summary>
    public decimal Owed => Math.Max(0m, BalanceAfter);

    /// <summary>The cheque or transfer the statement carries; null for a dealer with no settlement.</summary>
    public string? CheckNumber { get; init; }
}
