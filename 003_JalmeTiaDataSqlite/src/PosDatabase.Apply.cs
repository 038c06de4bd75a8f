using System.Globalization;
using System.Text.Json;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;

namespace JalmeTia.Data.Sqlite;

public sealed partial class PosDatabase
{
    /// <summary>Why an entry of an older generation is not taken: it comes from after the backup the shop went back to.</summary>
    internal const string AfterTheRollBack = "it was written after the backup the shop was rolled back to, so it is set aside";

    /// <summary>
    /// Takes in entries received from another register, inside one write. Each entry is judged
    /// where it stands: one already held is counted and skipped; one whose author this register
    /// cannot vouch for yet is set aside untouched (it comes again); one of a newer generation
    /// waits for this register to follow the roll-back; one that breaks a rule of the log is
    /// refused, and kept as refused so it is not asked for again; the rest are stored and
    /// projected. Register and user changes are judged against what this register knows, and
    /// the changes held for trust are judged again once the batch is in.
    /// </summary>
    private ApplyResult ApplyIn(WriteContext ctx, List<LogEntry> entries)
    {
        var ours = ctx.Generation;
        var rollBack = ctx.RollBackHere;
        var admitter = ParseAdmitter(ctx.Scalar("SELECT value FROM local_setting WHERE key = $k;", ("$k", AdmitterSetting)) as string);
        var highest = Convert.ToInt64(ctx.Scalar("SELECT COALESCE(MAX(lamport), 0) FROM entry;"), CultureInfo.InvariantCulture);
        RegisterList? registers = null;
        SiteTrust? site = null;
        var siteAsked = false;
        SiteTrust? Site()
        {
            // The licence holder's word is asked for only once, and only when a change needs it.
            if (!siteAsked) { site = SiteTrust?.Invoke(); siteAsked = true; }
            return site;
        }

        int applied = 0, alreadyHad = 0, deferred = 0;
        var refused = new List<RefusedEntry>();
        var untrusted = new List<LogEntry>();
        var collisions = new List<NumberCollision>();
        var jumps = new List<LamportJump>();
        LogEntry? restoreFlag = null;
        var changes = false;
        // A register whose entry is set aside or waits has the rest of its entries in this batch
        // treated the same, so nothing is stored past a gap.
        var heldBack = new Dictionary<int, bool>();

        foreach (var e in entries)
        {
            var id = e.Id.ToString("D");
            if (ctx.EntryById(id) is { } held)
            {
                if (string.Equals(held.Hash, e.Hash, StringComparison.Ordinal)) alreadyHad++;
                else refused.Add(new RefusedEntry(e, "it carries the id of an entry held here and says something else: it was altered"));
                continue;
            }
            if (ctx.Scalar("SELECT 1 FROM entry_refused WHERE id = $id;", ("$id", id)) is not null)
            {
                // A refusal marked for a retry is judged again; any other stays as it was.
                if (ctx.Scalar("SELECT 1 FROM local_meta WHERE key = $k;", ("$k", RefusedRetryPrefix + id)) is null)
                {
                    alreadyHad++;
                    continue;
                }
                ctx.Exec("DELETE FROM entry_refused WHERE id = $id;", ("$id", id));
                ctx.Exec("DELETE FROM local_meta WHERE key = $k;", ("$k", RefusedRetryPrefix + id));
            }
            if (heldBack.TryGetValue(e.Station, out var wasUntrusted))
            {
                if (wasUntrusted) untrusted.Add(e); else deferred++;
                continue;
            }
            if (e.Generation > ours)
            {
                // The flag that began the next generation is handed on for this register to
                // follow; nothing of a newer generation is taken before it has.
                if (e.Kind == EntryKinds.ShopRestored && e.Generation == ours + 1) restoreFlag ??= e;
                deferred++;
                heldBack[e.Station] = false;
                continue;
            }
            if (!e.HashIsValid)
            {
                Refuse(ctx, e, "it does not match its hash: it was damaged or altered on the way", refused);
                continue;
            }

            registers ??= SqliteRegisterListRepository.Read(ctx.Connection, ctx.Transaction);
            switch (RegisterTrust.Check(registers, e, admitter))
            {
                case TrustVerdict.Accepted:
                    break;
                case TrustVerdict.Revoked:
                    Refuse(ctx, e, FormattableString.Invariant(
                        $"it is signed with a key of Register {e.Station}'s that was revoked before #{e.Seq}: nothing signed with it after that counts"), refused);
                    continue;
                default:
                    untrusted.Add(e);
                    heldBack[e.Station] = true;
                    continue;
            }

            var why = EntryLimits.LamportProblem(e)
                ?? EntryLimits.Problem(e)
                ?? (EntryKinds.IsRetired(e.Kind, e.Schema)
                    ? $"it is in a form this program no longer reads ({e.Kind}, schema {e.Schema.ToString(CultureInfo.InvariantCulture)}: {EntryKinds.Retired[e.Kind].What})"
                    : null)
                ?? RegisterTrust.AuthorshipProblem(e, ctx.Reader.Schemas.GetValueOrDefault(e.Kind))
                ?? PayloadCheck.Problem(e, ctx.Reader)
                ?? (ctx.Scalar("SELECT id FROM entry WHERE station = $s AND seq = $q;", ("$s", e.Station), ("$q", e.Seq)) is string other
                    ? FormattableString.Invariant($"Register {e.Station} wrote #{e.Seq} twice: this register holds another entry {other} under that number")
                    : null)
                ?? (e.Generation < ours && rollBack is not null && e.Seq > rollBack.GetValueOrDefault(e.Station) ? AfterTheRollBack : null)
                ?? ForkedBy(ctx, e, ours)
                ?? (e.Kind == EntryKinds.UserSaved ? ctx.UserEntryProblem(e) : null);
            if (why is not null)
            {
                Refuse(ctx, e, why, refused);
                continue;
            }

            if (e.Kind is EntryKinds.RegisterSaved or EntryKinds.UserSaved)
            {
                changes = true;
                var before = registers;
                var (verdict, reason) = Judge(ctx, e, registers, Site(), rollBack);
                ctx.Insert(e);
                if (verdict == ChangeVerdict.Pending)
                    ctx.Exec("INSERT INTO unprojected (entry_id, held_key) VALUES ($id, $key);", ("$id", id), ("$key", TrustPending));
                else if (verdict == ChangeVerdict.Refused)
                {
                    // A change refused on trust stays in the log, refused, so it can be judged
                    // again when this register learns more.
                    RefuseHeld(ctx, e, reason, _now());
                    refused.Add(new RefusedEntry(e, reason));
                    continue;
                }
                else
                    Projector.Project(ctx, e);
                if (e.Kind == EntryKinds.RegisterSaved)
                {
                    registers = SqliteRegisterListRepository.Read(ctx.Connection, ctx.Transaction);
                    if (SqliteRegisterListRepository.RecordOf(e) is { } arrived && NumberCollision(before, registers, arrived) is { } collision)
                        collisions.Add(collision);
                }
            }
            else if (ProjectionProblem(ctx, e) is { } failed)
            {
                Refuse(ctx, e, "its content could not be applied: " + failed, refused);
                continue;
            }

            applied++;
            if (e.Lamport > highest + EntryLimits.LamportJumpAlert) jumps.Add(new LamportJump(e, highest));
            highest = Math.Max(highest, e.Lamport);
        }

        // A register or user change may decide others held for trust.
        if (changes) JudgeHeldUsers(ctx, Site());

        return new ApplyResult(applied, alreadyHad)
        {
            RefusedForGood = refused,
            Untrusted = untrusted,
            InvoicesTwice = [.. ctx.InvoicesTwice],
            Collisions = collisions,
            LamportJumps = jumps,
            Deferred = deferred,
            RestoreFlag = restoreFlag,
        };
    }

    /// <summary>A register or user change, judged as the rebuild judges it.</summary>
    private static (ChangeVerdict Verdict, string Why) Judge(WriteContext ctx, LogEntry e, RegisterList registers, SiteTrust? site,
        IReadOnlyDictionary<int, long>? rollBack)
    {
        if (e.Kind == EntryKinds.UserSaved)
        {
            var (verdict, why, disputed) = ctx.CheckUserDisputed(e, registers, site);
            return (verdict, (disputed && verdict == ChangeVerdict.Refused ? "disputed: " : string.Empty) + why);
        }
        return SqliteRegisterListRepository.RecordOf(e) is { } change
            ? ctx.CheckRegister(e, change, registers, site, rollBack)
            : (ChangeVerdict.Refused, "it is not a register record");
    }

    /// <summary>
    /// Stores and projects an entry; when its content cannot be projected, everything it wrote is
    /// taken back and the reason is given.
    /// </summary>
    private static string? ProjectionProblem(WriteContext ctx, LogEntry e)
    {
        var twice = ctx.InvoicesTwice.Count;
        ctx.Transaction.Save("apply_entry");
        try
        {
            ctx.Insert(e);
            Projector.Project(ctx, e);
            ctx.Transaction.Release("apply_entry");
            return null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or FormatException or ArgumentException
                                       or InvalidOperationException or KeyNotFoundException or NotSupportedException)
        {
            ctx.Transaction.Rollback("apply_entry");
            ctx.Transaction.Release("apply_entry");
            // What the failed projection noted is dropped with its rows.
            ctx.InvoicesTwice.RemoveRange(twice, ctx.InvoicesTwice.Count - twice);
            ctx.DayCloses.Closes = null;
            ctx.DayCloses.Reopens = null;
            ctx.DayCloses.Locks = null;
            return ex.Message;
        }
    }

    /// <summary>Refuses an entry that is not stored: it is kept as refused, so its place counts as reached.</summary>
    private void Refuse(WriteContext ctx, LogEntry e, string why, List<RefusedEntry> refused)
    {
        RefuseHeld(ctx, e, why, _now());
        refused.Add(new RefusedEntry(e, why));
    }

    internal sealed partial class WriteContext
    {
        /// <summary>Whether a site grant is held already: a change applied here carries it.</summary>
        public bool IsHeld(string grant) =>
            SqliteUserRepository.GrantUsedBy(Connection, Transaction, grant, null) is not null;
    }
}
