using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using JalmeTia.Core;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
using Microsoft.Data.Sqlite;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// Staff accounts kept in the local database log. Reads go through the log's order of (lamport,
/// station, seq), and writes happen inside one write transaction so the checks and the append see
/// the same heads.
/// </summary>
public sealed class SqliteUserRepository : IUserRepository
{
    private readonly PosDatabase _db;
    // Cached reads of the member list (proofs stripped) and of the accounts that stand apart.
    private readonly Cached<List<RegisterUser>> _all;
    private readonly Cached<IReadOnlyList<UserApart>> _apart;

    public SqliteUserRepository(PosDatabase db)
    {
        _db = db;
        // The cached list holds members with proofs stripped, so All never exposes a proof.
        _all = new Cached<List<RegisterUser>>(db, () =>
            db.HeadPayloads("user:", true).Select(p => PayloadJson.Read<RegisterUser>(p) with { Proof = null }).ToList());
        _apart = new Cached<IReadOnlyList<UserApart>>(db, () =>
            db.Read(conn => UsersApart.Resolve(Saves(conn, null)).Apart));
    }

    public bool Durable => true;

    /// <summary>
    /// The result is a fresh copy, so callers cannot change the cached list.
    /// </summary>
    public IReadOnlyList<RegisterUser> All() => [.. _all.Value];

    public RegisterUser? At(string userId, EntryOrder order)
    {
        // An empty or blank id throws before any read.
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        return _db.Read(conn => At(conn, null, userId, order));
    }

    internal static RegisterUser? At(SqliteConnection conn, SqliteTransaction? tx, string userId,
                                     EntryOrder order) => At(conn, tx, userId, order, false);

    /// <summary>Same, with <paramref name="strictly"/> leaving out the entry at the cut itself.</summary>
    internal static RegisterUser? At(SqliteConnection conn, SqliteTransaction? tx, string userId,
                                     EntryOrder order, bool strictly)
    {
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            "SELECT payload FROM entry\n" +
            "WHERE kind = $kind AND json_extract(payload, '$.id') = $id\n" +
            $"  AND (lamport < $l OR (lamport = $l AND (station < $s OR (station = $s AND seq {(strictly ? "<" : "<=")} $q))))\n" +
            "  AND id NOT IN (SELECT id FROM entry_refused) AND id NOT IN (SELECT entry_id FROM unprojected)\n" +
            "ORDER BY lamport DESC, station DESC, seq DESC LIMIT 1;";
        cmd.Parameters.AddWithValue("$kind", "user.saved");
        cmd.Parameters.AddWithValue("$id", userId);
        cmd.Parameters.AddWithValue("$l", order.Lamport);
        cmd.Parameters.AddWithValue("$s", order.Register);
        cmd.Parameters.AddWithValue("$q", order.Seq);
        return cmd.ExecuteScalar() is string payload ? PayloadJson.Read<RegisterUser>(payload) : null;
    }

    /// <summary>Every member as last saved strictly before the cut, leaving out refused and
    /// unprojected savings.</summary>
    internal static List<RegisterUser> AllBefore(SqliteConnection conn, SqliteTransaction? tx, EntryOrder order)
    {
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            "SELECT payload FROM entry\n" +
            "WHERE kind = $kind AND (lamport < $l OR (lamport = $l AND (station < $s OR (station = $s AND seq < $q))))\n" +
            "  AND id NOT IN (SELECT id FROM entry_refused) AND id NOT IN (SELECT entry_id FROM unprojected)\n" +
            "ORDER BY lamport, station, seq;";
        cmd.Parameters.AddWithValue("$kind", "user.saved");
        cmd.Parameters.AddWithValue("$l", order.Lamport);
        cmd.Parameters.AddWithValue("$s", order.Register);
        cmd.Parameters.AddWithValue("$q", order.Seq);
        // Rows come in ascending log order, so each later saving overwrites the earlier one for
        // the same id. Only the last saving before the cut stays per member.
        var rows = new Dictionary<string, RegisterUser>(StringComparer.Ordinal);
        using SqliteDataReader r = cmd.ExecuteReader();
        while (r.Read())
        {
            RegisterUser u = PayloadJson.Read<RegisterUser>(r.GetString(0));
            rows[u.Id] = u;
        }
        return [.. rows.Values];
    }

    /// <summary>Every member as the master heads hold them now.</summary>
    internal static List<RegisterUser> AllNow(SqliteConnection conn, SqliteTransaction? tx) =>
        PosDatabase.Heads(conn, tx, "user:").Select(h => PayloadJson.Read<RegisterUser>(h.Payload)).ToList();

    /// <summary>One member as the master heads hold them now.</summary>
    internal static RegisterUser? Now(SqliteConnection conn, SqliteTransaction? tx, string userId) =>
        PosDatabase.Heads(conn, tx, "user:")
            .Select(h => PayloadJson.Read<RegisterUser>(h.Payload))
            .FirstOrDefault(u => u.Id == userId);

    public bool RequiresProof => true;

    public void Save(RegisterUser user, IUserChangeSigner? proof = null)
        => Save(user, proof, null);

    /// <summary>Saves the member, stamped with the proof when one is given; <paramref name="shown"/>
    /// is the version the caller showed, and a change made meanwhile refuses the save.</summary>
    public void Save(RegisterUser user, IUserChangeSigner? proof, Guid? shown)
    {
        ArgumentNullException.ThrowIfNull(user);
        // A member must have an id. A blank id throws before anything is written.
        ArgumentException.ThrowIfNullOrWhiteSpace(user.Id);
        // A malformed PIN fails the save here rather than later as a payload another register refuses.
        PinHash.Parse(user.Pin);
        // Names are scrubbed and any incoming proof is dropped before signing, so the stored
        // payload is exactly what the proof covers.
        RegisterUser bare = user with { Name = PayloadJson.Scrub(user.Name), Proof = null };
        // The head the proof cites is read inside the write transaction.
        _db.Write(ctx =>
        {
            // The change is drawn against the member's head as it stands now; a version other
            // than the one the caller showed means someone changed the member meanwhile.
            (string, Guid, IReadOnlyList<string>)? row = Row(ctx.Connection, ctx.Transaction, bare.Id);
            // A member with no head yet skips the version check, so saving a new member never
            // fails as changed meanwhile.
            if (shown is { } shownEntry && row is { } shownRow && shownRow.Item2 != shownEntry)
                throw new UserChangedMeanwhileException(Now(ctx.Connection, ctx.Transaction, bare.Id)?.Name ?? bare.Name);
            RegisterUser signed = proof is null ? bare : bare with
            {
                Proof = proof.Prove(bare, row?.Item1 ?? "new", row?.Item3 ?? [])
            };
            // A site grant is good for one PIN change only.
            if (signed.Proof?.Site is { } grant && GrantUsedBy(ctx.Connection, ctx.Transaction, grant.Text, null) is not null)
                throw new InvalidOperationException(
                    "RM's site's grant was used for a PIN already: ask RM's site again.");
            LogEntry entry = ctx.Append("user.saved", PayloadJson.Write(signed),
                                        signed.Proof is null ? 1 : null);
            // Every proved change other than a carried one is noted for the user-approval rule.
            if (signed.Proof is { } proved and not { Kind: "carried" })
                ctx.NoteUserApprovalRule(entry);
            return entry;
        });
    }

    public IReadOnlyDictionary<string, Guid> Versions() =>
        _db.Heads("user:").ToDictionary(h => h.Key["user:".Length..], h => h.EntryId,
                                        StringComparer.Ordinal);

    public IReadOnlyList<UserApart> Apart() => _apart.Value;

    /// <summary>Every PIN reset made on the site's word, with the grant it carried and whether
    /// it stands or was refused.</summary>
    public IReadOnlyList<PinResetRecord> PinResets()
    {
        return _db.Read(conn =>
        {
            var records = new List<PinResetRecord>();
            // Refused savings count too; the refusal's reason is recorded with them.
            foreach (LogEntry e in PosDatabase.ReadEntries(conn, null,
                "WHERE kind = $kind AND schema >= 2 AND json_extract(payload, '$.proof.kind') = 'site-pin-reset'\n  AND id NOT IN (SELECT entry_id FROM unprojected)\nORDER BY lamport, station, seq", ("$kind", "user.saved")))
            {
                var record = PayloadJson.Read<RegisterUser>(e.Payload);
                // A saving with no refusal row is reported as applied.
                string? why = PosDatabase.Scalar(conn, null,
                    "SELECT why FROM entry_refused WHERE id = $id;", ("$id", e.Id.ToString())) as string;
                records.Add(new PinResetRecord(
                    e.Id, e.Station, e.RecordedAt, record.Id, record.Name, record.Role, record.IsShared,
                    PinResetGrant.Parse(record.Proof?.Site?.Text),
                    why is null ? ChangeVerdict.Approved : ChangeVerdict.Refused,
                    why ?? "on RM's site's word"));
            }
            return records;
        });
    }

    public void SettleDispute(UserDisputeSettlement settlement, AdminApprovalSigner approval)
    {
        ArgumentNullException.ThrowIfNull(settlement);
        ArgumentNullException.ThrowIfNull(approval);
        _db.Write(ctx =>
        {
            // The settlement is drafted against what waits now, its names scrubbed and then
            // signed, so what lands in the log is what was signed.
            UserDisputeSettlement? draft = UserDisputes.Draft(ctx.Connection, ctx.Transaction,
                ctx.Station, settlement.Listed, settlement.Counterpart, settlement.Take,
                settlement.Id, settlement.At,
                settlement.StationName, settlement.AdminId, settlement.AdminName);
            if (draft is null)
                throw new InvalidOperationException(
                    "That change is not waiting here any more: it was settled, here or on the other " +
                    "register, or this register has changed since. The list shows what waits now.");
            // Names are scrubbed before signing so that the signature covers the names the log
            // will hold.
            UserDisputeSettlement scrubbed = draft with
            {
                StationName = PayloadJson.Scrub(draft.StationName),
                AdminName = PayloadJson.Scrub(draft.AdminName),
            };
            UserDisputeSettlement stamped = scrubbed with
            {
                Signature = approval.Sign("user-approval", scrubbed.SignedContent()),
            };
            // The signed settlement is checked once more, and any problem aborts the transaction
            // before anything is appended.
            string? problem = UserDisputes.Problem(ctx.Connection, ctx.Transaction, stamped);
            if (problem is not null)
                throw new InvalidOperationException($"Not settled: {problem}. Nothing was written.");
            ctx.Append("user.dispute-settled", PayloadJson.Write(stamped));
            // The settlement is enforced at once.
            UserDisputes.Enforce(ctx, _db.SiteTrust?.Invoke());
            return 0;
        });
    }

    /// <summary>The master head for one user: its entry, its version, and the frontier a proof cites.</summary>
    private static (string Entry, Guid Version, IReadOnlyList<string> Frontier)? Row(
        SqliteConnection conn, SqliteTransaction? tx, string userId)
    {
        // With record merging on, the head carries a version and a frontier; before that
        // the tip alone stands for both.
        bool merging = RecordMerging.On(conn, tx);
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"SELECT entry_id, {(merging ? "version, frontier" : "NULL, NULL")} FROM master_head WHERE key = $k;";
        cmd.Parameters.AddWithValue("$k", Projector.UserKey(userId));
        using SqliteDataReader r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        string tip = r.GetString(0);
        // Before merging, the version column is read as NULL and the tip entry id stands in as the
        // version.
        Guid version = Guid.Parse(r.IsDBNull(1) ? tip : r.GetString(1));
        IReadOnlyList<string> frontier = r.IsDBNull(2)
            ? [tip]
            : JsonSerializer.Deserialize<List<string>>(r.GetString(2))!.ToArray();
        return (tip, version, frontier);
    }

    /// <summary>Every user saving the master records, in order; corrupt payloads are left out.</summary>
    internal static List<UserSave> Saves(SqliteConnection conn, SqliteTransaction? tx)
    {
        var saves = new List<UserSave>();
        // Without record merging there is nothing to resolve, so callers get an empty list rather
        // than an error.
        if (!RecordMerging.On(conn, tx)) return saves;
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            "SELECT e.id, e.lamport, e.station, e.seq, e.recorded_at, e.payload\n" +
            "FROM master_entry m JOIN entry e ON e.id = m.entry_id\n" +
            "WHERE m.key >= 'user:' AND m.key < 'user;'" +
            " ORDER BY e.lamport, e.station, e.seq;";
        using SqliteDataReader r = cmd.ExecuteReader();
        while (r.Read())
        {
            var order = new EntryOrder(r.GetInt64(1), r.GetInt32(2), r.GetInt64(3));
            RegisterUser? bare = PayloadCheck.ReadOrSkip<RegisterUser>(r.GetString(5), "user.saved", order);
            if (bare is null) continue;   // corrupt at rest: left out of the resolution
            saves.Add(new UserSave(r.GetString(0), order,
                DateTimeOffset.ParseExact(r.GetString(4), "o", CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind), bare));
        }
        return saves;
    }

    /// <summary>The account as it stood at the heads a change was made on; null when it isn't held.</summary>
    internal static RegisterUser? MadeOn(SqliteConnection conn, SqliteTransaction? tx,
                                         string userId, IReadOnlyList<string> madeOn) =>
        UsersApart.MadeOn(Saves(conn, tx), userId, madeOn);

    /// <summary>The master head entry for a user, or "new" when there is none.</summary>
    internal static string HeadEntry(SqliteConnection conn, SqliteTransaction? tx, string userId) =>
        PosDatabase.Scalar(conn, tx, "SELECT entry_id FROM master_head WHERE key = $k;", ("$k", Projector.UserKey(userId))) as string
        ?? "new";

    /// <summary>True when another saving on record, still applied or set aside by a dispute or an
    /// admin's answer, carries this signature; signatures are compared in canonical form.</summary>
    internal static bool SignatureUsedBy(SqliteConnection conn, SqliteTransaction? tx,
                                          string signature, Guid except)
    {
        // When a signature has no canonical form, it is compared as given.
        string wanted = RegisterSignatures.Canonical(signature) ?? signature;
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // Both places a signature can sit count: on the saving's own proof, and on the
        // record its proof was sourced from.
        cmd.CommandText =
            "SELECT json_extract(payload, '$.proof.signature'), json_extract(payload, '$.proof.source.record.proof.signature') FROM entry\n" +
            "WHERE kind = 'user.saved' AND schema >= 2 AND id <> $except\n" +
            "  AND id NOT IN (SELECT id FROM entry_refused WHERE why NOT LIKE 'disputed: %' AND why NOT LIKE 'set aside by an admin''s answer: %')\n" +
            "  AND id NOT IN (SELECT entry_id FROM unprojected);";
        cmd.Parameters.AddWithValue("$except", except.ToString());
        using SqliteDataReader r = cmd.ExecuteReader();
        while (r.Read())
            for (int i = 0; i < 2; ++i)
                if (!r.IsDBNull(i)
                    && r.GetValue(i) is string theirs
                    && string.Equals(RegisterSignatures.Canonical(theirs) ?? theirs, wanted, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>True when another applied saving, the source itself or one sourced from it,
    /// holds the same record.</summary>
    internal static bool SourceHeld(SqliteConnection conn, SqliteTransaction? tx,
                                    Guid sourceId, RegisterUser record, Guid except)
    {
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            "SELECT payload FROM entry\n" +
            "WHERE kind = 'user.saved' AND id <> $except\n" +
            "  AND (id = $src OR json_extract(payload, '$.proof.source.id') = $src)\n" +
            "  AND id NOT IN (SELECT id FROM entry_refused) AND id NOT IN (SELECT entry_id FROM unprojected);";
        cmd.Parameters.AddWithValue("$src", sourceId.ToString());
        cmd.Parameters.AddWithValue("$except", except.ToString());
        using SqliteDataReader r = cmd.ExecuteReader();
        while (r.Read())
            if (PayloadJson.Read<RegisterUser>(r.GetString(0)).SameAs(record)) return true;
        return false;
    }

    /// <summary>An entry's standing on this store: refused, absent, held back or counted (with its label).</summary>
    internal static (string State, string? Label, EntryOrder Order, int NewSeq) EntryStanding(
        SqliteConnection conn, SqliteTransaction? tx, string id)
    {
        if (PosDatabase.Scalar(conn, tx, "SELECT station FROM entry_refused WHERE id = $id;", ("$id", id)) is long seq)
            return ("refused", null, default, (int)seq);
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            "SELECT json_extract(payload, '$.id'), lamport, station, seq, kind,\n       (SELECT 1 FROM unprojected WHERE entry_id = entry.id)\nFROM entry WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        using SqliteDataReader r = cmd.ExecuteReader();
        // An id that is not in the log is reported as absent, with a default order.
        if (!r.Read()) return ("absent", null, default, 0);
        var order = new EntryOrder(r.GetInt64(1), r.GetInt32(2), r.GetInt64(3));
        // An entry of any other kind is reported as refused. For held and counted entries, the
        // label is the payload's member id, or null when it has none.
        return r.GetString(4) != "user.saved" ? ("refused", null, order, order.Register)
             : !r.IsDBNull(5) ? ("held", r.IsDBNull(0) ? null : r.GetString(0), order, order.Register)
             : ("counted", r.IsDBNull(0) ? null : r.GetString(0), order, order.Register);
    }

    /// <summary>True when this register saved another applied change of this user strictly
    /// between the two cuts.</summary>
    internal static bool SameWriterBetween(SqliteConnection conn, SqliteTransaction? tx,
                                           string userId, int station,
                                           EntryOrder after, EntryOrder before)
    {
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            "SELECT 1 FROM entry\n" +
            "WHERE kind = 'user.saved' AND station = $st AND json_extract(payload, '$.id') = $id\n" +
            "  AND (lamport > $al OR (lamport = $al AND (station > $as OR (station = $as AND seq > $aq))))\n" +
            "  AND (lamport < $bl OR (lamport = $bl AND (station < $bs OR (station = $bs AND seq < $bq))))\n" +
            "  AND id NOT IN (SELECT id FROM entry_refused) AND id NOT IN (SELECT entry_id FROM unprojected)\n" +
            "LIMIT 1;";
        cmd.Parameters.AddWithValue("$st", station);
        cmd.Parameters.AddWithValue("$id", userId);
        cmd.Parameters.AddWithValue("$al", after.Lamport);
        cmd.Parameters.AddWithValue("$as", after.Register);
        cmd.Parameters.AddWithValue("$aq", after.Seq);
        cmd.Parameters.AddWithValue("$bl", before.Lamport);
        cmd.Parameters.AddWithValue("$bs", before.Register);
        cmd.Parameters.AddWithValue("$bq", before.Seq);
        // One row is enough, so the query stops at the first match.
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>The applied saving, other than <paramref name="except"/>, whose proof carries this
    /// site grant text, on its own proof or on the record its proof was sourced from; null when
    /// none does.</summary>
    internal static Guid? GrantUsedBy(SqliteConnection conn, SqliteTransaction? tx,
                                      string grantText, Guid? except)
    {
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            "SELECT id FROM entry\n" +
            "WHERE kind = $kind AND schema >= 2 AND ($except IS NULL OR id <> $except)\n" +
            "  AND (json_extract(payload, '$.proof.site.text') = $text OR json_extract(payload, '$.proof.source.record.proof.site.text') = $text)\n" +
            "  AND id NOT IN (SELECT id FROM entry_refused) AND id NOT IN (SELECT entry_id FROM unprojected)\n" +
            "LIMIT 1;";
        cmd.Parameters.AddWithValue("$kind", "user.saved");
        cmd.Parameters.AddWithValue("$text", grantText);
        // Passing DBNull makes "$except IS NULL" true, so no saving is excluded.
        cmd.Parameters.AddWithValue("$except", except is { } e ? e.ToString("D") : System.DBNull.Value);
        return cmd.ExecuteScalar() is string s ? Guid.Parse(s) : null;
    }
}
