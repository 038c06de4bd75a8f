using JalmeTia.Core.Sales;

namespace JalmeTia.Core.DealerAccounts;

/// <summary>
/// One line of a dealer's rent report. Reads like a statement line — bill, voucher, the month the
/// voucher settled, the month-end adjustment, the shortfall carried forward — rather than ledger
/// debits and credits, which are the storage shape and not what an admin reads.
/// </summary>
/// <param name="On">The date the line was posted.</param>
/// <param name="Description">Who said so — <see cref="AccountLine.Description"/>: a bill, a
/// "void A-…", a "waived …", a month-end shortfall carried forward, a forfeit.</param>
/// <param name="Amount">The effect on what the dealer owes: positive adds, negative settles.</param>
public sealed record RentReportLine(DateOnly On, string Description, decimal Amount);

/// <summary>
/// One dealer's situation at month end: what the books said, what came after, what it amounts to.
/// </summary>
/// <param name="AtMonthEnd">What the report's month-end figure reads: the ledger balance at the
/// end of the month, plus any final adjustment this month granted. Positive means they owed that at
/// month end and had not yet settled it; zero or negative means they had paid up.</param>
/// <param name="Since">What has happened since the month-end figure was taken, each line with its
/// signed effect on <see cref="Now"/>.</param>
public sealed record RentReportRow(
    string DealerCode,
    string DealerName,
    decimal AtMonthEnd,
    IReadOnlyList<RentReportLine> Since)
{
    /// <summary>
    /// What the dealer owes today by the ledger — the month-end figure with every posting since
    /// applied. Computed, so it always agrees with the postings.
    /// </summary>
    public decimal Now => AtMonthEnd + Since.Sum(l => l.Amount);

    /// <summary>Owed at month end, and has paid up since.</summary>
    public bool PaidUpSince => AtMonthEnd > 0 && Now <= 0;

    /// <summary>Still owing, whatever the month end said.</summary>
    public bool StillOwes => Now > 0;
}

/// <summary>
/// What was due at a month end, and what happened to it since — everything under one month,
/// dealer by dealer.
///
/// This is read out of the ledger, not stored, so a month's report agrees with the ledger by
/// construction. <see cref="Posted"/> says whether this month's final adjustment is yet part of it.
/// </summary>
/// <param name="Posted">Whether this month's final adjustment is in the ledger.</param>
public sealed record RentReport(
    BillingMonth Month,
    DateOnly AsOf,
    bool Posted,
    IReadOnlyList<RentReportRow> Rows)
{
    /// <summary>The report's rows.</summary>
    public IReadOnlyList<RentReportRow> Store => Rows;

    /// <summary>Dealers who owed at month end and have paid up since.</summary>
    public IReadOnlyList<RentReportRow> PaidUp => [.. Rows.Where(r => r.PaidUpSince)];

    /// <summary>One dealer's row, by code; <see langword="null"/> when they had no activity at all this month.</summary>
    public RentReportRow? For(string dealerCode) =>
        Rows.FirstOrDefault(r => Dealer.CodeComparer.Equals(r.DealerCode, Dealer.NormaliseCode(dealerCode)));

    /// <summary>What is still outstanding across the property as it stands now.</summary>
    public decimal TotalStillOwed => Rows.Where(r => r.StillOwes).Sum(r => r.Now);

    /// <summary>Builds a month's report from the ledger as it stands — a pure read, nothing posted.</summary>
    /// <param name="month">The month the books close against.</param>
    /// <param name="all">The mall's full posting history — every dealer's, oldest first. The report cuts each
    /// one down to what is inside the month's ledger; seeing the rest is what lets "what happened since the books
    /// closed" name a settlement <em>of this month</em> posted early, during the next one.</param>
    /// <param name="preview">
    /// The settlement planned for a month never run, reported rather than booked.
    /// <see langword="null"/> for a posted month, and for the current, unclosed one.
    /// </param>
    /// <param name="dealers">The dealers the report speaks to — their codes and names.</param>
    /// <param name="asOf">The date the report figures activity up to — normally
    /// <see cref="BillingMonth.Last"/> of a posted month, or <c>DateOnly.FromDateTime(DateTime.Today)</c>
    /// for the current month.</param>
    /// <param name="plannedRent">Rent postings the report treats as already in <paramref name="all"/>.</param>
    public static RentReport For(
        BillingMonth month,
        IEnumerable<AccountPosting> all,
        MonthEndSettlement? preview,
        IEnumerable<Dealer> dealers,
        DateOnly asOf,
        IEnumerable<AccountPosting>? plannedRent = null)
    {
        ArgumentNullException.ThrowIfNull(all);
        ArgumentNullException.ThrowIfNull(dealers);
        // Planned rent is handled exactly like booked postings from here on, in both the cut and
        // the sums.
        var everything = all.Concat(plannedRent ?? []).ToList();

        // Dealer names by code, from the dealers handed in.
        var names = dealers
            .GroupBy(d => d.Code, Dealer.CodeComparer)
            .ToDictionary(g => g.Key, g => g.First().Name, Dealer.CodeComparer);

        // Codes come from the postings and from the preview, normalised once. Ordinal order keeps
        // the row order the same from run to run.
        var dealerCodes = everything
            .Select(p => p.DealerCode)
            .Concat(preview?.Dealers.Select(d => d.DealerCode) ?? [])
            .Select(Dealer.NormaliseCode)
            .Distinct(Dealer.CodeComparer)
            .Order(StringComparer.Ordinal);

        var rows = new List<RentReportRow>();
        var printingUnposted = false;
        foreach (var code in dealerCodes)
        {
            // History is cut at asOf before the settlement is looked for, so a settlement posted
            // after asOf is not found and the month falls back on a preview or on dates.
            var history = DealerLedger.For(code, everything).Postings.Where(p => p.On <= asOf).ToList();

            // The month this report is about, read back out of its own settlement posting, wherever it
            // sits in the history.
            var settlement = history.FindLastIndex(p => IsSettlementOf(p, month));

            // A dealer named in the preview has a row even when the planned figure and everything
            // since net to zero.
            var hadSettlement = settlement >= 0 ||
                                preview?.Dealers.Any(d => Dealer.CodeComparer.Equals(d.DealerCode, code)) == true;
            // Set only when the settlement is a preview rather than a booked posting; it feeds
            // Posted.
            var earlyToPosting = false;
            if (settlement < 0)
            {
                var planned = preview?.Dealers.LastOrDefault(d => Dealer.CodeComparer.Equals(d.DealerCode, code))
                    ?.Posting;
                if (planned is not null)
                {
                    // Insert the dated record of settlement here, where month-end would have admitted it.
                    earlyToPosting = true;
                    // Slot the planned posting after the last posting dated on or before it, ahead
                    // of any later postings. If every posting is later, FindLastIndex gives -1, so
                    // it goes in at index 0 and the settlement index becomes 0. For postings dated
                    // 28th, 30th and 2nd with a plan dated 31st, it lands at index 2, between the
                    // 30th and the 2nd.
                    settlement = history.FindLastIndex(p => p.On <= planned.On);
                    history.Insert(settlement + 1, planned);
                    settlement++;
                }
            }

            if (settlement < 0)
            {
                // With no settlement and no preview, the month-end figure stops at the last
                // posting dated inside the month. With none, the index stays -1, so everything
                // counted reads as "since".
                settlement = history.FindLastIndex(p => p.On <= month.Last);
            }

            var counted = Counted(history, month);

            // What the books said at the time: the running balance up to and including the settlement,
            // in the order the postings were booked.
            var atMonthEnd = history
                .Take(settlement + 1)
                .Where(counted.Contains)
                .Sum(p => p.BalanceEffect);

            // Everything after that rolls the figure forward a step at a time, each movement on its own
            // date and its own lines: a day's payment clearing a bill (negative), a return taken back
            // (positive), a bill booked in a dealer's absence, a late refund.
            var since = history
                .Skip(settlement + 1)
                .Where(counted.Contains)
                .SelectMany(p => p.Lines
                    .Where(l => l.BalanceEffect != 0)
                    .Select(l => new RentReportLine(p.On, l.Description, l.BalanceEffect)))
                .ToList();

            // A dealer with no settlement, nothing owed at month end and nothing since gets no
            // row, so For returns null for them.
            if (!hadSettlement && atMonthEnd == 0 && since.Count == 0)
            {
                // A dealer the month left nothing against — nothing owed, nothing put down, nothing
                // since: no line in a month's report.
                continue;
            }

            // A code with no matching dealer shows its code as its name. Where dealers repeat a
            // code, the first one's name is used.
            rows.Add(new RentReportRow(code, names.GetValueOrDefault(code, code), atMonthEnd, since));
            printingUnposted |= earlyToPosting;
        }

        // One previewed dealer is enough to mark the whole report as not posted.
        return new RentReport(month, asOf, Posted: !printingUnposted, rows);
    }

    /// <summary>
    /// Whether a posting settles the given month, reading the run's own identity out of its
    /// <see cref="SettlementFacts"/>.
    /// </summary>
    private static bool IsSettlementOf(AccountPosting posting, BillingMonth month) =>
        posting.Settlement is { } facts
        && BillingMonth.TryParse(facts.Month, out var settled)
        && settled == month;

    /// <summary>
    /// The postings that count toward the month: those that belong to it, plus any reversal of one of
    /// them, whatever the reversal's own date.
    /// </summary>
    private static HashSet<AccountPosting> Counted(IReadOnlyList<AccountPosting> ledger, BillingMonth month)
    {
        // Only postings that are not themselves reversals are matched by month. A reversal comes
        // in only through the posting it reverses.
        var counted = new HashSet<AccountPosting>(ledger.Where(p => p.Reverses is null && Counts(p, month)));
        var ids = counted.Select(p => p.Id).ToHashSet();
        // A reversal counts whatever month it carries, so undoing a counted posting always shows
        // up against this month.
        foreach (var reversal in ledger.Where(p => p.Reverses is { } id && ids.Contains(id)))
        {
            counted.Add(reversal);
        }

        return counted;
    }

    /// <summary>
    /// Whether a posting belongs to the month's ledger: on or before the month, going by the
    /// settlement's recorded month or the billing month its lines name — falling back on their dates
    /// for the old history that carries neither, against which the month ended on its last day.
    /// </summary>
    private static bool Counts(AccountPosting posting, BillingMonth month)
    {
        // The settlement's own month wins over the lines' month. Among the lines, the first one
        // that names a month decides.
        var stamped = posting.Settlement?.Month
                      ?? posting.Lines.Select(l => l.Month).FirstOrDefault(m => m is not null);
        // An unparseable or missing stamp falls back on dates. A posting with a negative effect
        // counts at any date, so a credit taken after the month still reaches the report.
        return BillingMonth.TryParse(stamped, out var due)
            ? due <= month
            // A credit outlasts the month too, so it counts whatever its date.
            : posting.On <= month.Last || posting.BalanceEffect < 0;
    }
}
