namespace JalmeTia.Core.DealerAccounts;

/// Plans one month's rent postings for all booths. A rerun posts only the difference to what
/// was already charged; a booth month whose rent posting was reversed is left alone.
///
/// What is ledgered is the owed amount for the days in the month (<see cref="RentFor.Month"/>).
/// The postings are keyed on (booth, dealer, month).
public static class RentRun
{
    public static IReadOnlyList<AccountPosting> Plan(
        BillingMonth month, BoothList booths, IEnumerable<AccountPosting> postings,
        DealerAccountSettings settings, PostedBy by, Func<Guid> newId,
        Func<string, VendorTerms>? termsFor = null)
    {
        ArgumentNullException.ThrowIfNull(booths);
        ArgumentNullException.ThrowIfNull(postings);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(by);
        ArgumentNullException.ThrowIfNull(newId);
        BoothList list = booths.Normalised();

        // Enumerates the postings once; a one-shot sequence would otherwise be consumed before the
        // generation count below reads it again.
        IReadOnlyCollection<AccountPosting> all = postings as IReadOnlyCollection<AccountPosting>
            ?? [.. postings];
        IReadOnlyList<AccountPosting> live = DealerLedger.Effective(all);
        // Ids of postings that a live reversal points at; a booth month holding one of these is
        // skipped entirely.
        HashSet<Guid> reversed = live.Where(p => p.Reverses.HasValue).Select(p => p.Reverses!.Value).ToHashSet();
        string monthText = month.ToString();

        var wanted = new HashSet<(Guid Booth, string Dealer)>();
        foreach (BoothTenancy tenancy in list.Tenancies.Where(t => t.DaysIn(month) > 0))
            wanted.Add((tenancy.BoothId, tenancy.DealerCode));

        // Booth months already charged are revisited even after the tenancy left the month, so a
        // rerun can post a negative difference back to zero.
        foreach (AccountPosting posting in live.Where(p => p.Key?.StartsWith("rent:", StringComparison.Ordinal) == true))
        {
            foreach (AccountLine line in posting.Lines.Where(l => l.BoothId is not null))
                wanted.Add((line.BoothId!.Value, Sales.Dealer.NormaliseCode(posting.DealerCode)));
        }

        var planned = new List<AccountPosting>();
        foreach ((Guid boothId, string dealer) in wanted
                     .OrderBy(g => list.CodeOf(g.Booth), StringComparer.Ordinal)
                     .ThenBy(g => g.Booth)
                     .ThenBy(g => g.Dealer, StringComparer.Ordinal))
        {
            string prefix = PostingKeys.RentGroup(boothId, dealer, month);
            // Counts distinct keys in all postings, reversed ones included, so the next key's
            // generation never repeats an earlier one.
            int generation = all.Select(p => p.Key).Where(k => k?.StartsWith(prefix, StringComparison.Ordinal) == true)
                .Distinct(StringComparer.Ordinal).Count();

            List<AccountPosting> already = live.Where(p => p.Key?.StartsWith(prefix, StringComparison.Ordinal) == true).ToList();
            if (already.Any(p => reversed.Contains(p.Id))) continue;

            decimal owed = already.SelectMany(p => p.Lines).Where(l => l.Kind == AccountLineKind.RentCharge).Sum(l => l.Amount);
            // The rate of the earliest charge stays fixed for the month, so a later change to the
            // booth's rent does not reprice a rerun.
            decimal? rate = already.OrderBy(p => p.Order).ThenBy(p => p.Id)
                .SelectMany(p => p.Lines).FirstOrDefault(l => l.Kind == AccountLineKind.RentCharge)?.MonthlyRent;
            string code = list.ById(boothId)?.Code
                ?? already.SelectMany(p => p.Lines).Select(l => l.BoothCode).LastOrDefault(c => c is not null) ?? "?";
            // With no earlier charge and no booth on the list the rate is zero, so only a
            // correction of what was owed can be posted.
            decimal monthlyRent = rate ?? (list.ById(boothId)?.MonthlyRent ?? 0m);

            var tenancies = list.Tenancies.Where(t => t.BoothId == boothId && t.DealerCode == dealer).ToList();
            // Terms are read only when a lookup is given; without one no month is free.
            bool free = termsFor is not null
                && termsFor(dealer).SkipFirstMonthRent
                && FirstMonth(list, dealer) == month;

            // Normally the month's proration is the amount. A first month skipped by the
            // dealer's terms is zero; it is not an error.
            decimal amount = free ? 0 : tenancies.Sum(t => RentFor.Month(monthlyRent, t, month, settings.Proration));
            int days = tenancies.Sum(t => t.DaysIn(month));
            decimal difference = amount - owed;
            // An unchanged total posts nothing, which keeps reruns idempotent.
            if (difference == 0) continue;

            // The first posting names a part month, and later generations say what the month was
            // corrected to, e.g. "corrected to 12 of 30 days".
            string note = free
                ? $"Rent {code} {month.Name}: first month free"
                : generation == 0
                    ? $"Rent {code} {month.Name}" + (days < month.Days && days > 0
                        ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $", {days} of {month.Days} days")
                        : "")
                    : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Rent {code} {month.Name} corrected to {days} of {month.Days} days");

            planned.Add(new AccountPosting(newId(), dealer, by.Day, by, null, [
                new AccountLine(AccountLineKind.RentCharge, difference, note) {
                    BoothId = boothId, BoothCode = code, Month = monthText, MonthlyRent = monthlyRent }])
            { Key = PostingKeys.Rent(boothId, dealer, month, generation + 1) });
        }
        return planned;
    }

    /// The month of the dealer's earliest move-in; null if the dealer has no tenancy.
    public static BillingMonth? FirstMonth(BoothList booths, string dealerCode)
    {
        ArgumentNullException.ThrowIfNull(booths);
        string code = Sales.Dealer.NormaliseCode(dealerCode);
        // Matches codes through the dealer comparer, so a dealer with booths under codes spelled
        // differently still finds its earliest move-in.
        DateOnly? first = booths.Tenancies.Where(t => Sales.Dealer.CodeComparer.Equals(t.DealerCode, code))
            .Select(t => (DateOnly?)t.MoveIn).Min();
        return first is { } d ? BillingMonth.Of(d) : null;
    }

    /// Whether a month's rent is due yet: it ran out, or the rent day has come.
    public static bool IsDue(BillingMonth month, DateOnly today, DealerAccountSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A past month is always due; the current month becomes due on the rent day, and a future
        // month never is.
        return month < BillingMonth.Of(today) || (month.Contains(today) && today >= month.Day(settings.RentDay));
    }
}
