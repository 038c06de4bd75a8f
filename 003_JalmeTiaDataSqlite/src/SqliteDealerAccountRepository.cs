using System;
using System.Collections.Generic;
using System.Linq;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Sales;
using JalmeTia.Data;
using Microsoft.Data.Sqlite;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// The dealer settlement ledger: an APPEND-ONLY log of <see cref="AccountPosting"/> events, one per
/// movement between us and a dealer.
///
/// <para>
/// A posting that carries a key already in the log is not appended again, so posting the same thing
/// twice writes it once.
/// </para>
/// </summary>
public sealed class SqliteDealerAccountRepository : IDealerAccountRepository
{
    PosDatabase _db;

    public SqliteDealerAccountRepository(PosDatabase db)
    {
        _db = db;
    }

    public IReadOnlyList<AccountPosting> All() => Read(string.Empty);

    /// <summary>
    /// A null dealer code is treated as empty and normalised the same way as stored codes, so the
    /// comparison matches the form written in the log.
    /// </summary>
    public IReadOnlyList<AccountPosting> For(string dealerCode) =>
        Read("WHERE a.dealer_code = $dealer", ("$dealer", Dealer.NormaliseCode(dealerCode ?? string.Empty)));

    public IReadOnlyList<AccountPosting> Post(IReadOnlyList<AccountPosting> postings)
    {
        ArgumentNullException.ThrowIfNull(postings);
        return _db.Write(ctx => PostIn(ctx, postings));
    }

    // ---- Settlement engine -------------------------------------------------

    internal PosDatabase Database => _db;

    /// <summary>
    /// Appends the postings inside the caller's transaction. Posting the same key twice writes
    /// nothing the second time.
    /// </summary>
    internal static List<AccountPosting> PostIn(PosDatabase.WriteContext ctx, IReadOnlyList<AccountPosting> postings)
    {
        var added = new List<AccountPosting>();
        foreach (var p in postings)
        {
            var key = p.Key;
            // A posting without a key is never deduplicated, so posting it twice appends it twice.
            if (key is not null
                && ctx.Scalar("SELECT 1 FROM account_posting WHERE posting_key = $k LIMIT 1;",
                    ("$k", key)) is not null)
                continue;

            // Only payouts and refunds are checked against the dealer's balance. Other line kinds
            // are appended without that check.
            if (p.Lines.Any(l => l.Kind is AccountLineKind.SettlementPayout or AccountLineKind.DepositReturned or AccountLineKind.DepositApplied))
            {
                // The settlement check runs inside this write's transaction, against the dealer's
                // postings already in the log plus those added in this batch, so the read and the
                // append cannot be separated by another write.
                var code = Dealer.NormaliseCode(p.DealerCode);
                var now = new List<AccountPosting>();
                now.AddRange(Read(ctx.Connection, ctx.Transaction, "WHERE a.dealer_code = $dealer", ("$dealer", code)));
                // Earlier postings in the same batch are not in the log yet, so they are added
                // here by hand. Without them, two payouts in one batch would each be checked
                // against only the earlier balance.
                now.AddRange(added.Where(r => Dealer.CodeComparer.Equals(r.DealerCode, code)));
                DealerAccountWriteCheck.Refuse(p, now);
            }

            var payload = AccountPostingPayload.From(p);
            var entry = ctx.Append("dealer-account.posted", PayloadJson.Write(payload), payload.Schema);
            // The posting is rebuilt from the stored payload and the entry's order, so the value
            // returned matches what a later read gives back.
            added.Add(PayloadJson.Read<AccountPostingPayload>(entry.Payload)
                .ToPosting(new EntryOrder(entry.Lamport, entry.Station, entry.Seq)));
        }
        return added;
    }

    List<AccountPosting> Read(string where, params (string Name, object Value)[] args) =>
        _db.Read(conn => Read(conn, null, where, args));

    /// <summary>
    /// The settlement log, oldest first, in the <b>log's actual order</b>.
    /// </summary>
    static List<AccountPosting> Read(SqliteConnection conn, SqliteTransaction? tx, string where,
        params (string Name, object Value)[] args)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            "SELECT e.payload, e.lamport, e.station, e.seq\n" +
            "FROM account_posting a JOIN entry e ON e.id = a.entry_id " + where + "\n" +
            "ORDER BY e.lamport, e.station, e.seq;";
        // A null argument is bound as a database NULL.
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);

        var list = new List<AccountPosting>();
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            list.Add(PayloadJson.Read<AccountPostingPayload>(rd.GetString(0))
                .ToPosting(new EntryOrder(rd.GetInt64(1), rd.GetInt32(2), rd.GetInt64(3))));
        }
        return list;
    }
}
