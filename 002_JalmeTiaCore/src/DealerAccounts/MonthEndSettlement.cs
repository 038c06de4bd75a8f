namespace JalmeTia.Core.DealerAccounts;

/// <summary>
/// Month-end settlement for every dealer in the mall at once: one row per
/// dealer in code order, ending with the checks owed.
///
/// Each dealer's posting carries up to two lines: what is taken from the
/// month's sales against the account (settlement deduction) and the check
/// paid out for the rest (settlement payout).
///
/// A month can be settled more than once; each run settles only what the
/// earlier rounds did not. A run with nothing new to settle posts nothing
/// for that dealer.
/// </summary>
public sealed record MonthEndSettlement(
    BillingMonth Month, DateOnly On, IReadOnlyList<DealerSettlement> Dealers)
{
    /// <summary>Total checks for the month across the mall.</summary>
    public decimal TotalChecks => this.Dealers.Sum(d => d.Check);

    /// <summary>How many dealers are to be paid this month.</summary>
    public int CheckCount => this.Dealers.Count(d => d.Check > 0);

    /// <summary>Total net sales for the month.</summary>
    public decimal TotalNetSales => this.Dealers.Sum(d => d.Sales.NetDue);

    /// <summary>Total commission deducted from the month.</summary>
    public decimal TotalDeductions => this.Dealers.Sum(d => d.Deduction);

    /// <summary>Total still owed on the dealers' accounts after the run.</summary>
    public decimal TotalOwed => this.Dealers.Sum(d => d.Owed);


    /// <summary>Total card charges raised for the month.</summary>
    public decimal TotalCardFees => this.Dealers.Sum(d => d.CardFee);

    /// <summary>The postings to commit, in dealer order.</summary>
    public IReadOnlyList<AccountPosting> Postings
    {
        get
        {
            List<AccountPosting> postings = new();
            postings.AddRange(this.Dealers.Where(d => d.Posting != null).Select(d => d.Posting!));
            return new EquatableList<AccountPosting>(postings);
        }
    }

    /// <summary>True when the month is already settled; nothing to post.</summary>
    public bool NothingToPost => this.Postings.Count == 0;

    /// <summary>
    /// Why the settlement cannot be posted, or null if it can: the month
    /// has not ended yet, or there is nothing to post.
    /// </summary>
    public string? Problem
    {
        get
        {
            // A run dated on or before the month's last day is refused. This is checked before the
            // nothing-to-post case.
            if (this.On <= this.Month.Last)
            {
                return $"{this.Month.Name} has not ended yet. Settle it from {this.Month.Last.AddDays(1):d MMM yyyy}.";
            }

            return this.NothingToPost
                ? $"{this.Month.Name} is settled for every vendor, and nothing new has arrived since."
                : null;
        }
    }

    /// <summary>
    /// Works out the month's settlement for every dealer with audited
    /// sales, a booth during the month, or an open account balance.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// An argument other than <paramref name="termsFor"/> is null.
    /// </exception>
    public static MonthEndSettlement For(
        BillingMonth month,
        JalmeTia.Core.Reporting.VendorAudit audit,
        IEnumerable<JalmeTia.Core.Sales.Dealer> dealers,
        BoothList booths,
        IEnumerable<AccountPosting> postings,
        DealerAccountSettings settings,
        PostedBy by,
        Func<Guid> newId,
        Func<string, VendorTerms>? termsFor = null)
    {
        ArgumentNullException.ThrowIfNull(audit);
        ArgumentNullException.ThrowIfNull(dealers);
        ArgumentNullException.ThrowIfNull(booths);
        ArgumentNullException.ThrowIfNull(postings);

        ArgumentNullException.ThrowIfNull(settings);

        ArgumentNullException.ThrowIfNull(by);
        ArgumentNullException.ThrowIfNull(newId);

        IReadOnlyCollection<AccountPosting> posted = postings as IReadOnlyCollection<AccountPosting> ?? new EquatableList<AccountPosting>(postings.ToList());

        // Each of these dictionaries throws if two entries share a code under the dealer code
        // comparer.
        var onFile = dealers.ToDictionary(d => d.Code, JalmeTia.Core.Sales.Dealer.CodeComparer);
        var commission = audit.Rows.ToDictionary(r => r.DealerCode, JalmeTia.Core.Sales.Dealer.CodeComparer);
        DateOnly stamp = by.Day;

        // Every dealer to settle this month: audited sales, booths held
        // during the month, and any open account balance.
        SortedSet<string> codes = new(StringComparer.Ordinal);
        foreach (JalmeTia.Core.Reporting.VendorAuditRow row in audit.Rows)
        {
            codes.Add(JalmeTia.Core.Sales.Dealer.NormaliseCode(row.DealerCode));
        }
        foreach (BoothTenancy tenancy in booths.Tenancies.Where(t => t.DaysIn(month) > 0))
        {
            codes.Add(JalmeTia.Core.Sales.Dealer.NormaliseCode(tenancy.DealerCode));
        }
        // Codes are normalised before the distinct check, so postings under differently written
        // codes count as one dealer.
        foreach (string code in posted.Select(p => JalmeTia.Core.Sales.Dealer.NormaliseCode(p.DealerCode))
                                     .Distinct(StringComparer.Ordinal))
        {
            // A dealer with no sales and no booth this month is still settled while its balance on
            // the stamp day is non-zero, positive or negative.
            if (DealerLedger.For(code, posted).BalanceAt(stamp) != 0)
            {
                codes.Add(code);
            }
        }

        List<DealerSettlement> settlements = new();
        foreach (string code in codes)
        {
            DealerLedger ledger = DealerLedger.For(code, posted);

            // This month's settlement postings. A month can carry more
            // than one round when it is run again after more sales arrive.
            string group = PostingKeys.SettlementGroup(code, month);
            // The round count comes from distinct keys across every posting under the month's
            // group. The new key uses this count plus one, so each round gets a fresh key.
            int rounds = posted.Where(p => p.Key?.StartsWith(group, StringComparison.Ordinal) ?? false).Select(p => p.Key).Distinct(StringComparer.Ordinal).Count();

            List<AccountPosting> settled = ledger.Postings.Where(p => p.Key?.StartsWith(group, StringComparison.Ordinal) == true).ToList();

            JalmeTia.Core.Reporting.VendorAuditRow audited = commission.GetValueOrDefault(code);

            // What earlier rounds already settled; this round takes only
            // the rest.
            List<SettlementFacts> history = settled.Select(p => p.Settlement).OfType<SettlementFacts>().ToList();

            // The first rate recorded by an earlier round wins over the audit's current rate. That
            // keeps every round of a month on one rate, even if the audit row changes in between.
            decimal? earlierRate = history.Select(f => f.CommissionPercent).FirstOrDefault(r => r.HasValue);
            decimal rate = earlierRate
                            ?? audited?.CommissionPercent
                            ?? audit.CommissionRule.RateFor(onFile.GetValueOrDefault(code));
            decimal gross = audited?.GrossSales ?? 0;
            // With an earlier rate, commission is recomputed on the full gross at that rate rather
            // than taken from the audit. The history is then subtracted, so this round carries
            // only the difference.
            decimal deducted = earlierRate.HasValue ? Money.Percent(gross, earlierRate.Value) : (audited?.Commission ?? 0);

            // A later round keeps the rate the earlier rounds were settled
            // at, so the month's rounds add up at one rate.
            SettlementFacts sales = new SettlementFacts(
                Month: month.ToString(),
                GrossSales: gross - history.Sum(f => f.GrossSales),
                Commission: deducted - history.Sum(f => f.Commission),
                NetDue: gross - deducted - history.Sum(f => f.NetDue),
                CardSales: 0m,
                ItemsSold: (audited?.ItemsSold ?? 0) - history.Sum(f => f.ItemsSold))
            { CommissionPercent = rate };

            VendorTerms terms = termsFor?.Invoke(code) ?? settings.VendorOptions.For(onFile.GetValueOrDefault(code));
            decimal open = ledger.BalanceAt(stamp);
            // Only arrears can be taken from sales when the terms do not deduct rent: the offset
            // is capped at the advances still open on the stamp day. A zero or negative balance
            // passes straight through, so a credit becomes a negative offset. For example, open
            // 300 with 120 in advances gives an offset of 120.
            decimal offset = terms.DeductRent || open <= 0 ? open : Math.Min(open, Advances.OpenOn(ledger, stamp, terms));

            bool noSales = sales.NetDue == 0 && sales.GrossSales == 0;

            // A round with nothing new to settle posts nothing.
            bool settledAlready = rounds > 0 && noSales;
            // A held payout takes the whole net due, so the check comes to zero. Otherwise the
            // deduction is the smaller of net due and offset. A negative offset gives a negative
            // deduction, which adds the credit to the check.
            decimal deduction = settledAlready ? 0m : terms.HoldPayout ? sales.NetDue : Math.Min(sales.NetDue, offset);
            // Net due 500 with a deduction of 120 gives a check of 380. A credit of -50 gives a
            // check of 550.
            decimal check = sales.NetDue - deduction;
            if (terms.HoldPayout)
            {
                sales = sales with { Held = true };
            }
            string? name = onFile.GetValueOrDefault(code)?.Name
                                             ?? audited?.DealerName ?? "(not on file)";

            AccountPosting? posting = null;
            if (!settledAlready)
            {
                List<AccountLine> lines = new();
                // A zero deduction adds no line. A posting can therefore end up with no lines at
                // all when both deduction and check are zero.
                if (deduction != 0)
                {
                    lines.Add(new AccountLine(
                        AccountLineKind.SettlementDeduction, deduction,
                        terms.HoldPayout
                            ? $"{month.Name} sales held on the account (no check)"
                            : deduction > 0 ? $"Taken from {month.Name} sales" : $"Credit paid out with the {month.Name} check")
                    { Month = month.ToString() });
                }
                if (check > 0)
                {
                    lines.Add(new AccountLine(AccountLineKind.SettlementPayout, check, $"Check for {month.Name} sales") { Month = month.ToString() });
                }
                // The posting is stamped with the poster's day, not the month's last day. The
                // Problem check compares that same day against the month end.
                posting = new AccountPosting(newId(), code, stamp, by, null, lines)
                {
                    Key = PostingKeys.Settlement(code, month, rounds + 1),
                    Settlement = sales,

                    // Sorts after everything else posted that day.
                    Order = new EntryOrder(long.MaxValue, 0, 0)
                };
            }

            settlements.Add(new DealerSettlement(
                DealerCode: code,
                DealerName: name,
                Sales: sales,
                Part: rounds + 1,

                // The settlement itself raises no card charges.
                CardFee: 0m,
                BalanceBefore: open,
                Deduction: deduction,
                Check: check,
                BalanceAfter: open - deduction,
                Posting: posting,
                AlreadySettled: settledAlready));
        }

        return new MonthEndSettlement(month, stamp, settlements);
    }

    /// <summary>
    /// The month's own postings, as already recorded - what a page shows
    /// after the run. Dealer names come from the dealers on file; codes
    /// no longer on file show as not on file.
    /// </summary>
    public static MonthEndSettlement Posted(
        BillingMonth month, IEnumerable<AccountPosting> postings, IEnumerable<JalmeTia.Core.Sales.Dealer> dealers)
    {
        ArgumentNullException.ThrowIfNull(postings);
        ArgumentNullException.ThrowIfNull(dealers);

        IReadOnlyCollection<AccountPosting> all = postings as IReadOnlyCollection<AccountPosting> ?? new EquatableList<AccountPosting>(postings.ToList());

        var onFile = dealers.ToDictionary(d => d.Code, d => d.Name, JalmeTia.Core.Sales.Dealer.CodeComparer);

        List<DealerSettlement> rows = new();
        // With no settlement postings, the date stays on the day after the month ends. Otherwise
        // it takes the date of the last posting visited.
        DateOnly on = month.Last.AddDays(1);

        foreach (string code in all.Select(p => JalmeTia.Core.Sales.Dealer.NormaliseCode(p.DealerCode))
                                         .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
        {
            DealerLedger ledger = DealerLedger.For(code, all);
            string group = PostingKeys.SettlementGroup(code, month);
            foreach (AccountPosting posting in ledger.Postings.Where(p => p.Key?.StartsWith(group, StringComparison.Ordinal) == true && p.Settlement != null))
            {
                // The row is matched by reference to the posting instance. If the ledger has no
                // row for it, the balance falls back to the last row strictly before it by day and
                // then by order, or to zero.
                LedgerRow? row = ledger.Rows.LastOrDefault(r => (object)r.Posting == (object)posting);
                decimal owed = (row != null ? row.Balance
                                            : ledger.Rows.Where(r => r.Posting.On < posting.On || (r.Posting.On == posting.On && r.Posting.Order.CompareTo(posting.Order) < 0))
                                                        .Select(r => (decimal?)r.Balance).LastOrDefault()) ?? 0m;

                decimal deduction = posting.Lines.Where(l => l.Kind == AccountLineKind.SettlementDeduction).Sum(l => l.Amount);
                AccountLine? payout = posting.Lines.FirstOrDefault(l => l.Kind == AccountLineKind.SettlementPayout);
                decimal check = payout?.Amount ?? 0m;
                // The balance shown is after the deduction. Adding the deduction back gives the
                // arrears as they stood before the posting.
                decimal arrears = owed + deduction;

                // The round is read from the key text after the group prefix. Digits only are
                // accepted; anything else falls back to round 1.
                int round = int.TryParse(posting.Key![group.Length..], System.Globalization.NumberStyles.None,
                                         System.Globalization.CultureInfo.InvariantCulture, out int n) ? n : 1;

                rows.Add(new DealerSettlement(
                    DealerCode: code,
                    DealerName: onFile.GetValueOrDefault(code) ?? "(not on file)",
                    Sales: posting.Settlement!,
                    Part: round,

                    // Any card charges the posting carries.
                    CardFee: posting.Lines.Where(l => l.Kind == AccountLineKind.CardFeeCharge).Sum(l => l.Amount),
                    BalanceBefore: arrears,
                    Deduction: deduction,
                    Check: check,
                    BalanceAfter: owed,
                    Posting: posting,
                    AlreadySettled: false)
                {
                    CheckNumber = payout?.CheckNumber
                });
                on = posting.On;
            }
        }

        return new MonthEndSettlement(month, on, rows);
    }

    /// <summary>
    /// The same run with the checks numbered from <paramref name="first"/>
    /// up the dealers in code order. With no first number the checks are
    /// left unnumbered.
    /// </summary>
    public MonthEndSettlement WithCheckNumbers(string? first)
    {
        long? next = null;
        int width = 0;
        if (!string.IsNullOrWhiteSpace(first))
        {
            string text = first.Trim();
            // At most 12 digits keeps the value well inside a long.
            if (!text.All(char.IsAsciiDigit) || text.Length > 12)
            {
                throw new ArgumentException("A check number is digits only.", nameof(first));
            }
            next = long.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
            // The width keeps leading zeros. Starting at "000123" gives 000123, 000124 and so on.
            // A number that outgrows the width simply gets longer.
            width = text.Length;
        }

        List<DealerSettlement> numbered = new();
        foreach (DealerSettlement row in this.Dealers)
        {
            // Rows with no check, or with nothing to post, get no number and do not use one up. So
            // numbers run without gaps over the paid rows only.
            if (row.Check <= 0 || row.Posting == null)
            {
                numbered.Add(row with { CheckNumber = null });
                continue;
            }

            string? number = next?.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(width, '0');
            // With no first number, every paid row gets a null number.
            next = next == null ? null : next.Value + 1;

            // The posting has not been committed yet, so the number goes
            // on a copy of it before the write.
            var posting = row.Posting with { Lines = new EquatableList<AccountLine>(new List<AccountLine>(row.Posting.Lines.Select(l => l.Kind == AccountLineKind.SettlementPayout ? l with { CheckNumber = number } : l))) };
            numbered.Add(row with { CheckNumber = number, Posting = posting });
        }


        return this with { Dealers = numbered };
    }
}
