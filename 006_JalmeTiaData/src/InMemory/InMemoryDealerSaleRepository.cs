using JalmeTia.Core;
using JalmeTia.Core.Sales;

namespace JalmeTia.Data.InMemory;

/// <summary>
/// Dealer sales kept in process memory.
///
/// Each row carries a version stamp, refreshed on save: the same conflict
/// handling the database uses, so the UI meets one behaviour however it's
/// backed. The UI writes the vendors' sales arrangements through this.
/// </summary>
public sealed class InMemoryDealerSaleRepository : IDealerSaleRepository
{
    private readonly Lock _gate = new();
    private readonly Dictionary<Guid, (DealerSale Sale, Guid Version)> _byId = new();

    /// <param name="sales">The sales the screen would start with.</param>
    public InMemoryDealerSaleRepository(IEnumerable<DealerSale> sales) =>
        Save([], [.. sales], DateOnly.MinValue);

    public IReadOnlyList<DealerSale> All()
    {
        using (_gate.EnterScope())
            return [.. _byId.Values.Select(r => r.Sale)
                .OrderBy(s => s.DealerCode, StringComparer.Ordinal)
                .ThenBy(s => s.Start).ThenBy(s => s.Id)];
    }

    public DealerSale? ActiveFor(string dealerCode, DateOnly day)
    {
        using (_gate.EnterScope())
            return DealerSale.ActiveFor(_byId.Values.Select(r => r.Sale), dealerCode, day);
    }

    /// <summary>One id-to-version stamp per stored sale, for the conflict
    /// check on save.</summary>
    public IReadOnlyDictionary<Guid, Guid> Versions()
    {
        using (_gate.EnterScope()) return _byId.ToDictionary(r => r.Key, r => r.Value.Version);
    }

    /// <param name="sales">The whole table.</param>
    /// <param name="today">
    /// The shop's today, for the check that nothing backdated is begun into
    /// — passed, so the rule is testable.
    /// </param>
    public IReadOnlyList<OverwrittenVersion> Save(IEnumerable<DealerSale> sales, DateOnly today) =>
        Save(All(), [.. sales], today);

    /// <param name="before">What the opener had — one saving what it didn't
    /// edit would restamp it, so only what it edited counts as changed.</param>
    /// <param name="after">Everything to look like once the save happens.</param>
    /// <param name="today">The shop's today, for the rule on a backdated begin.</param>
    /// <param name="loaded">The version the opener had per id (null for a
    /// save of new information) — one since changed belongs to someone else,
    /// and this refuses without writing anything if so.</param>
    public IReadOnlyList<OverwrittenVersion> Save(
        IReadOnlyList<DealerSale> before,
        IReadOnlyList<DealerSale> after,
        DateOnly today,
        IReadOnlyDictionary<Guid, Guid>? loaded = null)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        // Worked out before the lock is taken; the result depends only on the two lists passed in.
        var (changed, removed) = DealerSale.ChangesFrom(before, after);

        using var _ = _gate.EnterScope();
        // This is the stored table as it stands, not the caller's before list, so rows saved
        // meanwhile by someone else are also checked.
        var stored = _byId.Values.Select(r => r.Sale).ToList();

        //checked on a copy of the table as it would be, so a refusal
        //saves nothing
        var byId = changed.ToDictionary(s => s.Id);
        var gone = removed.ToHashSet();
        // For example, with stored A and B, where B is edited into B′ and A is removed, the table
        // checked is just B′.
        var problem = DealerSale.ProblemFor(
            [.. stored.Where(s => !gone.Contains(s.Id) && !byId.ContainsKey(s.Id)), .. changed],
            changed, today);
        if (problem is not null) throw new ArgumentException(problem, nameof(after));

        var overwritten = new List<OverwrittenVersion>();
        //fresh work against a row changed since is refused, not overwritten —
        //edit and delete alike; nothing writes while one stands
        foreach (var id in changed.Select(s => s.Id).Concat(removed))
            if (loaded is not null
                && loaded.TryGetValue(id, out var wasVersion)
                && _byId.TryGetValue(id, out var row) && wasVersion != row.Version)
                throw new ChangedMeanwhileException($"{row.Sale.DealerCode}'s sale from {RecordWords.Day(row.Sale.Start)}");
        // Writing starts only after every check has passed, so a refusal leaves the table
        // untouched.
        foreach (var sale in changed) _byId[sale.Id] = (sale, Guid.NewGuid());
        foreach (var id in removed) _byId.Remove(id);
        return overwritten;
    }
}
