using JalmeTia.Core;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Layaways;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.StoredValue;
using JalmeTia.Core.Store;

namespace JalmeTia.Data;

// ---------------------------------------------------------------------------
// The LayawayBook (39, 41): layaways as the staff see them, over the layaway records
// (ILayawayRepository) and the sale they complete into (ISaleRepository). Opening one takes
// the deposit through the register's own payment path. Paying adds a payment toward the
// balance. Completing hands the layaway to the sale path. Cancelling refunds to the register
// or credits the customer as the settings name.
//
// Depends on: ILayawayRepository, ISaleRepository, the store settings.
// ---------------------------------------------------------------------------
public sealed class LayawayBook(ILayawayRepository layaways, ISaleRepository sales, Func<StoreSettings> store,
                                Func<DayLocks>? locks = null)
{
    /// <summary>The layaway rules the company works to (38, 60).</summary>
    public LayawaySettings Settings => store.Invoke().Layaways;

    /// <summary>Every layaway there has been.</summary>
    public IReadOnlyList<Layaway> All()
    {
        var closed = locks?.Invoke();
        // With no day closed, the records pass through unchanged; otherwise only openings and
        // cancellations get a counted-on date, while payments keep their own.
        if (closed is null || closed == DayLocks.None)
            return Layaway.From(layaways.Opened(), layaways.Payments(), layaways.Cancellations(), sales.LayawayCompletions());
        // A cash-desk correction is counted where the cash is (94): openings and cancellations
        // that a closed day moves carry the date they count on.
        return Layaway.From(
            layaways.Opened().Select(o => closed.Moved(o.At, o.Origin) is { } d ? o with { CountsOn = d } : o),
            layaways.Payments(),
            layaways.Cancellations().Select(c => closed.Moved(c.By.At, c.Origin) is { } d ? c with { CountsOn = d } : c),
            sales.LayawayCompletions());
    }

    /// <summary>One layaway by its id.</summary>
    public Layaway Find(Guid id) => All().FirstOrDefault(l => l.Opened.Id == id)
        ?? throw new InvalidOperationException("There is no such layaway.");

    /// <summary>The layaways flagged with a conflict (38).</summary>
    public IReadOnlyList<Layaway> Conflicts() =>
        new SnapshotList<Layaway>(All().Where(l => l.Conflict is not null).ToList());

    /// <summary>
    /// Every payment taken on a layaway (76, 94): the deposit and each payment toward it, as the
    /// X and Z reports' "taken" section names them - each counted where its cash is.
    /// </summary>
    public IReadOnlyList<LayawayPaymentTaken> PaymentsTaken()
    {
        // A payment whose layaway is not found among the openings is named "LA-?" rather than
        // dropped, so its cash still shows on the report.
        var codes = layaways.Opened().ToDictionary(o => o.Id, o => o.Code);
        var closed = locks?.Invoke();
        // Only payments with a sequence above zero carry an entry order into the day-lock lookup;
        // without one the lookup goes by time alone.
        return new SnapshotList<LayawayPaymentTaken>(layaways.Payments().Select(p => new LayawayPaymentTaken(
            p.By.At, p.By.StationName, codes.GetValueOrDefault(p.LayawayId) ?? "LA-?", p.Tender, p.Register)
        { CountsOn = closed?.Moved(p.By.At, p.Seq > 0 ? new EntryOrder(0, p.Register, p.Seq) : null) }).ToList());
    }

    // -----------------------------------------------------------------------
    // Opening: the layaway is recorded with its deposit.
    // -----------------------------------------------------------------------
    public Layaway Open(Invoice invoice, Tender deposit, DateOnly pickupBy,
        PostedBy by, Operator cashier)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        ArgumentNullException.ThrowIfNull(deposit);
        ArgumentNullException.ThrowIfNull(by);
        // The deposit goes through the same money rule as every later payment.
        RequireMoney(deposit);
        var opened = LayawayOpened.From(invoice, Guid.CreateVersion7(by.At), by.At, by.StationName,
            cashier, pickupBy, deposit.Amount, Settings);
        var dep = new LayawayPayment(Guid.CreateVersion7(by.At), opened.Id, deposit, by);
        layaways.Open(opened, dep);
        // The layaway is read back after recording, so the caller sees it built from the stored
        // records rather than from the objects passed in.
        return Find(opened.Id);
    }

    // -----------------------------------------------------------------------
    // Paying toward a layaway (41): nobody is taken past the balance.
    // -----------------------------------------------------------------------
    public (Layaway Layaway, LayawayPayment Payment) Pay(Guid layawayId, Tender tender, PostedBy by)
    {
        ArgumentNullException.ThrowIfNull(tender);
        ArgumentNullException.ThrowIfNull(by);
        RequireMoney(tender);
        var layaway = Find(layawayId);
        // A zero or negative payment is refused before the status check, so it never reaches the
        // overpaid exception.
        if (tender.Amount <= 0)
            throw new InvalidOperationException("A payment on " + layaway.Opened.Code + " is above zero.");
        // The layaway's own status is checked before the amount, so a cancelled or completed
        // layaway names its state (69).
        if (layaway.Status != LayawayStatus.Open)
            throw new LayawayOverpaidException(layaway.Opened.Code, tender.Amount, 0, layaway.Status.ToString().ToLowerInvariant());
        // A payment may equal the amount due, which clears the layaway, but may not exceed it.
        if (tender.Amount > layaway.Due) throw new LayawayOverpaidException(layaway.Opened.Code, tender.Amount, layaway.Due, null);
        var payment = new LayawayPayment(Guid.CreateVersion7(by.At), layawayId, tender, by);
        layaways.Pay(payment);
        // The layaway is read again so the returned due amount includes this payment.
        return (Find(layawayId), payment);
    }

    // -----------------------------------------------------------------------
    // Collecting (38): the layaway is completed into a sale.
    // -----------------------------------------------------------------------
    public CompletedSale Complete(Guid layawayId, PostedBy by, Operator cashier)
    {
        ArgumentNullException.ThrowIfNull(by);
        return sales.CompleteLayaway(Find(layawayId), by.At, by.StationName, cashier);
    }

    // -----------------------------------------------------------------------
    // Cancelling (40): the direction the settings name - refunded where the drawer
    // was, credited where the customer account was, forfeited where the shop decided.
    // -----------------------------------------------------------------------
    public (LayawayCancelled Cancelled, LayawayPayment? RegisterRefund) Cancel(
        Guid layawayId, string note, PostedBy by)
    {
        ArgumentNullException.ThrowIfNull(by);
        if (string.IsNullOrWhiteSpace(note)) throw new ArgumentException("Say why: a note is required.", nameof(note));
        // Checked before any repository work: cancelling a layaway that is not Open - already
        // cancelled or already collected - names the state.
        var check = Find(layawayId);
        // The overpaid exception is reused with zero amounts and the status in lower case to name
        // why the cancel was refused.
        if (check.Status != LayawayStatus.Open)
            throw new LayawayOverpaidException(check.Opened.Code, 0, 0, check.Status.ToString().ToLowerInvariant());
        // A company whose settings ask for store credit it does not keep falls
        // back to a refund to the register.
        var settings = Settings;
        // The substitution is made on a copy for this one cancel only; the stored settings are
        // left as they are.
        if (settings.Cancel == LayawayCancelPolicy.StoreCredit && !store.Invoke().AllowStoreCredit)
            settings = settings with { Cancel = LayawayCancelPolicy.Refund };
        // The plan is worked out inside the repository's callback on the layaway it hands in, so
        // the amounts come from the state the cancel is recorded against, not from the earlier
        // check.
        var (c, refund, credit) = layaways.Cancel(layawayId, layaway =>
        {
            var (amount, returned, retained) = layaway.CancelPlan(settings);
            var cancelled = new LayawayCancelled(Guid.CreateVersion7(by.At), layawayId, settings.Cancel,
                amount, returned, note.Trim(), by);
            // The retained amount leaves the drawer as a negative cash payment. For example, 30.00
            // retained is recorded as cash of -30.00.
            LayawayPayment? refundPayment = retained > 0
                ? new LayawayPayment(Guid.CreateVersion7(by.At), layawayId, new Tender(TenderKind.Cash, -retained), by)
                : null;
            // Only a returned amount above zero becomes store credit; the credit is given back to
            // the repository to record with the cancellation, not through the StoredValueBook.
            StoredValueAdjustment? creditAdjustment = returned > 0
                ? StoredValueBook.CreditFromLayaway(layaway.Opened.Customer, returned, "Layaway " + layaway.Opened.Code + " cancelled", by)
                : null;
            return (cancelled, refundPayment, creditAdjustment);
        });
        return (c, refund);
    }

    /// <summary>
    /// The rule the payment paths share (41): only money goes toward a layaway, and a card
    /// payment needs an approval.
    /// </summary>
    private static void RequireMoney(Tender tender)
    {
        if (!tender.IsMoney) throw new ArgumentException("A layaway is paid in cash, by check or by card.", nameof(tender));
        // A card tender needs either the terminal's approval or the separate-machine flag; a card
        // with neither is refused.
        if (tender is { Kind: TenderKind.Card, Card: null, SeparateMachine: false })
            throw new ArgumentException("A card payment needs the terminal's approval, or the separate card machine's.", nameof(tender));
    }
}
