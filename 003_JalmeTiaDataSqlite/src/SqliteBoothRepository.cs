using System;
using System.Collections.Generic;
using System.Linq;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Security;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// <see cref="IBoothRepository"/> backed by the log: every booth created or changed is its own
/// event, and a Save that changes nothing writes nothing.
///
/// A change is checked inside the write's transaction against the log as it stands: a booth that
/// someone else changed since it was read is refused, and so is a change whose code clashes with
/// another booth's.
/// </summary>
public sealed class SqliteBoothRepository : IBoothRepository
{
    readonly PosDatabase _db;
    readonly Cached<BoothList> _current;

    public SqliteBoothRepository(PosDatabase db)
    {
        _db = db;
        // The list is read from the booth heads and cached. A fresh read against the log happens
        // only inside a write's transaction.
        _current = new Cached<BoothList>(db, () => Read(db.Heads("booth:")));
    }

    static BoothList Read(IEnumerable<RecordHead> heads)
    {
        // The entry id is paired with each record so that Versions can record which event last
        // wrote each booth.
        var records = heads.Select(h => (Record: PayloadJson.Read<BoothPayload>(h.Payload).ToRecord(), h.EntryId)).ToList();
        return BoothList.FromRecords(records.Select(r => r.Record)) with
        {
            // The event each booth was last written by: it tells whether a booth changed since it was read.
            Versions = records.ToDictionary(r => r.Record.Booth.Id, r => r.EntryId),
        };
    }

    public BoothList Current() => _current.Value;

    public IReadOnlyList<OverwrittenVersion> Save(BoothList before, BoothList after) => Save(before, after, null);

    public IReadOnlyList<OverwrittenVersion> Save(BoothList before, BoothList after, ChangedBy? by)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        // A list with a problem is refused before anything is appended.
        if (after.Problem(before) is { } problem)
            throw new ArgumentException(problem, nameof(after));

        var changes = after.ChangesFrom(before);
        // An unchanged list returns before a transaction is opened, so nothing is appended.
        if (changes.Count == 0) return [];
        return _db.Write(ctx =>
        {
            // The check uses the booth heads as they stand inside this transaction, not the cached
            // list, so no other write can slip in between the check and the append.
            var now = Read(ctx.Heads("booth:"));
            // A change whose code clashes with another booth's is refused.
            if (now.CodeClash(changes) is { } clash) throw new SaveRefusedException(clash);

            var displaced = new List<OverwrittenVersion>();
            var was = before.Records().ToDictionary(r => r.Booth.Id);
            foreach (var change in changes)
            {
                // A booth changed by someone else since it was read is refused here, against the
                // log's current version of it.
                if (before.Versions.TryGetValue(change.Booth.Id, out var versionWas)
                    && now.Versions.TryGetValue(change.Booth.Id, out var versionNow)
                    && versionWas != versionNow)
                {
                    throw new ChangedMeanwhileException("Booth " + (now.ById(change.Booth.Id)?.Code ?? change.Booth.Code));
                }
                var prior = was.GetValueOrDefault(change.Booth.Id);
                // The prior payload is written only for a booth that existed in the list that was
                // read. For a new booth it is null.
                ctx.AppendRecord("booth.saved", PayloadJson.Write(BoothPayload.From(change) with
                {
                    By = AuthorPayload.By(by),
                    AdminPinEntered = AuthorPayload.Pin(by),
                }), prior is null ? null : PayloadJson.Write(BoothPayload.From(prior)));
            }
            return displaced;
        });
    }

    // Saves the whole list against the current one.
    public IReadOnlyList<OverwrittenVersion> Save(BoothList booths) => Save(Current(), booths);
}
