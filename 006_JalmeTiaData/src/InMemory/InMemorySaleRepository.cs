using JalmeTia.Core.Corrections;
using JalmeTia.Core.Layaways;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Returns;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.StoredValue;

namespace JalmeTia.Data.InMemory;

/// <summary>
/// The single store register until the SQL Server database arrives (phase ⑦): keeps completed sales only for as
/// long as the process runs, but hands out invoice numbers that never repeat within it.
/// </summary>
public sealed class InMemorySaleRepository(InvoiceNumberSequence sequence, IEnumerable<CompletedSale>? alreadyCompleted = null, Func<IReadOnlyList<StoredValueAdjustment>>? adjustments = null) : ISaleRepository
{
    private readonly Lock _gate = new();
    private readonly List<CompletedSale> _completed = [.. alreadyCompleted ?? []];
    private readonly List<VoidedSale> _voided = [];
    private InvoiceNumberSequence sequence = sequence;
    private Func<IReadOnlyList<StoredValueAdjustment>>? adjustments = adjustments;

    /// <inheritdoc/>
    public InvoiceNumber NextNumber => sequence.Peek();

    /// <summary>The gift card limits to enforce at completion, when any are set.</summary>
    public Func<GiftCardSettings>? GiftCardLimits { get; init; }

    /// <summary>Closed days, when any are enforced — a sale or void dated to a closed day counts on the day it is moved to.</summary>
    public Func<DayLocks>? Locks { get; init; }

    /// <summary>Every card authorization ever written, when the screens know them — CompleteReturn and CompleteVoid hand them to the card check before a card goes back.</summary>
    public Func<IReadOnlyList<CardAttempt>>? CardAttempts { get; init; }

    /// <inheritdoc/>
    public IReadOnlyList<CompletedSale> Completed
    {
        get
        {
            List<CompletedSale> withheld;
            lock (_gate) withheld = _completed.ToList();
            // One DayLocks call for the whole list, outside the gate so reading the locks never holds the store up
            var locks = Locks?.Invoke();
            // Only the returned copies carry CountsOn; the stored sales are never rewritten, so
            // reopening a day changes what later reads report.
            return locks is null ? withheld :
                [.. withheld.Select(s => locks.Moved(s.CompletedAt, null) is { } counts ? s with { CountsOn = counts } : s)];
        }
    }

    /// <inheritdoc/>
    public IReadOnlyList<VoidedSale> Voided
    {
        get
        {
            List<VoidedSale> withheld;
            lock (_gate) withheld = _voided.ToList();
            var locks = Locks?.Invoke();
            return locks is null ? withheld :
                [.. withheld.Select(v => locks.Moved(v.VoidedAt, null) is { } counts ? v with { CountsOn = counts } : v)];
        }
    }

    /// <summary>Records a settled sale, stamped with <paramref name="stationName"/> and <paramref name="cashier"/>, under the next invoice number.</summary>
    /// <exception cref="InvalidOperationException"><paramref name="settlement"/> is not complete.</exception>
    public CompletedSale Complete(Invoice invoice, Settlement settlement, DateTimeOffset at, string stationName,
        Operator? cashier = null)
    {
        lock (_gate)
        {
            if (!settlement.CanComplete)
                throw new InvalidOperationException(settlement.Problem);

            // The number is only peeked here and taken after the gift card check, so a sale that
            // throws inside From or the check uses up no number.
            var sale = CompletedSale.From(invoice, settlement, sequence.Peek(), at, stationName, cashier);
            if (sale.GiftCards.Count > 0)
            {
                // Checked against the ledger as it stands now and the limits as of now; whatever the check reports
                // is kept on the sale as the balances loaded
                var refused = GiftCardWriteCheck.Refuse(sale, StoredValueLedger.Moves(_completed, adjustments?.Invoke() ?? []), GiftCardLimits?.Invoke());
                // An empty refusal list leaves LoadedBalances as From set it.
                if (refused.Count > 0) sale = sale with { LoadedBalances = refused };
            }
            // Next runs only once nothing can throw any more, so invoice numbers stay without
            // gaps.
            sequence.Next();
            _completed.Add(sale);
            return sale;
        }
    }

    /// <summary>Records a return — moving the stock back — as another completed sale, under the next invoice number.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="plan"/> is <see langword="null"/>.</exception>
    /// <exception cref="InvalidOperationException">
    /// <paramref name="refunds"/> would not settle what is owed back — or, when <paramref name="moneyBack"/> is
    /// <see langword="false"/>, the invoice has had another return since this one was started.
    /// The check runs inside the lock, so two refunds of the same invoice cannot race past it.</exception>
    public CompletedSale CompleteReturn(
        ReturnPlan plan,
        IReadOnlyList<Tender> refunds,
        DateTimeOffset at,
        string stationName,
        Operator? cashier = null,
        bool moneyBack = false)
    {
        ArgumentNullException.ThrowIfNull(plan);
        lock (_gate)
        {
            var problem = plan.RefundProblem(refunds);
            if (problem != null) throw new InvalidOperationException(problem);
            // A second return of the same invoice cannot be refused on what it would leave — the inventory
            // rules end the history at "nothing left to take" — so it is refused for having moved underneath
            if (!moneyBack && _completed.Count(s => s.ReturnOf == plan.Original.Number) != plan.History.Returns.Count)
                throw new InvalidOperationException($"Invoice {plan.Original.Number} has had another return since this one was started. Start it again.");
            // A card that never paid on the invoice, or already came back once, is one the totals check above cannot
            // see. A money-back waves the card past exactly as it waves the price past
            if (!moneyBack && CardAttempts is { } attempts) CardAttemptWriteCheck.Refuse(plan.Original.Number, sequence.Peek().Register, attempts());
            var sale = plan.ToSale(sequence.Peek(), at, stationName, refunds, cashier);
            sequence.Next();
            _completed.Add(sale);
            return sale;
        }
    }

    /// <summary>
    /// Records a void as a return to stock under the next invoice number. <paramref name="tenders"/> is
    /// how the refund was made; unless <paramref name="moneyBack"/>, the void is checked against the original's earlier
    /// returns as of <paramref name="startedAt"/> (or <paramref name="at"/>), the card attempts when they are known, and
    /// the gift card ledger.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="plan"/>, <paramref name="tenders"/> or <paramref name="approval"/> is <see langword="null"/>.</exception>
    public CompletedSale CompleteVoid(VoidPlan plan, IReadOnlyList<Tender> tenders, VoidApproval approval, DateTimeOffset at,
        string stationName, Operator? cashier = null, DateTimeOffset? startedAt = null, bool moneyBack = false)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(tenders);
        ArgumentNullException.ThrowIfNull(approval);
        lock (_gate)
        {
            // The sale is built before any checks so the gift card check can measure the cards it
            // would move; if a check throws, the sale is discarded unrecorded.
            var sale = plan.ToSale(sequence.Peek(), at, stationName, tenders, approval, cashier);
            // A money-back was handed over at the till, so none of the checks below apply to it
            if (!moneyBack)
            {
                // The cashier's clock reading at the start of the void is the one judged
                SaleVoidWriteCheck.Refuse(plan, _completed.Count(s => s.ReturnOf == plan.Original.Number), startedAt ?? at);
                if (CardAttempts is { } attempts) CardAttemptWriteCheck.Refuse(plan.Original.Number, sequence.Peek().Register, attempts());
            }
            if (sale.GiftCards.Count > 0 && !moneyBack)
                // What this void would leave each card with, measured against the ledger as it stands now
                GiftCardWriteCheck.Refuse(sale, StoredValueLedger.Moves(_completed, adjustments?.Invoke() ?? []));
            sequence.Next();
            _completed.Add(sale);
            return sale;
        }
    }

    /// <summary>
    /// Records a return with no receipt behind it as another completed sale under the next invoice
    /// number; <paramref name="customer"/> is the buyer when the cashier named one.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="plan"/> or <paramref name="approval"/> is <see langword="null"/>.</exception>
    public CompletedSale CompleteNoReceiptReturn(NoReceiptReturn plan, NoReceiptApproval approval, Customer? customer,
        DateTimeOffset at, string stationName, Operator? cashier = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(approval);
        lock (_gate)
        {
            var sale = plan.ToSale(sequence.Peek(), at, stationName, approval, customer, cashier);
            // A return takes the very next number like any sale
            sequence.Next();
            _completed.Add(sale);
            return sale;
        }
    }

    /// <summary>Records a cards-back — the card amount goes back and the stock does not — as a completed sale under the next invoice number carrying <paramref name="cardsBack"/>.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="original"/> is <see langword="null"/>.</exception>
    public CompletedSale CompleteCardsBack(CompletedSale original, IReadOnlyList<Tender> cardsBack, DateTimeOffset at, string stationName, VoidApproval approval,
        Operator? cashier = null)
    {
        ArgumentNullException.ThrowIfNull(original);
        lock (_gate)
        {
            var sale = SaleVoid.CardsBackOnly(original, cardsBack, sequence.Peek(), at, stationName, approval, cashier);
            sequence.Next();
            _completed.Add(sale);
            return sale;
        }
    }

    /// <inheritdoc/>
    /// <returns>The full-payment sale.</returns>
    public CompletedSale CompleteLayaway(Layaway layaway, DateTimeOffset at, string stationName, Operator? cashier = null)
    {
        ArgumentNullException.ThrowIfNull(layaway);
        lock (_gate)
        {
            // A layaway already paid off by a sale that has not been returned is not paid off twice
            var voided = _completed.Where(s => s.ReturnOf is not null).Select(s => s.ReturnOf!.Value).ToHashSet();
            if (_completed.Any(s => s.LayawayOf == layaway.Opened.Id && !s.IsReturn && !voided.Contains(s.Number)))
                throw new LayawayOverpaidException(layaway.Opened.Code, decimal.Zero, decimal.Zero, "completed");
            var sale = layaway.Complete(sequence.Peek(), at, stationName, cashier);
            sequence.Next();
            _completed.Add(sale);
            return sale;
        }
    }

    /// <inheritdoc/>
    public void RecordVoid(Invoice invoice, DateTimeOffset at, string stationName, Operator? cashier = null, bool adminPinEntered = false)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        // Only the snapshot of the lines is kept, and a void that never reached completion takes
        // no invoice number.
        lock (_gate) _voided.Add(new VoidedSale(at, stationName, [.. invoice.Lines], invoice.Totals, cashier?.AsCashier(), adminPinEntered));
    }
}
