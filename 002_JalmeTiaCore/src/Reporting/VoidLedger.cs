using JalmeTia.Core.Payments;
using JalmeTia.Core.Sales;
 
namespace JalmeTia.Core.Reporting;
 
/// <summary>One voided sale for the ledger.</summary>
/// <param name="StationName">The station as named in setup, not the raw field.</param>
public sealed record VoidEntry(DateTimeOffset At, string StationName, decimal Total)
{
    /// <summary>The drawer day the void belongs to. When the void was backdated, that is the
    /// day the sale belongs to.</summary>
    public DateOnly Day => CountsOn ?? BusinessDate.Of(At);
 
    /// <summary>The day the sale belongs to, when the void was backdated; null for one made its day.</summary>
    public DateOnly? CountsOn { get; init; }
}
 
/// <param name="CheckNumber">Exactly as it was keyed, for comparing afterwards.</param>
public sealed record CheckTaken(InvoiceNumber Invoice, string CheckNumber, decimal Amount)
{
    /// <summary>The dealer the check was paid over to.</summary>
    public string? DealerPayment { get; init; }
 
    /// <summary>The layaway, when the check paid one off.</summary>
    public string? Layaway { get; init; }
 
    /// <summary>What the check paid for, for the detail column.</summary>
    public string For => DealerPayment is not null ? $"vendor {DealerPayment}"
        : Layaway is not null ? $"layaway {Layaway}"
        : Invoice.ToString();
}
 
/// <summary>One dealer payment taken, for the ledger: day, time, dealer, what it was worth, how it was paid.
/// <see cref="Day"/> is the day the payment counts on - its own, or the day of the sale it goes with.</summary>
/// <param name="StationName">The station as named in setup, not the raw field.</param>
/// <param name="DealerCode">The dealer the money is for; <see cref="Dealer.Unassigned"/> for a walk-in.</param>
public sealed record DealerPaymentTaken(
    DateTimeOffset At, string StationName, string DealerCode, Tender Tender, int Register = 0)
{
    /// <summary>The day the payment counts on, when it is used against a sale from
    /// another day; null for one received and used the same day.</summary>
    public DateOnly? CountsOn { get; init; }
 
    /// <summary>
    /// A payment used against another day's sale counts on that day; otherwise the business date of
    /// At.
    /// </summary>
    public DateOnly Day => CountsOn ?? BusinessDate.Of(At);
}
