namespace JalmeTia.Core.DealerAccounts;

/// <summary>One posting on the screen, with when, what the original said, and the running balance.</summary>
public sealed record LedgerRow(AccountPosting Posting, AccountLine Line, decimal Balance);

/// <summary>How much of a charge the money received has settled.</summary>
public sealed record ChargeStatus(AccountPosting Posting, AccountLine Line, decimal Paid)
{
    /// <summary>
    /// Positive while the charge is not fully paid; a payment larger than the charge makes it
    /// negative.
    /// </summary>
    public decimal Open => Line.BalanceEffect - Paid;
}

/// <summary>
/// Postings that share a key: the one kept and the ones dropped.
/// </summary>
public sealed record DuplicatePosting(
    string Key,
    AccountPosting Kept,
    IReadOnlyList<AccountPosting> Dropped);
