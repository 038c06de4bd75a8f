using System.Globalization;
using JalmeTia.Core.Checks;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Returns;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.StoredValue;
using JalmeTia.Core.VendorPortal;
using JalmeTia.Core.Layaways;

namespace JalmeTia.Core.Sync;

/// <summary>
/// Finds the conflicts between the entries a pull brought in and the ones recorded on this register, and the
/// sentences that say what each one was about. A conflict is two registers having each written something the
/// other could not have seen, for the same number or the same record.
/// </summary>
/// <remarks>
/// A conflict can hold back what it stands on (an invoice, a stored value card, a vendor's checks or deposit)
/// until an admin decides. Once a finding has been answered it is not listed again, unless its kind is not
/// settled by an answer or it has grown heavier than what was answered.
/// </remarks>
public static class SyncConflicts
{
    /// <summary>Where an admin decides; part of the text that says why something is held.</summary>
    public const string WhereToDecide = "The register asks for the admin PIN when the sale screen is free; Settings > Registers, Alt-C, opens the list at any time.";
    /// <summary>
    /// The answer for a check voided on one register and printed on the other whose paper turned out to be back or
    /// stopped: nothing more is voided, the vendor's checks are no longer held, and a check still owed is printed on
    /// a new number.
    /// </summary>
    public const string PaperFound = "The paper is back or stopped - the number stays void";

    /// <summary>The choice that keeps the record as it stands now.</summary>
    public const string KeepEdit = "Keep it as it is";
    /// <summary>The choice that puts the other register's change on every register.</summary>
    public const string UseOtherEdit = "Use the other change";
    /// <summary>The choice that gives up this register's side of a refused administrator change.</summary>
    public const string GiveUp = "Give up my side";
    /// <summary>The choice that keeps this register's side of a refused administrator change.</summary>
    public const string KeepHere = "Keep it as it is here";

    /// <summary>Every open conflict, run through against the decisions already made: a conflict whose kind is settled by an answer and whose key has been answered is not listed again, unless it is heavier than the heaviest answer recorded for that key.</summary>
    public static IReadOnlyList<SyncConflict> Open(IEnumerable<SyncConflict> found, IEnumerable<ConflictDecision> decisions)
    {
        ArgumentNullException.ThrowIfNull(found);
        ArgumentNullException.ThrowIfNull(decisions);
        // Each key's record is the heaviest answer recorded against it, whichever register it came from.
        var covered = decisions.GroupBy(d => d.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Max(d => d.Weight), StringComparer.Ordinal);
        var open = new List<SyncConflict>();
        foreach (var conflict in found)
        {
            // A finding stays listed if no answer covers its key, if its kind is never closed by
            // an answer, or if it has grown heavier than the heaviest answer recorded. For
            // example, an answer given at weight 2 no longer covers the same key once a third
            // return lifts the weight to 3. Equal weight stays covered.
            if (!covered.TryGetValue(conflict.Key, out var answered) || !SettledByDecision(conflict.Kind) || conflict.Weight > answered)
            {
                open.Add(conflict);
            }
        }
        return open;
    }

    /// <summary>Whether a recorded answer closes a conflict of this kind; the two user-list kinds stay listed for as long as they are found.</summary>
    public static bool SettledByDecision(ConflictKind kind) => kind is not (ConflictKind.UserChangedApart or ConflictKind.UserChangeRefused);

    /// <summary>The sentence a save hint gets when something it would change is held by one of the open conflicts - naming the conflict that holds it.</summary>
    public static string? HeldBecause(IEnumerable<SyncConflict> open, HoldKind kind, string id)
    {
        ArgumentNullException.ThrowIfNull(open);
        // The first open conflict that holds this kind and id, in the order given, is the one
        // named. The id is matched with an ordinal comparison.
        var by = open.FirstOrDefault(c => c.Holds.Any(h => h.Kind == kind && string.Equals(h.Id, id, StringComparison.Ordinal)));
        return by is null ? null : $"Held until an admin decides what crossed between the registers: {by.Title}. {WhereToDecide}";
    }

    private static ConflictChoice Checked(string does) => new("Checked - leave it as it is", does, ConflictEffect.None);

    // --- The constructions. Each names the register(s) the entries came from and says what stands.

    private static string Registers(IEnumerable<int> registers) =>
        And(registers.Distinct().Order().Select(r => "Register " + r.ToString(CultureInfo.InvariantCulture)).ToList());

    /// <summary>
    /// Items are joined as "a, b and c". A single item stands alone, and an empty list gives an
    /// empty string.
    /// </summary>
    private static string And(IReadOnlyList<string> items) => items.Count switch
    {
        0 => string.Empty,
        1 => items[0],
        _ => string.Join(", ", items.Take(items.Count - 1)) + " and " + items[^1],
    };

    private static string Count(int n) => n.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// More of one sale line came back - by returns or a void - than was sold, because the refunds were taken while
    /// the registers could not see each other's records. Both refunds stand.
    /// </summary>
    public static SyncConflict OverReturn(InvoiceNumber original, Guid lineId, string dealerCode, int sold, int returned,
        decimal soldAmount, decimal returnedAmount, IReadOnlyList<InvoiceNumber> returns)
    {
        ArgumentNullException.ThrowIfNull(returns);
        var voided = returns.Any(r => r.Kind == InvoiceKind.Void);
        // One register alone means a refund was recorded while another was made meanwhile, not
        // that two registers worked apart. The wording says so.
        var oneRegister = returns.Select(r => r.Register).Distinct().Count() == 1;
        // The key is the sale line, so every return of that line lands on one finding. Its weight
        // is the number of returns and voids.
        return new SyncConflict(ConflictKind.OverReturn, lineId.ToString("D"), returns.Count,
            $"Invoice {original}: a {Dealer.NormaliseCode(dealerCode)} item {(voided ? "voided and returned" : "returned")} " +
                $"{(oneRegister ? "more than it was sold" : "on both registers")}",
            $"{Count(sold)} sold for {Money.Format(soldAmount)}, and {Count(returned)} came back for {Money.Format(returnedAmount)} - " +
                $"{(voided ? "voids and returns" : "returns")} {And(returns.Select(r => r.ToString()).ToList())}, made on " +
                $"{Registers(returns.Select(r => r.Register))}" +
                (oneRegister ? ": one was recorded although the other was made meanwhile, because its card had had its money back already. "
                             : ", each without the other's records at the time. ") +
                "Both refunds were given, and the books show both.",
            [Checked("Both refunds stand, as the books show them. If the customer brings the extra back, ring it up as a sale.")])
        { Holds = [new(HoldKind.Invoice, original.ToString())] };
    }

    /// <summary>
    /// More was refunded to one card than that card paid for the original sale. The processor may have refused the
    /// part over the payment, so the office checks its statement.
    /// </summary>
    public static SyncConflict CardOverRefund(InvoiceNumber original, string card, string key, decimal paid, decimal refunded,
        IReadOnlyList<InvoiceNumber> returns)
    {
        ArgumentNullException.ThrowIfNull(returns);
        var oneRegister = returns.Select(r => r.Register).Distinct().Count() == 1;
        // The key pairs the invoice with the card key, so each card of one sale gets its own
        // finding.
        return new SyncConflict(ConflictKind.CardOverRefund, $"{original}:{key}", returns.Count,
            oneRegister ? $"Invoice {original}: {card} given back more than it paid" : $"Invoice {original}: {card} refunded on both registers, more than it paid",
            $"{card} paid {Money.Format(paid)}, and {Money.Format(refunded)} went back to it - {And(returns.Select(r => r.ToString()).ToList())}, made on {Registers(returns.Select(r => r.Register))}"
                + (oneRegister ? ": a card that had its money back is recorded whatever was given back meanwhile, or as an admin said the terminal showed it. " : " while they could not reach each other. ")
                + "The card processor may have refused the part over the payment: check the processor's statement.",
            [Checked("The refunds stand as recorded. If the processor refused one, the office puts it right with the customer.")])
        { Holds = [new(HoldKind.Invoice, original.ToString())] };
    }

    /// <summary>
    /// A register sent card money back and never heard the terminal's answer, while money was given back from the
    /// same sale on another register. Each attempt is settled on the register that sent it.
    /// </summary>
    public static SyncConflict CardAttemptsApart(AttemptsApart apart)
    {
        ArgumentNullException.ThrowIfNull(apart);
        var meanwhile = apart.GivenBack.Count == 0
            ? string.Empty
            : $" Meanwhile {And(apart.GivenBack.Select(n => n.ToString()).ToList())} gave money back from it on {Registers(apart.GivenBack.Select(n => n.Register))}.";
        var names = And(apart.Open.Select(a => $"{a.Said} on Register {a.Register.ToString(CultureInfo.InvariantCulture)}").ToList());
        // The weight counts the attempts with no answer (the larger of the recorded attempt count
        // and the open list) plus the refunds made meanwhile. For example, 1 attempt, 2 open and 1
        // given back gives max(1, 2) + 1 = 3. A new refund or attempt raises it above an earlier
        // answer, so the finding is listed again.
        return new SyncConflict(ConflictKind.CardAttemptsApart, apart.Sale.ToString(), Math.Max(apart.Attempts, apart.Open.Count) + apart.GivenBack.Count,
            $"Invoice {apart.Sale}: card money sent back with no answer while the other register gave money back",
            $"{names} - the card terminal did not answer, so it may have gone back.{meanwhile} The registers could not see each other at the time. Settle each attempt on the " +
                "register that sent it (the same screen asks its terminal); if both went through, the sale then shows as given back twice.",
            [Checked("Each attempt is settled on its own register; the office checks the processor's statement for the card.")]);
    }

    /// <summary>
    /// One finding per card of a sale that came back more than it paid, with the returns that refunded it.
    /// </summary>
    public static IEnumerable<SyncConflict> CardOverRefunds(SaleHistory history)
    {
        ArgumentNullException.ThrowIfNull(history);
        foreach (var card in history.Cards.Where(c => c.AlreadyRefunded > c.Paid))
        {
            var returns = history.Returns.Where(r => r.Tenders.Any(t => t.Kind == TenderKind.Card && string.Equals(t.RefundOf, card.Key, StringComparison.Ordinal)))
                .Select(r => r.Number).ToList();
            yield return CardOverRefund(history.Original.Number, card.Label, card.Key, card.Paid, card.AlreadyRefunded, returns);
        }
    }

    /// <summary>
    /// One stored value card spent past zero: each register had checked its own copy of the balance. Both sales
    /// stand; the admin may write the balance back to zero or leave it owed.
    /// </summary>
    public static SyncConflict BelowZero(StoredValueRef account, decimal balance, int moves, string? when = null)
    {
        ArgumentNullException.ThrowIfNull(account);
        return new SyncConflict(ConflictKind.BelowZero, account.AccountId, moves,
            $"{account.Label} spent below zero on both registers",
            $"It was spent {when ?? "on both registers, each without the other's records at the time (apart, or one did not answer in time)"}; " +
            $"each register had checked its own copy of the balance. It now reads {Money.Format(balance)}. Both sales stand - the customer has the goods.",
            [
                new("Write it off - put it back to zero",
                    $"Puts {Money.Format(-balance)} back on, as an admin's change, so it reads zero: the store takes the loss.",
                    new ConflictEffect.AdjustBalance(account, -balance)),
                new("Leave it owed", "It stays below zero; money put on it later pays it off first.", ConflictEffect.None),
            ])
        { Holds = [new(HoldKind.StoredValue, account.AccountId)], LogTitle = $"{account.ForLog} spent below zero on both registers" };
    }

    /// <summary>
    /// One card activated on more than one register, so it holds both amounts.
    /// </summary>
    public static SyncConflict ActivatedTwice(StoredValueRef card, int times, decimal balance, string? when = null)
    {
        ArgumentNullException.ThrowIfNull(card);
        return new SyncConflict(ConflictKind.ActivatedTwice, card.AccountId, times,
            $"{card.Label} sold on both registers",
            $"It was activated {Count(times)} times, {when ?? "on both registers, each without the other's records at the time (apart, or one did not answer in time)"}, " +
            $"and holds both amounts: {Money.Format(balance)} now.",
            [Checked("The card keeps what it holds. If one sale was a mistake, change its balance afterwards in F11 G (admin PIN).")])
        { Holds = [new(HoldKind.StoredValue, card.AccountId)], LogTitle = $"{card.ForLog} sold on both registers" };
    }

    /// <summary>
    /// One stored value card loaded on more than one register, each without the other's load. Every load stands
    /// unless the admin reverses one, which takes the amount off the card; the money is then given back by hand.
    /// </summary>
    public static SyncConflict LoadedTwice(StoredValueRef card, int seen, IReadOnlyList<StoredValueMove> loads, decimal balance, string? when = null)
    {
        ArgumentNullException.ThrowIfNull(card);
        ArgumentNullException.ThrowIfNull(loads);
        var words = And(loads.Select(l => $"{Money.Format(l.Amount)} on {l.Invoice} ({Station(l)})").ToList());
        // The key carries the seen count, so a later count of loads gives a new key. An answer
        // given for an earlier count does not cover it.
        return new SyncConflict(ConflictKind.LoadedTwice, $"{card.AccountId}@{seen}", loads.Count,
            $"{card.Label} loaded on both registers",
            $"It was loaded {Count(loads.Count)} times, {when ?? "on both registers, each without the other's records at the time (apart, or one did not answer in time)"}, " +
            $"each without the other's load: {words}. Every load was paid " +
            $"for and stands, so it holds {Money.Format(balance)} now.",
            [new("Both loads stand - the customer paid for both", "The card keeps every load; nothing changes, and the card can be spent and loaded again.", ConflictEffect.None), .. loads.Select(l => new ConflictChoice(
                $"Reverse the {Money.Format(l.Amount)} loaded on {l.Invoice} (take it back off the card)",
                $"Takes {Money.Format(l.Amount)} off the card as an admin's change. The register records no money given back: give the " +
                $"customer {Money.Format(l.Amount)} back by hand and note it for the day's close.",
                new ConflictEffect.TakeOffLoad(card, l.Amount)))])
        { Holds = [new(HoldKind.StoredValue, card.AccountId)], LogTitle = $"{card.ForLog} loaded on both registers" };
    }

    /// <summary>A load's own invoice says which register recorded it; the station name is the fallback for a move with no invoice of its own.</summary>
    private static string Station(StoredValueMove move) =>
        move.Invoice is { } invoice ? $"Register {invoice.Register.ToString(CultureInfo.InvariantCulture)}" : move.StationName;

    /// <summary>
    /// One layaway cancelled or completed on two registers while they could not see each other. Every entry stands,
    /// and the sentence says what the office has to put right.
    /// </summary>
    public static SyncConflict Layaway(Layaway layaway)
    {
        ArgumentNullException.ThrowIfNull(layaway);
        var reason = layaway.Conflict ?? throw new ArgumentException("That layaway has no conflict.", nameof(layaway));
        var settled = layaway.Unsettled != 0m;
        var when = Crossing.Words(layaway.Payments.Select(p => (p.By.StationName, p.By.At)).Concat(layaway.Completions.Select(s => (s.StationName, s.CompletedAt)))
            .Concat(layaway.Cancellations.Select(c => (c.By.StationName, c.By.At))));
        var fee = layaway.Cancellations.Sum(c => c.ToStoreCredit);
        var kept = layaway.Cancellations.Sum(c => c.Fee);
        var money = $"{Money.Format(layaway.Paid)} paid in, less what was given back"
            + (kept > 0m ? $"; {Money.Format(kept)} kept as the cancellation fee" : string.Empty)
            + (fee > 0m ? $"; {Money.Format(fee)} put on the customer's store credit" : string.Empty);
        // The first condition that matches picks the advice, so the order matters. Overpaid with
        // no cancellation is tested before the several-cancellations or negative-Unsettled case.
        // The overpaid-with-cancellation wording is reached only when Unsettled is zero.
        var action = layaway.Overpaid > 0m && layaway.Cancellations.Count == 0
            ? "Everything recorded stands. Give the customer back what was paid past the total with a refund, and put it right from there."
            : layaway.Cancellations.Count > 1 || layaway.Unsettled < 0m
            ? "Everything recorded stands: each register gave the money back, so the customer had it twice. Ask for the extra back, or the store takes the loss; store credit given twice can be changed in F11 G (admin PIN)."
            : layaway.Unsettled > 0m
            ? "Everything recorded stands. Give the customer back what was paid that the cancellation did not, with a refund."
            : layaway.Overpaid > 0m && layaway.Cancellations.Count > 0 && layaway.Completions.Count == 0
            ? $"Everything recorded stands: the cancellation gave back everything paid - the {Money.Format(layaway.Overpaid)} over the total with it, by the company's rule - so nothing more is owed to the customer."
            : "Everything recorded stands. If the customer got the goods twice or paid after cancelling, put it right with a return or refund.";
        // The weight adds the completions and the cancellations. The payments are added once when
        // Unsettled is not zero and once more when the layaway is overpaid. For example, 1
        // completion, 1 cancellation and 3 payments with both conditions true give 2 + 3 + 3 = 8.
        // A later payment therefore raises the weight and reopens an answered layaway.
        return new SyncConflict(ConflictKind.Layaway, layaway.Opened.Id.ToString("D"), layaway.Completions.Count + layaway.Cancellations.Count
                + (settled ? layaway.Payments.Count : 0) + (layaway.Overpaid > 0 ? layaway.Payments.Count : 0),
            $"Layaway {layaway.Opened.Code}: {reason.Replace(layaway.Opened.Code + " ", string.Empty, StringComparison.Ordinal).Split(':')[0].TrimEnd('.')}",
            $"{reason} The two registers did it {when}; everything each recorded stands - {Count(layaway.Completions.Count)} " +
            $"completing sale(s), {Count(layaway.Cancellations.Count)} cancellation(s), {money}"
            + (layaway.Overpaid > 0 ? $", {Money.Format(layaway.Overpaid)} over its total." : "."),
            [Checked(action)])
        { Holds = [new(HoldKind.Layaway, layaway.Opened.Id.ToString("D"))] };
    }

    /// <summary>Two registers each posted the same change to one vendor account for different amounts: the first in the log counts.</summary>
    public static SyncConflict? PostedTwice(DuplicatePosting duplicate)
    {
        ArgumentNullException.ThrowIfNull(duplicate);
        var all = new[] { duplicate.Kept }.Concat(duplicate.Dropped).ToList();
        // Postings that agree in every amount are no conflict at all.
        if (all.Select(p => (p.BalanceEffect, p.DepositEffect)).Distinct().Count() == 1)
        {
            return null;
        }
        var vendor = duplicate.Kept.DealerCode;
        return new SyncConflict(ConflictKind.PostedTwice, duplicate.Key, all.Count,
            $"{Dealer.NormaliseCode(vendor)}: {duplicate.Kept.Summary} posted on both registers, for different amounts",
            $"Posted {Count(all.Count)} times, {"on both registers, each without the other's records at the time (apart, or one did not answer in time)"}: " +
                And(all.Select(p => $"{Money.Format(p.BalanceEffect)} on {p.By.StationName}").ToList()) +
                $". One counts - the first in the log, {Money.Format(duplicate.Kept.BalanceEffect)} on {duplicate.Kept.By.StationName}; not necessarily the " +
                "first by the clock, since the two registers' clocks may differ.",
            [
                new("Count the first in the log (" + Money.Format(duplicate.Kept.BalanceEffect) + ")",
                    "Nothing changes: the first in the log counts - not necessarily the first by the clock - and the others count for nothing.", ConflictEffect.None),
                new("Reverse it - count none of them", "Reverses the one that counts, so none of them does; post the right one again by hand in the vendor's account.",
                    new ConflictEffect.ReversePosting(duplicate.Kept.Id)),
            ]);
    }

    /// <summary>More was paid out of a vendor's deposit on the registers than it held.</summary>
    public static SyncConflict DepositPaidTwice(string dealerCode, decimal depositHeld, IReadOnlyList<AccountPosting> payouts, decimal charged = 0m)
    {
        ArgumentNullException.ThrowIfNull(payouts);
        var vendor = Dealer.NormaliseCode(dealerCode);
        // The shortfall is what was paid out past the deposit, less what earlier answers already
        // charged. For example, a deposit reading -50 with 20 charged gives 30. At zero or below,
        // only "The store takes it" is offered, so a vendor is never charged twice for the same
        // shortfall.
        var shortfall = -depositHeld - charged;
        var choices = new List<ConflictChoice>();
        // What was paid out past the deposit, less what earlier answers charged, can be charged to the vendor's account.
        if (shortfall > 0m)
        {
            choices.Add(new("Charge the vendor " + Money.Format(shortfall),
                $"Posts a one-off charge of {Money.Format(shortfall)} to {vendor}'s account: it comes off their next settlement." +
                    (charged > 0m ? " " + Money.Format(charged) + " was charged for it by an earlier answer." : string.Empty),
                new ConflictEffect.ChargeVendor(vendor, shortfall)));
        }
        choices.Add(new("The store takes it", "Nothing more is charged; the deposit held stays below zero on the account.", ConflictEffect.None));
        return new SyncConflict(ConflictKind.DepositPaidTwice, vendor, payouts.Count, vendor + ": deposit paid out on both registers",
            "More was paid out of " + vendor + "'s deposit than it held - " + And(payouts.Select(p => $"{Money.Format(-p.DepositEffect)} on {p.By.StationName}").ToList()) +
            $", {"on both registers, each without the other's records at the time (apart, or one did not answer in time)"}. The deposit held now reads {Money.Format(depositHeld)}." +
            (charged > 0m ? " Earlier answers charged the vendor " + Money.Format(charged) + " for it." : string.Empty),
            choices)
        { Holds = [new(HoldKind.VendorDeposit, vendor)] };
    }

    /// <summary>The start of the key <see cref="DepositPaidTwice"/> findings have for a vendor.</summary>
    public static string DepositAnswerPrefix(string dealerCode) => $"conflict:{ConflictKind.DepositPaidTwice}:{Dealer.NormaliseCode(dealerCode)}:";

    /// <summary>
    /// Two checks printed with one number, one settlement paid by two checks, or a check used after it was voided.
    /// A check voided on one register and printed on the other holds the vendor's checks until it is answered.
    /// </summary>
    public static SyncConflict CheckNumber(CheckCollision collision)
    {
        ArgumentNullException.ThrowIfNull(collision);
        var book = collision.Entries[0].Book;
        var choices = new List<ConflictChoice>();
        // A settlement paid twice offers one void per check, each voiding that entry's own number
        // and book. The other collision kinds void the shared number at most once.
        if (collision.Kind == CheckCollisionKind.PaidTwice)
        {
            // Two checks for one settlement: the admin voids the one that should not stand.
            foreach (var entry in collision.Entries)
            {
                choices.Add(new($"Void check {entry.NumberText} ({entry.By.StationName})",
                    $"Voids check {entry.NumberText} in the check register; the vendor keeps the other.", new ConflictEffect.VoidCheck(entry.Number, entry.Book)));
            }
        }
        else if (collision.Kind != CheckCollisionKind.PrintedAcrossVoid)
        {
            var number = collision.Number.ToString(CultureInfo.InvariantCulture);
            choices.Add(new("Void number " + number,
                "Voids number " + number + " in the check register; print the check that should stand on a new number (F7).", new ConflictEffect.VoidCheck(collision.Number, book)));
        }
        // A check voided on one register and printed on the other holds the vendor whose check it was.
        var found = collision.Kind == CheckCollisionKind.PrintedAcrossVoid;
        // Only a check printed across a void names a vendor. It takes the first non-blank dealer
        // code after the first entry, which is the printed side. With no such code there is no
        // hold, and the answer text leaves the vendor out.
        var vendor = found ? collision.Entries.Skip(1).Select(e => e.DealerCode).FirstOrDefault(c => !string.IsNullOrWhiteSpace(c)) : null;
        choices.Add(found
            ? new(PaperFound, "Says the paper with number " + collision.Number.ToString(CultureInfo.InvariantCulture) + " is back or stopped at the bank. The number stays void, " +
                (vendor is null ? "and" : Dealer.NormaliseCode(vendor) + "'s checks are no longer held, and") + " a check still owed is printed on a new number (F7).", ConflictEffect.None)
            : Checked("Nothing is voided here: the office has put the paper right already, or will in the check register (F8)."));
        // The book is part of the key, with "first" standing in when there is none, so the same
        // number in two books gives two separate findings. The kind is part of the key as well, so
        // a collision that changes kind is not covered by an earlier answer.
        return new SyncConflict(ConflictKind.CheckNumber, $"{collision.Kind}:{book?.ToString("D") ?? "first"}:{collision.Number}", collision.Entries.Count,
            collision.Kind switch
            {
                CheckCollisionKind.PaidTwice => collision.Entries[0].DealerCode + ": one settlement paid by two checks",
                CheckCollisionKind.IssuedAfterVoid => "Check " + collision.Number.ToString(CultureInfo.InvariantCulture) + " used after it was voided",
                CheckCollisionKind.PrintedAcrossVoid => "Check " + collision.Number.ToString(CultureInfo.InvariantCulture) + " voided on one register and printed on the other",
                _ => "Check " + collision.Number.ToString(CultureInfo.InvariantCulture) + " printed on both registers",
            },
            collision.Message + (vendor is null ? string.Empty : " Until this is answered no check is printed for " + Dealer.NormaliseCode(vendor) + " - not the month's, not again, not an advance - so the vendor cannot hold two."),
            choices)
        { Holds = vendor is not null ? [new(HoldKind.VendorChecks, Dealer.NormaliseCode(vendor))] : [] };
    }

    /// <summary>
    /// The End of Day for one day taken on two registers, each over the sales it held. The day stays closed;
    /// printing it again counts every register's sales.
    /// </summary>
    public static SyncConflict EndOfDayTwice(DateOnly day, IReadOnlyList<EndOfDayTaken> taken)
    {
        ArgumentNullException.ThrowIfNull(taken);
        // The display date uses the invariant culture, so it reads the same on every register.
        var dayText = day.ToString("ddd d MMM yyyy", CultureInfo.InvariantCulture);
        // The day key is ISO, so it does not depend on the culture. The longer text is only for
        // reading.
        return new SyncConflict(ConflictKind.EndOfDayTwice, day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), taken.Count,
            "End of Day for " + dayText + " taken on both registers",
            And(taken.Select(t => t.Describe()).ToList()) + ". The day is closed either way; the two printouts may differ, " +
                "since each register held only its own sales since they last met. Print it again (F6) for the whole day.",
            [Checked("The day stays closed. The End of Day printed again now counts every register's sales.")]);
    }

    /// <summary>
    /// One scheduled job ran on more than one register. Nothing is undone; what the job did twice is set right by hand.
    /// </summary>
    public static SyncConflict JobTwice(DuplicateJobClaim duplicate)
    {
        ArgumentNullException.ThrowIfNull(duplicate);
        return new SyncConflict(ConflictKind.JobTwice, duplicate.Key, 1 + duplicate.Others.Count,
            duplicate.Key + " ran on both registers", duplicate.Describe(),
            [Checked("Nothing is undone: check what the job did twice (two backups, two statements) and set it right by hand.")]);
    }

    // --- Administrator changes the registers disagree about ---

    /// <summary>Two changes to the same field of one record, each made without the other: the later of the two in the log stands, and the admin may keep it or use the other.</summary>
    public static SyncConflict EditedApart(string recordKey, string group, int weight, string record, string field,
        EditedApartSide kept, EditedApartSide other, Guid otherEntry, int more = 0)
    {
        ArgumentNullException.ThrowIfNull(kept);
        ArgumentNullException.ThrowIfNull(other);
        var sameRegister = kept.Register == other.Register;
        var omitted = more > 0
            ? $" {more} more change{(more == 1 ? string.Empty : "s")} of it made apart {(more == 1 ? "is" : "are")} not shown here: " +
              $"the record does not have {(more == 1 ? "it" : "them")} either, so look at the record after answering."
            : string.Empty;
        return new SyncConflict(ConflictKind.EditedApart, recordKey + "#" + group, weight,
            $"{record}: {field} changed {(sameRegister ? "twice at once" : "on both registers")}",
            $"{record}: {field} changed twice, {How(kept, other)}. {Who(other)} made it: {other.Value}. {Who(kept)} made it: {kept.Value}. " +
            $"The record has the second now, on every register - the later of the two in the log. Every other field either changed was kept.{omitted}",
            [
                new(KeepEdit, $"It stays: {kept.Value}.", new ConflictEffect.KeepEdit(recordKey, group)),
                new(UseOtherEdit, $"It becomes: {other.Value} - saved on every register.", new ConflictEffect.UseOtherEdit(recordKey, group, otherEntry)),
            ]);
    }

    /// <summary>One register deleted a record while the other changed it: it is deleted now, and the admin may keep it deleted or bring it back as the other change left it.</summary>
    public static SyncConflict DeletedApart(string recordKey, string group, int weight, string record,
        EditedApartSide deleted, EditedApartSide changed, Guid changedEntry)
    {
        ArgumentNullException.ThrowIfNull(deleted);
        ArgumentNullException.ThrowIfNull(changed);
        return new SyncConflict(ConflictKind.EditedApart, recordKey + "#" + group, weight,
            $"{record}: deleted and changed {(deleted.Register == changed.Register ? "at once" : "on different registers")}",
            $"{record} was deleted and was changed, {How(deleted, changed)}. {Who(deleted)} deleted it. {Who(changed)} changed it: {changed.Value}. " +
            "It is deleted now, on every register.",
            [
                new(KeepEdit, "It stays deleted.", new ConflictEffect.KeepEdit(recordKey, group)),
                new(UseOtherEdit, "It is brought back as the other change left it - saved on every register.", new ConflictEffect.UseOtherEdit(recordKey, group, changedEntry)),
            ]);
    }

    /// <summary>
    /// Two registers each changed the same property of one user while apart: the name, the last administrator, or
    /// how the user signs in. The sentence says which side stands and what keeping it or changing it does.
    /// </summary>
    public static SyncConflict UserChangedApart(UserApart apart)
    {
        ArgumentNullException.ThrowIfNull(apart);
        var stands = apart.Stands;
        var who = stands.IsShared ? "The shared admin PIN" : stands.Name;
        var holds = Side(apart.Holds, apart.Field);
        var others = apart.Others.Select(o => Side(o, apart.Field)).ToList();
        // Others must hold at least one side: both the wording and the Name case read its first
        // element and would throw on an empty list.
        var how = How(holds, others[0]);
        var whoSaid = string.Join(" ", others.Append(holds).Select(s => Who(s) + ": " + s.Value + "."));
        // Registers whose change stood on a change this register did not take.
        var onRefused = apart.Others.Append(apart.Holds).Where(s => s.StandsOnRefused).Select(s => s.Save.Register).Distinct().Order().ToList();
        var unknownBase = onRefused.Count == 0 ? string.Empty
            : " " + Registers(onRefused) + " made its change on top of a change this register did not take, so what it stood on is not known here and this may be listed on this register only: an answer here saves what stands here on every register - look at the user on the other register first.";
        switch (apart.Field)
        {
            case UserApartField.Name:
                var theirs = apart.Others[0].Save.Record.Name;
                return new SyncConflict(ConflictKind.UserChangedApart, $"user:{apart.UserId}#name", apart.Weight,
                    who + ": renamed " + (others.All(o => o.Register == holds.Register) ? "twice at once" : "on both registers"),
                    $"{who} was renamed twice, {how}. {whoSaid} The list shows the later of the two in the log, {stands.Name}, on every register. " +
                    $"Nothing else about them is affected: who can sign in, and with which PIN, is as it was.{unknownBase}",
                    [
                        new(KeepEdit, "The name stays " + stands.Name + " - saved again with an admin's approval.",
                            new ConflictEffect.KeepUser(apart.UserId, apart.Version)),
                        new(UseOtherEdit, "The name becomes " + theirs + " - saved on every register with an admin's approval.",
                            new ConflictEffect.RenameUser(apart.UserId, theirs, apart.Version)),
                    ]);
            case UserApartField.LastAdmin:
                // Together the two changes would have left no admin, so the one that removes this admin does not take effect.
                return new SyncConflict(ConflictKind.UserChangedApart, $"user:{apart.UserId}#admin", apart.Weight,
                    who + " is still an admin: no admin would have been left",
                    $"{Who(others[0])}: {who} {others[0].Value} - apart from what another register did to the admins at about the same time, " +
                    $"each without the other's records. Together they would leave the shop with no admin at all, which one register on its own " +
                    $"never allows, so that change does not take effect: {who} is still an admin on every register, as {Who(holds)} left them, " +
                    $"until an admin decides.{unknownBase}",
                    [new(KeepEdit, $"{who} stays an admin - saved again with an admin's approval. To have another admin instead, " +
                        $"add one or turn one back on in Settings > Security first; then {who} can be turned off there.",
                        new ConflictEffect.KeepUser(apart.UserId, apart.Version))]);
            default:
                // When every other side has the same rank as the one that stands, the later one in
                // the log holds. Otherwise the sentence says the more restrictive one holds.
                var agreed = apart.Others.All(o => UsersApart.Rank(o.Save.Record) == UsersApart.Rank(stands));
                var standing = stands.Active
                    ? SetsPin(apart.Holds) ? $", with the PIN set on Register {apart.Holds.Save.Register.ToString(CultureInfo.InvariantCulture)}" : ", with the PIN they had before either change"
                    : string.Empty;
                var kept = stands.IsShared
                    ? "it is the one set on Register " + apart.Holds.Save.Register.ToString(CultureInfo.InvariantCulture)
                    : who + " is " + UserApartWords.Standing(stands) + standing;
                // This lists the other sides that set a PIN of their own that differs from the one
                // that stands. That PIN is named as lost whichever answer is given.
                var droppedPin = apart.Others.Where(o => SetsPin(o) && !string.Equals(o.Save.Record.Pin, stands.Pin, StringComparison.Ordinal)).Select(o => o.Save.Register).Distinct().OrderBy(r => r).ToList();
                var droppedAdvisory = droppedPin.Count == 0 ? string.Empty
                    : "The PIN set on " + Registers(droppedPin) + " is not kept: it works on no register, now or after this answer. ";
                return new SyncConflict(ConflictKind.UserChangedApart, $"user:{apart.UserId}#signin", apart.Weight,
                    who + ": changed " + (others.All(o => o.Register == holds.Register) ? "twice at once" : "on both registers"),
                    $"{who} was changed twice, {how}. {whoSaid} Until an admin decides, {(agreed ? "the later of the two in the log" : "the more restrictive of the two")} holds on every register: {kept}.{unknownBase}",
                    [new(KeepEdit, "It stays so: " + kept + " - saved again with an admin's approval, on every register. " + droppedAdvisory +
                        (stands.IsShared ? "To change it instead, set the shared admin PIN again in Settings > Security: that settles this too."
                            : "To change them instead - back on, a new PIN, admin or cashier - do it in Settings > Security: that settles this too."),
                        new ConflictEffect.KeepUser(apart.UserId, apart.Version))]);
        }
    }

    /// <summary>
    /// An administrator's change to the people list that this register did not take, because that administrator is
    /// not one here - alone, or against a change this register took. The choices say who may give up or keep this
    /// register's side.
    /// </summary>
    public static SyncConflict UserChangeRefused(UserRefusedChange change)
    {
        ArgumentNullException.ThrowIfNull(change);
        // Times are shown in this computer's local zone, with invariant month and AM/PM names.
        static string When(DateTimeOffset at) => at.ToLocalTime().ToString("h:mm tt, d MMM", CultureInfo.InvariantCulture);
        static string Admins(IReadOnlyList<string> names) => names.Count == 0 ? "nobody" : And(names);
        var onto = "Register " + Count(change.Register);
        var here = "this register (Register " + Count(change.Here) + ")";
        var title = $"{change.Who}: {change.Did} on {onto} by {change.By} - not taken here";
        var post = change.OnlyThese.Count > 0 ? And(change.OnlyThese) : null;
        var sole = change.OnlyThese.Count == 1;
        string own, take, state;
        List<ConflictChoice> choices;
        if (change.Counterpart is not null)
        {
            // Each register took its own administrator's change and not the other's.
            own = $"On {onto}, {change.By} {Verb(change.Did, change.Who)} at {When(change.At)}. On {here}, {change.CounterBy} had {Verb(change.CounterDid, change.CounterWho)} at {When(change.CounterAt!.Value)} - each register without the other's records. " +
                $"Neither register takes the other's change: an admin's change counts only on a register where they are an admin, and each of the two " +
                $"is not one on the other. Each register keeps its own side until an admin gives theirs up; here the admins are {Admins(change.AdminsIfKept)}.";
            take = change.AdminsIfTaken is { } theirs
                ? $"An admin here gives this register's side up: every register takes {onto}'s change and not this one's. The admins then: {Admins(theirs)}."
                : null;
            state = $"Only {post} can choose this: {onto} takes this register's change and not its own. The admins then: {Admins(change.AdminsIfKept)}.";
        }
        else
        {
            // One administrator's change, which this register does not take, because its administrator is not
            // one here.
            own = $"On {onto}, {change.By} {Verb(change.Did, change.Who)} at {When(change.At)}. This register did not take it: {change.By} is " +
                $"not an admin here, and an admin's change counts only on a register where they are an admin. {onto} counts it and this register " +
                $"does not, until an admin here gives this register's side up.";
            take = change.AdminsIfTaken is { } theirs
                ? $"An admin here gives this register's side up: it counts on every register - {change.Who} {change.Did}. The admins then: {Admins(theirs)}."
                : null;
            state = $"Only {post} can choose this: it counts on no register - {onto} too: {change.Who} stays as this register has them. " +
                $"The admins: {Admins(change.AdminsIfKept)}.";
        }
        // With no side that can be given up, the text says so. The Give choice is then left out
        // below.
        if (take is null)
        {
            own += " Giving this register's side up would leave the shop with no admin, so it is not offered.";
        }
        // A null post means no admin is one on both registers, so no keep choice can be offered.
        own += post is null
            ? " Keeping this register's side is not offered: an admin's answer counts only when they give up their own side, and no admin is one on both registers. Each register keeps its own until one admin gives theirs up, or an admin is added on both registers."
            : $" {post} {(sole ? "is an admin" : "are admins")} on both registers: only {(sole ? "that admin" : "they")} may keep this " +
              $"register's side; another admin's answer counts only when it gives up their own.";
        // With neither choice left, the finding has nothing to pick. It stays listed because this
        // kind is never closed by an answer.
        if (take is null && post is null)
        {
            own += " No answer here can count.";
        }
        choices = [];
        if (take is not null)
        {
            choices.Add(new(GiveUp, take, new ConflictEffect.SettleUserDispute(change.Listed, change.Counterpart, Take: true)));
        }
        if (post is not null)
        {
            choices.Add(new(KeepHere, state, new ConflictEffect.SettleUserDispute(change.Listed, change.Counterpart, Take: false)));
        }
        // The weight is fixed at 1. This kind is never settled by a recorded answer, so it shows
        // for as long as the change is found.
        return new SyncConflict(ConflictKind.UserChangeRefused, "user-refused:" + change.Key, 1, title, own, choices);
    }

    /// <summary>
    /// A "did" not in the list is shown in brackets after "changed". A rename is rebuilt with the
    /// new name after "to".
    /// </summary>
    private static string Verb(string did, string who) => did switch
    {
        "turned off" => "turned " + who + " off",
        "turned back on" => "turned " + who + " back on",
        "made a cashier" => "made " + who + " a cashier",
        "made an admin" => "made " + who + " an admin",
        "given a new PIN" => "gave " + who + " a new PIN",
        _ when did.StartsWith("renamed ", StringComparison.Ordinal) => "renamed " + who + " to " + did["renamed ".Length..],
        _ => "changed " + who + " (" + did + ")",
    };

    /// <summary>Whether a side set a PIN of its own: it was made on no known record, or its PIN differs from the one it was made on.</summary>
    internal static bool SetsPin(UserApartSide s) =>
        s.MadeOn is null || !string.Equals(s.MadeOn.Pin, s.Save.Record.Pin, StringComparison.Ordinal);

    /// <summary>One side of a user disagreement as a register, a time, who made it and what they did.</summary>
    private static EditedApartSide Side(UserApartSide side, UserApartField field)
    {
        // The LastAdmin field words a side as what it did to the admin. Name quotes the new name,
        // and every other field uses the general wording.
        var (register, at, by, did) = (side.Save.Register, side.Save.At, side.Save.By, field switch
        {
            UserApartField.LastAdmin => Lost(side),
            UserApartField.Name => "renamed " + side.Save.Record.Name,
            _ => UserApartWords.Did(side),
        });
        return new(register, at, by, did);
    }

    /// <summary>What a change did to an administrator it was made on: turned off, made a cashier, or otherwise changed.</summary>
    private static string Lost(UserApartSide side)
    {
        // This is true when the side was made on no known record, or on a record that was not an
        // active admin. Only a change to an active admin is worded as a loss.
        if (side.MadeOn is not { Active: true, Role: UserRole.Admin })
        {
            return "was " + UserApartWords.Did(side);
        }
        // Being turned off is checked before the role, so an admin both turned off and made a
        // cashier reads "was turned off". Any role other than cashier reads "was changed".
        return !side.Save.Record.Active ? "was turned off" : side.Save.Record.Role != UserRole.Cashier ? "was changed" : "was made a cashier";
    }

    /// <summary>The register a change came from, who made it where known, and when.</summary>
    private static string Who(EditedApartSide s) =>
        string.Create(CultureInfo.InvariantCulture, $"Register {s.Register}{(s.By is { } by ? " (" + by + ")" : string.Empty)} at {s.At.ToLocalTime():h:mm tt, d MMM}");

    /// <summary>How two changes came apart: across two registers, or from two screens on one register.</summary>
    private static string How(EditedApartSide a, EditedApartSide b) => a.Register != b.Register
        ? Crossing.Words([(a.Register.ToString(CultureInfo.InvariantCulture), a.At), (b.Register.ToString(CultureInfo.InvariantCulture), b.At)])
        : "from two screens on one register, neither showing the other's change";

    // --- The register number ---

    /// <summary>Two computers were added as the same register number: the number stays with the computer with the kept code, and the other must be added again.</summary>
    public static SyncConflict RegisterNumber(int number, IReadOnlyList<string> computers, string keptCode)
    {
        ArgumentNullException.ThrowIfNull(computers);
        var key = number.ToString(CultureInfo.InvariantCulture);
        return new SyncConflict(ConflictKind.RegisterNumber, key, computers.Count,
            "Register " + key + " added twice",
            $"Two computers were added as Register {key}, {"on both registers, each without the other's records at the time (apart, or one did not answer in time)"}: {And(computers)}. The number " +
            $"stays with the computer with code {keptCode}; the other writes nothing and must be added again (it shows its pairing code).",
            [Checked($"Register {key} stays with the computer with code {keptCode}.")]);
    }

    // --- The vendor code ---

    /// <summary>Two different vendors were added under one code: sales under the code go to the one added first.</summary>
    public static SyncConflict VendorCode(string code, IReadOnlyList<(int Register, string Name)> added, string keptName)
    {
        ArgumentNullException.ThrowIfNull(added);
        return new SyncConflict(ConflictKind.VendorCode, Dealer.NormaliseCode(code), added.Count,
            "Vendor code " + Dealer.NormaliseCode(code) + " added on both registers",
            "Two different vendors were added as " + Dealer.NormaliseCode(code) + ", " +
                $"{"on both registers, each without the other's records at the time (apart, or one did not answer in time)"}: " +
                And(added.Select(a => a.Name + " on Register " + a.Register.ToString(CultureInfo.InvariantCulture)).ToList()) +
                ". Sales under the code go to " + keptName + " - the one added first - on both registers; a sale meant for the other is moved with a correction.",
            [Checked("Both records are kept; the code stays with " + keptName + ".")]);
    }

    // --- A booth or stand number given to two booths ---

    /// <summary>One booth code given to two booths: both stay, each with its own rent, and one is given another code.</summary>
    public static SyncConflict BoothCode(BoothDuplicate duplicate)
    {
        ArgumentNullException.ThrowIfNull(duplicate);
        // Booth codes are keyed upper-case, so codes differing only in case share one finding.
        return new SyncConflict(ConflictKind.BoothCode, duplicate.Code.ToUpperInvariant(), duplicate.Booths.Count,
            "Booth code " + duplicate.Code + " given to two booths",
            duplicate.Describe(),
            [Checked("Both booths stay, each with its own rent. Give one of them another code in Settings > Booths/Stands.")]);
    }

    /// <summary>One item type code (<see cref="ItemType.Code"/>) added for different types: the admin may turn one of the active types off, or leave both in use.</summary>
    public static SyncConflict ItemTypeCode(ItemTypeDuplicate duplicate)
    {
        ArgumentNullException.ThrowIfNull(duplicate);
        var live = duplicate.Types.Where(t => t.Active).ToList();
        // The weight and the turn-off choices count only active types. The last choice leaves both
        // in use.
        return new SyncConflict(ConflictKind.ItemTypeCode, duplicate.Code, live.Count,
            "Item type " + duplicate.Code + " added on both registers",
            duplicate.Describe(),
            [
                .. live.Select(t => new ConflictChoice("Turn off " + t.Name, $"{t.Name} is kept for old sales but not offered for new ones; {duplicate.Code} then means the other.",
                    new ConflictEffect.TurnOffItemType(t.Id))),
                Checked($"Both stay in use; {duplicate.Code} means {ItemType.Pick(duplicate.Types, duplicate.Code).Name} at the counter."),
            ]);
    }

    // --- Two vendor sales that apply at once ---

    /// <summary>Two vendor sales set up apart apply to the same items at once: the one that starts first applies.</summary>
    public static SyncConflict VendorSaleOverlap(DealerSaleOverlap overlap, DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(overlap);
        return new SyncConflict(ConflictKind.VendorSaleOverlap,
            string.Join("+", new[] { overlap.First.Id, overlap.Second.Id }.Order().Select(i => i.ToString("D"))), 1,
            Dealer.NormaliseCode(overlap.First.DealerCode) + ": two vendor sales at once",
            overlap.Describe(today),
            [Checked($"The sale that starts first applies. Change or end the other in Settings > Vendor sales.")]);
    }

    // --- An invoice number written twice ---

    /// <summary>One register wrote more than one sale under one invoice number: the first is kept, and the others are set aside from every total and report.</summary>
    public static SyncConflict InvoiceTwice(string invoice, IReadOnlyList<string> setAside)
    {
        ArgumentNullException.ThrowIfNull(setAside);
        // The register is taken from the text before the first hyphen of the invoice number.
        return new SyncConflict(ConflictKind.InvoiceTwice, invoice, 1 + setAside.Count,
            $"Invoice {invoice} written twice",
            $"Register {invoice.Split('-')[0]} wrote more than one sale numbered {invoice}: the first is kept, on every register; " +
                $"{And(setAside)} {(setAside.Count == 1 ? "is" : "are")} kept in the log but counted in no total or report. No register does " +
                "this by itself - that register's program is broken or was tampered with. Check its drawer and card slips: money taken on a sale set aside is in no report. Call Fenwick Support.",
            [Checked("Invoice " + invoice + " stays the first sale's; the other is set aside. Fenwick Support has been told.")]);
    }

    /// <summary>
    /// A W-9 from the vendor portal accepted on one register and turned down on another: the first answer in the
    /// log stands until an admin decides.
    /// </summary>
    public static SyncConflict W9Answer(IReadOnlyList<VendorW9Decision> answers)
    {
        ArgumentNullException.ThrowIfNull(answers);
        // answers must not be empty. The first element is the first in the log and decides which
        // choice is listed first.
        var first = answers[0];
        var vendor = Dealer.NormaliseCode(first.VendorCode);
        var accept = new ConflictChoice("Accept the W-9",
            "Counts it as accepted on every register; the vendor's Tax section stays as the acceptance saved it. The vendor portal is told, unless it was told already.", ConflictEffect.None);
        var refuse = new ConflictChoice("Turn the W-9 down",
            "Counts it as turned down on every register. The Tax section the acceptance saved stays on the vendor: change it on their form (F11 L) if it is not right. The vendor portal is told, unless it was told already.", ConflictEffect.None);
        return new SyncConflict(ConflictKind.W9Answer, first.SubmissionId, answers.Count,
            vendor + ": a W-9 from the vendor portal accepted on one register and turned down on the other",
            vendor + "'s W-9 was " + And(answers.Select(a => (a.Accepted ? "accepted" : "turned down") + " on Register " + a.Register.ToString(CultureInfo.InvariantCulture) + " by " + a.By).ToList()) +
                ", on both registers, each without the other's records at the time (apart, or one did not answer in time). Accepting it saved its Tax section on the vendor; " +
                "turning it down changed nothing there. Until this is answered the first in the log stands - " + (first.Accepted ? "accepted" : "turned down") +
                " - and that is what the vendor portal is told; it takes one answer per W-9.",
            first.Accepted ? [accept, refuse] : [refuse, accept]);
    }

    /// <summary>
    /// A change to a vendor's details from the vendor portal accepted on one register and turned down on another:
    /// the first answer in the log stands while it is open, and the vendor's checks are held until it is answered.
    /// Turning it down puts the vendor's details back as they were before it was accepted.
    /// </summary>
    public static SyncConflict ChangeAnswer(IReadOnlyList<VendorChangeDecision> answers)
    {
        ArgumentNullException.ThrowIfNull(answers);
        var first = answers[0];
        // The first answer that carries a readable vendor code names the vendor.
        var vendor = Dealer.NormaliseCode(answers.FirstOrDefault(a => a.VendorCode != "?")?.VendorCode ?? first.VendorCode);
        // At least one answer must be an acceptance: First throws otherwise. The put-back uses
        // that acceptance's before and applied details.
        var acceptDecision = answers.First(a => a.Accepted);
        var accept = new ConflictChoice("Accept the change",
            "Counts it as accepted on every register; the vendor's details stay as the acceptance saved them, and their checks are printed again. " +
                "A change not yet told to the vendor portal is told this answer; one told already keeps the answer it heard first.", ConflictEffect.None);
        var refuse = new ConflictChoice("Turn the change down",
            "Counts it as turned down on every register, and puts the vendor's details back as they were before it was accepted - refused, " +
                "with nothing changed, if they were changed again since: then put them right on the vendor's form (F11 L) and answer again. " +
                "Their checks are printed again once it is answered. " +
                "A change not yet told to the vendor portal is told this answer; one told already keeps the answer it heard first.",
            new ConflictEffect.PutBackVendorDetails(first.VendorId, acceptDecision.Before, acceptDecision.Applied));
        return new SyncConflict(ConflictKind.ChangeAnswer, first.RequestId, answers.Count,
            vendor + ": a change from the vendor portal accepted on one register and turned down on the other",
            vendor + "'s change was " + And(answers.Select(a => (a.Accepted ? "accepted" : "turned down") + " on Register " + a.Register.ToString(CultureInfo.InvariantCulture) + " by " + a.By).ToList()) +
                ", on both registers, each without the other's records at the time (apart, or one did not answer in time). Accepting it saved " +
                "the details on the vendor - the address their checks are mailed to among them - so no check is printed for " + vendor + " until this is answered. " +
                "Until then the first in the log stands - " + (first.Accepted ? "accepted" : "turned down") + ". Each register may have told the " +
                "vendor portal its own answer while they were apart, and the portal keeps the first it heard: the vendor may have seen either. If " +
                "they saw the other, tell them.",
            first.Accepted ? [accept, refuse] : [refuse, accept])
        { Holds = [new(HoldKind.VendorChecks, vendor)] };
    }
}
