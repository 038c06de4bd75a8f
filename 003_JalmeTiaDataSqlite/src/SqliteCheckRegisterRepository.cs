/*
 * Stores sold-cheque entries as appended log entries in the shop database and reads them back in
 * log order. Each write runs inside one PosDatabase.Write call. It rebuilds the register from the
 * entries already stored under that transaction, checks and stamps the new entries against it, and
 * refuses numbers held in the set-aside archive. It then appends each entry and returns it as read
 * back with its assigned order. RecordWithPostings does the same together with dealer-account
 * postings in one write, and only when both repositories sit on this same database.
 */
namespace JalmeTia.Data.Sqlite;

using System.Globalization;
using Microsoft.Data.Sqlite;
using JalmeTia.Core.Checks;
using JalmeTia.Core.DealerAccounts;

/// <summary>
/// The sold-cheque register on the single-file shop database.
/// </summary>
public sealed class SqliteCheckRegisterRepository : ICheckRegisterRepository
{
    private PosDatabase database;

    public SqliteCheckRegisterRepository(PosDatabase db)
    {
        this.database = db;
    }

    public IReadOnlyList<CheckEntry> All()
        => this.database.Read(conn => Read(conn, null));

    /// <summary>The check rollback floor.</summary>
    public long Floor
        => this.database.CheckFloor;

    public IReadOnlyList<CheckEntry> Record(IReadOnlyList<CheckEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        return this.database.Write(ctx => RecordIn(ctx, entries));
    }

    /// <summary>
    /// Records the sale's postings AND its cheque with them, decided against the same
    /// register state, in one transaction, not one recorded and one not.
    /// </summary>
    public (IReadOnlyList<AccountPosting>, IReadOnlyList<CheckEntry>) RecordWithPostings(
        IDealerAccountRepository accounts,
        IReadOnlyList<AccountPosting> postings,
        IReadOnlyList<CheckEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentNullException.ThrowIfNull(postings);
        ArgumentNullException.ThrowIfNull(entries);

        // Only the SQLite account repository on this very PosDatabase instance is accepted, since
        // its postings must be written through the same write context as the cheques.
        if (accounts is not SqliteDealerAccountRepository { Database: var db } || db != this.database)
            throw new ArgumentException(
                "The postings recorded with checks are this database's own.", nameof(accounts));

        // Within the single write, the postings are appended before the cheque entries.
        return this.database.Write(ctx => (
            SqliteDealerAccountRepository.PostIn(ctx, postings),
            RecordIn(ctx, entries)));
    }

    private static IReadOnlyList<CheckEntry> RecordIn(
        PosDatabase.WriteContext ctx,
        IReadOnlyList<CheckEntry> entries)
    {
        // The register is read under the current transaction, together with its floor, so the
        // checks see the same state the appends will land on.
        var register = new CheckRegister(Read(ctx.Connection, ctx.Transaction), default(Guid?))
        {
            Floor = PosDatabase.CheckFloorIn(ctx.Connection, ctx.Transaction),
        };
        CheckWriteCheck.Refuse(register, entries);
        entries = register.Stamped(entries);

        // Voided entries are exempt, so a set-aside number can still be voided, while any other
        // action on it throws below.
        var recycled = entries.FirstOrDefault(e =>
            e.Action != CheckAction.Voided
            && PosDatabase.CheckSetAside(ctx.Connection, ctx.Transaction, e.Number));
        if (recycled != null)
            throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture,
                $"Check {recycled.Number} was printed before the shop was rolled back to a backup, and is in the archive: if it was handed over, it is still a check. Use another number, or void it (F8)."));

        var recorded = new List<CheckEntry>();
        foreach (var entry in entries)
        {
            var kind = CheckEntryPayload.KindOf(entry.Action);
            var appended = ctx.Append(kind, PayloadJson.Write(CheckEntryPayload.From(entry)));
            // Each returned entry is parsed back from the stored payload and takes the lamport,
            // station and seq of its append, so it matches what Read later returns.
            recorded.Add(PayloadJson.Read<CheckEntryPayload>(appended.Payload)
                .ToEntry(kind, new EntryOrder(appended.Lamport, appended.Station, appended.Seq)));
        }
        return recorded;
    }

    private static List<CheckEntry> Read(SqliteConnection conn, SqliteTransaction? tx)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // The ordering by lamport, then station, then seq gives log order, the same fields that
        // make up each entry's EntryOrder.
        cmd.CommandText = """
            SELECT e.payload, e.kind, e.lamport, e.station, e.seq
            FROM check_entry c JOIN entry e ON e.id = c.entry_id
            ORDER BY e.lamport, e.station, e.seq;
            """;
        var entries = new List<CheckEntry>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            entries.Add(PayloadJson.Read<CheckEntryPayload>(reader.GetString(0)).ToEntry(
                reader.GetString(1),
                new EntryOrder(reader.GetInt64(2), reader.GetInt32(3), reader.GetInt64(4))));
        return entries;
    }
}
