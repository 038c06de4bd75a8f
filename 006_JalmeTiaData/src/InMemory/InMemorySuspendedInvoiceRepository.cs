/*
 * Keeps suspended invoices in a locked in-memory list. Suspend stores a non-empty invoice under a
 * new id, List returns a copy, and Recall removes one by id and returns its invoice. Changed is
 * raised after each add or successful removal.
 */
using JalmeTia.Core.Sales;

namespace JalmeTia.Data.InMemory;

/// <summary>
/// Suspended invoices kept in memory, for tests.
/// </summary>
public sealed class InMemorySuspendedInvoiceRepository : ISuspendedInvoiceRepository
{
    private readonly System.Threading.Lock _gate = new();
    private readonly List<SuspendedInvoice> _parked = [];

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <inheritdoc />
    public SuspendedInvoice Suspend(Invoice invoice, string description, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        if (invoice.IsEmpty) throw new InvalidOperationException("There is nothing on this invoice to save.");
        // A blank or whitespace description is stored as "(no description)"; any other is trimmed.
        var parked = new SuspendedInvoice(Guid.NewGuid(), string.IsNullOrWhiteSpace(description) ? "(no description)" : description.Trim(), at, invoice);
        {
            using var _ = _gate.EnterScope();
            _parked.Add(parked);
        }
        // The lock's block has ended here, so handlers run without the lock held.
        Changed?.Invoke(this, EventArgs.Empty);
        return parked;
    }

    /// <inheritdoc />
    public IReadOnlyList<SuspendedInvoice> List()
    {
        using var _ = _gate.EnterScope();
        // A copy, so a caller can enumerate it while another thread suspends or recalls.
        return [.. _parked];
    }

    /// <inheritdoc />
    public Invoice? Recall(Guid id)
    {
        SuspendedInvoice? found;
        {
            using var _ = _gate.EnterScope();
            found = _parked.FirstOrDefault(p => p.Id == id);
            if (found is not null) _parked.Remove(found);
        }
        // An unknown id returns null and raises nothing.
        if (found is not null) Changed?.Invoke(this, EventArgs.Empty);
        return found?.Invoice;
    }
}
