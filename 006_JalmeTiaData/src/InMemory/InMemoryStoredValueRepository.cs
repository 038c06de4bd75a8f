using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Sales;
using JalmeTia.Core.StoredValue;

namespace JalmeTia.Data.InMemory;

/// <summary>
/// The store credit and gift card movements held in memory, with the same rule as
/// <see cref="Sqlite.SqliteStoredValueRepository"/>: no card may be brought in while it
/// still has value left.
/// </summary>
/// <remarks>
/// The order of entry is given here: within a living app it is what says when
/// two things happened.
/// </remarks>
public sealed class InMemoryStoredValueRepository : IStoredValueRepository
{
    private readonly System.Threading.Lock _gate;
    private readonly List<StoredValueAdjustment> _items;
    private readonly Func<IReadOnlyList<CompletedSale>>? _sales;
    private long _seq;

    /// <summary>Create an empty record.</summary>
    /// <param name="sales">The sales there may be, for telling what value a card still has.</param>
    public InMemoryStoredValueRepository(Func<IReadOnlyList<CompletedSale>>? sales = null)
    {
        _sales = sales;
        _gate = new System.Threading.Lock();
        _items = [];
    }

    /// <inheritdoc />
    public IReadOnlyList<StoredValueAdjustment> Adjustments()
    {
        using (_gate.EnterScope()) return [.. _items];
    }

    /// <inheritdoc />
    /// <exception cref="GiftCardActiveException">
    ///     The adjustment brings the account in, but it still has value.
    /// </exception>
    public void Adjust(StoredValueAdjustment adjustment)
    {
        ArgumentNullException.ThrowIfNull(adjustment);
        // What still uses the account, read without the lock: it touches no state of this repository.
        var sales = adjustment.BroughtIn ? _sales?.Invoke() ?? [] : (IReadOnlyList<CompletedSale>)Array.Empty<CompletedSale>();
        using (_gate.EnterScope())
        {
            // A card with any value left, worked out from the sales and these movements, is
            // refused before the adjustment is given an entry number.
            if (adjustment.BroughtIn &&
                StoredValueLedger.MovesOn(StoredValueLedger.Moves(sales, _items), adjustment.Account.AccountId) > 0)
                throw new GiftCardActiveException(adjustment.Account);

            _seq++;
            // The register number is always 1 in this store.
            _items.Add(adjustment with { Order = new EntryOrder(_seq, 1, _seq) });
        }
    }
}
