/*
 * Turns each decoded log entry into rows in the SQLite query tables, inside one write context.
 * Project dispatches on the entry's kind and decodes its payload. Each kind then inserts plain
 * rows, points a keyed head at the entry, or only decodes. Keyed records pass through Merged:
 * RecordMerging projects them when merging is on, and otherwise Head keeps the entry latest by
 * lamport, station and seq. A register save rebuilds every register head, revoked key and
 * retirement from the whole log through CountRegisters, and may then rename the local station. A
 * completed sale claims its register number; the entry earlier in the log keeps it, and the other
 * is moved to unprojected and reported through ctx.InvoicesTwice.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Sync;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// Turns a decoded entry into rows. It is a pure function of the row and the
/// database: every station projects the same entry the same way, so every store
/// settles to the same totals.
/// </summary>
internal static class Projector
{
    /// <summary>
    /// The version of this code. <see cref="PosDatabase.RebuildIfProjectionChanged"/>
    /// reprojects the log when the recorded version differs. The log is never touched, just read again.
    /// </summary>
    public const int Version = 22;

    /// <summary>Read-time projection key for the dealer record entries, namespaced and version-independent.</summary>
    public const string DealerPrefix = "dealer:";

    /// <summary>Read-time projection key for the customer record entries.</summary>
    public const string CustomerPrefix = "customer:";
    /// <summary>
    /// Prefix of the user display heads; the user ID follows as given, untrimmed.
    /// </summary>
    public const string UserDisplayPrefix = "user-display:";
    /// <summary>
    /// Prefix of the time-clock person heads, followed by the person's GUID in "D" form.
    /// </summary>
    public const string TimeClockPersonPrefix = "time-clock-person:";

    /// <summary>Read-time projection key for the item types entries, namespaced and version-independent.</summary>
    public const string ItemTypePrefix = "item-type:";

    /// <summary>Read-time projection key for the dealer-sale records entries, namespaced and version-independent.</summary>
    public const string DealerSalePrefix = "dealer-sale:";

    /// <summary>The projection key of a non-dealer settings entry: <c>settings:shop</c>, <c>settings:buttons</c>, <c>settings:taxes</c>, <c>settings:printers</c>, ...</summary>
    public const string SettingsPrefix = "settings:";

    /// <summary>Read-time projection key for the booth records entries, namespaced and version-independent.</summary>
    public const string BoothPrefix = "booth:";

    /// <summary>Read-time projection key for the register heads.</summary>
    public const string RegisterPrefix = "register:";

    /// <summary>Held key of a sale whose register number was already used by another sale.</summary>
    public const string InvoiceTwicePrefix = "invoice-twice:";

    /// <summary>
    /// The "D" format is the hyphenated 36-character GUID, so one dealer yields the same key text
    /// on every station.
    /// </summary>
    public static string DealerKey(Guid id) => DealerPrefix + id.ToString("D");

    /// <summary>
    /// Customer IDs are trimmed first, so " 42 " and "42" share one head.
    /// </summary>
    public static string CustomerKey(string id) => CustomerPrefix + id.Trim();
    /// <summary>
    /// User keys have no prefix constant; UserRows strips the prefix by taking the length of
    /// UserKey(string.Empty), so the two must stay in step.
    /// </summary>
    public static string UserKey(string id) => "user:" + id;
    /// <summary>
    /// Unlike CustomerKey, the user ID is not trimmed, so IDs that differ only in spacing get
    /// separate heads.
    /// </summary>
    public static string UserDisplayKey(string userId)
        => UserDisplayPrefix + userId;
    /// <summary>
    /// Same shape as DealerKey: prefix plus the GUID in "D" form.
    /// </summary>
    public static string TimeClockPersonKey(Guid id) => TimeClockPersonPrefix + id.ToString("D");

    /// <summary>
    /// Item types are keyed by GUID, so a renamed type keeps its head.
    /// </summary>
    public static string ItemTypeKey(Guid id) => ItemTypePrefix + id.ToString("D");

    /// <summary>
    /// One head per dealer-sale record ID; later saves of the same ID merge or replace it.
    /// </summary>
    public static string DealerSaleKey(Guid id) => DealerSalePrefix + id.ToString("D");

    /// <summary>
    /// The section name is appended as written, so "shop" and "Shop" would be separate keys.
    /// </summary>
    public static string SettingsKey(string section) => SettingsPrefix + section;

    /// <summary>
    /// Booth heads follow the same GUID-keyed pattern as dealers and item types.
    /// </summary>
    public static string BoothKey(Guid id) => BoothPrefix + id.ToString("D");

    /// <summary>
    /// Projects one entry. An entry whose schema the reader cannot read is held in <c>unprojected</c>;
    /// a known kind without a projection stops the reader.
    /// </summary>
    public static void Project(PosDatabase.WriteContext ctx, LogEntry e)
    {
        // The check is on kind and schema together, so a station whose reader lags behind holds
        // newer-schema entries instead of misreading them; the entry stays in the log and is read
        // again on the next rebuild.
        if (!ctx.Reader.CanRead(e.Kind, e.Schema))
        {
            // Held entries are also left out by CountRegisters, which filters on the ids in
            // unprojected.
            ctx.Exec("INSERT INTO unprojected (entry_id, held_key) VALUES ($id, $key);",
                ("$id", e.Id.ToString("D")), ("$key", EntryReader.HeldKey(e.Kind, e.Payload)));
            return;
        }

        // Each case decodes its payload with PayloadJson.Read, even where it writes nothing.
        switch (e.Kind)
        {
            case "sale.completed":
                // All register-number checks and tender totals happen in ProjectSale.
                ProjectSale(ctx, e, PayloadJson.Read<SalePayload>(e.Payload));
                break;

            case "sale.voided":
                VoidPayload voided = PayloadJson.Read<VoidPayload>(e.Payload);
                // A void only adds this row; the sale's own rows stay, and readers join the two
                // tables.
                ctx.Exec("INSERT INTO voided_sale (entry_id, voided_utc_ms) VALUES ($id, $at);",
                    ("$id", e.Id.ToString("D")),
                    ("$at", voided.VoidedAt.ToUnixTimeMilliseconds()));
                break;

            case "sale.corrected":
                JalmeTia.Core.Corrections.SaleCorrection fix = PayloadJson.Read<JalmeTia.Core.Corrections.SaleCorrection>(e.Payload);
                // The corrected invoice is named by register and sequence, not by entry id, so it
                // can be matched against sale.register and sale.invoice_seq.
                ctx.Exec("INSERT INTO correction (entry_id, recorded_utc_ms, register, invoice_seq)\n" +
                         "VALUES ($id, $at, $reg, $seq);",
                    ("$id", e.Id.ToString("D")),
                    ("$at", fix.RecordedAt.ToUnixTimeMilliseconds()),
                    ("$reg", fix.Invoice.Register),
                    ("$seq", fix.Invoice.Sequence));
                // Like the other branches, the break follows a single insert keyed by this entry's
                // id.
                break;

            case "dealer.saved":
                // The payload is decoded once just to get the key; Merged reads the entry again
                // when it merges.
                Merged(ctx, DealerKey(PayloadJson.Read<DealerPayload>(e.Payload).Id), e);
                break;

            case "customer.saved":
                // The payload's Id is trimmed inside CustomerKey before it becomes the key.
                Merged(ctx, CustomerKey(PayloadJson.Read<CustomerPayload>(e.Payload).Id), e);
                break;

            case "item-type.saved":
                // Routed through Merged, so merging decides between a field-level merge and
                // whole-record replacement.
                Merged(ctx, ItemTypeKey(PayloadJson.Read<ItemTypePayload>(e.Payload).Id), e);
                break;

            case "dealer-sale.saved":
                // Dealer-sale records follow the same head or merge rule as dealers.
                Merged(ctx, DealerSaleKey(PayloadJson.Read<DealerSalePayload>(e.Payload).Id), e);
                break;

            case "user.saved":
                // Users go through UserRows rather than Merged, because with merging on every user
                // head is recomputed from all user saves.
                UserRows(ctx, UserKey(PayloadJson.Read<JalmeTia.Core.Security.RegisterUser>(e.Payload).Id), e);
                break;

            case "user-display.saved":
                // Display entries are keyed by the user they describe, so a user has one display
                // head.
                Merged(ctx, UserDisplayKey(PayloadJson.Read<JalmeTia.Core.Security.UserDisplay>(e.Payload).UserId), e);
                break;

            case "booth.saved":
                // Booths are keyed by their GUID through BoothKey.
                Merged(ctx, BoothKey(PayloadJson.Read<BoothPayload>(e.Payload).Id), e);
                break;

            case "dealer-account.posted":
                AccountPostingPayload posted = PayloadJson.Read<AccountPostingPayload>(e.Payload);
                // The dealer code is normalised so that differently written codes for one dealer
                // land on one code; posted_on is DateOnly.DayNumber, the count of days since
                // 0001-01-01.
                ctx.Exec("INSERT INTO account_posting (entry_id, dealer_code, posting_key, posted_on)\n" +
                         "VALUES ($id, $dealer, $key, $on);",
                    ("$id", e.Id.ToString("D")),
                    ("$dealer", JalmeTia.Core.Sales.Dealer.NormaliseCode(posted.DealerCode)),
                    ("$key", posted.Key),
                    ("$on", posted.On.DayNumber));
                break;

            case "stored-value.adjusted":
                StoredValueAdjustmentPayload adjusted =
                    PayloadJson.Read<StoredValueAdjustmentPayload>(e.Payload);
                // The adjustment is indexed only by account; amounts stay in the log payload.
                StoredValueEntry(ctx, e, adjusted.Account.AccountId);
                break;

            case "layaway.opened":
                // The layaway lifecycle goes into one table: "opened", "paid" and "cancelled"
                // here, and "completed" or "voided" from ProjectSale.
                LayawayEntry(ctx, e, PayloadJson.Read<LayawayOpenedPayload>(e.Payload).Id, "opened");
                break;

            case "layaway.paid":
                // A payment names the layaway it pays by LayawayId, so it joins the opening row.
                LayawayEntry(ctx, e, PayloadJson.Read<LayawayPaymentPayload>(e.Payload).LayawayId,
                    "paid");
                break;

            case "layaway.cancelled":
                // A cancellation names its layaway the same way, so it joins the opening row too.
                LayawayEntry(ctx, e, PayloadJson.Read<LayawayCancelledPayload>(e.Payload).LayawayId,
                    "cancelled");
                break;

            // Three kinds share one table and one payload type; the row tells them apart by the
            // kind's suffix.
            case "check.issued" or "check.voided" or "check.reprinted":
                CheckEntryPayload check = PayloadJson.Read<CheckEntryPayload>(e.Payload);
                // The what column is the kind minus "check.", so "check.reprinted" is stored as
                // "reprinted".
                ctx.Exec("INSERT INTO check_entry (entry_id, check_number, what, pays_for) VALUES ($id, $n, $w, $p);",
                    ("$id", e.Id.ToString("D")),
                    ("$n", check.Number),
                    ("$w", e.Kind["check.".Length..]),
                    // A blank sheet voided pays for nothing: its row holds empty text.
                    ("$p", check.PaysFor ?? string.Empty));
                break;

            case "settings-section.saved":
                // One head per settings section, merged or replaced like the other records.
                Merged(ctx, SettingsKey(PayloadJson.Read<SettingsSectionPayload>(e.Payload).Section), e);
                break;

            case "shop.restored":
                // Nothing to project. Decoded so a schema the reader doesn't know holds the entry.
                PayloadJson.Read<SignedRestoreFlag>(e.Payload);
                break;

            case "shop.restore-followed":
                // Nothing to project either. Decoded so a schema the reader doesn't know holds this entry the same way.
                PayloadJson.Read<RestoreFollowedPayload>(e.Payload);
                break;

            case "register.saved":
                JalmeTia.Core.Security.RegisterRecord register =
                    PayloadJson.Read<JalmeTia.Core.Security.RegisterRecord>(e.Payload);
                // RegisterRows must run before TakeOwnName, which reads the register head
                // RegisterRows has just rewritten.
                RegisterRows(ctx);
                TakeOwnName(ctx, register, e);
                break;

            // From here on, most kinds are only decoded; their effects are read from the log
            // elsewhere, and they write no projection rows.
            case "job.claimed":
                PayloadJson.Read<JobClaimPayload>(e.Payload);
                break;

            case "company-key.rolled":
                PayloadJson.Read<JalmeTia.Core.Security.SignedKeyRoll>(e.Payload);
                break;

            case "company-key.taken":
                PayloadJson.Read<JalmeTia.Core.Security.KeyTaken>(e.Payload);
                break;

            case "commission.changed":
                PayloadJson.Read<CommissionChangePayload>(e.Payload);
                break;

            case "z-report.taken":
                PayloadJson.Read<ZReportTaken>(e.Payload);
                break;

            case "drawer.counted":
                PayloadJson.Read<DrawerCount>(e.Payload);
                break;

            case "end-of-day.taken":
                EndOfDayTaken closing = PayloadJson.Read<EndOfDayTaken>(e.Payload);
                // The same DayClosed path serves both closing and reopening; exactly one of the
                // two payload arguments is set.
                DayClosed(ctx, e, closing.Day, closing, null);
                break;

            case "end-of-day.reopened":
                EndOfDayReopened reopening = PayloadJson.Read<EndOfDayReopened>(e.Payload);
                // A reopening passes null for the close and the reopen payload in its place.
                DayClosed(ctx, e, reopening.Day, null, reopening);
                break;

            case "conflict.decided":
                PayloadJson.Read<ConflictDecisionPayload>(e.Payload);
                break;

            case "email.queued":
                PayloadJson.Read<JalmeTia.Core.Email.OutgoingEmail>(e.Payload);
                break;

            case "email.attempted":
                PayloadJson.Read<JalmeTia.Core.Email.EmailAttempt>(e.Payload);
                break;

            case "vendor-portal.saved":
                PayloadJson.Read<JalmeTia.Core.VendorPortal.VendorPortalAccess>(e.Payload);
                break;

            case "vendor-change.decided":
                PayloadJson.Read<JalmeTia.Core.VendorPortal.VendorChangeDecision>(e.Payload);
                break;

            case "form1099.issued":
                PayloadJson.Read<JalmeTia.Core.Reporting.Form1099Issued>(e.Payload);
                break;

            case "time-clock-person.saved":
                // Time-clock people are the one time-clock kind with a head; punches below are
                // only decoded.
                Merged(ctx, TimeClockPersonKey(PayloadJson.Read<JalmeTia.Core.TimeClock.ClockPerson>(e.Payload).Id), e);
                break;

            case "time-clock.punched":
                PayloadJson.Read<JalmeTia.Core.TimeClock.ClockPunch>(e.Payload);
                break;

            case "vendor-w9.received":
                PayloadJson.Read<JalmeTia.Core.VendorPortal.VendorW9Received>(e.Payload);
                break;

            case "vendor-w9.decided":
                PayloadJson.Read<JalmeTia.Core.VendorPortal.VendorW9Decision>(e.Payload);
                break;

            case "vendor-w9.key":
                PayloadJson.Read<JalmeTia.Core.VendorPortal.VendorW9KeyPublished>(e.Payload);
                break;

            case "card-attempt.recorded":
                PayloadJson.Read<JalmeTia.Core.Payments.CardAttempt>(e.Payload);
                break;

            case "user.dispute-settled":
                PayloadJson.Read<JalmeTia.Core.Security.UserDisputeSettlement>(e.Payload);
                break;

            default:
                // If the reader is taught a new kind without a case here, every entry of that kind
                // throws at this point.
                throw new InvalidOperationException($"Entry kind {e.Kind} is known but has no projection.");
        }
    }

    /// <summary>
    /// Writes the one head for a read-time key: the entry replaces the current head only when it
    /// comes later in the log's order.
    /// </summary>
    /// <remarks>
    /// The comparison is the three numbers (`lamport, station, seq`), not the entry ID,
    /// which is a random GUID and would make two writes in one instant resolve by chance.
    /// </remarks>
    private static void Head(PosDatabase.WriteContext ctx, string key, LogEntry e)
    {
        // The DO UPDATE's WHERE compares row values in order, e.g. head (5, 2, 9) against incoming
        // (5, 3, 1): 3 > 2 on station, so the head is replaced, while (4, 9, 9) would not replace
        // it. An equal triple leaves the row alone, so reprojecting one entry changes nothing.
        ctx.Exec("INSERT INTO master_head (key, entry_id, lamport, station, seq) VALUES ($key, $id, $l, $st, $sq)\n" +
                 "ON CONFLICT (key) DO UPDATE SET entry_id = excluded.entry_id, lamport = excluded.lamport,\n" +
                 "    station = excluded.station, seq = excluded.seq\n" +
                 "WHERE (excluded.lamport, excluded.station, excluded.seq)\n" +
                 "    > (master_head.lamport, master_head.station, master_head.seq);",
            ("$key", key), ("$id", e.Id.ToString("D")), ("$l", e.Lamport),
            ("$st", e.Station), ("$sq", e.Seq));
    }

    /// <summary>
    /// Merges the record when record merging is on; otherwise the head rule applies: the later save
    /// replaces the other whole.
    /// </summary>
    private static void Merged(PosDatabase.WriteContext ctx, string key, LogEntry e)
    {
        // The merging switch is read from the database on the same connection and transaction for
        // each entry, so it can change between entries.
        if (RecordMerging.On(ctx.Connection, ctx.Transaction)) RecordMerging.Project(ctx, key, e);
        else Head(ctx, key, e);
    }

    /// <summary>
    /// Users keep the head rule while merging is off. With merging on, the save is recorded under its
    /// key and the user rows are resolved again from every save.
    /// </summary>
    private static void UserRows(PosDatabase.WriteContext ctx, string key, LogEntry sightingEntry)
    {
        // With merging off, users behave like any head: the later save wins whole.
        if (!RecordMerging.On(ctx.Connection, ctx.Transaction))
        {
            Head(ctx, key, sightingEntry);
            return;
        }

        // OR IGNORE keeps a replayed entry from adding a second master_entry row or failing.
        ctx.Exec("INSERT OR IGNORE INTO master_entry (entry_id, key) VALUES ($id, $key);",
            ("$id", sightingEntry.Id.ToString("D")), ("$key", key));

        // The full recompute runs on every user save, since one save can change how earlier saves
        // resolve.
        UserRows(ctx);
    }

    /// <summary>
    /// Rewrites the user heads from every user save in the log, dropping the heads no save names any more.
    /// </summary>
    internal static void UserRows(PosDatabase.WriteContext ctx)
    {
        // This overload is also callable on its own; without merging it leaves the heads to Head.
        if (!RecordMerging.On(ctx.Connection, ctx.Transaction)) return;

        // The saves are read inside the current transaction, so they include the master_entry row
        // just inserted.
        List<JalmeTia.Core.Security.UserSave> saves = SqliteUserRepository.Saves(ctx.Connection, ctx.Transaction);

        // Keys holding user rows that no save names any more.
        foreach (string dropped in PosDatabase.Heads(ctx.Connection, ctx.Transaction, "user:")
                                              .Select(h => h.Key[UserKey(string.Empty).Length..])
                                              .Except(saves.Select(s => s.Record.Id), StringComparer.Ordinal)
                                              .ToList())
        {
            // A key is dropped when its ID, taken from after the "user:" prefix, matches no save's
            // record ID under ordinal comparison.
            ctx.Exec("DELETE FROM master_head WHERE key = $k;", ("$k", UserKey(dropped)));
        }

        // ToDictionary needs each save's EntryId to be distinct; it maps entry id to log position
        // for the head columns.
        Dictionary<string, EntryOrder> order = saves.ToDictionary(s => s.EntryId, s => s.Order, StringComparer.Ordinal);

        foreach (JalmeTia.Core.Security.UserStanding standing in JalmeTia.Core.Security.UsersApart.Resolve(saves).Users)
        {
            // standing.Head must be the entry id of one of the saves, or the lookup throws.
            EntryOrder mine = order[standing.Head];
            // The upsert has no order check, because UsersApart has already chosen the head.
            // clashes is always reset to NULL; merged and version are written only when Worked is
            // true; frontier is stored as JSON only when it holds more than one entry.
            ctx.Exec("INSERT INTO master_head (key, entry_id, lamport, station, seq, merged, version, frontier, clashes)\n" +
                     "VALUES ($key, $id, $l, $st, $sq, $merged, $version, $frontier, NULL)\n" +
                     "ON CONFLICT (key) DO UPDATE SET entry_id = excluded.entry_id, lamport = excluded.lamport, station = excluded.station,\n" +
                     "    seq = excluded.seq, merged = excluded.merged, version = excluded.version, frontier = excluded.frontier,\n" +
                     "    clashes = excluded.clashes;",
                ("$key", UserKey(standing.Record.Id)),
                ("$id", standing.Head), ("$l", mine.Lamport), ("$st", mine.Register), ("$sq", mine.Seq),
                ("$merged", standing.Worked ? PayloadJson.Write(standing.Record) : null),
                ("$version", standing.Worked ? standing.Version.ToString("D") : null),
                ("$frontier", standing.Frontier.Count > 1 ? JsonSerializer.Serialize(standing.Frontier) : null));
        }
    }

    /// <summary>
    /// Every register head, and the revoked keys and retirements of every history. The counting that
    /// decides which entries stand is <see cref="CountRegisters"/>.
    /// </summary>
    private static void RegisterRows(PosDatabase.WriteContext ctx)
    {
        (List<RegisterRow> standing, List<(RegisterRow Kind, NotCounted Why)> passed) =
            CountRegisters(ctx.Connection, ctx.Transaction, ctx.Reader.Schemas.GetValueOrDefault("register.saved"));

        // Register heads, revoked keys and retirements are rebuilt from nothing on every register
        // save, so the outcome depends on log order alone and not on arrival order.
        ctx.Exec("DELETE FROM master_head WHERE key LIKE $prefix;", ("$prefix", RegisterPrefix + "%"));

        ctx.Exec("DELETE FROM register_revoked_key;");
        ctx.Exec("DELETE FROM register_retired;");

        // A history's head is the last counted record of its station.
        foreach (RegisterRow head in standing.GroupBy(r => r.Record.Station).Select(g => g.Last()))
        {
            // standing is in log order and GroupBy keeps the order within a group, so Last is the
            // latest counted record. The station column takes Writer, the station that wrote the
            // entry, which may differ from the record's station.
            ctx.Exec("INSERT INTO master_head (key, entry_id, lamport, station, seq) VALUES ($key, $id, $l, $st, $sq);",
                ("$key", JalmeTia.Core.Security.RegisterRecord.EntryKey(head.Record.Station)), ("$id", head.Id),
                ("$l", head.Lamport), ("$st", head.Writer), ("$sq", head.Seq));
        }

        // Revocations and retirements come from the counted entries and from those not counted for any
        // reason other than an instruction that does more; the lowest point wins.
        Dictionary<int, (JalmeTia.Core.Security.RegisterRetirement Retirement, RegisterRow At)> retired = new();
        // Revocations are keyed by station and public key, so one key revoked in several records
        // keeps a single row.
        Dictionary<(int Station, string PublicKey), (JalmeTia.Core.Security.RegisterKey Key, RegisterRow On)> revoked = new();

        // Entries refused for any other reason still contribute their revocations and retirements.
        foreach (RegisterRow n in standing.Concat(passed.Where(n => n.Why != NotCounted.InstructionDoesMore).Select(n => n.Kind)))
        {
            JalmeTia.Core.Security.RegisterRecord r = n.Record;

            foreach (JalmeTia.Core.Security.RegisterKey k in r.Keys.Where(k => k.Revoked))
            {
                // A new revocation replaces the held one only when its point is lower, with a
                // missing LastSeq read as 0: held 40 against new 30 replaces it, while held 30
                // against new 40 is skipped.
                if (revoked.TryGetValue((r.Station, k.PublicKey), out var held) &&
                    !Lower(k.LastSeq ?? 0, n, held.Key.LastSeq ?? 0, held.On))
                {
                    continue;
                }

                revoked[(r.Station, k.PublicKey)] = (k, n);
            }

            // Records without a retirement add only their revoked keys.
            if (r.Retired is null) continue;

            // The first retirement seen for a station is kept, then replaced only by a lower
            // LastSeq, or an equal one earlier in the log.
            if (!retired.TryGetValue(r.Station, out var standingRetirement) ||
                Lower(r.Retired.LastSeq, n, standingRetirement.Retirement.LastSeq, standingRetirement.At))
            {
                retired[r.Station] = (r.Retired, n);
            }
        }

        // Each revoked key carries the log position of the entry that set it.
        foreach ((var rk, (JalmeTia.Core.Security.RegisterKey key, RegisterRow from)) in revoked)
        {
            ctx.Exec("INSERT INTO register_revoked_key (station, public_key, key_json, lamport, seq_station, seq)\n" +
                     "VALUES ($s, $k, $j, $l, $st, $q);",
                ("$s", rk.Station), ("$k", rk.PublicKey), ("$j", PayloadJson.Write(key)),
                ("$l", from.Lamport), ("$st", from.Writer), ("$q", from.Seq));
        }

        // One retirement row per station; the station column is the dictionary key, while
        // seq_station is the writer's station.
        foreach ((var rs, (JalmeTia.Core.Security.RegisterRetirement retirement, RegisterRow from)) in retired)
        {
            ctx.Exec("INSERT INTO register_retired (station, retirement_json, lamport, seq_station, seq)\n" +
                     "VALUES ($s, $j, $l, $st, $q);",
                ("$s", rs), ("$j", PayloadJson.Write(retirement)), ("$l", from.Lamport), ("$st", from.Writer), ("$q", from.Seq));
        }
    }

    /// <summary>Whether a point comes before the kept one; equal points fall back to the log's order.</summary>
    private static bool Lower(long point, RegisterRow at, long keptPoint, RegisterRow kept)
    {
        // A tie on the point falls back to the log order. For example, both points 10 with lamport
        // 3 against a kept lamport 5 gives true.
        if (point == keptPoint)
        {
            return (at.Lamport, at.Writer, at.Seq).CompareTo((kept.Lamport, kept.Writer, kept.Seq)) < 0;
        }

        // Any different point decides alone, whatever the entries' log order.
        return point < keptPoint;
    }

    /// <summary>One register kind row the way the counting access names it: its ID, its order coordinate, and the record.</summary>
    internal sealed record RegisterRow(string Id, long Lamport, int Writer, long Seq, JalmeTia.Core.Security.RegisterRecord Record);

    /// <summary>Why a register entry was not counted.</summary>
    internal enum NotCounted
    {
        /// <summary>
        /// An admin change naming a predecessor other than "new" that is not counted for its
        /// station.
        /// </summary>
        PredecessorUnknown = 0,
        /// <summary>
        /// An admin change with no predecessor, for a station an admin change with a predecessor
        /// has already bound.
        /// </summary>
        UnboundAfterStart = 1,
        /// <summary>
        /// An admin change whose approval an earlier counted entry already used.
        /// </summary>
        ApprovalUsed = 2,
        /// <summary>
        /// A site instruction that cannot be parsed, or whose predecessor is not counted for its
        /// station.
        /// </summary>
        InstructionPredecessorUnknown = 3,
        /// <summary>
        /// A site instruction whose approval was already used; unlike admin, the check falls
        /// through to the plain skip.
        /// </summary>
        InstructionUsed = 4,
        /// <summary>
        /// A site instruction for which SiteRetirementNarrows returns a value against the station's
        /// held record; RegisterRows ignores its keys and retirements.
        /// </summary>
        InstructionDoesMore = 5,
    }

    /// <summary>
    /// The counting rule: walks the register entries in the log's order and decides which stand. An
    /// instruction or an admin change must name a predecessor already counted for its station, and an
    /// approval counts once.
    /// </summary>
    internal static (List<RegisterRow> Standing, List<(RegisterRow Kind, NotCounted Why)> Passed) CountRegisters(
        Microsoft.Data.Sqlite.SqliteConnection connection, Microsoft.Data.Sqlite.SqliteTransaction? transaction, int schema)
    {
        // Counted entries in log order; RegisterRows takes each station's head from the last of
        // these.
        List<RegisterRow> standing = new();
        List<(RegisterRow Kind, NotCounted Why)> passed = new();

        // Approvals are recorded as they are first used, so the earlier entry in log order keeps
        // an approval.
        HashSet<string> approvalsUsed = new(StringComparer.Ordinal);

        // The points each station's counted entries left behind: the only places a later entry may attach.
        HashSet<(int Station, string Predecessor)> counted = new();

        // Stations whose history an admin change with a predecessor has already bound.
        HashSet<int> boundStations = new();

        // The command runs on the caller's transaction, so it sees rows written earlier in the
        // same projection.
        using var register = connection.CreateCommand();
        register.Transaction = transaction;

        // The refused and held filter applies only when the entry_refused table exists; without
        // it, every register entry up to the schema is read.
        string heldFilter = PosDatabase.Scalar(connection, transaction,
            "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = 'entry_refused';") is not null
            ? " AND id NOT IN (SELECT id FROM entry_refused) AND id NOT IN (SELECT entry_id FROM unprojected)"
            : string.Empty;

        // ORDER BY lamport, station, seq is the log's order; each decision below depends on what
        // was counted before it. A missing schema entry arrives as 0 from GetValueOrDefault.
        register.CommandText = "SELECT id, lamport, station, seq, payload FROM entry " +
                               "WHERE kind = $k AND schema <= $schema" + heldFilter + " ORDER BY lamport, station, seq;";
        register.Parameters.AddWithValue("$k", "register.saved");
        register.Parameters.AddWithValue("$schema", schema);

        using var reader = register.ExecuteReader();

        // A single forward pass: an entry can attach only to predecessors counted earlier in the
        // log.
        while (reader.Read())
        {
            // The order is built before decoding so PayloadCheck can name the entry's position if
            // it skips it.
            EntryOrder order = new(reader.GetInt64(1), reader.GetInt32(2), reader.GetInt64(3));
            JalmeTia.Core.Security.RegisterRecord? record =
                PayloadCheck.ReadOrSkip<JalmeTia.Core.Security.RegisterRecord>(reader.GetString(4), "register.saved", order);

            // An unreadable payload is skipped outright and does not appear in passed.
            if (record is null) continue;

            RegisterRow at = new(reader.GetString(0), reader.GetInt64(1), reader.GetInt32(2), reader.GetInt64(3), record);

            // A site licence that fails FreshAdmission against the records counted so far is
            // dropped without a reason in passed.
            if (record.Proof is { Kind: "site-licence" } &&
                !RegisterChangeTrust.FreshAdmission(record, standing.Select(c => c.Record)))
            {
                continue;
            }

            // The station's held record is rebuilt from the records counted so far, so an
            // instruction is judged against the history before it.
            if (record.Proof is { Kind: "site-instruction" } &&
                RegisterChangeTrust.SiteRetirementNarrows(
                    record,
                    Held(record.Station, standing.Select(c => c.Record))) is not null)
            {
                passed.Add((at, NotCounted.InstructionDoesMore));
                continue;
            }

            if (record.Proof is { Kind: "site-instruction" } instructionProof)
            {
                // Instruction text that cannot be parsed yields null, and the entry counts as
                // having an unknown predecessor.
                JalmeTia.Core.Site.SiteInstruction? command = JalmeTia.Core.Site.SiteInstruction.Parse(instructionProof.Site?.Text);

                // The predecessor must be a point left by a counted entry of the same station.
                if (command is null || !counted.Contains((record.Station, command.Predecessor)))
                {
                    passed.Add((at, NotCounted.InstructionPredecessorUnknown));
                    continue;
                }
            }

            if (record.Proof is { Kind: "admin" } adminProof)
            {
                // "new" starts a history, so it needs no counted predecessor.
                string? predecessor = adminProof.Predecessor;

                if (predecessor is not null)
                {
                    // Any other named predecessor must already be in counted for the record's
                    // station.
                    if (predecessor != "new" && !counted.Contains((record.Station, predecessor)))
                    {
                        passed.Add((at, NotCounted.PredecessorUnknown));
                        continue;
                    }
                }
                else if (boundStations.Contains(record.Station))
                {
                    passed.Add((at, NotCounted.UnboundAfterStart));
                    continue;
                }
            }

            // The approval is read from the proof; a null approval means none is needed, and the
            // entry goes on to be counted.
            string? approval = JalmeTia.Core.Security.RegisterChangeProof.ApprovalOf(record.Proof);

            // An empty approval, or one already in approvalsUsed, stops the entry; a first use is
            // recorded by the Add itself.
            if (approval is not null && (approval.Length == 0 || !approvalsUsed.Add(approval)))
            {
                // Only a reused admin or instruction approval is reported; an empty approval, or a
                // reuse under another proof kind, is skipped silently.
                if (approval.Length > 0 && record.Proof is { Kind: "admin" })
                {
                    passed.Add((at, NotCounted.ApprovalUsed));
                    continue;
                }

                if (approval.Length > 0 && record.Proof is { Kind: "site-instruction" })
                {
                    passed.Add((at, NotCounted.InstructionUsed));
                }

                continue;
            }

            // Reached only when every applicable check has passed.
            standing.Add(at);
            // The point this entry leaves is what later instructions and admin changes for the
            // station must name as their predecessor.
            counted.Add((record.Station, JalmeTia.Core.Security.RegisterChangeProof.PredecessorOf(record, Guid.Parse(at.Id))));

            // Binding follows counting, so a refused admin change never binds its station.
            if (record.Proof is { Kind: "admin", Predecessor: not null })
            {
                boundStations.Add(record.Station);
            }
        }

        return (standing, passed);
    }

    /// <summary>
    /// The station's standing record over the earlier counted ones: the last record, with each key as
    /// revoked if any record revoked it, and the last retirement.
    /// </summary>
    private static JalmeTia.Core.Security.RegisterRecord? Held(int station, IEnumerable<JalmeTia.Core.Security.RegisterRecord> earlier)
    {
        // Only the given station's records, in the order they were passed, which is log order from
        // CountRegisters.
        List<JalmeTia.Core.Security.RegisterRecord> records = earlier.Where(r => r.Station == station).ToList();

        // With no earlier records the station has no held record, and the instruction is checked
        // against null.
        if (records.Count == 0) return null;

        // Per public key, a revoked copy wins over any later unrevoked one; otherwise the last
        // copy stands, so a revocation cannot be undone by a later record.
        List<JalmeTia.Core.Security.RegisterKey> keys = records
            .SelectMany(r => r.Keys)
            .GroupBy(k => k.PublicKey, StringComparer.Ordinal)
            .Select(g => g.FirstOrDefault(k => k.Revoked) ?? g.Last())
            .ToList();

        // The result is the last record with its keys and retirement replaced, so other fields
        // come from the latest record alone.
        return records[^1] with
        {
            Keys = keys,
            Retired = records.LastOrDefault(r => r.Retired is not null)?.Retired
        };
    }

    /// <summary>
    /// When this station's own register head is the entry just projected and it carries a name, the
    /// station's local settings take that name.
    /// </summary>
    private static void TakeOwnName(PosDatabase.WriteContext ctx, JalmeTia.Core.Security.RegisterRecord register, LogEntry e)
    {
        // Only the station's own register record renames it, and a default name never does.
        if (register.Station != ctx.Station || JalmeTia.Core.Security.RegisterRecord.IsDefaultName(register.Name)) return;

        // The rename applies only if this entry is now the head, so a save that lost the count, or
        // an older save replayed, does not rename the station.
        if (ctx.Scalar("SELECT entry_id FROM master_head WHERE key = $k;",
                ("$k", JalmeTia.Core.Security.RegisterRecord.EntryKey(register.Station))) is not string head ||
            head != e.Id.ToString("D"))
        {
            return;
        }

        // The station's stored settings; if none are stored, new ones are built that already carry
        // the register's name.
        string? saved = ctx.Scalar("SELECT value FROM local_setting WHERE key = 'station';") as string;
        JalmeTia.Core.Store.StationSettings settings = saved is not null
            ? PayloadJson.Read<JalmeTia.Core.Store.StationSettings>(saved)
            : new JalmeTia.Core.Store.StationSettings(register.Station, register.Name.Trim());

        // Writes only on a change, comparing trimmed names.
        if (settings.StationName != register.Name.Trim())
        {
            ctx.Exec("INSERT INTO local_setting (key, value) VALUES ('station', $v)\n" +
                     "ON CONFLICT (key) DO UPDATE SET value = excluded.value;",
                ("$v", PayloadJson.Write(settings with { StationName = register.Name.Trim() })));
        }
    }

    /// <summary>
    /// One entry may add several rows, one per account; OR IGNORE skips a row the table's
    /// constraints already hold.
    /// </summary>
    private static void StoredValueEntry(PosDatabase.WriteContext ctx, LogEntry e, string accountId)
    {
        // A sale can name an account twice, once through a gift card and once through a tender;
        // the table's constraints decide which row is kept.
        ctx.Exec("INSERT OR IGNORE INTO stored_value_entry (entry_id, account_id) VALUES ($id, $acc);",
            ("$id", e.Id.ToString("D")), ("$acc", accountId));
    }

    /// <summary>
    /// what is one of the lifecycle words passed by Project or ProjectSale.
    /// </summary>
    private static void LayawayEntry(PosDatabase.WriteContext ctx, LogEntry e, Guid layawayId, string what)
    {
        ctx.Exec("INSERT INTO layaway_entry (entry_id, layaway_id, what) VALUES ($id, $l, $w);",
            ("$id", e.Id.ToString("D")), ("$l", layawayId.ToString("D")), ("$w", what));
    }

    /// <summary>
    /// The day close row comes first, then DayCloseLog records this entry and recomputes the day
    /// from its entries.
    /// </summary>
    private static void DayClosed(PosDatabase.WriteContext ctx, LogEntry e, DateOnly day, EndOfDayTaken? close,
        EndOfDayReopened? reopen)
    {
        // Each close or reopen gets its own row; the day is stored as DayCloseLog's text form.
        ctx.Exec("INSERT INTO day_close (entry_id, day) VALUES ($id, $day);",
            ("$id", e.Id.ToString("D")), ("$day", DayCloseLog.Text(day)));
        // Exactly one of close and reopen is non-null, as passed by Project.
        DayCloseLog.Projected(ctx, e, close, reopen);
        // Replace comes last so it sees the rows just written for this entry.
        DayCloseLog.Replace(ctx, day);
    }

    /// <summary>
    /// Projects a completed sale. When two sales carry one register number, the first in the log's
    /// order keeps it and the other is held.
    /// </summary>
    private static void ProjectSale(PosDatabase.WriteContext ctx, LogEntry e, SalePayload sale)
    {
        // The register number is the pair of register and invoice sequence; at most one sale row
        // holds a pair.
        string? holder = ctx.Scalar("SELECT entry_id FROM sale WHERE register = $r AND invoice_seq = $q;",
            ("$r", sale.Register), ("$q", sale.Sequence)) as string;

        // A holder with this entry's own id means the sale is being projected again, and nothing
        // is held.
        if (holder is not null && holder != e.Id.ToString("D"))
        {
            // For register 3, sequence 17, the key is "invoice-twice:3-17"; the invariant culture
            // keeps the digits unlocalised.
            string heldKey = string.Create(CultureInfo.InvariantCulture,
                $"{InvoiceTwicePrefix}{sale.Register}-{sale.Sequence}");
            string why = string.Create(CultureInfo.InvariantCulture,
                $"it is a sale numbered {sale.Register}-{sale.Sequence}, and another sale written as that register holds that number: the first in the log's order keeps it, the other is held and counted in nothing - register {sale.Register} has written two sales with one number");

            // If the holder comes earlier in the log, this sale is held and writes no rows.
            if (ctx.Order(holder).CompareTo(new EntryOrder(e.Lamport, e.Station, e.Seq)) < 0)
            {
                ctx.Exec("INSERT INTO unprojected (entry_id, held_key) VALUES ($id, $key);",
                    ("$id", e.Id.ToString("D")), ("$key", heldKey));
                ctx.InvoicesTwice.Add(new RefusedEntry(e, why));
                return;
            }

            // Otherwise this sale is earlier, so the holder's rows come out of every table a sale
            // writes, with sale last.
            foreach (string table in new[] { "sale_line", "stored_value_entry", "layaway_entry", "sale" })
            {
                ctx.Exec("DELETE FROM " + table + " WHERE entry_id = $id;", ("$id", holder));
            }

            // The displaced holder is held under the same key as a later sale would be.
            ctx.Exec("INSERT INTO unprojected (entry_id, held_key) VALUES ($id, $key);",
                ("$id", holder), ("$key", heldKey));

            // The displaced entry is reported only when EntryById finds it.
            if (ctx.EntryById(holder) is { } displaced)
            {
                ctx.InvoicesTwice.Add(new RefusedEntry(displaced, why));
            }
        }

        // Accounts come from gift cards sold and from stored-value tenders; each becomes a
        // stored_value_entry row for this sale.
        foreach (string account in (sale.GiftCards ?? Array.Empty<JalmeTia.Core.StoredValue.GiftCardSale>())
                     .Select(c => c.Card.AccountId)
                     .Concat(sale.Tenders.Where(t => t.StoredValue is not null).Select(t => t.StoredValue!.AccountId)))
        {
            StoredValueEntry(ctx, e, account);
        }

        // A layaway sale closes its layaway with "completed", or "voided" when the sale carries a
        // void.
        if (sale.LayawayOf is Guid layawayId)
        {
            LayawayEntry(ctx, e, layawayId, sale.Void is null ? "completed" : "voided");
        }

        // Lines are converted once, and their order gives line_no below.
        List<InvoiceLine> lines = sale.Lines.Select(l => l.ToLine()).ToList();

        // Only cash, check and card have sale columns; gift card, store credit and layaway tenders
        // are counted in none of them.
        decimal cash = 0m, check = 0m, card = 0m;

        foreach (TenderPayload tender in sale.Tenders)
        {
            switch (tender.Kind)
            {
                case TenderKind.Cash:
                    cash += tender.Amount;
                    break;
                case TenderKind.Check:
                    check += tender.Amount;
                    break;
                case TenderKind.Card:
                    card += tender.Amount;
                    break;
                case TenderKind.GiftCard:
                case TenderKind.StoreCredit:
                case TenderKind.Layaway:
                    break;
                default:
                    // An unknown tender kind throws rather than dropping money from the totals.
                    throw new InvalidDataException($"Sale {e.Id} has a tender of unknown kind {tender.Kind}.");
            }
        }

        string id = e.Id.ToString("D");
        InvoiceTotals totals = sale.Totals;

        // rung_on is the business date the sale was completed; counts_on comes from
        // DayCloseLog.CountsOn, which may place the sale on another day. Amounts are stored in
        // whole cents through Cents.
        ctx.Exec("INSERT INTO sale (entry_id, register, invoice_seq, completed_utc_ms, subtotal_c, store_discount_c, tax_c,\n" +
                 "                  total_c, cash_c, check_c, card_c, item_count, return_of_register, return_of_seq, rung_on, counts_on)\n" +
                 "VALUES ($id, $reg, $seq, $at, $sub, $disc, $tax, $total, $cash, $check, $card, $items, $rreg, $rseq, $rung, $counts);",
            ("$id", id),
            ("$reg", sale.Register),
            ("$seq", sale.Sequence),
            ("$rung", DayCloseLog.Text(JalmeTia.Core.BusinessDate.Of(sale.CompletedAt))),
            ("$counts", DayCloseLog.CountsOn(ctx, e, sale.CompletedAt)),
            ("$at", sale.CompletedAt.ToUnixTimeMilliseconds()),
            ("$sub", Cents(totals.Subtotal)),
            ("$disc", Cents(totals.StoreDiscount)),
            ("$tax", Cents(totals.Tax)),
            ("$total", Cents(totals.Total)),
            ("$cash", Cents(cash)),
            ("$check", Cents(check)),
            ("$card", Cents(card)),
            ("$items", totals.ItemCount),
            ("$rreg", sale.ReturnOf?.Register),
            ("$rseq", sale.ReturnOf?.Sequence));

        // line_no is the line's index in the payload, so (entry_id, line_no) orders the lines as
        // rung.
        for (int no = 0; no < lines.Count; no++)
        {
            InvoiceLine line = lines[no];
            // Only a dealer-sale discount fills sale_discount_c; other discounts write 0 and stay
            // in the line amount.
            ctx.Exec("INSERT INTO sale_line (entry_id, line_no, line_id, returns_line_id, dealer_code, quantity, amount_c,\n" +
                     "                       sale_discount_c)\n" +
                     "VALUES ($id, $no, $line, $returns, $dealer, $qty, $amount, $saleDisc);",
                ("$id", id),
                ("$no", no),
                ("$line", line.Id.ToString("D")),
                ("$returns", line.ReturnsLineId?.ToString("D")),
                ("$dealer", line.DealerCode),
                ("$qty", line.Quantity),
                ("$amount", Cents(line.Amount)),
                ("$saleDisc", Cents(line.DiscountIsDealerSale ? line.DiscountAmount : 0m)));
        }
    }

    /// <summary>An amount in whole cents; an amount with a fraction of a cent is refused.</summary>
    public static long Cents(decimal amount)
    {
        // 12.34 gives 1234; 12.345 gives 1234.5, which is refused below; negative amounts work the
        // same way, so -1.50 gives -150.
        decimal cents = amount * 100m;

        if (cents != decimal.Truncate(cents))
        {
            throw new InvalidDataException($"{amount} is not a whole number of cents.");
        }

        // decimal.ToInt64 throws OverflowException if the cents fall outside the long range.
        return decimal.ToInt64(cents);
    }

    /// <summary>Every table the projection writes.</summary>
    public static readonly string[] Tables =
    {
        "sale_line", "sale", "correction", "voided_sale", "master_head", "unprojected", "account_posting",
        "stored_value_entry", "layaway_entry", "check_entry", "register_revoked_key", "register_retired",
        "day_close", "master_entry"
    };

    /// <summary>The projection's tables with the columns they are read in order of.</summary>
    public static readonly (string Table, string OrderBy)[] DigestOrder =
    {
        ("sale", "entry_id"),
        ("sale_line", "entry_id, line_no"),
        ("correction", "entry_id"),
        ("voided_sale", "entry_id"),
        ("master_head", "key"),
        ("unprojected", "entry_id"),
        ("account_posting", "entry_id"),
        ("stored_value_entry", "entry_id, account_id"),
        ("layaway_entry", "entry_id"),
        ("check_entry", "entry_id"),
        ("register_revoked_key", "station, public_key"),
        ("register_retired", "station"),
        ("day_close", "entry_id"),
        ("master_entry", "entry_id")
    };
}
