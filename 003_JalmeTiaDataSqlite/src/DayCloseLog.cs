using System.Data.Common;
using System.Globalization;
using JalmeTia.Core;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Reporting;
using Microsoft.Data.Sqlite;

namespace JalmeTia.Data.Sqlite;

internal static class DayCloseLog
{
    /// <summary>
    /// Day keys are stored and compared as invariant "yyyy-MM-dd" text, so string order matches
    /// date order in the SQL comparisons.
    /// </summary>
    public static string Text(DateOnly day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static (List<EndOfDayTaken> Closes, List<EndOfDayReopened> Reopens) Events(
        SqliteConnection conn, SqliteTransaction tx, DateOnly? fromDay = null)
    {
        var closes = new List<EndOfDayTaken>();
        var reopens = new List<EndOfDayReopened>();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // The WHERE clause is added only when a start day is given; rows come back in log order
        // (lamport, then station, then seq), which the lock building relies on.
        cmd.CommandText =
            "SELECT e.kind, e.payload, e.lamport, e.station, e.seq FROM day_close d JOIN entry e ON e.id = d.entry_id\n" +
            (fromDay is null ? string.Empty : "WHERE d.day >= $from") +
            "\nORDER BY e.lamport, e.station, e.seq;";
        if (fromDay is { } cut) cmd.Parameters.AddWithValue("$from", Text(cut));
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var order = new EntryOrder(reader.GetInt64(2), reader.GetInt32(3), reader.GetInt64(4));
            // Any kind other than a reopen is read as a close; a payload that fails its check is
            // skipped rather than stopping the load.
            if (reader.GetString(0) == "end-of-day.reopened")
            {
                var reopen = PayloadCheck.ReadOrSkip<EndOfDayReopened>(reader.GetString(1), "end-of-day.reopened");
                if (reopen is not null) reopens.Add(reopen with { Order = order });
                continue;
            }
            var close = PayloadCheck.ReadOrSkip<EndOfDayTaken>(reader.GetString(1), "end-of-day.taken");
            if (close is not null) closes.Add(close with { Order = order });
        }
        return (closes, reopens);
    }

    public static DayLocks Locks(SqliteConnection conn, SqliteTransaction? tx = null, DateOnly? fromDay = null)
    {
        var (closes, reopens) = Events(conn, tx, fromDay);
        // With no closes at all the shared empty locks are returned and reopens are ignored.
        return closes.Count == 0 ? DayLocks.None : DayLocks.From(closes, reopens);
    }

    // Per station, ordered by station: its high-water mark, the sequences above that mark the entry log
    // holds (Also), and the sequences still unprojected or refused (Except).
    public static IReadOnlyList<HeldThrough> Covers(SqliteConnection conn, SqliteTransaction tx)
    {
        var highWater = PosDatabase.HighWater(conn, tx);
        var pending = new Dictionary<int, List<long>>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText =
                "SELECT e.station, e.seq FROM unprojected u JOIN entry e ON e.id = u.entry_id\n" +
                "UNION SELECT station, seq FROM entry_refused ORDER BY 1, 2;";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var station = reader.GetInt32(0);
                if (!pending.TryGetValue(station, out var seqs)) pending[station] = seqs = [];
                seqs.Add(reader.GetInt64(1));
            }
        }
        var covers = new List<HeldThrough>();
        // The result follows the high-water stations only; a station with pending sequences but no
        // mark gets no entry.
        foreach (var (station, mark) in highWater.OrderBy(h => h.Key))
        {
            var above = new List<long>();
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT seq FROM entry WHERE station = $s AND seq > $hw ORDER BY seq;";
                cmd.Parameters.AddWithValue("$s", station);
                cmd.Parameters.AddWithValue("$hw", mark);
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) above.Add(reader.GetInt64(0));
            }
            covers.Add(new HeldThrough(station, mark)
            {
                Also = above.Count == 0 ? null : above,
                Except = pending.TryGetValue(station, out var except) ? except : null,
            });
        }
        return covers;
    }

    // The date an entry counts on: its own business date while no close exists for that date, otherwise
    // the date the close positions place it on.
    public static string CountsOn(PosDatabase.WriteContext ctx, LogEntry e, DateTimeOffset completedAt)
    {
        var date = BusinessDate.Of(completedAt);
        // A quick check for a close on the entry's own date avoids building the locks for the
        // common case where the day is still open.
        if (ctx.Scalar("SELECT 1 FROM day_close WHERE day = $d LIMIT 1;", ("$d", Text(date))) is null) return Text(date);
        var locks = LocksIn(ctx);
        return Text(locks.Place(date, new EntryOrder(e.Lamport, e.Station, e.Seq), completedAt));
    }

    // Cached per transaction so a batch does not rebuild the same history once per entry; the closes and
    // reopens are loaded together if either is absent, and the locks are rebuilt from them when dropped.
    public static DayLocks LocksIn(PosDatabase.WriteContext ctx)
    {
        var cache = ctx.DayCloses;
        // Both lists are reloaded together so a half-loaded cache never pairs closes with stale
        // reopens; the built locks are dropped because they came from the old lists.
        if (cache.Closes is null || cache.Reopens is null)
        {
            (cache.Closes, cache.Reopens) = Events(ctx.Connection, ctx.Transaction);
            cache.Locks = null;
        }
        return cache.Locks ??= cache.Closes.Count == 0 ? DayLocks.None : DayLocks.From(cache.Closes, cache.Reopens);
    }

    // Adds a close or reopen being written to the loaded history at its log position and drops the built
    // locks; nothing is done while the history has not been loaded.
    public static void Projected(PosDatabase.WriteContext ctx, LogEntry e, EndOfDayTaken? close, EndOfDayReopened? reopen)
    {
        var cache = ctx.DayCloses;
        // Adding to an unloaded cache would make a later load look complete, so nothing is
        // recorded until the full history is read.
        if (cache.Closes is null || cache.Reopens is null) return;
        var order = new EntryOrder(e.Lamport, e.Station, e.Seq);
        if (close is not null) cache.Closes.Add(close with { Order = order });
        if (reopen is not null) cache.Reopens.Add(reopen with { Order = order });
        // The next LocksIn rebuilds from the grown lists.
        cache.Locks = null;
    }

    // Places again every sale a close on this day can move - rung on or before it and counting on or after
    // it, or counting on a reopened day - and updates those whose date changes.
    public static void Replace(PosDatabase.WriteContext ctx, DateOnly day)
    {
        var hits = new List<(string Id, EntryOrder Order, DateOnly Date, string Position, DateTimeOffset Completed)>();
        using (var cmd = ctx.Connection.CreateCommand())
        {
            cmd.Transaction = ctx.Transaction;
            cmd.CommandText =
                "SELECT s.entry_id, e.lamport, e.station, e.seq, s.rung_on, s.counts_on, s.completed_utc_ms\n" +
                "FROM sale s JOIN entry e ON e.id = s.entry_id\n" +
                "WHERE s.rung_on <= $d AND (s.counts_on >= $d OR s.counts_on IN\n" +
                "    (SELECT c.day FROM day_close c JOIN entry r ON r.id = c.entry_id WHERE r.kind = $reopened));";
            cmd.Parameters.AddWithValue("$reopened", "end-of-day.reopened");
            cmd.Parameters.AddWithValue("$d", Text(day));
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                hits.Add((
                    reader.GetString(0),
                    new EntryOrder(reader.GetInt64(1), reader.GetInt32(2), reader.GetInt64(3)),
                    DateOnly.ParseExact(reader.GetString(4), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    reader.GetString(5),
                    DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(6))));
        }
        // No candidates means no need to build the locks.
        if (hits.Count == 0) return;
        var locks = LocksIn(ctx);
        foreach (var hit in hits)
        {
            var later = Text(locks.Place(hit.Date, hit.Order, hit.Completed));
            // Only rows whose placed date differs are written, so an unchanged sale costs no
            // update.
            if (later != hit.Position) ctx.Exec("UPDATE sale SET counts_on = $on WHERE entry_id = $id;",
                ("$on", later), ("$id", hit.Id));
        }
    }
}
