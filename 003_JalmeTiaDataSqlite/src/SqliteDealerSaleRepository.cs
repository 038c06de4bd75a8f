using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// A vendor's own commission, dated in force: reads come from the in-memory
/// cache (the database is the whole file); Save validates and appends ONE
/// dealer-sale.saved record per changed or removed sale to the server chain — a
/// shared head, so concurrent branches take turns — carrying the PRIOR version
/// of the range as the caller opened it. Unlike the vendor catalogue there is
/// NO code-taken rule: the same code legitimately has many ranges. OVERLAP is
/// the store's to refuse — one vendor percentage for one day — checked for the
/// whole save against the store's present.
///
/// A save carrying the RECORD ids the caller opened (Versions) is refused with
/// ChangedMeanwhileException when a sale it changes or removes was changed by
/// another writer since. A null opening is the force: the edit lands.
/// </summary>
public sealed class SqliteDealerSaleRepository : IDealerSaleRepository
{
    private readonly PosDatabase _db;

    // (ranges, record-id-by-sale-id), read again whenever the database advances.
    private readonly Cached<(List<DealerSale> All, Dictionary<Guid, Guid> Versions)> _all;

    public SqliteDealerSaleRepository(PosDatabase db)
    {
        _db = db;
        _all = new(db, () => Read(db.Heads("dealer-sale:")));
    }

    private static (List<DealerSale> All, Dictionary<Guid, Guid> Versions) Read(IEnumerable<RecordHead> heads)
    {
        var saves = heads.Select(h => (Sale: PayloadJson.Read<DealerSalePayload>(h.Payload), RecordId: h.EntryId)).ToList();
        // Removed sales stay in Versions but are dropped from All, so a removal's record id can
        // still be checked.
        var all = saves.Where(r => !r.Sale.Removed)
                       .Select(r => r.Sale.ToSale())
                       .OrderBy(s => s.DealerCode, StringComparer.Ordinal).ThenBy(s => s.Start).ThenBy(s => s.Id)
                       .ToList();
        // ToDictionary throws if two heads carry the same sale id.
        return (all, saves.ToDictionary(r => r.Sale.Id, r => r.RecordId));
    }

    /// <summary>
    /// All of the dated sale ranges, shared and immutable.
    /// </summary>
    public IReadOnlyList<DealerSale> All() => _all.Value.All.ToArray();

    /// <summary>
    /// The sale in force for this vendor on that day (the CURRENT ranges).
    /// </summary>
    public DealerSale? ActiveFor(string dealerCode, DateOnly day) =>
        DealerSale.ActiveFor(_all.Value.All, dealerCode, day);

    // The record ids the cache opened: a Save carrying the MAP is the honest
    // concurrent path — a range changed by another writer in between is refused,
    // never silently overwritten.
    public IReadOnlyDictionary<Guid, Guid> Versions() => new Dictionary<Guid, Guid>(_all.Value.Versions);

    /// <summary>
    /// Validates the whole save (no overlap) and appends one record per changed
    /// or removed sale to the shared head — force discipline, no loaded references.
    /// </summary>
    public IReadOnlyList<OverwrittenVersion> Save(IEnumerable<DealerSale> sales, DateOnly today)
    {
        // Before comes from the cache at call time, so this overload has no loaded versions and
        // races are not refused.
        var before = All();
        var after = new List<DealerSale>();
        after.AddRange(sales);
        return Save(before, after, today);
    }

    /// <summary>
    /// An edit/remove/add save: <paramref name="before"/> are the ranges as the
    /// cache had them when the page opened, <paramref name="after"/> the full
    /// intended state. Only the DELTA against <paramref name="before"/> is
    /// recorded: a concurrent save landing on an unchanged sale is left alone
    /// entirely, and a concurrent save's sale is never mistaken for a delete.
    /// With <paramref name="loaded"/>, a changed sale whose record moved since
    /// STOPS the save.
    /// </summary>
    public IReadOnlyList<OverwrittenVersion> Save(IReadOnlyList<DealerSale> before,
        IReadOnlyList<DealerSale> after, DateOnly today, IReadOnlyDictionary<Guid, Guid>? loaded = null) =>
        Save(before, after, today, loaded, null);

    /// <summary>
    /// The same save, authored.
    /// </summary>
    public IReadOnlyList<OverwrittenVersion> Save(IReadOnlyList<DealerSale> before,
        IReadOnlyList<DealerSale> after, DateOnly today, IReadOnlyDictionary<Guid, Guid>? loaded,
        ChangedBy? by)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        // An empty change set returns before the write, so it neither validates nor waits for the
        // lock.
        var (changed, removed) = DealerSale.ChangesFrom(before, after);
        // Nothing changed → nothing to check and nothing appended.
        if (changed.Count == 0 && removed.Count == 0) return [];

        return _db.Write(ctx =>
        {
            var (all, versions) = Read(ctx.Heads("dealer-sale:"));
            // The overlap check runs on the store's present, under the write lock.
            var gone = removed.ToHashSet();
            var byId = changed.ToDictionary(s => s.Id);
            // The candidate state is the store's current ranges minus removed and changed ids,
            // plus the changed ranges; ranges added by others since the page opened are kept and
            // checked too.
            var problem = DealerSale.ProblemFor(all.Where(s => !gone.Contains(s.Id) && !byId.ContainsKey(s.Id))
                                                  .Concat(changed).ToList(),
                                                changed, today);
            if (problem is not null) throw new ArgumentException(problem, nameof(after));
            var overwritten = new List<OverwrittenVersion>();

            void Land(DealerSale sale, bool isRemoved)
            {
                // Only sales present in both the opened map and the store are checked; a sale new
                // to either side lands without a version check.
                if (loaded is not null && loaded.TryGetValue(sale.Id, out var opened)
                    && versions.TryGetValue(sale.Id, out var standing) && opened != standing)
                    throw new ChangedMeanwhileException($"{sale.DealerCode}'s sale from {RecordWords.Day(sale.Start)}");
                // The prior record is taken from the caller's before, not from the store, so it
                // shows what the author saw.
                var prior = before.FirstOrDefault(b => b.Id == sale.Id);
                ctx.AppendRecord("dealer-sale.saved",
                    PayloadJson.Write(DealerSalePayload.From(sale, isRemoved) with {
                        By = AuthorPayload.By(by), AdminPinEntered = AuthorPayload.Pin(by) }),
                    prior is null ? null : PayloadJson.Write(DealerSalePayload.From(prior.Normalised(), false)), null);
            }

            // Changed sales first, then the removed ones.
            foreach (var sale in changed) Land(sale, false);
            // Removals are taken from before, so an id removed that before did not hold is not
            // appended.
            foreach (var removedSale in before.Where(s => gone.Contains(s.Id)))
                Land(removedSale.Normalised(), true);
            // The list is returned empty; nothing in this method adds to it.
            return overwritten;
        });
    }
}
