namespace JalmeTia.Core.DealerAccounts;

/// <summary>
/// The monthly late-fee batch. What's owed: build it from today's ledger and remember
/// the marker lines left by earlier batches — lines already on the ledger are what
/// makes the batch safe to run twice.
/// </summary>
public static class LateFeeRun
{
    /// <summary>
    /// One <c>LateFee</c> posting per (booth, month) that is unpaid, past its grace, and
    /// not already marked, measured against the day the batch runs. Without a fee
    /// configured there is nothing to post.
    ///
    /// <para><paramref name="termsFor"/> resolves a dealer's terms; the built-in default
    /// is used for a dealer that has no agreement of its own.</para>
    /// </summary>
    public static IReadOnlyList<AccountPosting> Plan(
        IEnumerable<AccountPosting> postings,
        DealerAccountSettings settings,
        PostedBy by,
        Func<Guid> newId,
        Func<string, VendorTerms>? termsFor = null)
    {
        ArgumentNullException.ThrowIfNull(postings);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(by);
        ArgumentNullException.ThrowIfNull(newId);
        if (!settings.LateFees.On || settings.LateFees.Amount <= 0m) return [];

        // The postings are enumerated many times below, so a one-shot sequence is buffered once
        // instead of being read again.
        var posted = postings as IReadOnlyCollection<AccountPosting> ?? [.. postings];
        // Keys already on the ledger seed the skip set; adding each new key as it is planned also
        // stops a duplicate within this same run.
        var taken = posted.Where(p => p.Key is not null).Select(p => p.Key!).ToHashSet(StringComparer.Ordinal);
        var day = by.Day;
        var added = new List<AccountPosting>();

        // Dealer codes are merged case-insensitively and ordered so the postings come out in the
        // same order on every run.
        foreach (var dealerCode in posted.Select(p => p.DealerCode).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.Ordinal))
        {
            var ledger = DealerLedger.For(dealerCode, posted);
            var terms = termsFor?.Invoke(ledger.DealerCode) ?? VendorTerms.Standard;

            // Reversal postings and the postings they reverse are left out, so only rent that
            // still stands can draw a fee.
            foreach (var unit in ledger.Postings
                .Where(p => p.Reverses is null && !ledger.IsReversed(p.Id))
                .SelectMany(p => p.Lines.Where(l => l.Kind == AccountLineKind.RentCharge && l.Amount > 0m && l.BoothId is not null && l.Month is not null)
                    .Select(l => (Posting: p, Line: l)))
                .GroupBy(x => (Booth: x.Line.BoothId!.Value, Month: x.Line.Month!))
                .OrderBy(g => g.Key.Month, StringComparer.Ordinal)
                .ThenBy(g => g.Key.Booth))
            {
                // When several postings bill the same booth and month, grace counts from the
                // earliest one; for example, rent posted on the 1st with 10 grace days is due on
                // the 11th, and a fee is only possible from the 12th.
                var earliest = unit.Min(x => x.Posting.On);
                var due = earliest.AddDays(settings.LateFees.GraceDays);
                var month = BillingMonth.Parse(unit.Key.Month);
                var key = PostingKeys.LateFee(unit.Key.Booth, ledger.DealerCode, month);

                if (earliest < settings.LateFeesFrom) continue;
                if (day <= due) continue;          // not past the grace yet
                if (taken.Contains(key)) continue;  // this month of this booth is done

                // The newest booth code that is not null goes into the text, with "?" when no line
                // carries one.
                var code = unit.Select(x => x.Line.BoothCode).LastOrDefault(c => c is not null) ?? "?";
                var lines = unit.Select(x => x.Line).ToHashSet(ReferenceEqualityComparer.Instance);
                // The balance is measured at the due date, not the run day, so a payment made
                // after grace does not cancel a fee that was already earned.
                var owed = ledger.Charges(creditsUpTo: due, terms)
                    .Where(c => lines.Contains(c.Line))
                    .Sum(c => c.Open);
                if (owed <= 0m) continue;

                added.Add(new AccountPosting(
                    newId(), ledger.DealerCode,
                    day, by, null,
                    [new AccountLine(AccountLineKind.LateFee, settings.LateFees.Amount,
                        string.Create(System.Globalization.CultureInfo.InvariantCulture,
                            $"Late fee: rent {code} {month.Name} unpaid after {due:d MMM}"))
                    {
                        BoothId = unit.Key.Booth,
                        BoothCode = code,
                        Month = unit.Key.Month
                    }])
                {
                    Key = key
                });

                taken.Add(key);
            }
        }

        return added;
    }
}
