/*
 * Keeps one SQLite file per roll-back generation holding the log entries a roll-back set aside,
 * plus a key/value table describing that roll-back, and renders them as a plain-text report.
 * Connect runs on every open and creates the folder, tables and triggers, so any method can be the
 * first call on a new path. The read methods check Exists first and return empty results rather
 * than create a file. Add writes entries in one transaction and then rewrites the text copy
 * through Report, which reads About and Entries. Two exception types follow: one carries a
 * register and a number, the other builds clerk and admin messages from the way two registers
 * forked.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using JalmeTia.Core;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Sales;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// What a roll-back of the shop set aside from this register's data: the entries it accepted after
/// the backup - sales, payments, stored value spent, edits - kept as they are down to their hash,
/// where no report and no total reads them. Each entry records why it was set aside: after the
/// backup, or refused when it arrived on sync later.
/// </summary>
public sealed class RollbackArchive
{
    /// <summary>
    /// These reason texts are stored in the why column as they are; RefusedCount and Report compare
    /// them with ordinal equality, so changing this text stops existing archives from matching it.
    /// </summary>
    public const string AfterTheBackup = "after the backup";
    public const string RefusedOnSync = "refused on sync";

    /// <summary>
    /// Set only by the constructor; every connection and the text path derive from it.
    /// </summary>
    private string filePath;
    public RollbackArchive(string path) => filePath = path;

    /// <summary>The archive file for a generation: in an archive folder beside the database,
    /// named after the database file and the generation.</summary>
    public static string PathFor(string databasePath, int generation)
    {
        // The path is made absolute against the current directory, so a relative database path
        // resolves where the program runs.
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        string full = Path.GetFullPath(databasePath);
        // GetDirectoryName returns null for a root path; "." keeps Path.Combine working in that
        // case.
        string directory = Path.GetDirectoryName(full) ?? ".";
        string backups = "archive";
        // Example: "C:\pos\shop.db" with generation 3 gives "C:\pos\archive\shop-generation-3.db".
        return Path.Combine(directory, backups, string.Create(CultureInfo.InvariantCulture, $"{Path.GetFileNameWithoutExtension(full)}-generation-{generation}.db"));
    }

    /// <summary>All archives kept for this database, ordered by file name.</summary>
    public static IReadOnlyList<RollbackArchive> Beside(string databasePath)
    {
        // Generation 1 is used only to get the folder, so the folder rule stays in PathFor.
        string directory = Path.GetDirectoryName(PathFor(databasePath, 1))!;
        // The stem comes from the name as given, matching the name PathFor builds from the full
        // path.
        string stem = Path.GetFileNameWithoutExtension(databasePath) + "-generation-";
        if (!Directory.Exists(directory))
        {
            // No folder means nothing has been archived; the folder is not created here.
            return Array.Empty<RollbackArchive>();
        }

        List<RollbackArchive> all = new();
        // Ordinal text order, so "shop-generation-10.db" sorts before "shop-generation-2.db".
        all.AddRange(Directory.EnumerateFiles(directory, stem + "*.db").Order(StringComparer.Ordinal)
            .Select(static f => new RollbackArchive(f)));
        return all;
    }

    public string FilePath => filePath;

    /// <summary>The archive as plain text, next to the archive file.</summary>
    public string TextPath => Path.ChangeExtension(filePath, ".txt");

    /// <summary>
    /// Readers test this before calling Connect, which would otherwise create an empty archive
    /// file.
    /// </summary>
    public bool Exists => File.Exists(filePath);

    /// <summary>Records what the shop said about the roll-back; a key already recorded keeps its value.</summary>
    public void Describe(IReadOnlyDictionary<string, string> about)
    {
        // Connect below creates the file and tables if they are absent, so describing a roll-back
        // can be the first write.
        ArgumentNullException.ThrowIfNull(about);
        using SqliteConnection conn = Connect();
        foreach ((string key, string value) in about)
        {
            // The key is the primary key, so INSERT OR IGNORE keeps the first value written for
            // it. Each row commits on its own because no transaction is passed.
            Exec(conn, "INSERT OR IGNORE INTO about (key, value) VALUES ($k, $v);",
                ("$k", key), ("$v", value));
        }
    }

    /// <summary>What the shop was doing when the roll-back was ordered.</summary>
    public IReadOnlyDictionary<string, string> About()
    {
        // Checked first so that reading a missing archive leaves no file behind.
        if (!Exists)
        {
            return new Dictionary<string, string>();
        }

        using SqliteConnection conn = Connect();
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT key, value FROM about;";
        Dictionary<string, string> all = new(StringComparer.Ordinal);
        using SqliteDataReader reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Keys are unique in the table, so the indexer never overwrites an earlier row here.
            all[reader.GetString(0)] = reader.GetString(1);
        }

        return all;
    }

    /// <summary>Sets entries aside - the same entry under two reasons is stored once - and rewrites the text copy.</summary>
    public int Add(IEnumerable<LogEntry> entries, string why, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentException.ThrowIfNullOrWhiteSpace(why);
        // Sums what PosDatabase.Exec returns for each insert and is returned to the caller.
        int added = 0;
        using (SqliteConnection conn = Connect())
        using (SqliteTransaction tx = conn.BeginTransaction())
        {
            foreach (LogEntry entry in entries)
            {
                // id is the primary key, so an entry already stored is skipped and keeps its first
                // why and set_aside_at. The same entry offered under both reasons therefore stays
                // under the first one.
                added += PosDatabase.Exec(conn, tx, """
                    INSERT OR IGNORE INTO set_aside (id, station, seq, lamport, recorded_at, kind, schema, payload, hash,
                                                     generation, signature, why, set_aside_at)
                    VALUES ($id, $station, $seq, $lamport, $at, $kind, $schema, $payload, $hash, $generation, $signature, $why, $when);
                    """,
                    ("$id", entry.Id.ToString("D")),
                    ("$station", entry.Station),
                    ("$seq", entry.Seq),
                    ("$lamport", entry.Lamport),
                    ("$at", entry.RecordedAtText),
                    ("$kind", entry.Kind),
                    ("$schema", entry.Schema),
                    ("$payload", entry.Payload),
                    ("$hash", entry.Hash),
                    ("$generation", entry.Generation),
                    ("$signature", entry.Signature),
                    ("$why", why),
                    ("$when", at.ToString("o", CultureInfo.InvariantCulture)));
            }

            // A single commit lands all the entries or none. If an insert throws, the transaction
            // is disposed without a commit and rolls back.
            tx.Commit();
        }

        // Runs after the commit even when nothing new was added. The at time becomes the printed
        // time of the text copy.
        WriteText(at);
        return added;
    }

    /// <summary>Everything in the archive, ordered by register, sequence and generation.</summary>
    public IReadOnlyList<ArchivedEntry> Entries()
    {
        if (!Exists)
        {
            return Array.Empty<ArchivedEntry>();
        }

        using SqliteConnection conn = Connect();
        using SqliteCommand cmd = conn.CreateCommand();
        // Columns 0 to 10 are handed to PosDatabase.ReadEntry from index 0, and why and
        // set_aside_at sit at 11 and 12, so this column order must stay in step with those reads.
        cmd.CommandText = "SELECT id, station, seq, lamport, recorded_at, kind, schema, payload, hash, generation, signature, why, set_aside_at FROM set_aside ORDER BY station, seq, generation;";
        List<ArchivedEntry> all = new();
        using SqliteDataReader reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            all.Add(new ArchivedEntry(
                PosDatabase.ReadEntry(reader, 0),
                reader.GetString(11),
                DateTimeOffset.ParseExact(reader.GetString(12), "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)));
        }

        return all;
    }

    /// <summary>How many of the archived entries were refused when they arrived on sync.</summary>
    public int RefusedCount => Entries().Count(a => a.Why == RefusedOnSync);

    /// <summary>Writes the report as plain UTF-8 text next to the archive file.</summary>
    public void WriteText(DateTimeOffset at) => File.WriteAllText(
        TextPath,
        string.Join(Environment.NewLine, Report(at, "this register").Lines) + Environment.NewLine,
        new UTF8Encoding(false));

    /// <summary>The archive as a report: the shop, the backup, what was ordered, when and where it was printed, then the entries - one a line - grouped by section, with a count at the end.</summary>
    public ReportDocument Report(DateTimeOffset printedAt, string printedOn)
    {
        // On a missing archive both reads are empty: the header falls back to its defaults and the
        // report ends with "0 entries set aside."
        IReadOnlyDictionary<string, string> about = About();
        IReadOnlyList<ArchivedEntry> all = Entries();
        // The header uses the store, backup and ordered keys that Describe recorded, each with a
        // fallback when absent.
        List<string> lines = new()
        {
            about.GetValueOrDefault("store", "GT-Mall-Manager"),
            "Set aside by a roll-back" + (about.TryGetValue("backup", out string? backup) ? " to " + backup : string.Empty),
            about.TryGetValue("ordered", out string? ordered) ? ordered : "What a roll-back of the shop set aside from this register's data.",
            "Printed " + printedAt.ToString("dd MMM yyyy h:mm tt", CultureInfo.InvariantCulture) + " on " + printedOn,
            string.Empty,
            "Nothing here counts in any total now. It is kept exactly as it was, not deleted: re-enter what matters.",
            string.Empty,
        };
        // Groups by section key, not by kind, so several kinds can share one heading.
        Dictionary<string, List<ArchivedEntry>> bySection = all.GroupBy(static a => Section(a.Entry.Kind))
            .ToDictionary(static g => g.Key, static g => g.ToList());
        // Walking the Sections table fixes the print order and skips sections with no entries.
        // Every key Section returns is listed there, so no group is left unprinted.
        foreach ((string key, string heading) in Sections)
        {
            if (!bySection.TryGetValue(key, out List<ArchivedEntry>? group))
            {
                continue;
            }

            // Example: three sale.completed entries print the heading "Sales and returns (3)".
            lines.Add(string.Create(CultureInfo.InvariantCulture, $"{heading} ({group.Count})"));
            // This Describe is the static one taking an ArchivedEntry, not the instance method
            // that records about keys.
            lines.AddRange(group.Select(static a => "  " + Describe(a) + (a.Why == RefusedOnSync ? "   [arrived later: refused]" : string.Empty)));
            lines.Add(string.Empty);
        }

        int refused = all.Count(static a => a.Why == RefusedOnSync);
        // Example: 5 entries with 2 refused gives "5 entries set aside, 2 of them arriving after
        // the roll-back and refused." With none refused, the clause is left out.
        lines.Add(string.Create(CultureInfo.InvariantCulture, $"{all.Count} entries set aside{(refused == 0 ? string.Empty : $", {refused} of them arriving after the roll-back and refused")}."));
        return new ReportDocument("Set aside by a roll-back", lines);
    }

    /// <summary>
    /// The order here is the print order. Keys must match what Section returns.
    /// </summary>
    private static readonly (string Key, string Heading)[] Sections =
    {
        ("sales", "Sales and returns"),
        ("voids", "Cancelled transactions"),
        ("accounts", "Vendor accounts: payments, rent, settlements"),
        ("checks", "Vendor checks"),
        ("layaways", "Layaways"),
        ("stored", "Gift cards and store credit"),
        ("edits", "Records edited"),
        ("other", "Other entries"),
    };

    /// <summary>
    /// Any kind not listed falls under "other". Several kinds grouped here, such as layaway.opened
    /// or customer.saved, have no case in Describe and get its generic line.
    /// </summary>
    private static string Section(string kind) => kind switch
    {
        "sale.completed" => "sales",
        "sale.voided" => "voids",
        "dealer-account.posted" => "accounts",
        "check.issued" or "check.voided" or "check.reprinted" => "checks",
        "layaway.opened" or "layaway.paid" or "layaway.cancelled" => "layaways",
        "stored-value.adjusted" => "stored",
        "customer.saved" or "booth.saved" or "dealer.saved" or "item-type.saved" or "dealer-sale.saved" or "settings-section.saved" or "user.saved" => "edits",
        _ => "other",
    };

    /// <summary>
    /// Day, month and 12-hour time without a year, used for the times on entry lines.
    /// </summary>
    private static string When(DateTimeOffset at) => at.ToString("d MMM h:mm tt", CultureInfo.InvariantCulture);

    private static string Describe(ArchivedEntry a)
    {
        LogEntry entry = a.Entry;
        try
        {
            // Each case reads the payload type it knows for that kind. Any other kind drops to the
            // generic line after the switch.
            switch (entry.Kind)
            {
                case "sale.completed":
                    CompletedSale sale = PayloadJson.Read<SalePayload>(entry.Payload).ToSale();
                    // Amounts are summed per dealer code, so two lines for one code and one line
                    // for another print as two code-and-amount pairs.
                    string lines = string.Join(", ", sale.Lines.GroupBy(static l => l.DealerCode)
                        .Select(static g => $"{g.Key} {Money.Format(g.Sum(static l => l.Amount))}"));
                    // Distinct removes repeats, so a sale paid with two tenders of the same kind
                    // names that kind once.
                    string tendered = string.Join(" + ", sale.Tenders.Select(static t => t.Kind.ToString()).Distinct());
                    // A return of an invoice takes precedence. Otherwise a present NoReceipt marks
                    // a no-receipt return; a plain sale gets no suffix.
                    return $"{sale.Number,-10} {When(sale.CompletedAt),-16} {Money.Format(sale.Totals.Total),10}  {tendered,-12} {lines}"
                        + (sale.ReturnOf is InvoiceNumber of ? $"  (return of {of})" : sale.NoReceipt is null ? string.Empty : "  (no-receipt return)");
                case "sale.voided":
                    VoidPayload voided = PayloadJson.Read<VoidPayload>(entry.Payload);
                    return $"{When(voided.VoidedAt),-16} {Money.Format(voided.Totals.Total),10}  cancelled on {voided.StationName}";
                case "dealer-account.posted":
                    AccountPostingPayload posting = PayloadJson.Read<AccountPostingPayload>(entry.Payload);
                    return $"{posting.DealerCode,-7} {posting.On.ToString("d MMM", CultureInfo.InvariantCulture),-7} "
                        + string.Join("; ", posting.Lines.Select(static l => l.Description + " " + Money.Format(l.Amount)
                            + (l.Tender is { } t ? $" ({t.Kind}{(t.CheckNumber is null ? string.Empty : " " + t.CheckNumber)})" : string.Empty)));
                case "check.issued" or "check.voided" or "check.reprinted":
                    CheckEntryPayload check = PayloadJson.Read<CheckEntryPayload>(entry.Payload);
                    // Strips the "check." prefix, leaving "issued", "voided" or "reprinted".
                    string what = entry.Kind["check.".Length..];
                    // Issued and reprinted checks add the note that a printed check may still be
                    // in circulation; voided ones do not.
                    return $"check {check.Number} {what}: {check.DealerCode} {check.Payee} {Money.Format(check.Amount)}"
                        + (entry.Kind == "check.voided" ? string.Empty : " - printed: if it was handed over, it is still a check");
                case "layaway.paid":
                    LayawayPaymentPayload paid = PayloadJson.Read<LayawayPaymentPayload>(entry.Payload);
                    return $"payment {Money.Format(paid.Tender.Amount)} ({paid.Tender.Kind}) {When(paid.At)}";
                case "stored-value.adjusted":
                    StoredValueAdjustmentPayload adjusted = PayloadJson.Read<StoredValueAdjustmentPayload>(entry.Payload);
                    return $"{adjusted.Account.Label} {Money.Format(adjusted.Amount)}: {adjusted.Note}";
                case "dealer.saved":
                    DealerPayload dealer = PayloadJson.Read<DealerPayload>(entry.Payload);
                    return $"vendor {dealer.Code} ({dealer.Name}), {When(entry.RecordedAt)} on register {entry.Station}";
                case "booth.saved":
                    return $"booth {PayloadJson.Read<BoothPayload>(entry.Payload).Code}, {When(entry.RecordedAt)} on register {entry.Station}";
                case "item-type.saved":
                    return $"item type {PayloadJson.Read<ItemTypePayload>(entry.Payload).Code}, {When(entry.RecordedAt)} on register {entry.Station}";
                case "settings-section.saved":
                    return $"the {PayloadJson.Read<SettingsSectionPayload>(entry.Payload).Section} settings, {When(entry.RecordedAt)} on register {entry.Station}";
            }

            // Shared line for kinds with no case above, built only from the entry's own fields.
            return $"{entry.Kind} on register {entry.Station} ({When(entry.RecordedAt)})";
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException or ArgumentException or InvalidOperationException or NullReferenceException)
        {
            // Only the listed exception types are caught. Any other exception from reading a
            // payload leaves Describe and the whole report fails.
            return $"{entry.Kind} (schema {entry.Schema}) on register {entry.Station}, {When(entry.RecordedAt)} - not readable by this program";
        }
    }

    private SqliteConnection Connect()
    {
        // Creates the archive folder on first use; later calls find it already there.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
        // With pooling off, disposing the connection closes the file instead of returning it to a
        // pool.
        SqliteConnection conn = new(new SqliteConnectionStringBuilder
        {
            DataSource = filePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        }.ToString());
        conn.Open();
        // A per-connection setting, so it is set again on every open.
        Exec(conn, "PRAGMA synchronous = FULL;");
        // Each open runs this with IF NOT EXISTS, so a new file gets its schema and an existing
        // one is left as it is. The triggers abort any UPDATE or DELETE on set_aside, so rows can
        // only be added; STRICT makes SQLite reject values of the wrong column type.
        Exec(conn, """
            CREATE TABLE IF NOT EXISTS about (key TEXT NOT NULL PRIMARY KEY, value TEXT NOT NULL) STRICT;
            CREATE TABLE IF NOT EXISTS set_aside (
                id TEXT NOT NULL PRIMARY KEY, station INTEGER NOT NULL, seq INTEGER NOT NULL, lamport INTEGER NOT NULL,
                recorded_at TEXT NOT NULL, kind TEXT NOT NULL, schema INTEGER NOT NULL, payload TEXT NOT NULL,
                hash TEXT NOT NULL, generation INTEGER NOT NULL, signature TEXT NOT NULL, why TEXT NOT NULL, set_aside_at TEXT NOT NULL) STRICT;
            CREATE TRIGGER IF NOT EXISTS set_aside_no_update BEFORE UPDATE ON set_aside
            BEGIN SELECT RAISE(ABORT, 'The archive is added to, never changed.'); END;
            CREATE TRIGGER IF NOT EXISTS set_aside_no_delete BEFORE DELETE ON set_aside
            BEGIN SELECT RAISE(ABORT, 'The archive is added to, never changed.'); END;
            """);
        return conn;
    }

    /// <summary>
    /// Runs without a transaction, so each statement commits by itself.
    /// </summary>
    private static int Exec(SqliteConnection conn, string sql, params (string, object?)[] args)
        => PosDatabase.Exec(conn, null, sql, args);
}

/// <summary>The register could not take the number it asked for: another register holds it, and the exception says which.</summary>
public sealed class AdmissionNotTakenException(int register, int number, string message) : InvalidOperationException(message)
{
    /// <summary>The register holding the number, or 0 when that is not known.</summary>
    public int Register { get; } = register;

    /// <summary>The number that was asked for.</summary>
    public int Number { get; } = number;
}

/// <summary>
/// This register and another were rolled back different ways while apart, so nothing passes
/// between the two. <see cref="How"/> says whether they are level or which is a roll-back further
/// on; <see cref="Notice"/> and <see cref="Why"/> say what an admin does to bring the shop back together.
/// </summary>
public sealed class ShopForkedException : InvalidOperationException
{
    public int Generation { get; }

    public int Peer { get; }

    public LogEntry Mine { get; }

    public LogEntry Theirs { get; }

    /// <summary>
    /// Notice and Why switch on this. Any value other than Level and OtherAhead is taken to mean
    /// this register is the one further on.
    /// </summary>
    public ShopFork How { get; }

    /// <summary>The short message for the clerk: what happened and the remedy.</summary>
    public string Notice => How switch
    {
        ShopFork.Level => $"Register {Peer} rolled the shop back too while the registers were apart: nothing passes between the two until an admin rolls the shop back once more on either register (Settings > Backup, Alt-R, 2) - the other then follows.",
        ShopFork.OtherAhead => $"Register {Peer} and this register each rolled the shop back while apart, Register {Peer} once more than this one: nothing passes between the two. An admin first rolls the shop back once more on this register (Settings > Backup, Alt-R, 2), then once more on either - the other then follows.",
        _ => $"Register {Peer} and this register each rolled the shop back while apart, this register once more than Register {Peer}: nothing passes between the two. An admin first rolls the shop back once more on Register {Peer} (Settings > Backup, Alt-R, 2), then once more on either - the other then follows.",
    };

    /// <summary>The full explanation, naming the roll-backs on both registers.</summary>
    public string Why => What(Generation, Peer, Mine, Theirs, How);

    /// <summary>
    /// The closing instruction shared by the two uneven cases, once the admin has brought the
    /// registers level. The Level case spells the same words out inline.
    /// </summary>
    private const string ThenEither = "once more on either register - Settings > Backup, Alt-R, 2, to the backup the shop is to keep: the other register then follows, and what it sold meanwhile is set aside in its archive (F11, Reports, X) for the office to enter again.";

    /// <summary>
    /// Shared middle sentence; it ends with a space because the next sentence is appended directly.
    /// </summary>
    private const string Apart = "Each is the shop as an admin put it back, and nothing says which the shop keeps, so nothing passes between the two registers and each sells on by itself. ";

    /// <summary>What happened, then what the admin does.</summary>
    private static string What(int generation, int peer, LogEntry mine, LogEntry theirs, ShopFork how) => how switch
    {
        ShopFork.Level => $"rolled the shop back {Of(theirs)} while this register, apart from it, was rolled back {Of(mine)}: "
            + $"generation {generation} began twice. {Apart}To put the shop back together, an admin rolls it back "
            + "once more on either register - Settings > Backup, Alt-R, 2, to the backup the shop is to keep: the other "
            + "register then follows, and what it sold meanwhile is set aside in its archive (F11, Reports, X) for the "
            + "office to enter again.",
        ShopFork.OtherAhead => $"rolled the shop back {Of(theirs)}, from a roll-back this register never followed, while this register, "
            + $"apart from it, was rolled back {Of(mine)}: the two went different ways, and Register {peer} is one "
            + $"roll-back further on (generation {generation + 1}). {Apart}To put the shop back together, an admin first "
            + $"rolls the shop back once more on this register, which brings the two level; then, once both say so, {ThenEither}",
        _ => $"was rolled back {Of(theirs)} while this register, apart from it, was rolled back another way and then "
            + $"again {Of(mine)}: the two went different ways, and this register is one roll-back further on "
            + $"(generation {generation}). {Apart}To put the shop back together, an admin first rolls the shop back once more on "
            + $"Register {peer}, which brings the two level; then, once both say so, {ThenEither}",
    };

    /// <summary>Names a roll-back by its backup, the admin who ordered it and the register it was ordered on, or by the register alone when its payload cannot be read.</summary>
    private static string Of(LogEntry? flag)
    {
        // A missing roll-back entry prints as "(never)".
        if (flag is null)
        {
            return "(never)";
        }

        try
        {
            // The payload is read as a signed restore flag and only its inner Flag is used to name
            // the backup, admin and issuing register.
            JalmeTia.Core.Sync.RestoreFlag raised = PayloadJson.Read<JalmeTia.Core.Sync.SignedRestoreFlag>(flag.Payload).Flag;
            return $"to {raised.Backup.Name} (ordered by {raised.AdminName} on Register {raised.IssuedBy})";
        }
        catch (System.Text.Json.JsonException)
        {
            // Only a JSON error falls back to the register number. Other exceptions leave the
            // message property that called this method.
            return $"(by Register {flag.Station})";
        }
    }
}
