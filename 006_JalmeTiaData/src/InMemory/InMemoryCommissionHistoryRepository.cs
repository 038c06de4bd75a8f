using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Reporting;

namespace JalmeTia.Data.InMemory;

/// <summary>
/// The single store's register of commission changes until the SQL Server database arrives (phase ⑦):
/// keeps them only for as long as the process runs, handing each recorded change an order key that is never reused
/// within it.
/// </summary>
public sealed class InMemoryCommissionHistoryRepository : ICommissionHistoryRepository
{
    private readonly Lock _gate = new();
    private readonly List<CommissionChange> _changes = [];

    /// <inheritdoc/>
    public IReadOnlyList<CommissionChange> All()
    {
        lock (_gate) return [.. _changes];
    }

    /// <inheritdoc/>
    public CommissionChange Record(CommissionChange change)
    {
        ArgumentNullException.ThrowIfNull(change);
        lock (_gate)
        {
            // One shared key space across every period — an in-memory stand-in has no month beside it to count
            var order = new EntryOrder(_changes.Count + 1, 0, _changes.Count + 1);
            var stored = change with { Order = order };
            _changes.Add(stored);
            return stored;
        }
    }
}
