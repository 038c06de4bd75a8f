/*
 * Stores and reads conflict decisions as "conflict.decided" entries of the SQLite entry log.
 * Reading fetches those entries in log order, skips unreadable payloads, then has
 * ConflictDecisionTrust judge each decision using user lookups on the same connection and
 * transaction. All and NotCounted split that one judged list by verdict. Record appends a new
 * decision only when no approved decision already covers it.
 */
using Microsoft.Data.Sqlite;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sync;
using JalmeTia.Data;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// The conflict log, in SQLite. The list is not a file but the
/// conflict.decided entries of the log. A decision is
/// appended with its approval over the unsigned record;
/// loading re-verifies that approval.
/// </summary>
public sealed class SqliteConflictDecisionRepository : IConflictDecisionRepository
{
    private readonly PosDatabase db;

    /// <summary>
    /// Entries whose id is listed in unprojected are excluded; ordering by lamport, then station,
    /// then seq gives one stable order across stations.
    /// </summary>
    const string Select = """
        SELECT payload, lamport, station, seq FROM entry
        WHERE kind = $k AND id NOT IN (SELECT entry_id FROM unprojected) ORDER BY lamport, station, seq;
        """;

    public SqliteConflictDecisionRepository(PosDatabase db) { this.db = db; }

    public IReadOnlyList<ConflictDecision> All() =>
        db.Read(conn =>
        {
            List<ConflictDecision> decisions = [];
            decisions.AddRange(Read(conn, null).Where(r => r.Verdict == ChangeVerdict.Approved).Select(r => r.Decision));
            return decisions.AsReadOnly();
        });

    public IReadOnlyList<(ConflictDecision Decision, string Diagnostic)> NotCounted() =>
        db.Read(conn =>
        {
            List<(ConflictDecision, string)> refused = [];
            refused.AddRange(Read(conn, null).Where(r => r.Verdict != ChangeVerdict.Approved).Select(r => (r.Decision, r.Diagnostic)));
            return refused.AsReadOnly();
        });

    public bool RequiresProof => true;

    public ConflictDecision Record(ConflictDecision decision, AdminApprovalSigner approval)
    {
        ArgumentNullException.ThrowIfNull(decision);
        return db.Write(ctx =>
        {
            // The covering check runs inside the write transaction, so only approved decisions
            // already in the log block the new one; refused ones do not.
            ConflictDecision? current = ConflictDesk.Covering(Read(ctx.Connection, ctx.Transaction).Where(r => r.Verdict == ChangeVerdict.Approved).Select(r => r.Decision), decision);
            if (current != null) throw new InvalidOperationException(ConflictDesk.AlreadyDecided(current));
            // The approval is cleared before signing, so the signature covers the unsigned record;
            // the default order is used because the entry has no position yet.
            ConflictDecisionPayload payload = ConflictDecisionPayload.From(decision with { AdminApproval = null });
            // With a null signer no signature is stored.
            string? signature = approval?.Sign("conflict-approval", payload.ToDecision(default).SignedContent());
            LogEntry recorded = ctx.Append("conflict.decided",
                PayloadJson.Write(payload with { AdminApproval = signature }),
                ConflictDecisionPayload.SchemaFor(decision.Kind));
            // The returned decision is read back from the stored payload and carries the order the
            // log assigned.
            return PayloadJson.Read<ConflictDecisionPayload>(recorded.Payload).ToDecision(new JalmeTia.Core.DealerAccounts.EntryOrder(recorded.Lamport, recorded.Station, recorded.Seq));
        });
    }

    private static List<(ConflictDecision Decision, ChangeVerdict Verdict, string Diagnostic)> Read(SqliteConnection conn, SqliteTransaction? tx)
    {
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = Select;
        cmd.Parameters.AddWithValue("$k", "conflict.decided");
        List<(ConflictDecision Decision, ChangeVerdict Verdict, string Diagnostic)> rows = [];
        using SqliteDataReader r = cmd.ExecuteReader();
        while (r.Read())
        {
            var order = new JalmeTia.Core.DealerAccounts.EntryOrder(r.GetInt64(1), r.GetInt32(2), r.GetInt64(3));
            // ReadOrSkip yields null for a payload it cannot use, and that row is dropped rather
            // than failing the whole read.
            ConflictDecisionPayload? p = PayloadCheck.ReadOrSkip<ConflictDecisionPayload>(r.GetString(0), "conflict.decided", order);
            // Approved here is provisional; the verdict from the trust check below replaces it.
            if (p != null) rows.Add((p.ToDecision(order), ChangeVerdict.Approved, string.Empty));
        }
        // Each decision is judged against the user state at its own order and the current user
        // state.
        return rows.Select(r =>
        {
            (ChangeVerdict Verdict, string Diagnostic) trust = ConflictDecisionTrust.Check(
                r.Decision,
                r.Decision.Order,
                (id, at) => SqliteUserRepository.At(conn, tx, id, at),
                id => SqliteUserRepository.Now(conn, tx, id));
            return (r.Decision, trust.Verdict, trust.Diagnostic);
        }).ToList();
    }
}
