/*
 * Folds the saves of shared records, made on different registers, into one merged row per key in
 * master_head, and turns the clashes stored there into wording for an admin. KindOf maps a key's
 * prefix to a kind and ShapeOf maps that kind to the MergeShape used by RecordMerge. Project links
 * a save to its key in master_entry, reads the current head through Read, then either extends the
 * head with RecordMerge.Extend or folds every linked save again, and upserts the result. EditFor
 * compares an app-side save against the stored record. Clashes loads both saves behind each stored
 * clash, and Conflict words one of them through RecordName, FieldName, Edit and Value.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Store;
using JalmeTia.Core.Sync;
using Parsed = System.Collections.Generic.IReadOnlyDictionary<string, System.Text.Json.Nodes.JsonNode>;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// Folds the saves of shared records, made on different tills, into one merged record per key, and words the
/// clashes between them.
/// </summary>
internal static class RecordMerging
{
    /// <summary>
    /// For each merged kind, the schema version a save must reach; a save below it is marked as older when merged.
    /// </summary>
    public static IReadOnlyDictionary<string, int> Since { get; } = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["dealer.saved"] = 7,
        ["customer.saved"] = 3,
        ["item-type.saved"] = 3,
        ["dealer-sale.saved"] = 2,
        ["settings-section.saved"] = 3,
        ["booth.saved"] = 3,
        ["user-display.saved"] = 2,
        ["time-clock-person.saved"] = 2,
    };

    /// <summary>Fields carried with every save of every kind and never merged.</summary>
    private static readonly HashSet<string> Authored = new(StringComparer.Ordinal) { "by", "adminPinEntered" };

    /// <summary>
    /// The name "code" is used in two ways: as a field carried with dealer and item-type saves
    /// (RecordName reads it as their label), and as the name of the time clock's group that holds
    /// the code and its sealed form.
    /// </summary>
    private const string ClockCodeGroup = "code";

    /// <summary>
    /// The field whose children Value words one at a time, each under its OptionNames title, rather
    /// than as one labelled value.
    /// </summary>
    private const string OptionsField = "options";

    /// <summary>
    /// Builds a Carried set from the authored fields plus the kind's own fields. Because the result
    /// is a HashSet, a name given twice is kept only once.
    /// </summary>
    private static HashSet<string> With(params string[] more) =>
        new(from f in Authored.Concat(more) select f, StringComparer.Ordinal);

    /// <summary>A shape's named groups, field by field.</summary>
    private static Dictionary<string, string> Group(
        params (string Group, string[] Fields)[] groups) =>
        groups.SelectMany(g => from f in g.Fields select (Field: f, g.Group))
            .ToDictionary(p => p.Field, p => p.Group, StringComparer.Ordinal);

    /// <summary>The merge rule for each folded kind.</summary>
    private static readonly MergeShape Dealer = new()
    {
        Carried = With("id", ClockCodeGroup),
        Groups = Group(("address", ["addressLine1", "addressLine2", "city", "state", "zip"])),
        NotCompared = new HashSet<string>(StringComparer.Ordinal) { "sealedTaxId" },
    };

    /// <summary>
    /// The tax ID, its sealed form and the shown flag are one group, so they are compared and clash
    /// together. The sealed form is excluded from comparison, like the sealed section credentials.
    /// </summary>
    private static readonly MergeShape Customer = new()
    {
        Carried = With("id"),
        Groups = Group(("taxId", ["taxId", "sealedTaxId", "taxIdShown"])),
        NotCompared = new HashSet<string>(StringComparer.Ordinal) { "sealedTaxId" },
    };

    /// <summary>
    /// The active flag and the tenancies form one "rental" group, which FieldNames words as rentals
    /// and whether the booth is open for rent.
    /// </summary>
    private static readonly MergeShape Booth = new()
    {
        Carried = With("id"),
        Groups = Group(("rental", ["active", "tenancies"])),
    };

    /// <summary>
    /// Carries the id and the code beside the authored fields and names no groups of its own.
    /// </summary>
    private static readonly MergeShape ItemType = new() { Carried = With("id", ClockCodeGroup) };

    /// <summary>
    /// The start and end dates form one "dates" group. Because "removed" is listed in
    /// WholeWhenChanged, Conflict words a clash in that field's group as a deletion rather than as
    /// an edit.
    /// </summary>
    private static readonly MergeShape DealerSale = new()
    {
        Carried = With("id"),
        Groups = Group(("dates", ["start", "end"])),
        WholeWhenChanged = new HashSet<string>(StringComparer.Ordinal) { "removed" },
    };

    /// <summary>
    /// Carries userId. For these keys, Clashes looks up a person's name through UserName.
    /// </summary>
    private static readonly MergeShape UserDisplayShape = new() { Carried = With("userId") };

    /// <summary>
    /// Carries id, register, at and resealed. It groups the code with its sealed form, and the kind
    /// with the user and vendor links. The sealed code is excluded from comparison, and
    /// LegacyReseal pairs the "resealed" field with the code group for RecordMerge.
    /// </summary>
    private static readonly MergeShape ClockPersonShape = new()
    {
        Carried = With("id", "register", "at", "resealed"),
        Groups = Group(
            (ClockCodeGroup, [ClockCodeGroup, "sealedCode"]),
            ("link", ["kind", "userId", "vendorId", "vendorCode"])),
        NotCompared = new HashSet<string>(StringComparer.Ordinal) { "sealedCode" },
        LegacyReseal = ("resealed", ClockCodeGroup),
    };

    /// <summary>A settings section merged as one unit.</summary>
    private static readonly MergeShape SectionWhole = new()
    {
        FieldRoot = "value",
        OneUnit = true,
    };

    /// <summary>
    /// A settings section with sealed credentials, merged as one unit; the sealed values are not compared, since
    /// two saves of the same secret write different text.
    /// </summary>
    private static readonly MergeShape SectionWithSecrets = new()
    {
        FieldRoot = "value",
        OneUnit = true,
        NotCompared = new HashSet<string>(StringComparer.Ordinal) { "sealedToken", "sealedPassword" },
    };

    /// <summary>
    /// Looked up by the text after "settings:" in ShapeOf. For example, "settings:email" gets
    /// SectionWithSecrets, while a section missing from this table, such as "settings:other", falls
    /// back to SectionWhole. Receipt, receipt-look, features and dealer-accounts do not set
    /// OneUnit.
    /// </summary>
    private static readonly Dictionary<string, MergeShape> Sections = new(StringComparer.Ordinal)
    {
        ["backup"] = SectionWithSecrets,
        ["email"] = SectionWithSecrets,
        ["receipt"] = new() { FieldRoot = "value" },
        ["receipt-look"] = new() { FieldRoot = "value" },
        ["features"] = new()
        {
            FieldRoot = "value",
            Groups = Group(("storeDiscounts", ["allowStoreDiscounts", "storeDiscountChoice"])),
        },
        ["dealer-accounts"] = new()
        {
            FieldRoot = "value",
            Groups = Group(("commission", ["commissionPercent", "perDealerCommission"])),
        },
    };

    /// <summary>Which merge rule a save's kind is folded by — what this file merges; others are held back.</summary>
    public static string? KindOf(string key)
    {
        // Throws on a null key before any prefix test.
        ArgumentNullException.ThrowIfNull(key);
        // Prefixes are matched ordinally, so case matters. A key with no listed prefix yields
        // null, and ShapeOf throws for such a key.
        return key switch
        {
            _ when key.StartsWith("dealer-sale:", StringComparison.Ordinal) => "dealer-sale.saved",
            _ when key.StartsWith("dealer:", StringComparison.Ordinal) => "dealer.saved",
            _ when key.StartsWith("customer:", StringComparison.Ordinal) => "customer.saved",
            _ when key.StartsWith("booth:", StringComparison.Ordinal) => "booth.saved",
            _ when key.StartsWith("item-type:", StringComparison.Ordinal) => "item-type.saved",
            _ when key.StartsWith("settings:", StringComparison.Ordinal) => "settings-section.saved",
            _ when key.StartsWith("user-display:", StringComparison.Ordinal) => "user-display.saved",
            _ when key.StartsWith("time-clock-person:", StringComparison.Ordinal) => "time-clock-person.saved",
            _ => null,
        };
    }

    /// <summary>The merge rule of a merged record; throws for a key this store does not merge.</summary>
    public static MergeShape ShapeOf(string key) => KindOf(key) switch
    {
        "user-display.saved" => UserDisplayShape,
        "time-clock-person.saved" => ClockPersonShape,
        "dealer.saved" => Dealer,
        "customer.saved" => Customer,
        "booth.saved" => Booth,
        "item-type.saved" => ItemType,
        "dealer-sale.saved" => DealerSale,
        "settings-section.saved" => Sections.GetValueOrDefault(key["settings:".Length..], SectionWhole),
        _ => throw new ArgumentException($"{key} is not a merged record.", nameof(key)),
    };

    /// <summary>True when this store has the master_entry table.</summary>
    public static bool On(SqliteConnection conn, SqliteTransaction? tx) =>
        PosDatabase.Scalar(conn, tx,
            "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = 'master_entry';") is not null;

    /// <summary>
    /// Orders by Lamport clock, then station, then sequence. The save is marked older when its
    /// schema is below Since for its kind; for example, a dealer save at schema 6 is older because
    /// 6 &lt; 7. A kind missing from Since makes the indexer throw.
    /// </summary>
    private static MergeEntry AsMerged(LogEntry e) => new(
        e.Id,
        new EntryOrder(e.Lamport, e.Station, e.Seq),
        e.Payload,
        e.Schema < Since[e.Kind]);

    /// <summary>The head entry and merged record of a masterref, or null if the key has never been written.</summary>
    public static State? Read(SqliteConnection conn, SqliteTransaction? tx, string key)
    {
        // Runs on the caller's connection and transaction, so within a write it sees rows that
        // transaction has not yet committed.
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // The head's entry is joined so that its own payload is available when no merged text is
        // stored.
        cmd.CommandText = """
            SELECT h.entry_id, h.lamport, h.station, h.seq, h.merged, h.frontier, h.clashes, e.payload
            FROM master_head h JOIN entry e ON e.id = h.entry_id WHERE h.key = $k;
            """;
        cmd.Parameters.AddWithValue("$k", key);
        using var reader = cmd.ExecuteReader();
        // No head row means no save has been projected for this key.
        if (!reader.Read()) return null;
        var head = Guid.Parse(reader.GetString(0));
        // A null merged column means the head save's payload is the record as it stands, which the
        // return below substitutes.
        var merged = reader.IsDBNull(4) ? null : reader.GetString(4);
        // Project stores a null frontier when only one head exists, so null reads back as the head
        // alone.
        IReadOnlyList<Guid> frontier = reader.IsDBNull(5)
            ? [head]
            : JsonSerializer.Deserialize<List<Guid>>(reader.GetString(5))!.ToArray();
        // Project stores null for no clashes, so null reads back as an empty list.
        var clashes = reader.IsDBNull(6)
            ? []
            : JsonSerializer.Deserialize<List<MergeClash>>(reader.GetString(6), PayloadJson.Options)!;
        var record = new MergedRecord(head,
            new EntryOrder(reader.GetInt64(1), reader.GetInt32(2), reader.GetInt64(3)),
            merged, frontier, clashes);
        // The State payload is the merged text if there is one, and otherwise the head entry's
        // payload (column 7).
        return new State(record, merged ?? reader.GetString(7));
    }

    /// <summary>Folds one arriving save into one masterref: the master_entry link first, then the merged record.</summary>
    public static void Project(PosDatabase.WriteContext ctx, string key, LogEntry e)
    {
        // INSERT OR IGNORE keeps a save that arrives again from linking twice. Because the link is
        // written first, Saves below already returns this entry, and the DistinctBy drops the copy
        // appended to it.
        ctx.Exec("INSERT OR IGNORE INTO master_entry (entry_id, key) VALUES ($id, $key);",
            ("$id", e.Id.ToString("D")), ("$key", key));
        // Throws for a key this store does not merge.
        var shape = ShapeOf(key);
        var entry = AsMerged(e);
        var state = Read(ctx.Connection, ctx.Transaction, key);
        // A key with no head starts from this save alone. Otherwise the stored record is extended,
        // and a null from Extend triggers a full re-merge of every linked save.
        MergedRecord record = state is null
            ? RecordMerge.Merge(shape, [entry])
            : RecordMerge.Extend(shape, state.Payload, state.Record, entry)
                // When the head cannot be extended, every save of the key is folded again.
                ?? RecordMerge.Merge(shape, Saves(ctx, key).Append(entry).DistinctBy(s => s.Id));
        // A single-entry frontier means the record has one head. In that case version and frontier
        // are written as null, which Read turns back into a list holding just the head.
        var superseded = record.Frontier.Count == 1;
        // Upserts on key, so each key keeps exactly one master_head row, replaced by each
        // projected save.
        ctx.Exec("""
            INSERT INTO master_head (key, entry_id, lamport, station, seq, merged, version, frontier, clashes)
            VALUES ($key, $id, $l, $st, $sq, $merged, $version, $frontier, $clashes)
            ON CONFLICT (key) DO UPDATE SET entry_id = excluded.entry_id, lamport = excluded.lamport, station = excluded.station,
                seq = excluded.seq, merged = excluded.merged, version = excluded.version, frontier = excluded.frontier,
                clashes = excluded.clashes;
            """,
            ("$key", key),
            ("$id", record.Head.ToString("D")),
            ("$l", record.HeadOrder.Lamport),
            ("$st", record.HeadOrder.Register),
            ("$sq", record.HeadOrder.Seq),
            ("$merged", record.Merged),
            ("$version", superseded ? null : record.Version.ToString("D")),
            ("$frontier", superseded ? null : JsonSerializer.Serialize(record.Frontier)),
            ("$clashes", record.Clashes.Count == 0 ? null : JsonSerializer.Serialize(record.Clashes, PayloadJson.Options)));
    }

    /// <summary>
    /// Returns every save linked to the key in master_entry, in no set order, with the older flag
    /// computed as in AsMerged.
    /// </summary>
    private static List<MergeEntry> Saves(PosDatabase.WriteContext ctx, string key)
    {
        using var cmd = ctx.Connection.CreateCommand();
        cmd.Transaction = ctx.Transaction;
        cmd.CommandText = """
            SELECT e.id, e.lamport, e.station, e.seq, e.payload, e.schema, e.kind
            FROM master_entry m JOIN entry e ON e.id = m.entry_id WHERE m.key = $k;
            """;
        cmd.Parameters.AddWithValue("$k", key);
        var list = new List<MergeEntry>();
        using var reader = cmd.ExecuteReader();
        // An entry whose kind is missing from Since makes the indexer throw here, aborting the
        // re-merge.
        while (reader.Read())
            list.Add(new MergeEntry(
                Guid.Parse(reader.GetString(0)),
                new EntryOrder(reader.GetInt64(1), reader.GetInt32(2), reader.GetInt64(3)),
                reader.GetString(4),
                reader.GetInt32(5) < Since[reader.GetString(6)]));
        return list;
    }

    /// <summary>
    /// The changed named groups a save writes, for the app's own save endpoints: what a save changes, against the
    /// record as this store has it (or against <paramref name="before"/> when given).
    /// </summary>
    public static RecordEdit EditFor(PosDatabase.WriteContext ctx, string key, string payload, string? before)
    {
        // Throws for a key that is not merged.
        var shape = ShapeOf(key);
        var state = Read(ctx.Connection, ctx.Transaction, key);
        // With no stored record and no given before-text, there is nothing to compare against.
        if (state is null && before is null)
            // A first save (or a replace of nothing) changed nothing that had been merged.
            return new RecordEdit([], null, null);
        // A given before-text takes precedence over the stored payload. When before is null, state
        // is non-null here because of the check above.
        var (groups, paths) = RecordMerge.Changes(shape, before ?? state!.Payload, payload);
        // The frontier is taken from the stored record, or is empty when nothing is stored. A null
        // path list stands for no changed paths.
        return new RecordEdit(state?.Record.Frontier ?? [], groups, paths.Count == 0 ? null : paths);
    }

    /// <summary>The clashes behind the notes an admin has not cleared.</summary>
    public static IReadOnlyList<Found> Clashes(SqliteConnection conn, SqliteTransaction? tx)
    {
        // A store without the master_entry table reports no clashes rather than querying tables it
        // may lack.
        if (!On(conn, tx)) return [];
        List<(string Key, List<MergeClash> Clashes, string Payload)> rows;
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // COALESCE substitutes the head save's payload when no merged text is stored. Rows are
            // ordered by key, so the results group by record.
            cmd.CommandText = """
                SELECT h.key, h.clashes, COALESCE(h.merged, e.payload) FROM master_head h JOIN entry e ON e.id = h.entry_id
                WHERE h.clashes IS NOT NULL ORDER BY h.key;
                """;
            // All rows are read into memory and the reader is disposed before the per-clash entry
            // lookups below run on the same connection.
            using var reader = cmd.ExecuteReader();
            rows = [];
            while (reader.Read())
                rows.Add((reader.GetString(0),
                    JsonSerializer.Deserialize<List<MergeClash>>(reader.GetString(1), PayloadJson.Options)!,
                    reader.GetString(2)));
        }
        // Builds one Found per stored clash, not one per key, so a key with three clashes yields
        // three entries.
        var found = new List<Found>();
        foreach (var (key, clashes, payload) in rows)
            foreach (var clash in clashes)
            {
                var kept = PosDatabase.ReadEntries(conn, tx, "WHERE id = $id", ("$id", clash.Kept.ToString("D"))).FirstOrDefault();
                var other = PosDatabase.ReadEntries(conn, tx, "WHERE id = $id", ("$id", clash.Other.ToString("D"))).FirstOrDefault();
                // A clash whose kept or other save cannot be read is skipped rather than reported.
                if (kept is null || other is null) continue; // one of its saves is no longer stored
                // The person's name is looked up only for user-display keys; every other key gets
                // null.
                found.Add(new Found(key, clash, kept, other, payload, UserName(conn, tx, key)));
            }
        return found;
    }

    /// <summary>
    /// For "user-display:abc", reads the record at Projector.UserKey("abc"). It returns that
    /// record's "name" only when the field is a JSON string.
    /// </summary>
    private static string? UserName(SqliteConnection conn, SqliteTransaction? tx, string key)
    {
        const string user = "user-display:";
        if (!key.StartsWith(user, StringComparison.Ordinal)) return null;
        var state = Read(conn, tx, Projector.UserKey(key[user.Length..]));
        return state is not null && RecordMerge.Parse(state.Payload)["name"] is JsonValue name &&
            name.TryGetValue<string>(out var text) ? text : null;
    }

    /// <summary>
    /// The conflict an admin sees for one clash: the record, the group in dispute, and each side's save in words.
    /// </summary>
    public static SyncConflict Conflict(Found found)
    {
        // Rejects a null Found before reading its key.
        ArgumentNullException.ThrowIfNull(found);
        var shape = ShapeOf(found.Key);
        var group = found.Clash.Group;
        var mine = RecordMerge.GroupFields(shape, found.Kept.Payload, group);
        var theirs = RecordMerge.GroupFields(shape, found.Other.Payload, group);
        var kind = KindOf(found.Key);
        // Takes the deletion wording when the disputed group is the group of a WholeWhenChanged
        // field, such as "removed" for a dealer sale.
        var whole = shape.WholeWhenChanged.Select(shape.GroupOf).Contains(group, StringComparer.Ordinal);
        if (whole)
        {
            // One side removed the record; the other side's remaining fields are set against the kept save's.
            var kept = RecordMerge.Parse(found.Kept.Payload);
            var other = RecordMerge.Parse(found.Other.Payload);
            // The kept side's value for each field is looked up through this alias.
            var was = kept;
            // Keeps the other save's fields that are not carried, not "edit", and not in the
            // disputed group.
            Parsed standFor = other.Where(p => !shape.Carried.Contains(p.Key) &&
                    p.Key != "edit" && shape.GroupOf(p.Key) != group)
                .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            // Takes the kept save's values for those same fields, so Value can word only where the
            // two differ.
            Parsed rest = standFor.Keys.ToDictionary(k => k, k => was[k], StringComparer.Ordinal);
            // The kept side is shown as "deleted", and the other side is worded by its remaining
            // fields against the kept save's. The record is named from the other save's payload.
            return SyncConflicts.DeletedApart(found.Key, group, found.Clash.Weight,
                RecordName(found.Key, found.Other.Payload, found.Whose),
                Edit(found.Kept, "deleted"), Edit(found.Other, Value(shape, standFor, rest)), found.Clash.Other);
        }
        // A clock code is never shown; each side only says on which register it was set.
        var code = kind == "time-clock-person.saved" && group == ClockCodeGroup;
        // The record is named from the merged payload. Each side is worded by the fields of the
        // disputed group where it differs from the other side.
        return SyncConflicts.EditedApart(found.Key, group, found.Clash.Weight,
            RecordName(found.Key, found.Payload, found.Whose),
            FieldName(kind, group),
            Edit(found.Kept, code ? ClockCodeWords(found.Kept) : Value(shape, mine, theirs)),
            Edit(found.Other, code ? ClockCodeWords(found.Other) : Value(shape, theirs, mine)),
            found.Clash.Other, found.Clash.More);
    }

    /// <summary>One side of a conflict, read from its save.</summary>
    private static EditedApartSide Edit(LogEntry e, string value)
    {
        // The editor's name is read from the save's "by" object. It becomes null when "name" is
        // missing or is not a string.
        var by = RecordMerge.Parse(e.Payload)["by"] is JsonObject who && who["name"] is JsonValue name &&
            name.TryGetValue<string>(out var text) ? text : null;
        // Each side carries its register and recording time, plus the scrubbed editor name when
        // there is one.
        return new EditedApartSide(e.Station, e.RecordedAt, by is null ? null : PayloadJson.Scrub(by), value);
    }

    /// <summary>The record a clash split apart, in words.</summary>
    private static string RecordName(string key, string payload, string? whose)
    {
        // Reads the save once; Text then gives a scrubbed string field, or "?" for a missing or
        // non-string field.
        var root = RecordMerge.Parse(payload);
        string Text(string field) => root[field] is JsonValue v && v.TryGetValue<string>(out var s)
            ? PayloadJson.Scrub(s)
            : "?";
        // For example, a dealer whose code is "A12" becomes "Vendor A12". A settings key falls
        // through to its section's name from StoreSections, with the first letter capitalised.
        return KindOf(key) switch
        {
            "user-display.saved" => whose is { Length: > 0 } w ? $"{PayloadJson.Scrub(w)}'s own display settings"
                : "A person's own display settings",
            "time-clock-person.saved" => $"{Text("name")} on the time clock",
            "dealer.saved" => $"Vendor {Text(ClockCodeGroup)}",
            "customer.saved" => $"Customer {Text("id")}",
            "booth.saved" => $"Booth {Text(ClockCodeGroup)}",
            "item-type.saved" => $"Item type {Text(ClockCodeGroup)}",
            "dealer-sale.saved" => $"{Text("dealerCode")}'s vendor sale from {Text("start")}",
            _ => Capital(StoreSections.Name(key["settings:".Length..])),
        };
    }

    /// <summary>
    /// A save from station 3 gives "the clock code set on Register 3 (codes are never shown here)".
    /// The invariant culture fixes how the number is written.
    /// </summary>
    internal static string ClockCodeWords(LogEntry save) =>
        string.Create(CultureInfo.InvariantCulture,
            $"the clock code set on Register {save.Station} (codes are never shown here)");

    /// <summary>
    /// The item-type "active" wording wins first, then the time clock's and the display settings'
    /// own tables, then FieldNames. Any other group is split into words, so an unlisted "firstName"
    /// becomes "first name".
    /// </summary>
    private static string FieldName(string? kind, string group) =>
        kind == "item-type.saved" && group == "active" ? "whether it is in use"
        : kind == "time-clock-person.saved" && ClockFieldNames.TryGetValue(group, out var person) ? person
        : kind == "user-display.saved" && DisplayFieldNames.TryGetValue(group, out var display) ? display
        : FieldNames.TryGetValue(group, out var name) ? name : Words(group);

    /// <summary>
    /// Shared wording for groups and fields across kinds, looked up after the kind-specific tables
    /// in FieldName.
    /// </summary>
    private static readonly Dictionary<string, string> FieldNames = new(StringComparer.Ordinal)
    {
        ["booth"] = "old booth text",
        ["active"] = "whether it is active",
        ["commissionPercent"] = "commission rate",
        ["address"] = "mailing address",
        ["business"] = "business details",
        ["tax"] = "tax information (W-9)",
        [OptionsField] = "vendor options",
        ["aliases"] = "other names",
        ["taxId"] = "tax ID",
        ["monthlyRent"] = "monthly rent",
        ["rental"] = "rentals and whether it is open for rent",
        ["taxCategory"] = "tax category",
        ["dealerCode"] = "vendor",
        ["percent"] = "percent off",
        ["dates"] = "dates",
        ["commission"] = "commission",
        ["storeDiscounts"] = "store discounts",
        ["*"] = "settings",
    };

    /// <summary>The time clock's groups under its own words.</summary>
    private static readonly Dictionary<string, string> ClockFieldNames = new(StringComparer.Ordinal)
    {
        ["active"] = "whether they are on the time clock",
        [ClockCodeGroup] = "clock code",
        ["link"] = "who they are (user or vendor)",
    };

    /// <summary>Display settings read in their own words.</summary>
    private static readonly Dictionary<string, string> DisplayFieldNames = new(StringComparer.Ordinal)
    {
        ["textSizePercent"] = "text size (percent)",
        ["highContrast"] = "high contrast",
        ["strongFocus"] = "stronger focus ring",
        ["boldText"] = "bold text",
    };

    /// <summary>Fields never shown in a clash's words: the tax ID and its sealed form.</summary>
    private static readonly HashSet<string> NotShown = new(StringComparer.Ordinal) { "sealedTaxId", "taxId" };

    /// <summary>The vendor options under their own words.</summary>
    private static readonly Dictionary<string, string> OptionNames = new(StringComparer.Ordinal)
    {
        ["alwaysDeductRent"] = "always deduct rent",
        ["skipFirstMonthRent"] = "skip rent for the month they move in",
        ["holdPayout"] = "hold payouts",
    };

    /// <summary>
    /// One side's values, in words, for the fields where it differs from the other side (<see cref="Conflict"/>).
    /// </summary>
    private static string Value(MergeShape shape, Parsed mine, Parsed theirs)
    {
        // Each part is collected as a name, its worded value, and whether it is shown without its
        // name as a label.
        var parts = new List<(string Name, string Value, bool NoLabel)>();

        // Compares two values by name and adds a part only where they differ. Objects are
        // descended key by key, so each leaf is worded under its own key.
        void walk(string name, JsonNode? a, JsonNode? b, bool option)
        {
            // Tax IDs and their seals never show in these words.
            if (NotShown.Contains(name[(name.LastIndexOf(' ') + 1)..]) ||
                RecordMerge.Same(a, b, shape.NotCompared)) return;
            // Walks the union of both sides' keys, so a key present on only one side is still
            // compared against null. The option flag passes down to the children.
            if (a is JsonObject || b is JsonObject)
            {
                var x = a as JsonObject;
                var y = b as JsonObject;
                foreach (var child in (x?.Select(p => p.Key) ?? []).Union(y?.Select(p => p.Key) ?? [],
                             StringComparer.Ordinal))
                    walk(child, x?[child], y?[child], option);
                return;
            }
            // Vendor options are worded as "title: value". A missing value means the shop default,
            // JSON true means yes, and any other value means no.
            if (option)
            {
                parts.Add((OptionNames.TryGetValue(name, out var title) ? title : Words(name),
                    a is null ? "the shop's default" : Scalar(a) == "yes" ? "yes, for this vendor" : "no, for this vendor",
                    true));
                return;
            }
            // A null value reads "blank". An array of plain values is joined, or reads "none" when
            // empty; for example, ["a","b"] reads "a, b". An array holding objects is counted
            // instead, so two objects read "2 of them".
            parts.Add((Words(name), a switch
            {
                null => "blank",
                JsonArray when a.AsArray().All(i => i is JsonValue) =>
                    a.AsArray().Count == 0 ? "none" : string.Join(", ", a.AsArray().Select(Scalar)),
                JsonArray list => string.Create(CultureInfo.InvariantCulture, $"{list.Count} of them"),
                var v => Scalar(v),
            }, false));
        }

        // The vendor options are worded one by one, each under its own name.
        foreach (var name in mine.Keys.Union(theirs.Keys, StringComparer.Ordinal).Order(StringComparer.Ordinal))
            walk(name, mine.GetValueOrDefault(name), theirs.GetValueOrDefault(name), name == OptionsField);
        // With no differing parts the text is "as it was". A single labelled part shows its value
        // alone. Parts that are all options join as "name: value" with semicolons, and any other
        // mix joins as "name value" with commas.
        var text = parts.Count switch
        {
            0 => "as it was",
            1 when !parts[0].NoLabel => parts[0].Value,
            _ when parts.All(p => p.NoLabel) => string.Join("; ", parts.Select(p => $"{p.Name}: {p.Value}")),
            _ => string.Join(", ", parts.Select(p => $"{p.Name} {p.Value}")),
        };
        // The whole text is scrubbed before the length cap is applied.
        text = PayloadJson.Scrub(text);
        // Text over 160 characters is cut to 157 and given "...", so the result never exceeds 160
        // characters.
        return text.Length <= 160 ? text : text[..157] + "...";
    }

    /// <summary>
    /// Reads the value as a JsonElement. True and false become yes and no, an empty string becomes
    /// "blank", and numbers keep their raw JSON text.
    /// </summary>
    private static string Scalar(JsonNode node)
    {
        var element = node.GetValue<JsonElement>();
        return element.ValueKind switch
        {
            JsonValueKind.True => "yes",
            JsonValueKind.False => "no",
            JsonValueKind.String => element.GetString() is { Length: > 0 } text ? text : "blank",
            _ => element.GetRawText(),
        };
    }

    /// <summary>
    /// Puts a space before each capital letter after the first character and lowercases it; digits
    /// are not split off, so "addressLine1" becomes "address line1".
    /// </summary>
    private static string Words(string camel) =>
        string.Concat(camel.Select((c, i) => char.IsUpper(c) && i > 0 ? " " + char.ToLowerInvariant(c) : c.ToString()));

    /// <summary>
    /// An empty string is returned unchanged; otherwise only the first character is uppercased.
    /// </summary>
    private static string Capital(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>The merged record after every save it has seen.</summary>
    public sealed record State(MergedRecord Record, string Payload);

    /// <summary>One clash behind the board entry: the record under dispute and the two saves it set apart.</summary>
    public sealed record Found(
        string Key,
        MergeClash Clash,
        LogEntry Kept,
        LogEntry Other,
        string Payload,
        string? Whose = null);
}
