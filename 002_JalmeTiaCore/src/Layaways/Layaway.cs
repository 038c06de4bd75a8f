using JalmeTia.Core.Payments;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;

namespace JalmeTia.Core.Layaways;

/// <summary>One layaway and how its story has gone so far: opened, some number of payments, and -
/// at most one way out of it, a cancellation or a completion.</summary>
/// <remarks>
/// <para><b>Nothing takes the money.</b> It is recorded. Somebody has to settle a layaway - run a
/// card terminal, hand over the cash - and that is not what a machine in the mall shall be doing
/// unattended. So the till says the money arrived, and the owner and cashier are on the LAN to be
/// the checkout.</para>
/// <para><b>Read it off a log.</b> The opening carries everything it says for good - the lines,
/// who it is for, what was worked out about them - and each payment and the way out are events of
/// their own, so taking another payment is a normal write and no two tills can lose each other's.
/// The one place two of them could collide is the end: a layaway completed twice, or completed and
/// cancelled - which is why completion writes its own invoice, numbered by the same OPTIMISTIC
/// counter a sale is. A cancellation writes no invoice, and any number of them can land; only the
/// net of what was paid and given back has to be right, so two cancellations give back more than
/// was paid, and that is said, not patched up.</para>
/// </remarks>
public sealed record Layaway(
    LayawayOpened Opened,
    IReadOnlyList<LayawayPayment> Payments,
    LayawayCancelled? Cancellation,
    IReadOnlyList<CompletedSale> Completions)
{
    /// <summary>Every cancellation of this layaway, oldest first.</summary>
    public IReadOnlyList<LayawayCancelled> Cancellations { get; init; } =
        Cancellation is null ? [] : [Cancellation];
    /// <summary>What it comes to.</summary>
    public decimal Total => Opened.Totals.Total;

    /// <summary>What has been paid into it so far.</summary>
    public decimal Paid => Payments.Sum(p => p.Tender.Amount);

    /// <summary>What was paid that the cancellations did not account for - so the money this
    /// layaway still holds. Zero when it was never cancelled.</summary>
    public decimal Unsettled => Cancellations.Count == 0 ? 0
        : Paid - Cancellations.Sum(c => c.Fee) - Cancellations.Sum(c => c.ToStoreCredit);

    /// <summary>What is still owed: the total less what is paid. Negative when it was paid past
    /// its total - see <see cref="Overpaid"/>.</summary>
    public decimal Due => Total - Paid;

    /// <summary>
    /// Completion outranks cancellation, so a layaway both completed and cancelled reads as
    /// Completed; Conflict is what reports the clash. Status looks only at the first cancellation,
    /// while Unsettled and Conflict use all of them.
    /// </summary>
    public LayawayStatus Status => Completions.Count > 0 ? LayawayStatus.Completed
        : (Cancellation is not null ? LayawayStatus.Cancelled : LayawayStatus.Open);

    /// <summary>Whether it can be completed: open, and paid in full. See
    /// <see cref="Complete"/>.</summary>
    public bool CanComplete => Status == LayawayStatus.Open && Due <= 0;

    /// <summary>Whether its pick-up-by day has gone without it being picked up, or cancelled - and
    /// today, because a due date means nothing without one. An open layaway whose day is in the
    /// future is not overdue; a completed or cancelled one never is, whatever its day says. Who is
    /// printing the nudge is the same as who is listing the overdue ones: somebody else's problem.
    /// </summary>
    public bool Overdue(DateOnly today) => Status == LayawayStatus.Open && today > Opened.PickupBy;

    /// <summary>How many calendar days past its pick-up-by day this layaway is, or nought when it
    /// is not overdue. Days, not hours: it is a quiet promise, not a deadline - <see cref="Overdue"/>
    /// is what says it has gone past it.</summary>
    public int DaysOverdue(DateOnly today) => Overdue(today) ? today.DayNumber - Opened.PickupBy.DayNumber : 0;

    /// <summary>What has been paid past <see cref="Total"/> - nought unless somebody paid over the
    /// top, and then said clearly rather than debited as a negative amount still owed.</summary>
    public decimal Overpaid => Math.Max(0, Paid - Total);

    /// <summary>What is not as it should be, or null when everything adds up the one way it can.
    /// <para>Two cancellations give back more than was paid, and <see cref="Unsettled"/> is how
    /// that is said.</para></summary>
    public string? Conflict => Completions.Count > 1 ? $"{Opened.Code} was completed {Completions.Count} times."
        : (Cancellations.Count > 0 && Completions.Count > 0) ? $"{Opened.Code} was both cancelled and completed."
        : Cancellations.Count > 1
            ? $"{Opened.Code} was cancelled {Cancellations.Count} times, and its money given back each time: {Money.Format(-Unsettled)} more than was paid."
        : Unsettled > 0 ? $"{Opened.Code} was paid {Money.Format(Unsettled)} its cancellation did not give back."
        : Unsettled < 0 ? $"{Opened.Code} was given back {Money.Format(-Unsettled)} more than was paid."
        : Overpaid > 0 ? $"{Opened.Code} was paid {Money.Format(Overpaid)} past its total."
        : null;

    /// <summary>Completes it, into one the transaction report is already summing - a
    /// <see cref="TenderKind.Layaway"/> tender for the whole total, there being nothing handed over
    /// NOW - and numbered by <paramref name="number"/>, which the caller took from the OPTIMISTIC
    /// counter the way every sale does. No float changes computed here: the layaway moves its
    /// money when its payments were taken, and none is taken by finishing off.</summary>
    /// <remarks>Refuses what <see cref="CanComplete"/> refuses.</remarks>
    public CompletedSale Complete(InvoiceNumber number, DateTimeOffset at, string stationName, Operator? cashier)
    {
        // The same check as CanComplete, so a layaway that is underpaid, cancelled or already
        // completed never yields a second sale from this method.
        if (!CanComplete)
            throw new InvalidOperationException(Status == LayawayStatus.Open
                ? $"{Opened.Code} still has {Money.Format(Due)} to pay."
                : $"{Opened.Code} is {Status.ToString().ToLowerInvariant()} already.");

        var o = Opened;
        // The tender is the whole Total rather than what was paid, so an overpaid layaway still
        // completes for its total, and Overpaid carries the excess.
        return new CompletedSale(number, at, stationName, o.Lines, o.Customer, o.StoreDiscountPercent,
                                 o.TaxExempt,
                                 o.Totals,
                                 [new Tender(TenderKind.Layaway, Total)],
                                 ChangeDue: 0,
                                 Cashier: cashier?.AsCashier())
        {
            LayawayOf = o.Id,
            StoreDiscountAmount = o.StoreDiscountAmount,
            StoreDiscountApproval = o.StoreDiscountApproval,
        };
    }

    /// <summary>The three-way split a cancellation files, computed in the core so the server
    /// names it rather than guesses at the policy:
    /// <list type="bullet">
    /// <item><description><see cref="LayawayCancelPolicy.StoreCredit"/> all of what was paid goes
    /// to store credit.</description></item>
    /// <item><description><see cref="LayawayCancelPolicy.ForfeitFee"/> the cancellation fee -
    /// capped at what was put down - is split off from the rest.</description></item>
    /// <item><description>Any other policy puts all of what was paid in the last place.</description></item>
    /// </list>
    /// <para>The fee comes FROM THE MONEY THE CUSTOMER PUT DOWN, not from any price.</para>
    /// </summary>
    public (decimal Kept, decimal ToStoreCredit, decimal Fee) CancelPlan(LayawaySettings settings)
    {
        // The switch reads settings, so a null must fail here before any branch is taken.
        ArgumentNullException.ThrowIfNull(settings);
        // A negative Paid is floored to zero, so a plan never hands back less than nothing; the
        // fee is then capped at this floored amount.
        var paid = Math.Max(0, Paid);
        return settings.Cancel switch
        {
            LayawayCancelPolicy.StoreCredit => (0, paid, 0),
            LayawayCancelPolicy.ForfeitFee => Forfeit(Math.Min(paid, Money.Percent(Total, settings.FeePercent))),
            _ => (0, 0, paid),
        };
    }

    private (decimal Kept, decimal ToStoreCredit, decimal Fee) Forfeit(decimal fee)
    {
        var paid = Math.Max(0, Paid);
        // Kept is the fee and the remainder lands in the third slot, which this tuple names Fee.
        // With 200 paid and a 50 fee, this gives (50, 0, 150).
        return (fee, 0, paid - fee);
    }

    /// <summary>Every layaway, worked out from its opening and what any of it has settled.</summary>
    public static IReadOnlyList<Layaway> From(
        IEnumerable<LayawayOpened> opened,
        IEnumerable<LayawayPayment> payments,
        IEnumerable<LayawayCancelled> cancellations,
        IEnumerable<CompletedSale> completions)
    {
        // Only opened is checked here. The other three sequences are enumerated below without a
        // guard.
        ArgumentNullException.ThrowIfNull(opened);

        // Payments are ordered by when they were taken, so a layaway's Payments read oldest first
        // whatever order the log arrives in.
        var paid = payments
            .GroupBy(p => p.LayawayId)
            .ToDictionary(g => g.Key, g => g.OrderBy(p => p.By.At).ToList());
        var cancelled = cancellations
            .GroupBy(c => c.LayawayId)
            .ToDictionary(g => g.Key, g => g.ToList());
        // The completions are materialised once, because they are enumerated twice: once for the
        // returns and once for the completions.
        var sales = completions as IReadOnlyCollection<CompletedSale> ?? completions.ToList();
        // A layaway-made sale is its completion unless it is a return, or some other sale
        // returned it.
        var voided = sales.Where(s => s.ReturnOf is not null).Select(s => s.ReturnOf!.Value).ToHashSet();
        // A sale counts as a completion only if it is tied to a layaway, is not itself a return
        // and was not returned by another sale. Returning the completing sale therefore reopens
        // the layaway.
        var done = sales
            .Where(s => s.LayawayOf is not null && !s.IsReturn && !voided.Contains(s.Number))
            .GroupBy(s => s.LayawayOf!.Value)
            .ToDictionary(g => g.Key, g => g.OrderBy(s => s.CompletedAt).ToList());

        // Layaways are listed newest opening first. One with no payments, cancellations or
        // completions gets empty lists rather than nulls.
        return opened
            .OrderByDescending(o => o.At)
            .Select(o =>
            {
                // The first cancellation fills the positional Cancellation, and the init then
                // replaces the default single-item list with all of them. This way a second
                // cancellation shows up in Unsettled and Conflict.
                var cancels = cancelled.GetValueOrDefault(o.Id) ?? [];
                return new Layaway(o,
                    paid.GetValueOrDefault(o.Id) ?? [],
                    cancels.FirstOrDefault(),
                    done.GetValueOrDefault(o.Id) ?? [])
                {
                    Cancellations = cancels,
                };
            })
            .ToList();
    }
}
