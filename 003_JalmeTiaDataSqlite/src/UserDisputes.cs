using System.Globalization;
using System.Text;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sync;
using Microsoft.Data.Sqlite;

namespace JalmeTia.Data.Sqlite;

/// <summary>Users that two registers keyed differently.</summary>
/// <remarks>
/// Both records are kept: a disputed change is refused until an admin's answer,
/// itself a <c>user.dispute-settled</c> entry, takes it back or sets it aside.
/// </remarks>
internal static class UserDisputes
{
    public const string DisputedWhy = "disputed: ";
    public const string SetAsideWhy = "set aside by an admin's answer: ";

    public const string OwnSide =
        "an admin's answer counts only when they give up their own side: each register "
        + "keeps its own until one admin gives theirs up, or an admin is added on both registers";

    /// <summary>One recorded change to a user, as kept in <c>entry</c>.</summary>
    private sealed record Row(LogEntry Entry, UserSave Save, Standing Standing)
    {
        /// <summary>The entry's id, as every other event names a change.</summary>
        public string Id => Entry.Id.ToString("D");

        public bool In => Standing is not Standing.Other;

        /// <summary>The id of the admin who approved the change, if anyone did.</summary>
        public string? Approver => Save.Record.Proof is { Kind: "admin", AdminId: { } a } ? a : null;
    }

    /// <summary>Where a recorded change stands here.</summary>
    private enum Standing
    {
        /// <summary>In use: it counts.</summary>
        Counted,
        /// <summary>Set aside by an admin's answer.</summary>
        Kept,
        /// <summary>Refused as disputed, waiting for an answer.</summary>
        Disputed,
        /// <summary>Refused for another reason.</summary>
        Other,
    }

    private static UserSave AsSave(LogEntry e) =>
        new(e.Id.ToString("D"), OrderOf(e), e.RecordedAt, PayloadJson.Read<RegisterUser>(e.Payload));

    private static EntryOrder OrderOf(LogEntry e) => new(e.Lamport, e.Station, e.Seq);

    /// <summary>
    /// Every user change in use or refused, with the standing each one has here,
    /// in (lamport, station, seq) order.
    /// </summary>
    private static List<Row> Rows(SqliteConnection conn, SqliteTransaction tx)
    {
        var saves = PosDatabase.ReadEntries(
            conn,
            tx,
            "WHERE kind = $kind AND id IN (SELECT entry_id FROM master_entry) "
                + "ORDER BY lamport, station, seq",
            ("$kind", "user.saved"));
        var why = new Dictionary<string, string>(StringComparer.Ordinal);
        using (var del = conn.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "SELECT r.id, r.why FROM entry_refused r "
                + "JOIN entry e ON e.id = r.id WHERE e.kind = $kind;";
            del.Parameters.AddWithValue("$kind", "user.saved");
            using var r = del.ExecuteReader();
            while (r.Read()) why[r.GetString(0)] = r.GetString(1);
        }
        var forbidden = PosDatabase.ReadEntries(
            conn,
            tx,
            "WHERE kind = $kind AND id IN (SELECT id FROM entry_refused) "
                + "ORDER BY lamport, station, seq",
            ("$kind", "user.saved"));
        List<Row> rows =
        [
            .. saves.Select(e => new Row(e, AsSave(e), Standing.Counted)),
            .. forbidden.Select(e =>
            {
                // Every refused user entry has a why line from the same table, so this lookup does
                // not miss.
                string w = why[e.Id.ToString("D")];
                return new Row(
                    e,
                    AsSave(e),
                    w.StartsWith(DisputedWhy, StringComparison.Ordinal) ? Standing.Disputed
                    : w.StartsWith(SetAsideWhy, StringComparison.Ordinal) ? Standing.Kept
                    : Standing.Other);
            }),
        ];
        // Counted and refused rows come from two queries, so they are merged back into one
        // (lamport, station, seq) order.
        return rows.OrderBy(r => r.Save.Order).ToList();
    }

    /// <summary>Every user entry id in <c>entry_refused</c>.</summary>
    private static HashSet<string> RefusedHere(
        SqliteConnection conn,
        SqliteTransaction tx)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT id FROM entry_refused WHERE kind = $kind;";
        cmd.Parameters.AddWithValue("$kind", "user.saved");
        using var r = cmd.ExecuteReader();
        while (r.Read()) ids.Add(r.GetString(0));
        return ids;
    }

    /// <summary>A change that counts, or one disputed and waiting for an answer.</summary>
    private static bool Live(Row r) => r.Standing is Standing.Counted or Standing.Disputed;

    private static bool Admin(RegisterUser u) => u is not null && u.Active && u.Role == UserRole.Admin;

    /// <summary>The users the given changes resolve to.</summary>
    private static IReadOnlyList<RegisterUser> Users(IEnumerable<Row> rows) =>
        [.. UsersApart.Resolve(rows.Select(r => r.Save)).Users.Select(u => u.Record)];

    private static List<string> AdminNames(IEnumerable<RegisterUser> users) =>
        users.Where(Admin)
            .Select(u => u.IsShared ? "the shared admin PIN" : u.Name)
            .Order(StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>Whether the change leaves its user without admin rights.</summary>
    private static bool Removes(Row r) => !Admin(r.Save.Record);

    /// <summary>
    /// The latest change that took the listed change's approver off by the very user
    /// the listed change took off: two admins who turned each other off.
    /// </summary>
    private static Row? CounterpartOf(IEnumerable<Row> rows, Row listed)
    {
        string? approver = listed.Approver;
        // Only a change that took its user's admin rights away, approved by an admin, can have a
        // counterpart.
        if (approver is null || !Removes(listed)) return null;
        // Only rows still in or waiting count, and the listed change itself is excluded; the
        // newest such change is the counterpart.
        return rows.Where(r => r.In
                && r.Save.Record.Id == approver
                && r.Approver == listed.Save.Record.Id
                && Removes(r)
                && r.Id != listed.Id)
            .OrderByDescending(r => r.Save.Order)
            .FirstOrDefault();
    }

    /// <summary>Why an answer would not stand here now, or null when it would.</summary>
    public static string? Problem(
        SqliteConnection conn,
        SqliteTransaction tx,
        UserDisputeSettlement s)
    {
        var all = Rows(conn, tx);
        var refused = RefusedHere(conn, tx);
        var aside = AnswersThatStand(conn, tx, all, refused, null).Reject;
        return Problem(all, refused, s, null, aside);
    }

    /// <summary>Which answers stand, and every change they set aside.</summary>
    private static (
        List<UserDisputeSettlement> Settlements,
        HashSet<string> Reject) AnswersThatStand(
            SqliteConnection conn,
            SqliteTransaction tx,
            List<Row> all,
            IReadOnlySet<string> refused,
            EntryOrder? upTo)
        => AnswersThatStand(conn, tx, all, refused, upTo, out _);

    private static (
        List<UserDisputeSettlement> Settlements,
        HashSet<string> Reject) AnswersThatStand(
            SqliteConnection conn,
            SqliteTransaction tx,
            List<Row> all,
            IReadOnlySet<string> refused,
            EntryOrder? upTo,
            out Dictionary<string, EntryOrder> decided)
    {
        var settlements = new List<UserDisputeSettlement>();
        decided = new Dictionary<string, EntryOrder>(StringComparer.Ordinal);
        var refusedNow = new HashSet<string>(StringComparer.Ordinal);
        // Keyed by entry id; duplicate ids in rows would throw here.
        var orders = all.ToDictionary(r => r.Id, r => r.Save.Order, StringComparer.Ordinal);
        foreach (var value in PosDatabase.ReadEntries(
            conn,
            tx,
            "WHERE kind = $kind AND id NOT IN (SELECT id FROM entry_refused) "
                + "AND id NOT IN (SELECT entry_id FROM unprojected) "
                + "ORDER BY lamport, station, seq",
            ("$kind", "user.dispute-settled")))
        {
            // Answers at or after the cut are ignored so an answer is judged only against what
            // came before it; entries are read in order, so everything after is also cut.
            if (upTo is { } cut && OrderOf(value).CompareTo(cut) >= 0) break;
            var s = PayloadCheck.ReadOrSkip<UserDisputeSettlement>(
                value.Payload,
                "user.dispute-settled",
                OrderOf(value));
            // A payload that cannot be read is skipped rather than failing every later answer.
            if (s is null) continue;
            // A dispute already answered is answered again only once its listed
            // change is newer than that answer.
            if (decided.TryGetValue(s.Key, out var decidedAt)
                && !(orders.TryGetValue(s.Listed, out var listedAt)
                    && listedAt.CompareTo(decidedAt) > 0))
                continue;
            // Judged with the changes earlier accepted answers set aside, so answers build on one
            // another in order.
            if (Problem(all, refused, s, OrderOf(value), refusedNow) is not null) continue;
            decided[s.Key] = OrderOf(value);
            settlements.Add(s);
            // Later answers see these as no longer counting.
            refusedNow.UnionWith(s.SetAside);
        }
        return (settlements, refusedNow);
    }

    /// <summary>
    /// Why an answer would not stand, judged on the changes recorded before
    /// <paramref name="at"/> (all of them when null), or null when it would.
    /// </summary>
    private static string? Problem(
        List<Row> all,
        IReadOnlySet<string> refused,
        UserDisputeSettlement s,
        EntryOrder? at,
        IReadOnlySet<string>? earlierAside)
    {
        ArgumentNullException.ThrowIfNull(s);
        // A blank signature is refused before any row is read.
        if (string.IsNullOrWhiteSpace(s.Signature)) return "it carries no admin's approval";

        var ins = all.Where(r => !at.HasValue || r.Save.Order.CompareTo(at.Value) < 0)
            .ToList();
        var byId = ins.ToDictionary(r => r.Id, StringComparer.Ordinal);

        // An id with no row before the cut is left out only if refused here; otherwise it is
        // unknown and reported as not yet on this register.
        bool WasLeftOut(string id) => byId.TryGetValue(id, out var known)
            ? !known.In
            : refused.Contains(id);
        bool Live(string id) => !WasLeftOut(id);
        var listed = s.Counterpart is { } c ? new[] { s.Listed, c } : new[] { s.Listed };
        // Extra ids that are already left out here are dropped, so an answer drafted elsewhere
        // still stands when some of them were refused on this register.
        var drift = s.TakeAlso.Concat(s.SetAsideAlso).Where(Live).ToList();
        if (listed.Concat(drift).Any(id => !byId.ContainsKey(id) && !WasLeftOut(id)))
            return "a change it answers is not on this register yet";
        // An answer only sets aside or takes back what is already out; it never revives a change
        // refused for any other reason.
        if (listed.Any(WasLeftOut))
            return "a change it answers was refused here for another reason, and an "
                + "answer brings nothing refused into use";
        var keptByListed = byId[s.Listed];
        string? approver = keptByListed.Approver;
        if (approver is null) return "the change it answers is not an admin's";
        // Taking the listed change means its approver wins; setting it aside means the user it
        // changed wins.
        string winner = s.Take ? approver : keptByListed.Save.Record.Id;
        string loser = s.Take ? keptByListed.Save.Record.Id : approver;
        // On a two-sided answer, what is taken must be approved by the winner and what is set
        // aside by anyone but the loser, so one answer cannot move a third admin's changes.
        bool Costs(string id) => byId[id].Approver != winner;
        bool Benefits(string id) => byId[id].Approver != loser;
        if (s.Counterpart is null)
        {
            // A one-sided answer may not carry sides or extra changes; those belong only to two
            // admins who turned each other off.
            if (s.Sides is not null || s.TakeAlso.Count > 0 || s.SetAsideAlso.Count > 0)
                return "a change on its own is answered on its own";
        }
        else
        {
            // The counterpart is recomputed from this register's own rows before the cut, so an
            // answer drafted against a different pairing is refused rather than trusted.
            var drifted = CounterpartOf(ins, keptByListed);
            if (drifted?.Id != s.Counterpart)
                return "the change it weighs the listed one against is not the one every "
                    + "register names";
            if (s.Sides != UserDisputeSettlement.SidesOf(approver, keptByListed.Save.Record.Id))
                return "the two admins it names are not the two who turned each other off";
            if (s.TakeAlso.Where(byId.ContainsKey).Any(Costs)
                || s.SetAsideAlso.Where(byId.ContainsKey).Any(Benefits))
                return "it takes or sets aside a change that is not the winning or the losing "
                    + "side's";
        }

        // Changes set aside by an earlier answer no longer count.
        var left = ins.Where(r => r.In && earlierAside?.Contains(r.Id) != true).ToList();
        // The listed change is left out so its own effect cannot make its approver an admin; if
        // the approver is an admin anyway, the change would be taken when judged and needs no
        // answer.
        RegisterUser? current = Users(left.Where(r => r.Id != s.Listed))
            .FirstOrDefault(u => u.Id == approver);
        if (current is not null && Admin(current))
            return "nothing to settle: the change it answers is approved by an admin "
                + "who is one here";

        var taken = s.Taken.ToHashSet(StringComparer.Ordinal);
        var setAside = s.SetAside.ToHashSet(StringComparer.Ordinal);
        // The picture with the set-aside changes removed is the one that results from the answer,
        // so it must still hold an admin.
        var refusedPicture = Users(left.Where(r => !setAside.Contains(r.Id)));
        var keptPicture = Users(left.Where(r => !taken.Contains(r.Id)));
        if (!refusedPicture.Any(Admin)) return "it would leave the shop with no admin";

        // Whether the answering admin is an admin in the picture and signed the answer.
        bool Agrees(IReadOnlyList<RegisterUser> picture) =>
            picture.FirstOrDefault(u => u.Id == s.AdminId) is { Approval: { } key } admin
            && Admin(admin)
            && AdminApprovalKeys.Verify(key, "user-approval", s.SignedContent(), s.Signature);

        // A signature from an admin in the picture that keeps the disputed changes is enough: that
        // admin gives up their own side.
        if (Agrees(keptPicture)) return null;
        if (!Agrees(refusedPicture))
            return "it does not carry the approval of an admin on either side "
                + $"({PayloadJson.Scrub(s.AdminName)})";
        // Signed only by an admin of the resulting picture, the answer stands nowhere here; the
        // message names admins present in both pictures, who could sign it.
        var both = refusedPicture.Where(Admin).Select(u => u.Id)
            .Intersect(keptPicture.Where(Admin).Select(u => u.Id), StringComparer.Ordinal)
            .ToList();
        // With no admin common to both pictures, no one can settle it against their own side yet.
        if (both.Count <= 0) return OwnSide;
        return "only an admin on both registers can settle it that way: " + string.Join(", ", AdminNames(
            refusedPicture.Where(u => both.Contains(u.Id))));
    }

    /// <summary>
    /// Applies every answer that stands here, then takes back each disputed change
    /// the register list no longer holds against; the list's rows are projected
    /// again after each change.
    /// </summary>
    public static void Enforce(
        PosDatabase.WriteContext ctx,
        JalmeTia.Core.Site.SiteTrust? site)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        bool changed = false;
        // Rows and refused ids are read once up front; applying answers changes the tables, but
        // the list of answers to apply is already fixed.
        foreach (var settlement in AnswersThatStand(
            ctx.Connection,
            ctx.Transaction,
            Rows(ctx.Connection, ctx.Transaction),
            RefusedHere(ctx.Connection, ctx.Transaction),
            null).Settlements)
        {
            foreach (string id in settlement.Taken) changed |= Take(ctx, id);
            foreach (string id in settlement.SetAside)
                changed |= SetAside(ctx, id, settlement);
        }

        // User rows are projected once after all answers rather than per change.
        if (changed) Projector.UserRows(ctx);

        // Each change taken back may clear further disputes; go around until stable.
        bool progressed = true;
        // Taking one disputed change back can make another clear, so the list is read again until
        // a pass takes nothing.
        while (progressed)
        {
            progressed = false;
            // The register list is read fresh each pass since projection may have changed it.
            var register = SqliteRegisterListRepository.Read(ctx.Connection, ctx.Transaction);
            foreach (var value in PosDatabase.ReadEntries(
                ctx.Connection,
                ctx.Transaction,
                "WHERE kind = $kind AND id IN ("
                + "SELECT id FROM entry_refused WHERE why LIKE $d) "
                + "ORDER BY lamport, station, seq",
                ("$kind", "user.saved"),
                ("$d", DisputedWhy + "%")))
            {
                if (ctx.CheckUserDisputed(value, register, site).Verdict is ChangeVerdict.Approved)
                {
                    progressed |= Take(ctx, value.Id.ToString("D"));
                    Projector.UserRows(ctx);
                }
            }
        }
    }

    /// <summary>
    /// Takes a disputed or set-aside change back into use, unless it is refused
    /// for another reason.
    /// </summary>
    /// <returns>Whether something changed.</returns>
    private static bool Take(PosDatabase.WriteContext ctx, string id)
    {
        // Only disputed or set-aside lines are removed; any other refusal stays and stops the
        // take.
        int n = ctx.Exec(
            "DELETE FROM entry_refused WHERE id = $id AND (why LIKE $d OR why LIKE $a);",
            ("$id", id),
            ("$d", DisputedWhy + "%"),
            ("$a", SetAsideWhy + "%"));
        if (ctx.Scalar("SELECT 1 FROM entry_refused WHERE id = $id;", ("$id", id)) is not null)
            return false;
        var env = PosDatabase.ReadEntries(
                ctx.Connection,
                ctx.Transaction,
                "WHERE id = $id",
                ("$id", id))
            .Single();
        string name = PayloadJson.Read<RegisterUser>(env.Payload).Id;
        // Counts as a change if a refused line was removed or the entry newly entered
        // master_entry; INSERT OR IGNORE keeps a repeat take from adding it twice.
        return ctx.Exec(
            "INSERT OR IGNORE INTO master_entry (entry_id, key) VALUES ($id, $key);",
            ("$id", id),
            ("$key", Projector.UserKey(name)))
            + n > 0;
    }

    /// <summary>Files a change an admin's answer set aside under a line that says why, once.</summary>
    /// <remarks>
    /// The line is <c>INSERT OR IGNORE</c> and the marking conditional, so re-running
    /// converges.
    /// </remarks>
    private static bool SetAside(
        PosDatabase.WriteContext ctx,
        string id,
        UserDisputeSettlement s)
    {
        var value = PosDatabase.ReadEntries(
                ctx.Connection,
                ctx.Transaction,
                "WHERE id = $id",
                ("$id", id))
            .SingleOrDefault();
        // An id with no entry is skipped rather than filed.
        if (value is null) return false;
        string why = SetAsideWhy + string.Create(
            CultureInfo.InvariantCulture,
            $"{PayloadJson.Scrub(s.AdminName)} on {PayloadJson.Scrub(s.StationName)}, {s.At:O}");
        // A disputed line is relabelled; a line refused for another reason is left untouched.
        int n = ctx.Exec(
            "UPDATE entry_refused SET why = $why WHERE id = $id AND why LIKE $d;",
            ("$why", why),
            ("$id", id),
            ("$d", DisputedWhy + "%"));
        // An entry not yet refused gets a new line; an existing one makes this a no-op.
        n += ctx.Exec(
            "INSERT OR IGNORE INTO entry_refused (id, station, seq, kind, bytes, "
            + "recorded_at, why, refused_at)\n"
            + "VALUES ($id, $s, $q, $kind, $bytes, $recorded, $why, $at);",
            ("$id", id),
            ("$s", value.Station),
            ("$q", value.Seq),
            ("$kind", value.Kind),
            ("$bytes", (long)Encoding.UTF8.GetByteCount(value.Payload)),
            ("$recorded", value.RecordedAtText),
            ("$why", why),
            ("$at", s.At.ToString("o", CultureInfo.InvariantCulture)));
        return ctx.Exec(
            "DELETE FROM master_entry WHERE entry_id = $id;",
            ("$id", id))
            + n > 0;
    }

    /// <summary>
    /// The answer for a listing, built from this register's own picture, or null
    /// where nothing with that listed change and counterpart is listed here. For two
    /// admins who turned each other off it also names the approver's other disputed
    /// changes and the counterpart's earlier changes that still count.
    /// </summary>
    public static UserDisputeSettlement? Draft(
        SqliteConnection conn, SqliteTransaction tx, int here,
        string listedId, string? counterpart, bool take,
        Guid id, DateTimeOffset at, string station,
        string adminId, string adminName)
    {
        // Only a listing shown here can be drafted, so a draft always answers something this
        // register holds.
        if (Listed(conn, tx, here).FirstOrDefault(l =>
            l.Listed == listedId && l.Counterpart == counterpart) is null)
            return null;
        var all = Rows(conn, tx);
        var answer = new UserDisputeSettlement(
            id, listedId, counterpart, take, at, station, adminId, adminName);
        if (counterpart is null) return answer;
        var kept = all.Single(r => r.Id == listedId);
        string? approver = kept.Approver;
        string drifted = kept.Save.Record.Id;
        // The approver's other disputed changes ride with the answer: taken along when taking, set
        // aside otherwise.
        var current = all.Where(r => r.Standing is Standing.Disputed
            && r.Approver == approver && !string.Equals(r.Id, listedId, StringComparison.Ordinal)).ToList();
        var seen = current.Select(r => r.Id).ToList();
        var back = all.Single(r =>
            string.Equals(r.Id, counterpart, StringComparison.Ordinal));
        // The other side's changes that took the approver off and still count:
        // none given back by a later change before the counterpart.
        var since = all.Where(r => r.Standing is Standing.Counted
                && r.Approver == drifted
                && r.Save.Record.Id == approver
                && Removes(r)
                && r.Id != counterpart
                && !all.Any(later => later.Standing is Standing.Counted
                    && later.Save.Record.Id == approver
                    && !Removes(later)
                    && later.Save.Order.CompareTo(r.Save.Order) > 0
                    && later.Save.Order.CompareTo(back.Save.Order) < 0))
            .Select(r => r.Id)
            .ToList();
        return answer with
        {
            Sides = UserDisputeSettlement.SidesOf(approver, drifted),
            TakeAlso = take ? seen : [],
            SetAsideAlso = take ? since : seen,
        };
    }

    /// <summary>
    /// The disputed changes held here, newest first, with what each side saw and
    /// which admins could answer them.
    /// </summary>
    public static IReadOnlyList<UserRefusedChange> Listed(SqliteConnection conn, SqliteTransaction tx, int here)
    {
        var all = Rows(conn, tx);
        var current = all.Where(r => r.Standing == Standing.Disputed)
            .OrderByDescending(r => r.Save.Order).ToList();
        if (current.Count == 0) return [];
        // decided maps each dispute key to the order of the last answer that stood for it.
        AnswersThatStand(conn, tx, all, RefusedHere(conn, tx), null, out var decided);
        var shared = all.Where(r => r.Standing == Standing.Counted).ToList();
        var users = Users(shared);
        var done = new HashSet<string>(StringComparer.Ordinal);
        var answers = new List<UserRefusedChange>();
        foreach (var d in current)
        {
            var why = d.Save.Record;
            // A change with no admin approval cannot be answered, so it is not listed.
            if (d.Approver is not { } approver)
                continue;
            // One a later change in use was already made on has nothing to answer about.
            if (shared.Any(c => c.Save.Record.Id == why.Id
                && (c.Save.MadeOn?.Contains(d.Id, StringComparer.Ordinal) ?? false)))
                continue;
            if (users.FirstOrDefault(u => u.Id == approver) is { } adminNow && Admin(adminNow))
            {
                LogReaders.LeftOut(
                    $"A change to {PayloadJson.Scrub(why.Name)} approved by "
                    + PayloadJson.Scrub(why.Proof?.AdminName ?? approver),
                    "not listed",
                    "its approver is an admin here now, so there is nothing to settle; it is taken "
                    + "when it is next judged");
                continue;
            }
            var counterpart = CounterpartOf(all, d);
            string? counterpartKey = counterpart is null ? null
                : "admins:" + UserDisputeSettlement.SidesOf(approver, why.Id);
            // Already answered after this change was recorded.
            if (decided.TryGetValue(counterpartKey ?? d.Id, out var settledAt))
            {
                // A dispute answered after this change was recorded is not listed again; a newer
                // change reopens it.
                if (d.Save.Order.CompareTo(settledAt) < 0) continue;
            }
            if (counterpartKey is null || done.Add(counterpartKey))
            {
                string name = PayloadJson.Scrub(why.Name);
                string? kept = why.Proof?.AdminName;
                string keptBy = kept ?? approver;
                // The approver's other disputed changes stay out of both pictures.
                var heldApart = current.Where(r => r.Approver == approver
                        && !string.Equals(r.Id, d.Id, StringComparison.Ordinal))
                    .Select(r => r.Id)
                    .ToHashSet(StringComparer.Ordinal);
                // The picture with this change set aside, also without the approver's other
                // disputed changes.
                var now = Users(all.Where(r => Live(r)
                    && !string.Equals(r.Id, d.Id, StringComparison.Ordinal)
                    && !heldApart.Contains(r.Id)));
                // The picture with this change taken: the counterpart and the other side's counted
                // changes that took the approver off are dropped.
                var taken = counterpart is null
                    ? Users(all.Where(Live))
                    : Users(all.Where(r => Live(r)
                        && !string.Equals(r.Id, counterpart.Id, StringComparison.Ordinal)
                        && (r.Standing != Standing.Counted
                            || r.Approver != why.Id
                            || r.Save.Record.Id != approver
                            || !Removes(r))));
                var bothSides = now.Where(Admin)
                    .Select(u => u.Id)
                    .Intersect(taken.Where(Admin).Select(u => u.Id), StringComparer.Ordinal)
                    .ToList();
                var change = users.FirstOrDefault(u => u.Id == why.Id);
                answers.Add(new UserRefusedChange(
                    d.Id,
                    counterpart?.Id,
                    counterpartKey ?? d.Id,
                    change is null ? name : PayloadJson.Scrub(change.Name),
                    Did(change, why),
                    d.Entry.Station,
                    d.Entry.RecordedAt,
                    PayloadJson.Scrub(keptBy),
                    here,
                    counterpart is null ? null : PayloadJson.Scrub(counterpart.Save.Record.Name),
                    counterpart is null ? null
                        : Did(
                            UsersApart.MadeOn(
                                    shared.Select(r => r.Save),
                                    approver,
                                    counterpart.Save.MadeOn ?? [])
                                ?? users.FirstOrDefault(u => u.Id == approver)
                                ?? counterpart.Save.Record,
                            counterpart.Save.Record),
                    counterpart?.Entry.RecordedAt,
                    counterpart is null ? null
                        : PayloadJson.Scrub(counterpart.Save.By ?? why.Name),
                    AdminNames(now),
                    taken.Any(Admin) ? AdminNames(taken) : null,
                    AdminNames(now.Where(u => bothSides.Contains(u.Id)))));
            }
        }
        return answers;
    }

    /// <summary>How a settled change would read on its own, as an entry or an account.</summary>
    private static string Did(RegisterUser? was, RegisterUser now) => was is null
        ? $"added as {(now.Role == UserRole.Admin ? "an admin" : "a cashier")}"
        : was.Active != now.Active ? (now.Active ? "turned back on" : "turned off")
        : was.Role != now.Role ? (now.Role == UserRole.Admin ? "made an admin" : "made a cashier")
        : !string.Equals(was.Pin, now.Pin, StringComparison.Ordinal)
            ? "given a new PIN"
        : !string.Equals(was.Name, now.Name, StringComparison.Ordinal)
            ? $"renamed {PayloadJson.Scrub(now.Name)}" : "saved again as they were";
}
