using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Sales;
 
namespace JalmeTia.Core.Reporting;
 
/// <summary>
/// Holds commission changes in start order and answers which rule or own rate applied in a past
/// month; from the last relevant change onward the caller's current value is the answer.
/// </summary>
public sealed class CommissionHistory
{
    /// <param name="changes">Any order; they are set out by month, then in the order they were entered.</param>
    public CommissionHistory(IEnumerable<CommissionChange> changes)
    {
        ArgumentNullException.ThrowIfNull(changes);
        // Sorting by Starts, then Order, then Id makes ties deterministic, so LastOrDefault picks
        // the same change for a month every time.
        Changes = changes.OrderBy(c => c.Starts).ThenBy(c => c.Order).ThenBy(c => c.Id).ToList();
    }
 
    public IReadOnlyList<CommissionChange> Changes { get; }
 
    public static CommissionHistory Empty { get; } = new([]);
 
    /// <summary>The rule that applied in a month: before the first company change its "from" half,
    /// after a change its "to" half, and from the last change on <paramref name="current"/>, the rule now.</summary>
    public CommissionRule RuleFor(BillingMonth month, CommissionRule current)
    {
        ArgumentNullException.ThrowIfNull(current);
 
        var company = Changes.Where(c => c.IsCompany).ToList();
        // On or after the last company change nothing has changed since, so the rule passed in is
        // the one that applied.
        if (company.Count == 0 || month >= company[^1].Starts)
            return current;
 
        // Null here means the month is before every company change, so the first change's "from"
        // half describes it.
        var change = company.LastOrDefault(c => c.Starts <= month);
        return change is null
            ? new CommissionRule(
                company[0].FromPercent ?? current.Percent,
                company[0].FromPerDealer ?? current.PerDealer)
            : new CommissionRule(
                change.ToPercent ?? current.Percent,
                change.ToPerDealer ?? current.PerDealer);
    }
 
    /// <summary>One dealer's rate in a month, when commission is tracked dealer by dealer:
    /// from a change made to that dealer, otherwise <paramref name="current"/>, that dealer's rate now.</summary>
    public decimal? OwnRateFor(string dealerCode, BillingMonth month, decimal? current)
    {
        // Dealer codes are matched with Dealer.CodeComparer, so a code differing only as that
        // comparer allows still finds its changes.
        var own = Changes.Where(c => c.DealerCode is { } code && Dealer.CodeComparer.Equals(code, dealerCode)).ToList();
        if (own.Count == 0 || month >= own[^1].Starts)
            return current;
 
        var change = own.LastOrDefault(c => c.Starts <= month);
        // Unlike RuleFor there is no fallback to current: a null FromPercent or ToPercent means
        // the dealer had no own rate then.
        return change is null ? own[0].FromPercent : change.ToPercent;
    }
 
    /// <summary>The dealers as they were in a month: each carrying that month's own rate,
    /// so a dealer with his own rate shows the rate he had then rather than the rate now.</summary>
    public IReadOnlyList<Dealer> DealersFor(BillingMonth month, IEnumerable<Dealer> dealers)
    {
        ArgumentNullException.ThrowIfNull(dealers);
 
        return dealers.Select(d => d with
        {
            CommissionPercent = OwnRateFor(d.Code, month, d.CommissionPercent)
        }).ToList();
    }
 
    /// <summary>What a dealer paid commission by in a month: the rule that applied then
    /// (from <see cref="RuleFor"/>, with the dealer's own rate then taken from
    /// <see cref="OwnRateFor"/>) applied to that dealer as he was then.</summary>
    public decimal RateFor(Dealer dealer, BillingMonth month, CommissionRule current)
    {
        ArgumentNullException.ThrowIfNull(dealer);
        // Both lookups are needed: the rule decides whether own rates count at all, and the dealer
        // copy carries the own rate for that month.
        return RuleFor(month, current).RateFor(dealer with
        {
            CommissionPercent = OwnRateFor(dealer.Code, month, dealer.CommissionPercent)
        });
    }
 
    /// <summary>Everything set against a dealer - the company rule and his own rate -
    /// newest first.</summary>
    public IReadOnlyList<CommissionChange> For(string dealerCode)
    {
        // Company changes match every dealer; reversing the start-ordered list gives newest first.
        return Changes.Where(c => c.IsCompany
            || Dealer.CodeComparer.Equals(c.DealerCode, dealerCode)).Reverse().ToList();
    }
}
