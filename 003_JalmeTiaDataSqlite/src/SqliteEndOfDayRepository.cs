using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Reporting;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// <see cref="IEndOfDayRepository"/> backed by the log: each taking and each reopening is one event,
/// and "taken" and "open" are what the fold over them says.
///
/// A CORRECTION does not erase the mistake. The taking it supersedes stays in the log, and the new
/// one carries <c>Replaces</c>.
/// </summary>
public sealed class SqliteEndOfDayRepository : IEndOfDayRepository
{
    PosDatabase _db;
    readonly Lock _gate = new();
    ((long Lamport, long Seq) Stamp, DayLocks Locks)? _cached;

    public SqliteEndOfDayRepository(PosDatabase db)
    {
        _db = db;
    }

    public IReadOnlyList<EndOfDayTaken> All() => _db.Read(conn =>
        DayCloseLog.Events(conn, null, null).Closes);

    public IReadOnlyList<EndOfDayReopened> Reopened() => _db.Read(conn =>
        DayCloseLog.Events(conn, null, null).Reopens);

    // One fold over the WHOLE log, cached against the clock stamp and rebuilt only when it moves.
    // The fold itself runs outside _gate.
    public DayLocks Locks()
    {
        // The stamp is read before the fold. If a write lands while the fold runs, the cache holds
        // the older stamp, so the next call sees a stamp mismatch and rebuilds.
        var stamp = _db.Stamp();
        lock (_gate)
        {
            if (_cached is { } cached && cached.Stamp == stamp)
                return cached.Locks;
        }
        var locks = _db.Read(conn => DayCloseLog.Locks(conn, null, null));
        // Two callers can fold at the same time. The last one to finish sets the cache, and both
        // results belong to stamps that were current when read.
        lock (_gate) _cached = (stamp, locks);
        return locks;
    }

    public void Record(EndOfDayTaken taken)
    {
        ArgumentNullException.ThrowIfNull(taken);
        var stored = taken with
        {
            Name = PayloadJson.Scrub(taken.Name),
            StationName = PayloadJson.Scrub(taken.StationName),
            Order = null,
        };
        _db.Write(ctx =>
        {
            // Any standing taking for the day refuses a new one. A correction that carries
            // Replaces is refused as well while the day it replaces still stands.
            if (DayCloseLog.Locks(ctx.Connection, ctx.Transaction, taken.Day).Standing(taken.Day).Count > 0)
                throw new ArgumentException("That day's End of Day is already taken.",
                    nameof(taken));

            // Covers is filled in only for a taking that locks the day. Any value supplied by the
            // caller is overwritten or set to null.
            var now = stored with { Covers = stored.Locks ? DayCloseLog.Covers(ctx.Connection, ctx.Transaction) : null };
            ctx.Append("end-of-day.taken", PayloadJson.Write(now),
                schemaOverride: now.Replaces is null ? 1 : 2);
            return 0;
        });
    }

    public void Reopen(EndOfDayReopened reopened)
    {
        ArgumentNullException.ThrowIfNull(reopened);
        var stored = reopened with
        {
            Name = PayloadJson.Scrub(reopened.Name),
            Reason = PayloadJson.Scrub(reopened.Reason),
            StationName = PayloadJson.Scrub(reopened.StationName),
            Order = null,
        };
        _db.Write(ctx =>
        {
            // A day can be reopened only while it is locked. Reopening twice in a row is refused
            // the second time.
            if (!DayCloseLog.Locks(ctx.Connection, ctx.Transaction, reopened.Day).IsLocked(reopened.Day))
                throw new ArgumentException(
                    "That day is not locked: there is nothing to reopen.", nameof(reopened));

            ctx.Append("end-of-day.reopened",
                PayloadJson.Write(stored with { Covers = DayCloseLog.Covers(ctx.Connection, ctx.Transaction) }));
            return 0;
        });
    }

}
