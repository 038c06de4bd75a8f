/*
 * Keeps the vendor portal's records as entries in the shared entry log, each sort of record under
 * its own kind string. Every list is read through Read<T>, which returns one kind's entries in log
 * order, leaving out entries listed in unprojected. Saves pass free-text fields through
 * PayloadJson.Scrub and then append inside db.Write. Decisions and W-9 receipts first look in the
 * log for an entry of the same kind with the same id, inside the same write call as the append.
 * Version and count queries read master_head, master_entry and entry directly.
 */
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Sales;
using JalmeTia.Core.VendorPortal;

namespace JalmeTia.Data.Sqlite;

/// <summary>The vendor portal's records.</summary>
public sealed class SqliteVendorPortalStore(PosDatabase db) : IVendorPortalStore
{
    private readonly PosDatabase db = db;

    /// <summary>
    /// Ordering by lamport, then station, then seq gives one fixed sequence for entries written on
    /// different devices, and Access relies on it so that later saves replace earlier ones.
    /// </summary>
    private const string ByKind = """
        SELECT payload, lamport, station, seq FROM entry WHERE kind = $kind AND id NOT IN (SELECT entry_id FROM unprojected) ORDER BY lamport, station, seq;
        """;
    private const string Answered = "SELECT 1 FROM entry WHERE kind = $kind AND json_extract(payload, '$.requestId') = $id LIMIT 1;";
    /// <summary>
    /// Serves both the received and the decided W-9 kinds, since both are keyed by submissionId;
    /// LIMIT 1 because only existence matters.
    /// </summary>
    private const string W9Held = "SELECT 1 FROM entry WHERE kind = $kind AND json_extract(payload, '$.submissionId') = $id LIMIT 1;";

    public IReadOnlyList<VendorPortalAccess> Access()
    {
        var latest = new Dictionary<Guid, VendorPortalAccess>();
        // Rows come in log order, so the last save for a VendorId wins: saves for one vendor at
        // lamport 3 and 7 leave only the lamport-7 one, stamped with that order.
        foreach (var (record, order) in Read<VendorPortalAccess>("vendor-portal.saved"))
            latest[record.VendorId] = record with { Order = order };
        return latest.Values.ToArray();
    }

    public void SaveAccess(VendorPortalAccess access)
    {
        ArgumentNullException.ThrowIfNull(access);
        // The email is trimmed but not scrubbed; a null email stays null.
        var stored = access with
        {
            By = PayloadJson.Scrub(access.By),
            Email = access.Email?.Trim(),
        };
        db.Write(ctx => ctx.Append("vendor-portal.saved", PayloadJson.Write(stored)));
    }

    public IReadOnlyList<VendorChangeDecision> Decisions() =>
        [.. Read<VendorChangeDecision>("vendor-change.decided").Select(static x => x.Record)];

    public void Decide(VendorChangeDecision decision)
    {
        ArgumentNullException.ThrowIfNull(decision);
        var stored = decision with
        {
            By = PayloadJson.Scrub(decision.By),
            Note = decision.Note is null ? null : PayloadJson.Scrub(decision.Note),
        };
        db.Write(ctx =>
        {
            // The check runs in the same write call as the append, and a second decision on one
            // request throws instead of appending.
            if (ctx.Scalar(Answered, ("$kind", "vendor-change.decided"), ("$id", decision.RequestId)) is not null)
                throw new ArgumentException("That change was answered already.", nameof(decision));
            ctx.Append("vendor-change.decided", PayloadJson.Write(stored));
            // The value is discarded; the callback only has to return one.
            return 0;
        });
    }

    public IReadOnlyList<VendorW9Received> W9s() =>
        [.. Read<VendorW9Received>("vendor-w9.received").Select(static x => x.Record with { Order = x.Order })];

    public bool SaveW9(VendorW9Received w9)
    {
        ArgumentNullException.ThrowIfNull(w9);
        // A tax ID that TaxId.LooksSealed rejects stops the save before any scrubbing or writing.
        if (!TaxId.LooksSealed(w9.SealedTaxId))
            throw new ArgumentException("A W-9's tax ID is only ever kept sealed.", nameof(w9));
        var stored = w9 with
        {
            LegalName = PayloadJson.Scrub(w9.LegalName),
            BusinessName = w9.BusinessName is null ? null : PayloadJson.Scrub(w9.BusinessName),
            OtherClassification = w9.OtherClassification is null ? null : PayloadJson.Scrub(w9.OtherClassification),
            Address = PayloadJson.Scrub(w9.Address),
            City = PayloadJson.Scrub(w9.City),
            Signature = PayloadJson.Scrub(w9.Signature),
        };
        return db.Write(ctx =>
        {
            // A repeated submission is not an error: the first copy stays, nothing is appended,
            // and the caller gets false.
            if (ctx.Scalar(W9Held, ("$kind", "vendor-w9.received"), ("$id", w9.SubmissionId)) is not null)
                return false;
            ctx.Append("vendor-w9.received", PayloadJson.Write(stored));
            return true;
        });
    }

    public IReadOnlyList<VendorW9Decision> W9Decisions() =>
        [.. Read<VendorW9Decision>("vendor-w9.decided").Select(static x => x.Record)];

    public void DecideW9(VendorW9Decision decision)
    {
        ArgumentNullException.ThrowIfNull(decision);
        var stored = decision with
        {
            By = PayloadJson.Scrub(decision.By),
            Note = decision.Note is null ? null : PayloadJson.Scrub(decision.Note),
        };
        db.Write(ctx =>
        {
            // Unlike a repeated receipt, a second decision on one submission throws.
            if (ctx.Scalar(W9Held, ("$kind", "vendor-w9.decided"), ("$id", decision.SubmissionId)) is not null)
                throw new ArgumentException("That W-9 was answered already.", nameof(decision));
            ctx.Append("vendor-w9.decided", PayloadJson.Write(stored));
            return 0;
        });
    }

    public IReadOnlyList<VendorW9KeyPublished> W9KeysPublished() =>
        [.. Read<VendorW9KeyPublished>("vendor-w9.key").Select(static x => x.Record)];

    public void SaveW9KeyPublished(VendorW9KeyPublished key)
    {
        ArgumentNullException.ThrowIfNull(key);
        // The key record is written as given, with no scrubbing and no duplicate check.
        db.Write(ctx => ctx.Append("vendor-w9.key", PayloadJson.Write(key)));
    }

    public EntryOrder? SettingsVersion() => Head(Projector.SettingsKey("vendor-portal"));

    /// <summary>
    /// The dealer's key is its GUID in hyphenated D form behind the dealer: prefix, the same form
    /// Saves uses.
    /// </summary>
    public EntryOrder? DealerVersion(Guid dealerId) => Head("dealer:" + dealerId.ToString("D"));

    public int Generation() => db.Generation;

    /// <summary>
    /// How many saves touch the dealer: its master entries when merging is on, plus its portal saves.
    /// </summary>
    public long Saves(Guid dealerId) =>
        db.Read(conn =>
        {
            var id = dealerId.ToString("D");
            // Master entries count only while RecordMerging.On reports merging on; otherwise this
            // part is 0. Three master entries and two portal saves give 5.
            var root = RecordMerging.On(conn, null)
                ? Convert.ToInt64(
                    PosDatabase.Scalar(conn, null,
                        "SELECT COUNT(*) FROM master_entry WHERE key = $k;",
                        ("$k", "dealer:" + id)),
                    System.Globalization.CultureInfo.InvariantCulture)
                : 0L;
            // Matches the vendorId in the payload against the hyphenated GUID string and leaves
            // out unprojected entries, as ByKind does.
            var portal = Convert.ToInt64(
                PosDatabase.Scalar(conn, null,
                    "SELECT COUNT(*) FROM entry WHERE kind = $kind AND json_extract(payload, '$.vendorId') = $id AND id NOT IN (SELECT entry_id FROM unprojected);",
                    ("$kind", "vendor-portal.saved"), ("$id", id)),
                System.Globalization.CultureInfo.InvariantCulture);
            return root + portal;
        });

    /// <summary>The highest owner request number any portal save in the log carries.</summary>
    public int OwnerRequestsDone() =>
        db.Read(conn =>
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "SELECT MAX(CAST(json_extract(payload, '$.ownerRequestSequence') AS INTEGER)) FROM entry WHERE kind = $kind;";
            cmd.Parameters.AddWithValue("$kind", "vendor-portal.saved");
            // MAX over no matching rows is NULL, which is not a long, so the result is 0; values
            // outside the int range are clamped to 0 or int.MaxValue.
            return cmd.ExecuteScalar() is long v ? (int)Math.Clamp(v, 0, int.MaxValue) : 0;
        });

    /// <summary>Whether a write carrying this request id is already in the log, on any device.</summary>
    public bool OwnerRequestWritten(string requestId) =>
        db.Read(conn =>
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT 1 FROM entry WHERE kind = $kind AND json_extract(payload, '$.ownerRequestId') = $id LIMIT 1;";
            cmd.Parameters.AddWithValue("$kind", "vendor-portal.saved");
            cmd.Parameters.AddWithValue("$id", requestId);
            return cmd.ExecuteScalar() is not null;
        });

    private EntryOrder? Head(string key) =>
        db.Read<EntryOrder?>(conn =>
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT lamport, station, seq FROM master_head WHERE key = $key;";
            cmd.Parameters.AddWithValue("$key", key);
            using var reader = cmd.ExecuteReader();
            // No master_head row for the key means no version, returned as null.
            return reader.Read() ? new EntryOrder(reader.GetInt64(0), reader.GetInt32(1), reader.GetInt64(2)) : null;
        });

    private List<(T Record, EntryOrder Order)> Read<T>(string kind) where T : class
    {
        return db.Read(conn =>
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = ByKind;
            cmd.Parameters.AddWithValue("$kind", kind);
            var records = new List<(T Record, EntryOrder Order)>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Column 0 is the payload; columns 1 to 3 are the order fields in the same order
                // as EntryOrder's arguments.
                var order = new EntryOrder(reader.GetInt64(1), reader.GetInt32(2), reader.GetInt64(3));
                // A payload that PayloadCheck.ReadOrSkip cannot read gives null and its row is
                // dropped, so a list can hold fewer records than there are matching rows.
                if (PayloadCheck.ReadOrSkip<T>(reader.GetString(0), kind, order) is { } record)
                    records.Add((record, order));
            }

            return records;
        });
    }
}
