using JalmeTia.Core;
using JalmeTia.Core.Sales;

namespace JalmeTia.Data.InMemory;

/// <summary>
/// Item types kept in process memory.
///
/// Each row carries a version stamp that changes when it is saved — the same conflict
/// handling the database uses, so the UI meets one behaviour however it's backed.
/// </summary>
public sealed class InMemoryItemTypeRepository : IItemTypeRepository
{
    private readonly Lock _gate = new();
    private readonly Dictionary<Guid, (ItemType Type, Guid Version)> _byId = new();

    /// <param name="types">The types the screen would start with.</param>
    public InMemoryItemTypeRepository(IEnumerable<ItemType> types) =>
        Save([], types);

    public ItemType? Find(string code)
    {
        using (_gate.EnterScope()) return ItemType.Pick(_byId.Values.Select(r => r.Type), code);
    }

    /// <summary>In code order, blank one first.</summary>
    public IReadOnlyList<ItemType> All()
    {
        using (_gate.EnterScope()) return [.. _byId.Values.Select(r => r.Type)
            .OrderBy(t => t.Code, StringComparer.OrdinalIgnoreCase).ThenBy(t => t.Id)];
    }

    /// <summary>One id-to-version stamp per stored type — one already here
    /// changed since it was seen is one a save mustn't overwrite.</summary>
    public IReadOnlyDictionary<Guid, Guid> Versions()
    {
        using (_gate.EnterScope()) return _byId.ToDictionary(r => r.Key, r => r.Value.Version);
    }

    /// <summary>Every type there is, changed or not, saved against what is
    /// stored now.</summary>
    public IReadOnlyList<OverwrittenVersion> Save(IEnumerable<ItemType> types) =>
        Save(All(), types);

    /// <param name="before">What the opener had.</param>
    /// <param name="after">Everything to look like once the save happens.</param>
    /// <param name="loaded">The version the opener had per id (null for a
    /// save of new information) — one since changed belongs to someone else,
    /// and this refuses without writing anything if so.</param>
    public IReadOnlyList<OverwrittenVersion> Save(
        IReadOnlyList<ItemType> before,
        IEnumerable<ItemType> after,
        IReadOnlyDictionary<Guid, Guid>? loaded = null)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        using var _ = _gate.EnterScope();
        var stored = _byId.Values.Select(r => r.Type).ToList();

        // A type with no id takes the id of the stored type Pick finds for its code, so
        // re-entering a known code replaces that row instead of adding another.
        var changed = ItemType.ChangesFrom(before,
            after.Select(t => t.Id != Guid.Empty ? t : t with
            {
                Id = ItemType.Pick(stored, t.Code)?.Id ?? Guid.CreateVersion7(),
            }));

        // This checks only the changed rows against the stored ones; types dropped from after are
        // never removed here.
        var problem = ItemType.Problem(stored, changed);
        if (problem is not null) throw new SaveRefusedException(problem);

        var overwritten = new List<OverwrittenVersion>();
        //fresh work against a row changed since is refused, not overwritten —
        //nothing written while any one stands
        var conflict = changed.FirstOrDefault(t =>
            loaded is not null && loaded.TryGetValue(t.Id, out var wasVersion)
            && _byId.TryGetValue(t.Id, out var row) && wasVersion != row.Version);
        if (conflict is not null) throw new ChangedMeanwhileException("Item type " + conflict.Code);

        foreach (var t in changed) _byId[t.Id] = (t, Guid.NewGuid());
        return overwritten;
    }
}
