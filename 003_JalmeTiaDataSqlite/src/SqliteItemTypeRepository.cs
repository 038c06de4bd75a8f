/*
 * Stores item types as records under heads prefixed item-type:, read into a list ordered by code
 * and then id, plus a map from type id to newest entry id. Find, All and Versions answer from the
 * cached snapshot. Versions returns a copy that a caller can later pass back as loaded. Save works
 * out the changes between the caller's before and after lists and gives ids to new types. It
 * checks those changes against the stored set and against the versions the caller read, then
 * appends one record per change along with the before-state.
 */
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// The item types, one record each (head <c>item-type:&lt;code&gt;</c>), a change superseding the
/// last. <see cref="Save"/> reads the heads first and compares the versions they hold against what
/// the caller read: changes made on another till in between would otherwise be flattened when this
/// station writes back what IT read. A change the item type rules reject is refused.
/// </summary>
public sealed class SqliteItemTypeRepository : IItemTypeRepository
{
    private readonly PosDatabase _db;
    private readonly Cached<(List<ItemType> Types, Dictionary<Guid, Guid> Newest)> _all;

    public SqliteItemTypeRepository(PosDatabase db)
    {
        this._db = db;
        this._all = new(db, () => Read(db.Heads("item-type:")));
    }

    private static (List<ItemType> Types, Dictionary<Guid, Guid> Newest) Read(
        IEnumerable<RecordHead> heads)
    {
        List<(ItemType Type, Guid Entry)> rows = heads
            .Select(h => (PayloadJson.Read<ItemTypePayload>(h.Payload).ToType(), h.EntryId))
            .ToList();
        // ThenBy(Id) fixes the order when two types share a code.
        return (rows
                .Select(r => r.Type)
                .OrderBy(t => t.Code, StringComparer.OrdinalIgnoreCase)
                .ThenBy(t => t.Id)
                .ToList(),
            rows.ToDictionary(r => r.Type.Id, r => r.Entry));
    }

    public ItemType? Find(string code) => ItemType.Pick(this._all.Value.Types, code);

    public IReadOnlyList<ItemType> All() => [.. this._all.Value.Types];

    public IReadOnlyDictionary<Guid, Guid> Versions() =>
        new Dictionary<Guid, Guid>(this._all.Value.Newest);

    /// <summary>
    /// Uses the cached list as before and passes no loaded versions, so no changed-meanwhile check
    /// is made.
    /// </summary>
    public IReadOnlyList<OverwrittenVersion> Save(IEnumerable<ItemType> types) =>
        this.Save(this.All(), types);

    public IReadOnlyList<OverwrittenVersion> Save(
        IReadOnlyList<ItemType> before,
        IEnumerable<ItemType> after,
        IReadOnlyDictionary<Guid, Guid>? loaded = null) =>
        this.Save(before, after, loaded, by: null);

    public IReadOnlyList<OverwrittenVersion> Save(
        IReadOnlyList<ItemType> before,
        IEnumerable<ItemType> after,
        IReadOnlyDictionary<Guid, Guid>? loaded,
        ChangedBy? by)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        List<ItemType> wanted = after.ToList();
        // New ids are drawn before the write, one per wanted entry by position, so fresh[i] lines
        // up with wanted[i].
        List<Guid> fresh = wanted.Select(t => t.Id == Guid.Empty ? Guid.CreateVersion7() : t.Id).ToList();
        return this._db.Write(ctx =>
        {
            (List<ItemType> stored, Dictionary<Guid, Guid> newest) = Read(ctx.Heads("item-type:"));
            // A type with an empty id takes the id of the stored type Pick returns for its code,
            // or its fresh id if Pick finds none, so it lines up with any stored type of that
            // code.
            IReadOnlyList<ItemType> changes = ItemType.ChangesFrom(before, wanted.Select((t, i) => t.Id == Guid.Empty
                ? t with { Id = ItemType.Pick(stored, t.Code)?.Id ?? fresh[i] }
                : t));
            // Validation runs against the stored set read inside the write, not against the
            // caller's before list.
            string? refusal = ItemType.Problem(stored, changes);
            if (refusal is { })
            {
                throw new SaveRefusedException(refusal);
            }
            List<OverwrittenVersion> overwrote = [];
            foreach (ItemType type in changes)
            {
                // The check is skipped when loaded is null, when the type is missing from loaded,
                // or when it is not yet on file. It throws only when the version the caller read
                // differs from the current one.
                if (loaded is { } && loaded.TryGetValue(type.Id, out Guid readAt)
                    && newest.TryGetValue(type.Id, out Guid now) && readAt != now)
                {
                    throw new ChangedMeanwhileException("Item type " + type.Code);
                }
                // The prior payload comes from the caller's before list, so a type not in it is
                // written with a null prior.
                ItemType? old = before.FirstOrDefault(b => b.Id == type.Id);
                string payload = PayloadJson.Write(ItemTypePayload.From(type) with
                {
                    By = AuthorPayload.By(by),
                    AdminPinEntered = AuthorPayload.Pin(by),
                });
                string? prior = old is { } ? PayloadJson.Write(ItemTypePayload.From(old)) : null;
                ctx.AppendRecord("item-type.saved", payload, prior, null);
            }
            return overwrote;
        });
    }
}
