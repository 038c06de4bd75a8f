/*
 * Stores Z reports as log entries of one kind and reads them back in log order. All parses each
 * payload, drops those PayloadCheck.ReadOrSkip returns null for, and stamps each report with its
 * entry position. Record appends a report only when none exists for the same register, day and
 * cashier.
 */
namespace JalmeTia.Data.Sqlite;

using System.Globalization;

using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Reporting;

/// <summary>Z reports kept as entries in the local log.</summary>
public sealed class SqliteZReportRepository : IZReportRepository
{
    private const string Kind = "z-report.taken";

    /// <summary>
    /// A missing cashierId is coalesced to the empty string, as Record passes empty for a null
    /// CashierId, so two reports without a cashier count as the same.
    /// </summary>
    private const string Same =
        "SELECT 1 FROM entry WHERE kind = $kind AND json_extract(payload, '$.register') = $r\n" +
        "AND json_extract(payload, '$.day') = $d AND coalesce(json_extract(payload, '$.cashierId'), '') = $c LIMIT 1;";

    private readonly PosDatabase _db;

    public SqliteZReportRepository(PosDatabase db)
    {
        _db = db;
    }

    /// <summary>Every taken Z report in log order.</summary>
    public IReadOnlyList<ZReportTaken> All() => _db.Read(conn =>
    {
        using var command = conn.CreateCommand();
        // Sorting by lamport, then station, then seq gives log order, and those three columns
        // become each report's EntryOrder.
        command.CommandText = "SELECT payload, lamport, station, seq FROM entry WHERE kind = $kind ORDER BY lamport, station, seq;";
        command.Parameters.AddWithValue("$kind", Kind);
        var taken = new List<ZReportTaken>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var report = PayloadCheck.ReadOrSkip<ZReportTaken>(reader.GetString(0), Kind, default(EntryOrder?));
            if (report is not null)
            {
                taken.Add(report with { Order = new EntryOrder(reader.GetInt64(1), reader.GetInt32(2), reader.GetInt64(3)) });
            }
        }
        return taken;
    });

    /// <summary>Record a Z report once per register, day and cashier.</summary>
    public void Record(ZReportTaken taken)
    {
        ArgumentNullException.ThrowIfNull(taken);
        // Only the two names are scrubbed, so register, day and cashier in the duplicate check
        // match what is stored.
        var stored = taken with { Name = PayloadJson.Scrub(taken.Name), StationName = PayloadJson.Scrub(taken.StationName) };
        _db.Write(ctx =>
        {
            // The check and the append share one Write callback, and the day is formatted with the
            // invariant culture so the text never follows the machine's locale.
            if (ctx.Scalar(Same,
                    ("$kind", Kind),
                    ("$r", taken.Register),
                    ("$d", taken.Day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                    ("$c", taken.CashierId ?? string.Empty)) is not null)
            {
                throw new ArgumentException("That Z report is already taken.", nameof(taken));
            }
            ctx.Append(Kind, PayloadJson.Write(stored));
            return 0;
        });
    }
}
