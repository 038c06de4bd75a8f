using JalmeTia.Core.Plugins;
using JalmeTia.Core.Receipts;
using JalmeTia.Core.Sales;

namespace JalmeTia.Devices;

/// <summary>
/// A receipt that never reached paper: the receipt, why it failed, and when. The list of them waits
/// until each is reprinted or dismissed, and the sale screen says so.
/// </summary>
public sealed record UnprintedReceipt(Receipt Receipt, string Reason, DateTimeOffset At);

/// <summary>
/// Receipts waiting for a reprint, shared between the printing path and the sale screen; every read
/// and write takes the gate.
/// </summary>
public sealed class UnprintedReceipts
{
    readonly Lock _gate = new();
    readonly List<UnprintedReceipt> _items = [];

    /// <summary>Raised when a receipt is added or removed: the sale screen's banner follows it.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Returns a copy so callers can iterate while other threads add or remove entries.
    /// </summary>
    public IReadOnlyList<UnprintedReceipt> Items { get { using (_gate.EnterScope()) return [.. _items]; } }
    public int Count { get { using (_gate.EnterScope()) return _items.Count; } }

    public void Add(Receipt receipt, string reason, DateTimeOffset at)
    {
        // A null receipt would only fail later, inside the predicate, with the gate held.
        ArgumentNullException.ThrowIfNull(receipt);
        using (_gate.EnterScope())
        {
            // A reprint that fails again replaces its own entry rather than doubling it up: the list is
            // "receipts not yet printed", not a print log.
            _items.RemoveAll(i => i.Receipt.Name == receipt.Name);
            _items.Add(new UnprintedReceipt(receipt, reason, at));
        }
        // Raised outside the gate so a handler that reads Items or Count cannot deadlock on it.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>By invoice number: only a sale's own receipts, not ones that refer to another.</summary>
    public bool Remove(InvoiceNumber number)
    {
        // The flag is set inside the gate and Changed is raised outside it, and only when
        // something was actually removed.
        bool found;
        using (_gate.EnterScope())
            found = _items.RemoveAll(i => i.Receipt.Reference is null && i.Receipt.Number == number) > 0;
        if (found) Changed?.Invoke(this, EventArgs.Empty);
        return found;
    }

    public bool Remove(Receipt receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        bool found;
        using (_gate.EnterScope())
            found = _items.RemoveAll(i => i.Receipt.Name == receipt.Name) > 0;
        if (found) Changed?.Invoke(this, EventArgs.Empty);
        return found;
    }

    /// <summary>Plain text for the sale screen's banner, or nothing when there is nothing to say.</summary>
    public string Describe()
    {
        // One snapshot, so the count and the names cannot disagree if the list changes between
        // them.
        IReadOnlyList<UnprintedReceipt> snapshot = Items;
        return snapshot.Count switch
        {
            0 => string.Empty,
            1 => $"1 receipt not printed ({snapshot[0].Receipt.Name})",
            _ => $"{snapshot.Count} receipts not printed ({string.Join(", ", snapshot.Select(i => i.Receipt.Name))})",
        };
    }
}
