using JalmeTia.Core;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Sales;
using JalmeTia.Core.StoredValue;
using JalmeTia.Core.Store;

namespace JalmeTia.Data;

// ---------------------------------------------------------------------------
// The StoredValueBook: one company's stored value, between the core's rules (StoredValueLedger) and
// the register's records (StoredValueAdjustments + the sale moves recorded on the sales). A card's
// or credit's balance is its moves: what it went up on, what each sale paid for it, its manual
// changes. Nobody else keeps a second balance.
//
// Depends on: ISaleRepository (the recorded card sales), IStoredValueRepository (the adjustments),
// StoredValueLedger (the rules).
// ---------------------------------------------------------------------------
public sealed class StoredValueBook(ISaleRepository sales, IStoredValueRepository adjustments,
                                    Func<StoreSettings> store, Func<DayLocks>? locks = null)
{
    /// <summary>Every move on a card or credit (or, null, all of them).</summary>
    public IReadOnlyList<StoredValueMove> Moves(string? accountId = null) =>
        StoredValueLedger.Moves(sales.WithStoredValue(accountId),
                                adjustments.Adjustments().Where(a => accountId is null || a.Account.AccountId == accountId));

    /// <summary>The balance of the card or credit with that id.</summary>
    public decimal Balance(string accountId) =>
        StoredValueLedger.Balance(Moves(accountId), accountId);

    /// <summary>What is owed today on cards or credits of that kind.</summary>
    public decimal Outstanding(StoredValueKind kind) => StoredValueLedger.Outstanding(Moves(), kind);

    /// <summary>Cards and credits reading below zero (76): what a collector writes off.</summary>
    public IReadOnlyList<(StoredValueRef Account, decimal Balance)> Overdrawn() =>
        StoredValueLedger.Overdrawn(Moves());

    /// <summary>
    /// Every correction, with the date its cash is counted on (94) where a closed day moves it;
    /// the card's and credit's own screens keep the records as they are.
    /// </summary>
    public IReadOnlyList<StoredValueAdjustment> Adjustments()
    {
        // Corrections are resolved first, so what comes out is the effective set; the card's and
        // credit's own screens read the raw records instead.
        var effective = StoredValueLedger.Effective(adjustments.Adjustments());
        var closed = locks?.Invoke();
        // With no lock source, or no days closed, the effective list is handed back as it is and
        // no copy is made.
        if (closed is null || closed == DayLocks.None) return effective;
        var counted = new List<StoredValueAdjustment>();
        // A day-lock move only changes the date an adjustment counts on; the adjustment itself is
        // kept as recorded, so its amount and account stay as entered.
        counted.AddRange(effective.Select(a => closed.Moved(a.By.At, a.Order) is { } d ? a with { CountsOn = d } : a));
        return new SnapshotList<StoredValueAdjustment>(counted);
    }

    /// <summary>Whether the card or credit has been used (its account record can no longer be edited).</summary>
    public bool OnRecord(string accountId) => Moves(accountId).Count > 0;

    /// <summary>Whether the card is worth selling again, and why not (78).</summary>
    public string? ActivationProblem(StoredValueRef card)
    {
        ArgumentNullException.ThrowIfNull(card);
        return StoredValueLedger.ActivationProblem(Moves(card.AccountId), card);
    }

    /// <summary>Account numbers that have been sold onto more than once (78): what a correction turns up.</summary>
    public IReadOnlyList<(StoredValueRef Account, int Times)> ActivatedAgain() =>
        StoredValueLedger.ActivatedAgain(Moves());

    /// <summary>Account numbers read on more than one register.</summary>
    public IReadOnlyList<(StoredValueRef Account, int Registers)> ReloadedApart() =>
        StoredValueLedger.ReloadedApart(Moves());

    /// <summary>
    /// An existing card read for a reload: its balance and the number of moves on it. Null for a
    /// card nothing has been recorded on - there is no balance to carry over.
    /// </summary>
    public (decimal Balance, int Count)? ReloadReading(StoredValueRef card)
    {
        ArgumentNullException.ThrowIfNull(card);
        var moves = Moves(card.AccountId);
        var count = StoredValueLedger.MovesOn(moves, card.AccountId);
        // A card with no moves gives null rather than a zero balance, so a reload cannot be
        // mistaken for one carrying a balance of nothing over.
        return count == 0 ? null : (StoredValueLedger.Balance(moves, card.AccountId), count);
    }

    /// <summary>
    /// What a read of a gift card code gives (79): a gift card's account, or the reason it gives
    /// none and the code should be read again.
    /// </summary>
    public (StoredValueRef Ref, string Problem) ReadGiftCard(string code)
    {
        var config = store.Invoke().GiftCards;
        // A full code the store accepts is taken at once; a bare card number is taken only for a
        // card that already has moves, so a new card cannot be started from a partial read.
        if (GiftCardCode.IsAcceptable(code, config.PreprintedCodes))
            return (GiftCardCode.Ref(code), null!);
        // A bare card number is honoured only when the card is already on record.
        if (GiftCardCode.IsCardNumber(code) && GiftCardCode.Ref(code) is { } old && OnRecord(old.AccountId))
            return (old, null!);
        // The tuple always carries exactly one of the two: an account with a null problem, or a
        // problem with a null account.
        return (null!, "That is not a gift card code - scan it again or type all of it.");
    }

    // -----------------------------------------------------------------------
    // Records.
    // -----------------------------------------------------------------------

    /// <summary>
    /// Brings in a gift card sold by another system (62), at the balance read off it. It is
    /// recorded as an adjustment marked as brought in.
    /// </summary>
    public StoredValueAdjustment BringInOldGiftCard(string number, decimal balance, string from, PostedBy by)
    {
        ArgumentNullException.ThrowIfNull(by);
        if (!GiftCardCode.IsCardNumber(number))
            throw new ArgumentException("An old card's number is 1 to 32 letters and digits.", nameof(number));
        if (string.IsNullOrWhiteSpace(from))
            throw new ArgumentException("Say which system the card came from.", nameof(from));
        // A brought-in balance must be above zero and in whole cents.
        Positive(balance);
        var card = GiftCardCode.Ref(number);
        // The same activation check as a sale, so a card number that already holds moves cannot be
        // brought in a second time.
        if (ActivationProblem(card) is { } problem) throw new InvalidOperationException(problem);
        return Record(new StoredValueAdjustment(Guid.CreateVersion7(by.At), card, balance,
            "Brought in from " + from.Trim() + ": a card sold before this register", by) { BroughtIn = true });
    }

    /// <summary>Issues store credit to a customer when the company allows it.</summary>
    public StoredValueAdjustment IssueStoreCredit(Customer customer, decimal amount, string note, PostedBy by)
    {
        ArgumentNullException.ThrowIfNull(customer);
        // The feature switch is read at the moment of issue, so turning it off stops new credit
        // while leaving existing balances alone.
        if (!store.Invoke().AllowStoreCredit) throw new InvalidOperationException("Store credit is off for this company (Settings > Features).");
        Positive(amount);
        return Record(new StoredValueAdjustment(Guid.CreateVersion7(by.At), StoredValueRef.ForCustomer(customer),
            amount, Required(note), by));
    }

    /// <summary>Adds or takes back money on a gift card already sold (manual editing).</summary>
    public StoredValueAdjustment AdjustGiftCard(StoredValueRef card, decimal amount, string note, PostedBy by, string? key = null)
    {
        ArgumentNullException.ThrowIfNull(card);
        if (card.Kind != StoredValueKind.GiftCard)
            throw new ArgumentException("Not a gift card.", nameof(card));
        // The change may be negative, but it must be whole cents and not zero.
        if (amount == 0 || amount != Money.Round(amount))
            throw new ArgumentException("The change is an amount in whole cents, not zero.", nameof(amount));
        // The result may reach zero but never go below it. For example, a card holding 5.00 takes
        // -5.00 but refuses -5.01.
        if (Balance(card.AccountId) + amount < 0)
            throw new InvalidOperationException($"{card.Label} holds {Money.Format(Balance(card.AccountId))}; it cannot go below zero.");
        return Record(new StoredValueAdjustment(Guid.CreateVersion7(by.At), card, amount, Required(note), by) { Key = key });
    }

    /// <summary>
    /// Writes off the negative (76): moves the card's or credit's balance back to zero and leaves
    /// the move that says what was absorbed, by whom and why. The amount must be the negation of
    /// the freshly read balance, so a write-off made on a screen that aged out is refused.
    /// </summary>
    public StoredValueAdjustment WriteOff(StoredValueRef account, decimal amount, string note, PostedBy by, string? key = null)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(by);
        var balance = Balance(account.AccountId);
        // A zero or positive balance has nothing to absorb.
        if (balance >= 0)
            throw new InvalidOperationException($"{account.Label} is not below zero (it holds {Money.Format(balance)}): nothing to write off.");
        // The amount must be the exact negation of the balance read now. For example, a balance of
        // -12.40 takes only 12.40, so a stale screen showing -10.00 is refused.
        if (amount != -balance)
            throw new InvalidOperationException($"{account.Label} now reads {Money.Format(balance)}, not {Money.Format(-amount)}: look at it again before writing it off.");
        return Record(new StoredValueAdjustment(Guid.CreateVersion7(by.At), account, amount, Required(note), by) { Key = key });
    }

    // -----------------------------------------------------------------------
    // Layaway cancellation credit: the amount is worked out by LayawayBook.Cancel and
    // supplied here; the layaway repository records it with the cancellation.
    // -----------------------------------------------------------------------
    internal static StoredValueAdjustment CreditFromLayaway(Customer customer, decimal amount, string note, PostedBy by) =>
        new(Guid.CreateVersion7(by.At), StoredValueRef.ForCustomer(customer), amount, note, by);

    /// <summary>
    /// Every manual change goes through this one path, so the adjustment that comes back is the one
    /// that was stored.
    /// </summary>
    private StoredValueAdjustment Record(StoredValueAdjustment adjustment)
    {
        adjustments.Adjust(adjustment);
        return adjustment;
    }

    private static void Positive(decimal amount)
    {
        if (amount <= 0 || amount != Money.Round(amount))
            throw new ArgumentException("The amount must be above zero, in whole cents.", nameof(amount));
    }

    private static string Required(string? note) =>
        string.IsNullOrWhiteSpace(note)
            ? throw new ArgumentException("Say why: a note is required.", nameof(note))
            : note.Trim();
}
