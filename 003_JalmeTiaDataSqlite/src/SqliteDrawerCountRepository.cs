using System;
using System.Collections.Generic;
using System.Globalization;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Reporting;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// <see cref="IDrawerCountRepository"/> backed by the log: each count is one <c>drawer.counted</c>
/// event, and the list is the fold over what has happened — there is no record to edit, so a count
/// cannot be changed or taken back.
///
/// A morning count is checked against the Z-report already taken for its register and day.
/// </summary>
public sealed class SqliteDrawerCountRepository : IDrawerCountRepository
{
    PosDatabase _db;

    /// <summary>
    /// The query takes the earliest matching Z-report in log order when several exist for the same
    /// register and day.
    /// </summary>
    const string ZFor =
        "SELECT payload FROM entry WHERE kind = $kind AND json_extract(payload, '$.register') = $r\n" +
        "AND json_extract(payload, '$.day') = $d ORDER BY lamport, station, seq LIMIT 1;";

    public SqliteDrawerCountRepository(PosDatabase db)
    {
        _db = db;
    }

    public IReadOnlyList<DrawerCount> All() => _db.Read(conn =>
    {
        const string Sql = "SELECT payload, lamport, station, seq FROM entry WHERE kind = $kind ORDER BY lamport, station, seq;";
        using var cmd = conn.CreateCommand();
        cmd.CommandText = Sql;
        cmd.Parameters.AddWithValue("$kind", "drawer.counted");
        var counts = new List<DrawerCount>();
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // A payload that cannot be read is skipped, so the rest of the counts still read.
            var count = PayloadCheck.ReadOrSkip<DrawerCount>(rd.GetString(0), "drawer.counted");
            if (count is null) continue;
            counts.Add(count with
            {
                Order = new EntryOrder(rd.GetInt64(1), rd.GetInt32(2), rd.GetInt64(3)),
            });
        }
        return counts;
    });

    public void Record(DrawerCount count)
    {
        ArgumentNullException.ThrowIfNull(count);
        // Only the scrubbed copy is stored. The Z-report check further down uses the caller's
        // original count.
        var stored = count with
        {
            Name = PayloadJson.Scrub(count.Name),
            StationName = PayloadJson.Scrub(count.StationName),
        };
        _db.Write(ctx =>
        {
            // A morning count for a register and day that already has a Z-report is refused with the
            // problem its float has against that report.
            if (count.Kind is DrawerCountKind.OpeningFloat)
            {
                var linked = ctx.Scalar(ZFor,
                    ("$kind", "z-report.taken"), ("$r", count.Register),
                    ("$d", count.Day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))) as string;
                if (linked is not null)
                    throw new ArgumentException(
                        DrawerCount.FloatProblem(count.Register, count.Day, count.Day,
                            [PayloadJson.Read<ZReportTaken>(linked)]),
                        nameof(count));
            }

            ctx.Append("drawer.counted", PayloadJson.Write(stored));
            return 0;
        });
    }
}
