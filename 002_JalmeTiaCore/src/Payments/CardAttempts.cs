namespace JalmeTia.Core.Payments;
using System.Globalization;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Sync;

/// <summary>
/// The read side of the card attempt log: which attempts are still open, which are held at
/// another register, and which sales have card money out at more than one register.
/// </summary>
/// <remarks>
/// This is the one set of rules both the sale screen and the recovery screen read the log by.
/// </remarks>
public static class CardAttempts
{
    /// <summary>
    /// The attempts that still count: none that has been settled, each one once, oldest first.
    /// </summary>
    /// <remarks>
    /// An attempt whose id has a settled record anywhere in the log is not open. The same attempt
    /// heard twice is one attempt, not two.
    /// </remarks>
    public static IReadOnlyList<CardAttempt> Open(IEnumerable<CardAttempt> records)
    {
        ArgumentNullException.ThrowIfNull(records);
        // The log is read more than once below, so a one-pass sequence is copied into a collection
        // first.
        var all = records as IReadOnlyCollection<CardAttempt> ?? [.. records];

        // Any settled record closes its id, even when an unsettled record for the same id comes
        // later in the log.
        var settled = all.Where(a => a.Settled != null).Select(a => a.Id).ToHashSet();

        // Where one id was heard twice, DistinctBy keeps the first record in log order, and the
        // sort by time comes after that.
        return [
            ..all
                .Where(a => a.Settled == null)
                .Where(a => !settled.Contains(a.Id))
                .DistinctBy(a => a.Id)
                .OrderBy(a => a.At),
        ];
    }

    /// <summary>
    /// Who may still be handed this sale's money back from another register, and therefore must
    /// be answered before it is.
    /// </summary>
    public static IReadOnlyList<CardAttempt> HeldElsewhere(IEnumerable<CardAttempt> records, InvoiceNumber sale, int register)
        => [.. Open(records).Where(a => a.Sale == sale && a.Register != register)];

    /// <summary>
    /// Whether a return of the attempt's sale, rung up at the same register no earlier than the
    /// attempt, already refunded the same amount to the same card.
    /// </summary>
    public static bool AlreadyRecorded(CardAttempt attempt, IEnumerable<CompletedSale> returnsOfItsSale)
    {
        ArgumentNullException.ThrowIfNull(attempt);
        ArgumentNullException.ThrowIfNull(returnsOfItsSale);
        // The card is matched by ordinal comparison, so a reference differing only in case does
        // not count as the same card.
        return returnsOfItsSale.Any(r => r.ReturnOf is { } sale && sale == attempt.Sale
            && r.Number.Register == attempt.Register && r.CompletedAt >= attempt.At
            && r.Tenders.Any(t => t.Kind == TenderKind.Card && string.Equals(t.RefundOf, attempt.Card, StringComparison.Ordinal)
                && t.Card?.Amount == attempt.Amount));
    }

    /// <summary>
    /// What may <i>not</i> be done here because the money may be somewhere else, said in the words
    /// every till reads.
    /// </summary>
    public static string? Refusal(IReadOnlyList<CardAttempt> elsewhere)
    {
        ArgumentNullException.ThrowIfNull(elsewhere);
        if (elsewhere.Count == 0) return null;
        // The label and invoice in the message come from the first attempt only; each attempt's
        // own words go in the list.
        var first = elsewhere[0];

        // The registers concerned, each once and in order, joined by "and".
        var where = string.Join(" and ", elsewhere.Select(a => a.Register).Distinct().Order()
            .Select(r => "Register " + r.ToString(CultureInfo.InvariantCulture)));

        var lists = string.Join("; ", elsewhere.Select(a => a.Said));
        return $"{first.Label} was sent money back on {where} ({lists}) and the card terminal " +
            $"there did not answer: it may have gone back already. Nothing goes back from invoice {first.Sale} here until it is settled on {where} " +
            $"(the same screen there asks its terminal). If {where} cannot be used, Alt-V here once its card terminal shows it did not " +
            "go through.";
    }

    /// <summary>
    /// Sales whose open card attempts were made at more than one register, or that were returned
    /// at a register other than one that made an attempt for them.
    /// </summary>
    public static IReadOnlyList<AttemptsApart> Apart(IEnumerable<CardAttempt> records, Func<InvoiceNumber, IEnumerable<CompletedSale>> returnsOf)
    {
        ArgumentNullException.ThrowIfNull(returnsOf);
        ArgumentNullException.ThrowIfNull(records);
        var all = records as IReadOnlyCollection<CardAttempt> ?? [.. records];
        var problems = new List<AttemptsApart>();
        // Open has already dropped settled and repeated attempts, so each group holds one record
        // per open attempt.
        foreach (var sale in Open(all).GroupBy(a => a.Sale))
        {
            var open = sale.ToList();

            // A return counts from a short while before the attempt, since the clocks of two
            // registers are not in step.
            var givenBack = returnsOf(sale.Key)
                .Where(r => open.Any(a => a.Register != r.Number.Register && r.CompletedAt >= a.At - Crossing.SameMomentWindow))
                .Select(r => r.Number).ToList();
            // A sale is reported when its open attempts span two registers, or when any return was
            // rung up away from an attempting register.
            if (open.Select(a => a.Register).Distinct().Count() > 1 || givenBack.Count > 0)
            {
                // Attempts counts distinct ids across the whole log for this sale, settled ones
                // included, so it can be larger than Open.Count.
                problems.Add(new AttemptsApart(sale.Key, open, givenBack) { Attempts = all.Where(a => a.Sale == sale.Key).Select(a => a.Id).Distinct().Count() });
            }
        }
        return problems;
    }
}

/// <summary>
/// Money asked for at more than one register, whether or not any of it came back: both are out of
/// reach of any one till.
/// </summary>
public sealed record AttemptsApart(InvoiceNumber Sale, IReadOnlyList<CardAttempt> Open, IReadOnlyList<InvoiceNumber> GivenBack)
{
    /// <summary>
    /// Set by Apart after construction, so it does not take part in the record's positional
    /// equality the way the constructor values do.
    /// </summary>
    public int Attempts { get; init; }
}
