using JalmeTia.Core.Payments;

namespace JalmeTia.Core.DealerAccounts;

/// <summary>
/// One entry against a booth's account — a charge owed, a tender taken, a credit,
/// a deposit movement, and so on. The kind carries the sign; the amount is kept as
/// written.
/// </summary>
public sealed record AccountLine(AccountLineKind Kind, decimal Amount, string Description)
{
    /// <summary>The booth the line is against.</summary>
    public Guid? BoothId { get; init; }

    /// <summary>
    /// The booth's code at the time of the write, kept on the line.
    /// </summary>
    public string? BoothCode { get; init; }

    /// <summary>The month the entry belongs to.</summary>
    public string? Month { get; init; }

    /// <summary>The booth's rent as of the write, where one applied.</summary>
    public decimal? MonthlyRent { get; init; }

    /// <summary>
    /// The tender recorded for this line.
    /// </summary>
    public Tender? Tender { get; init; }

    /// <summary>A cheque's number, where the receipt carries one.</summary>
    public string? CheckNumber { get; init; }

    /// <summary>
    /// What this line does to the AMOUNT OWED — positive raises it, negative lowers
    /// it, zero leaves it. The signed form is what the balance is summed from.
    /// </summary>
    public decimal BalanceEffect => Kind switch
    {
        AccountLineKind.RentCharge or AccountLineKind.LateFee or AccountLineKind.CardFeeCharge or AccountLineKind.Charge
            or AccountLineKind.DepositHeld or AccountLineKind.Advance => Amount,

        AccountLineKind.Credit or AccountLineKind.Payment or AccountLineKind.DepositApplied
            or AccountLineKind.SettlementDeduction => -Amount,

        _ => 0m,
    };

    /// <summary>
    /// What this line does to HELD SECURITY DEPOSIT — positive takes a deposit in,
    /// negative returns one (a refund, or a deposit moved onto rent).
    /// </summary>
    public decimal DepositEffect => Kind switch
    {
        AccountLineKind.DepositHeld => Amount,
        AccountLineKind.DepositReturned
            or AccountLineKind.DepositApplied => -Amount,
        _ => 0m,
    };

    /// <summary>
    /// The mirrored line: the amount, and the tender's amount where there is one,
    /// negated.
    /// </summary>
    public AccountLine Negated() => this with
    {
        Amount = -Amount,
        Tender = Tender is null ? null : Tender with { Amount = -Tender.Amount },
    };
}
