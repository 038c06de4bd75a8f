using JalmeTia.Core.Reporting;

namespace JalmeTia.Core.DealerAccounts;

/// <summary>One dealer's ledger between two dates: what was owed at the start, every movement
/// inside the span, what was owed at the end. Computed from the ledger on demand, never
/// stored.</summary>
public sealed record DealerStatement(
    string DealerCode,
    string DealerName,
    DateOnly From,
    DateOnly To,
    IReadOnlyList<string> Booths,
    decimal Opening,
    IReadOnlyList<LedgerRow> Rows,
    decimal Closing,
    decimal DepositHeld)
{
    /// <summary>What was added to the balance between the dates, grouped: the lines the account
    /// statement prints under "Charges".</summary>
    public decimal Charges => Sum(AccountLineKind.RentCharge, AccountLineKind.LateFee,
        AccountLineKind.CardFeeCharge, AccountLineKind.Charge, AccountLineKind.DepositHeld);

    /// <summary>Goods the dealer took on account during the span, kept distinct from
    /// <see cref="Charges"/>.</summary>
    public decimal Advances => Sum(AccountLineKind.Advance);

    /// <summary>Reductions of the balance that are not money the dealer handed over.</summary>
    public decimal Credits => -Sum(AccountLineKind.Credit, AccountLineKind.DepositApplied);

    /// <summary>Money the dealer handed over during the span.</summary>
    public decimal Payments => -Sum(AccountLineKind.Payment);

    /// <summary>Amounts settlement withheld, with the sign turned so a deduction reads
    /// positive.</summary>
    public decimal Deductions => -Sum(AccountLineKind.SettlementDeduction);

    /// <summary>Money the shop paid the dealer by cheque: the amounts of the settlement payout
    /// lines.</summary>
    public decimal Checks => Rows.Where(r => r.Line.Kind == AccountLineKind.SettlementPayout)
        .Sum(r => r.Line.Amount);

    /// <summary>The settlement facts of every settled posting between the dates, each posting
    /// once.</summary>
    public IReadOnlyList<SettlementFacts> Sales =>
        [.. Rows.Select(r => r.Posting).Distinct().Select(p => p.Settlement).OfType<SettlementFacts>()];

    /// <summary>What the dealer had on sale through <see cref="To"/>.</summary>
    public IReadOnlyList<VendorItem> Items { get; init; } = [];

    /// <summary>The span those items were read over, for the block's heading.</summary>
    public ReportPeriod ItemsPeriod { get; init; }

    /// <summary>True when the opening balance and the grouped movements add up to the closing
    /// balance.</summary>
    public bool Reconciles =>
        Opening + Charges + Advances - Credits - Payments - Deductions == Closing;

    /// <summary>
    /// Sums each row's balance effect, not its amount, so credits, payments and deductions come out
    /// negative here and the properties above flip their sign. Cheques are read from amounts
    /// instead and stay outside the reconciliation.
    /// </summary>
    private decimal Sum(params AccountLineKind[] kinds) => Rows.Where(r => kinds.Contains(r.Line.Kind))
        .Sum(r => r.Line.BalanceEffect);

    /// <summary>The dealer's account between two dates, booths as of the end one. A <paramref name="from"/> after
    /// <paramref name="to"/> is taken as a one-day statement on <paramref name="to"/> rather than
    /// an exception.</summary>
    public static DealerStatement For(DealerLedger ledger, string dealerName, DateOnly from, DateOnly to, BoothList booths)
    {
        // Booths are checked too, since the booth list is read even for a span with no rows.
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(booths);
        if (to < from) from = to; // one-day statement on the end date

        // Rows are already in posting order with the balance the dealer owed after each one.
        var rows = ledger.Rows.Where(r => r.Posting.On >= from && r.Posting.On <= to).ToList();

        // Booths as of the end date describe what the balance refers to.
        var names = booths.Of(ledger.DealerCode, to).Select(b => $"{b.Code} {Money.Format(b.MonthlyRent)}").ToList();

        // The deposit held through the end date; not itself a row of the statement.
        var held = ledger.Postings.Where(p => p.On <= to).Sum(p => p.DepositEffect);

        // Opening is the balance at the end of the day before the start, so a posting dated on the
        // start day is counted once, among the rows. For example, a start of 1 March reads the
        // balance at 28 February, and a charge posted on 1 March then appears in the rows rather
        // than in the opening.
        return new DealerStatement(ledger.DealerCode, dealerName, from, to, names,
            ledger.BalanceAt(from.AddDays(-1)), rows, ledger.BalanceAt(to), held);
    }

    /// <summary>One settled month's account: from the day after the latest earlier month's
    /// settlement (or the first posting, or the month's first day) through the settlement's
    /// posting date, or, without a settlement posting, the latest posting of the month's
    /// settlement group.</summary>
    public static DealerStatement ForSettlement(DealerLedger ledger, DealerSettlement? settlement, BillingMonth month, BoothList booths)
    {
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(settlement);

        // The span ends at the settlement's posting, or at the newest posting of its group,
        // or at the month's last day when the group has none.
        string group = PostingKeys.SettlementGroup(ledger.DealerCode, month);
        // DefaultIfEmpty keeps Max from throwing when no posting carries the group's key, and
        // yields the month's last day instead.
        DateOnly on = settlement.Posting?.On ?? ledger.Postings
            .Where(p => p.Key?.StartsWith(group, StringComparison.Ordinal) == true)
            .Select(p => p.On).DefaultIfEmpty(month.Last).Max();

        // The span starts the day after the latest settlement of an earlier month; without one,
        // at the first posting if that precedes the month, else at the month's first day.
        DateOnly? before = ledger.Postings.Where(p =>
            p.Settlement is { } s && p.On <= on
            && !(p.Key?.StartsWith(group, StringComparison.Ordinal) ?? false)
            && BillingMonth.TryParse(s.Month, out var settled) && settled < month)
            .Max(p => (DateOnly?)p.On);
        // Min over nullable dates gives null for a ledger with no postings rather than throwing.
        // The start then falls back to the month's first day.
        DateOnly? firstEver = ledger.Postings.Select(p => (DateOnly?)p.On).Min();
        // An earlier settlement wins. The earliest posting is used only when it falls before the
        // month, so a ledger whose history starts mid-month still starts at the month's first day.
        DateOnly from = before is not { } d ? firstEver is { } f && f < month.First ? f : month.First
            : d.AddDays(1);

        // The name comes from the settlement, not the ledger. When the computed start falls after
        // the end, the statement becomes one day on the end date.
        return For(ledger, settlement.DealerName, from, on, booths);
    }
}
