namespace JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Sales;

/// <summary>
/// The effective statement behind the "dealer ledger" screen and its receipts: a
/// dealer's postings with duplicate entries paired out, in the order they were posted.
///
/// <para>
/// A duplicate is removed outright rather than reversed, and any reversal of it goes
/// with it, so what stands is what a clean sheet would show.
/// </para>
/// </summary>
public sealed class DealerLedger
{
    readonly HashSet<Guid> _reversed;

    DealerLedger(string dealerCode, IReadOnlyList<AccountPosting> postings)
    {
        DealerCode = dealerCode; Postings = postings;
        // Holds the ids that some standing posting reverses. Postings were already filtered by
        // Effective, so a reversal of a dropped posting never marks anything here.
        _reversed = [.. postings.Where(p => p.Reverses is not null).Select(p => p.Reverses!.Value)];
        var rows = new List<LedgerRow>();
        decimal balance = 0;
        // The running balance accumulates line by line in posting order. For example, a charge of
        // 50 then a credit of -20 gives rows showing 50 and then 30.
        foreach (var p in postings)
        foreach (var line in p.Lines)
        { balance += line.BalanceEffect; rows.Add(new LedgerRow(p, line, balance)); }
        Rows = rows;
    }

    public string DealerCode { get; }
    public IReadOnlyList<AccountPosting> Postings { get; }
    /// <summary>The dealer's statement, entry by entry with the running Dr/Cr balance.
    /// Reversed entries are included; the paired copies are not
    /// here at all &#x2014; see <see cref="Effective(IEnumerable{AccountPosting})"/>.</summary>
    public IReadOnlyList<LedgerRow> Rows { get; }
    /// <summary>Positive: the dealer is owed. Negative: the dealer owes.</summary>
    public decimal Balance => Postings.Sum(p => p.BalanceEffect);
    /// <summary>The balance as it stood at the end of a given day&#x2014;what a "balance
    /// forward" statement opens with.</summary>
    public decimal BalanceAt(DateOnly day) => Postings.Where(p => p.On <= day).Sum(p => p.BalanceEffect);
    /// <summary>Cash held against this dealer's settlement: refundable, and never owed.</summary>
    public decimal DepositHeld => Postings.Sum(p => p.DepositEffect);

    public bool IsReversed(Guid id) => _reversed.Contains(id);

    /// <summary>Everything done to a dealer's account, in posting
    /// order&#x2014;excluding what <see cref="Effective(IEnumerable{AccountPosting})"/>
    /// leaves out.</summary>
    public static DealerLedger For(string dealerCode, IEnumerable<AccountPosting> all)
    {
        ArgumentNullException.ThrowIfNull(all);
        // Normalised once so the comparer below and the stored DealerCode agree.
        var code = Dealer.NormaliseCode(dealerCode);
        // On, then Order, then Id makes the order deterministic even when two postings share a day
        // and an order.
        return new DealerLedger(code,
            [.. Effective(all.Where(p => Dealer.CodeComparer.Equals(p.DealerCode, code)))
                .OrderBy(p => p.On).ThenBy(p => p.Order).ThenBy(p => p.Id)]);
    }

    /// <summary>The effective statement of <i>anyone's</i> ledger, for the reports:
    /// every posting except the later copies of a duplicate, and the reversals of
    /// postings that do not stand.</summary>
    public static IReadOnlyList<AccountPosting> Effective(IEnumerable<AccountPosting> all)
    {
        ArgumentNullException.ThrowIfNull(all);
        // Materialised because the list is enumerated several times below.
        var list = all as IReadOnlyCollection<AccountPosting> ?? [.. all];
        // The survivor of a correction is the posting with the earliest order in its group.
        var winners = list.Where(p => p.Key is not null)
            .GroupBy(p => p.Key!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.OrderBy(p => p.Order).ThenBy(p => p.Id).First().Id, StringComparer.Ordinal);
        var byId = new Dictionary<Guid, AccountPosting>();
        // TryAdd keeps the first posting seen for a repeated Id, so a duplicated Id never throws.
        foreach (var p in list) byId.TryAdd(p.Id, p);
        var memo = new Dictionary<Guid, bool>();
        // The memo resolves each posting once, however many reversals point at it. A reversal
        // chain deeper than 64, or a cycle, does not stand.
        bool Stands(AccountPosting p, int depth)
        {
            if (memo.TryGetValue(p.Id, out var hit)) return hit;
            // A later copy of a keyed posting does not stand.
            bool stands = (p.Key is null || winners[p.Key] == p.Id)
                // A reversal resolves its target: if the original is gone from the
                // picture, the reversal is gone with it.
                && (p.Reverses is not { } r ? true : depth < 64 && byId.TryGetValue(r, out var orig) && Stands(orig, depth + 1));
            return memo[p.Id] = stands;
        }
        // The input order is kept; callers sort the result themselves.
        return [.. list.Where(p => Stands(p, 0))];
    }

    /// <summary>Postings that share a key with another posting: for each key, the first
    /// by order is the original and the rest are its duplicates. Ordered by key.</summary>
    public static IReadOnlyList<DuplicatePosting> Duplicates(IEnumerable<AccountPosting> all)
    {
        ArgumentNullException.ThrowIfNull(all);
        return [.. all
            .Where(p => p.Key is not null)
            .GroupBy(p => p.Key!, StringComparer.Ordinal)
            .Where(g => g.Select(p => p.Id).Distinct().Count() > 1)
            .Select(g =>
            {
                var ordered = g.OrderBy(p => p.Order).ThenBy(p => p.Id).ToList();
                return new DuplicatePosting(g.Key, ordered[0], [.. ordered.Skip(1).Where(p => p.Id != ordered[0].Id)]);
            })
            .OrderBy(d => d.Key, StringComparer.Ordinal)];
    }

    /// <summary>Every charge with how much of it has been paid: the credits pay the
    /// charges in order, as you would if the customer had handed you the money.</summary>
    /// <param name="creditsUpTo">Only credits posted on or before this day count, to replay
    /// a statement as it was sent out.</param>
    /// <param name="terms">The vendor's arrangement with the dealership; when rent is not
    /// deducted, settlement deductions pay advances first.</param>
    public IReadOnlyList<ChargeStatus> Charges(DateOnly? creditsUpTo = null, VendorTerms? terms = null)
    {
        // A reversal and its reversed original net to zero, so both are left out of allocation.
        var live = Postings.Where(p => p.Reverses is null && !IsReversed(p.Id)).ToList();
        var credits = live.Where(p => creditsUpTo is not { } day || p.On <= day)
            .SelectMany(p => p.Lines).Where(l => l.BalanceEffect < 0).ToList();
        var charges = live.SelectMany(p => p.Lines.Where(l => l.BalanceEffect > 0).Select(l => (posting: p, line: l))).ToList();
        var paid = new decimal[charges.Count];

        // Credit is the positive total of credit lines, since credit lines carry negative effects.
        decimal credit = -credits.Sum(l => l.BalanceEffect);
        // Without rent deduction, settlement deductions pay advances and the other credits
        // pay the other charges; whatever is left over then pays any charge.
        if (terms is { DeductRent: false })
        {
            // For example, with rent deductions of 30, other credits of 70, an advance of 50 and a
            // fee of 40: rent pays 30 of the advance, the others pay the fee 40 and leave 30, and
            // the final pass pays the remaining advance 20 and leaves 10.
            decimal rent = -credits.Where(l => l.Kind == AccountLineKind.SettlementDeduction).Sum(l => l.BalanceEffect);
            credit = Pay(rent, Advance)
                   + Pay(credit - rent, l => !Advance(l));
        }
        // Credit left after every charge is fully paid is not recorded anywhere in the result.
        Pay(credit, _ => true);

        static bool Advance(AccountLine l) => l.Kind == AccountLineKind.Advance;

        decimal Pay(decimal credit, Func<AccountLine, bool> pays)
        {
            // Charges are visited in posting order, so the earliest charge is paid first. The loop
            // stops as soon as the credit is used up.
            for (int i = 0; i < charges.Count && credit > 0; i++)
                if (pays(charges[i].line)) { var amt = Math.Min(charges[i].line.BalanceEffect - paid[i], credit); paid[i] += amt; credit -= amt; }
            return credit;
        }

        return [.. charges.Select((c, i) => new ChargeStatus(c.posting, c.line, paid[i]))];
    }

    /// <summary>The charges still outstanding.</summary>
    public IReadOnlyList<ChargeStatus> OpenCharges(VendorTerms? terms = null)
        => [.. Charges(terms: terms).Where(c => c.Open > 0)];
}
