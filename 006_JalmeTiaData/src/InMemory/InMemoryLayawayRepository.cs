using JalmeTia.Core.Layaways;
using JalmeTia.Core.Sales;
using JalmeTia.Core.StoredValue;

namespace JalmeTia.Data.InMemory;

/// <summary>
/// The layaways held in memory, with the same two rules as
/// <see cref="Sqlite.SqliteLayawayRepository"/>: a cancellation is recorded once, and it is
/// recorded as one batch – the record, the repayment and the store credit it gave back
/// belong to a single cancellation, and a failure part-way leaves none of them behind.
/// </summary>
public sealed class InMemoryLayawayRepository : ILayawayRepository
{
    private readonly System.Threading.Lock _gate;
    private readonly List<LayawayCancelled> _cancelled;
    private readonly List<LayawayOpened> _opened;
    private readonly List<LayawayPayment> _payments;
    private readonly IStoredValueRepository? _storedValue;

    /// <summary>Create an empty record.</summary>
    /// <param name="storedValue">
    /// The store's own store credit and gift card record, for a cancellation given back
    /// <i>to</i> one.
    /// </param>
    public InMemoryLayawayRepository(IStoredValueRepository? storedValue = null)
    {
        _storedValue = storedValue;
        _gate = new System.Threading.Lock();
        _opened = [];
        _payments = [];
        _cancelled = [];
    }

    /// <inheritdoc />
    public IReadOnlyList<LayawayOpened> Opened()
    {
        using (_gate.EnterScope()) return [.. _opened];
    }

    /// <inheritdoc />
    public IReadOnlyList<LayawayPayment> Payments()
    {
        using (_gate.EnterScope()) return [.. _payments];
    }

    /// <inheritdoc />
    public IReadOnlyList<LayawayCancelled> Cancellations()
    {
        using (_gate.EnterScope()) return [.. _cancelled];
    }

    /// <inheritdoc />
    public void Open(LayawayOpened opened, LayawayPayment deposit)
    {
        ArgumentNullException.ThrowIfNull(opened);
        ArgumentNullException.ThrowIfNull(deposit);
        using (_gate.EnterScope())
        {
            // The layaway and its deposit are added under one lock, so no reader sees a layaway
            // without its deposit.
            _opened.Add(opened);
            _payments.Add(deposit);
        }
    }

    /// <inheritdoc />
    public void Pay(LayawayPayment payment)
    {
        ArgumentNullException.ThrowIfNull(payment);
        using (_gate.EnterScope()) _payments.Add(payment);
    }

    /// <inheritdoc />
    public void Cancel(LayawayCancelled cancelled, LayawayPayment? refund)
    {
        ArgumentNullException.ThrowIfNull(cancelled);
        using (_gate.EnterScope())
        {
            _cancelled.Add(cancelled);
            if (refund is not null) _payments.Add(refund);
        }
    }

    /// <inheritdoc />
    public (LayawayCancelled Cancelled, LayawayPayment? Refund, StoredValueAdjustment? Credit) Cancel(
        Guid layawayId, Func<Layaway, (LayawayCancelled Cancelled, LayawayPayment? Refund, StoredValueAdjustment? Credit)> plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        using (_gate.EnterScope())
        {
            // The layaway is rebuilt from the stored records with no sales, so its status comes
            // only from what this store holds.
            var layaway = Layaway.From(_opened, _payments, _cancelled, Array.Empty<CompletedSale>())
                .FirstOrDefault(l => l.Opened.Id == layawayId)
                ?? throw new InvalidOperationException("There is no such layaway.");

            // Only an active layaway can be cancelled; any other status is refused before the plan
            // runs.
            if (layaway.Status != LayawayStatus.Open)
                throw new LayawayOverpaidException(layaway.Opened.Code, 0m, 0m, layaway.Status.ToString().ToLowerInvariant());

            // The plan runs under the lock, so no payment can land between reading the layaway and
            // recording its cancellation.
            var (cancelled, refund, credit) = plan(layaway);
            // The same place the database writes to: the credit given back is in the same
            // account system as a return that did not take its money back to cash.
            if (credit is not null)
                (_storedValue ?? throw new InvalidOperationException(
                    "This layaway store keeps no store credit, so a cancellation to store credit cannot be recorded."))
                    .Adjust(credit);
            _cancelled.Add(cancelled);
            if (refund is not null) _payments.Add(refund);
            return (cancelled, refund, credit);
        }
    }
}
