using System.Globalization;
using Microsoft.Data.Sqlite;
using JalmeTia.Core.Corrections;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Reporting;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// Sale corrections, recorded as entries in the store log and read back as projection rows — the
/// same shape as cash movements: a log line (Lamport-stamped, signed, replicates) and side columns
/// rebuildable from the payload.
///
/// <para>The uses the correction row serves all match on the invoice's number alone: the receipt
/// shows the adjustments to that invoice; the step that completes a return looks for corrections
/// against the invoice number it references; the day's Z report shows the correction and the sale
/// together in the day it was entered. Whether a correction nets out in a Z depends on both of
/// those things, so the rollup reads the original sale's <c>counts_on</c> — a separate question
/// from which day to show the correction in, which is when it was entered.</para>
/// </summary>
public sealed class SqliteCorrectionRepository : ICorrectionRepository
{
    private readonly PosDatabase _db;

    /// <param name="db">The shared store database; the correction log lives in the same file as the
    /// sales it refers to.</param>
    public SqliteCorrectionRepository(PosDatabase db) => _db = db;

    /// <inheritdoc />
    public IReadOnlyList<SaleCorrection> All() => _db.Read(conn =>
    {
        // Closed days: a quantity correction is placed by the days its original sale's units
        // counted on; any other correction is held back when the day its original sale counts on
        // no longer admits it.
        var locks = DayCloseLog.Locks(conn);
        using var command = conn.CreateCommand();
        // LEFT JOIN keeps a correction whose sale row is not here yet; its counts_on reads as null
        // and the correction is then never held back. Ordering by recorded time, then station and
        // seq, keeps corrections recorded in the same millisecond in a stable order.
        command.CommandText =
            "SELECT e.payload, e.lamport, e.station, e.seq, s.counts_on " +
            "FROM correction c JOIN entry e ON e.id = c.entry_id " +
            "LEFT JOIN sale s ON s.register = c.register AND s.invoice_seq = c.invoice_seq " +
            "ORDER BY c.recorded_utc_ms, e.station, e.seq;";
        // Rows are read in full before any are placed, because PieceDays runs its own command on
        // the same connection.
        var rows = new List<(SaleCorrection Correction, EntryOrder Order, string? CountsOn)>();
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                rows.Add((
                    PayloadJson.Read<SaleCorrection>(reader.GetString(0)),
                    new EntryOrder(reader.GetInt64(1), reader.GetInt32(2), reader.GetInt64(3)),
                    reader.IsDBNull(4) ? null : reader.GetString(4)));
            }
        }

        var result = new List<SaleCorrection>(rows.Count);
        foreach (var (correction, order, countsOn) in rows)
        {
            var shown = correction;
            // With no closed days there is nothing to place or hold back, so each correction is
            // returned as stored.
            if (!ReferenceEquals(locks, DayLocks.None))
            {
                // A quantity correction can touch units that counted on several days (the sale
                // plus its returns), so it is placed across all of them rather than judged on the
                // sale's day alone.
                if (shown.Kind == CorrectionKind.ReassignDealer)
                    shown = locks.Placed(shown, order, PieceDays(conn, shown));
                else if (countsOn is { Length: 10 }
                    && !locks.Admits(DateOnly.ParseExact(countsOn, "yyyy-MM-dd", CultureInfo.InvariantCulture),
                        order, shown.RecordedAt))
                    shown = shown with { HeldBack = true };
            }
            result.Add(shown);
        }
        return result;
    });

    /// <summary>The days a quantity correction's original sale counts on: the sale's own, plus
    /// those of the returns of the corrected line completed by the time the correction was
    /// recorded.</summary>
    private static List<DateOnly> PieceDays(SqliteConnection conn, SaleCorrection correction)
    {
        using var command = conn.CreateCommand();
        // UNION ALL keeps duplicate days, so a day counted by both the sale and a return appears
        // twice. Only returns of this line completed at or before the correction's time count, so
        // later returns cannot move it.
        command.CommandText =
            "SELECT counts_on FROM sale WHERE register = $r AND invoice_seq = $q " +
            "UNION ALL " +
            "SELECT s.counts_on FROM sale s JOIN sale_line l ON l.entry_id = s.entry_id " +
            "WHERE s.return_of_register = $r AND s.return_of_seq = $q AND l.returns_line_id = $line " +
            "AND s.completed_utc_ms <= $at;";
        command.Parameters.AddWithValue("$r", correction.Invoice.Register);
        command.Parameters.AddWithValue("$q", correction.Invoice.Sequence);
        command.Parameters.AddWithValue("$line", correction.LineId.ToString("D"));
        command.Parameters.AddWithValue("$at", correction.RecordedAt.ToUnixTimeMilliseconds());
        var days = new List<DateOnly>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var raw = reader.GetString(0);
            // Rows whose counts_on is not ten characters are skipped, so the list can be empty
            // when the sale is absent.
            if (raw is { Length: 10 })
                days.Add(DateOnly.ParseExact(raw, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
        return days;
    }

    /// <inheritdoc />
    public void Record(SaleCorrection correction)
    {
        ArgumentNullException.ThrowIfNull(correction);
        // Free-text fields are scrubbed before writing; FromText and ToText stay null when absent
        // rather than becoming text.
        var stored = correction with
        {
            Reason = PayloadJson.Scrub(correction.Reason),
            StationName = PayloadJson.Scrub(correction.StationName),
            Operator = PayloadJson.Scrub(correction.Operator),
            FromText = PayloadJson.ScrubOrNull(correction.FromText),
            ToText = PayloadJson.ScrubOrNull(correction.ToText),
        };

        // The stored, scrubbed copy is appended as a signed, replicating log entry; nothing is
        // written to the correction table directly here.
        _db.Write(ctx =>
            ctx.Append("sale.corrected", PayloadJson.Write(stored), correction.Schema));
    }
}
