using JalmeTia.Core;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Sales;

namespace JalmeTia.Data;

/// <summary>
/// A vendor payment or deposit return asked for more than the vendor's money is worth
/// now. Posting it anyway would drive the ledger negative, so the clerk is told what is
/// there and the thing changes nothing.
/// </summary>
public sealed class VendorDepositShortException : InvalidOperationException
{
    /// <summary>The dealer code the posting was written against.</summary>
    public string DealerCode { get; }

    /// <summary>The line that would have overdrawn something.</summary>
    public AccountLineKind Kind { get; }

    /// <summary>What the posting asked for.</summary>
    public decimal Asked { get; }

    /// <summary>What the deposit holds.</summary>
    public decimal Held { get; }

    /// <summary>What the vendor is owed.</summary>
    public decimal Owed { get; }

    /// <param name="dealerCode">The dealer code the posting was written against.</param>
    /// <param name="kind">The line that would have overdrawn something.</param>
    /// <param name="asked">What the posting asked for.</param>
    /// <param name="held">What the deposit holds now.</param>
    /// <param name="owed">What the vendor is owed now.</param>
    public VendorDepositShortException(
        string dealerCode, AccountLineKind kind, decimal asked, decimal held, decimal owed)
        : base(Words(Dealer.NormaliseCode(dealerCode ?? string.Empty), kind, asked, held, owed))
    {
        DealerCode = Dealer.NormaliseCode(dealerCode ?? string.Empty);
        Kind = kind;
        Asked = asked;
        Held = held;
        Owed = owed;
    }

    private static string Words(
        string code, AccountLineKind kind, decimal asked, decimal held, decimal owed)
    {
        var verb = kind == AccountLineKind.DepositApplied ? "applied" : "returned";
        if (asked > held)
        {
            // Any asked amount above the deposit reports the deposit, even when the balance is
            // short too.
            return held > 0m
                ? $"{code}'s deposit holds only {Money.Format(held)} now, not the "
                  + $"{Money.Format(asked)} {verb}: some of it was paid out on another "
                  + "register a moment ago. Nothing recorded here."
                : $"{code}'s deposit holds nothing now: it was paid out on another "
                  + "register a moment ago. Nothing recorded here.";
        }
        // Reached only when the deposit covers the amount, so the shortfall is against what the
        // vendor owes.
        return owed > 0m
            ? $"{code} owes only {Money.Format(owed)} now, not the {Money.Format(asked)} "
              + $"applied: a payment landed on another register a moment ago. Nothing "
              + $"recorded here - apply {Money.Format(owed)}, and return the rest of the "
              + "deposit by check."
            : $"{code} owes nothing now: a payment landed on another register a moment ago. "
              + "Nothing recorded here - return the deposit by check instead.";
    }
}

/// <summary>The whole-ledger check the write paths share.</summary>
public static class DealerAccountWriteCheck
{
    /// <summary>Refuse, in words, when the posting's vendor payments or deposit returns would
    /// take the deposit or the balance below zero. A posting without such lines is never
    /// refused.</summary>
    public static void Refuse(AccountPosting posting, IEnumerable<AccountPosting> existing)
    {
        ArgumentNullException.ThrowIfNull(posting);
        ArgumentNullException.ThrowIfNull(existing);
        // Zero and negative amounts are left out; only positive payments and deposit returns can
        // overdraw anything.
        var debits = posting.Lines
            .Where(l => l.Amount > 0m
                && l.Kind is AccountLineKind.DepositReturned or AccountLineKind.DepositApplied)
            .ToList();
        if (debits.Count == 0) { return; }
        // Computed only after the early return, so postings with no debits never build the ledger.
        var before = DealerLedger.For(posting.DealerCode, existing);
        var asked = debits.Sum(l => l.Amount);
        // When the posting mixes both kinds, it is reported as a deposit return.
        var kind = debits.Any(l => l.Kind == AccountLineKind.DepositApplied)
            ? AccountLineKind.DepositApplied
            : AccountLineKind.DepositReturned;
        // Every debit line draws on the deposit, so their total is checked against it; for example
        // 60 + 50 asked against 100 held is refused.
        if (asked > before.DepositHeld)
        {
            throw new VendorDepositShortException(
                posting.DealerCode, kind, asked, before.DepositHeld, before.Balance);
        }
        // Only deposit returns also reduce the balance, so only they are checked against what is
        // owed.
        var applied = debits.Where(l => l.Kind == AccountLineKind.DepositApplied).Sum(l => l.Amount);
        if (applied > 0m && applied > before.Balance)
        {
            // A deposit applied past what the vendor owes would leave the balance negative.
            throw new VendorDepositShortException(
                posting.DealerCode, AccountLineKind.DepositApplied, applied, before.DepositHeld,
                before.Balance);
        }
    }
}
