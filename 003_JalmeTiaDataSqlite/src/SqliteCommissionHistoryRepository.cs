namespace JalmeTia.Data.Sqlite;

using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Reporting;

/// <summary>
/// Every rate change on the single-file shop database, recorded as log entries so the
/// commission report knows which rate applied when.
/// </summary>
public sealed class SqliteCommissionHistoryRepository : ICommissionHistoryRepository
{
    private PosDatabase database;

    public SqliteCommissionHistoryRepository(PosDatabase db)
    {
        this.database = db;
    }

    public IReadOnlyList<CommissionChange> All()
        => this.database.Read(conn =>
        {
            using var cmd = conn.CreateCommand();
            // Commission changes are the only entries of this kind; the report needs them in log
            // order to know which rate applied when. Entries held in unprojected are left out.
            cmd.CommandText =
                "SELECT payload, lamport, station, seq FROM entry WHERE kind = $kind AND id NOT IN (SELECT entry_id FROM unprojected) ORDER BY lamport, station, seq;";
            cmd.Parameters.AddWithValue("$kind", "commission.changed");
            var list = new List<CommissionChange>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var order = new EntryOrder(reader.GetInt64(1), reader.GetInt32(2), reader.GetInt64(3));
                // A payload that cannot be read is left out rather than failing the whole history,
                // so one bad entry does not hide every rate.
                var p = PayloadCheck.ReadOrSkip<CommissionChangePayload>(
                    reader.GetString(0), "commission.changed", order);
                if (p is not null)
                    list.Add(p.ToChange(order));
            }
            return list;
        });

    public CommissionChange Record(CommissionChange change)
    {
        ArgumentNullException.ThrowIfNull(change);
        return this.database.Write(ctx =>
        {
            // The stored payload is read back so the returned change matches what a later All
            // would give, order included.
            var e = ctx.Append("commission.changed", PayloadJson.Write(CommissionChangePayload.From(change)));
            return PayloadJson.Read<CommissionChangePayload>(e.Payload)
                .ToChange(new EntryOrder(e.Lamport, e.Station, e.Seq));
        });
    }
}
