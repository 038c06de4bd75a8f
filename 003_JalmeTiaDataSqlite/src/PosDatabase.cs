using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
using JalmeTia.Core.Store;
using JalmeTia.Core.Sync;
using StationSettings = JalmeTia.Core.Store.StationSettings;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// One register's copy of the shop's data, held in a SQLite file.
///
/// Opening a file checks its integrity, tunes it to survive a power cut, and
/// brings its schema up to this program's version. Writing appends an entry and
/// updates the list it changed in one transaction, and tells anything watching
/// that there is news.
///
/// The file's schema is versioned separately from the shape of the entries
/// inside it: a file can carry entries written by a newer program, which this
/// one still copies and still passes on.
/// </summary>
public sealed partial class PosDatabase : IDisposable, IRemovalStore, ILicenceStore
{
    /// <summary>
    /// How long a write waits for another register's write to finish before it gives
    /// up. It is a ceiling, not a wait: nothing waits this long on purpose.
    /// </summary>
    public const int BusyTimeoutMs = 5000;

    internal const string ApprovalRuleMeta = "register_approvals_from";
    internal const string TrustPending = "trust-pending";
    internal const string RefusedRetriedByMeta = "refused_retried_by";
    internal const string RefusedRetryPrefix = "refused_retry:";
    internal const string UserApprovalRuleMeta = "user_approvals_from";
    public const string AdmitterSetting = "sync-admitter";
    public const string RemovedMeta = "removed";
    internal const string EntryColumns = "id, station, seq, lamport, recorded_at, kind, schema, payload, hash, generation, signature";
    internal const string EntryColumnsBeforeGenerations = "id, station, seq, lamport, recorded_at, kind, schema, payload, hash";
    internal const string EntryColumnsBeforeSignatures = "id, station, seq, lamport, recorded_at, kind, schema, payload, hash, generation";
    internal const int EntryColumnCount = 11;

    /// <summary>How long a refused entry marked for retry stays marked.</summary>
    public static readonly TimeSpan RefusedRetryFor = TimeSpan.FromDays(7);

    private static readonly Lazy<IReadOnlyList<(int Version, string Name, string Sql)>> Migrations = new(LoadMigrations);

    /// <summary>The current clock, for expiring a removal retry.</summary>
    internal DateTimeOffset Now => _now();

    private readonly Lock _gate = new();
    private readonly HashSet<(int, Guid)> _sameGeneration = new();
    private readonly Func<DateTimeOffset> _now;
    private SqliteConnection _conn;
    private long _ownWrites;
    private IRegisterSigner? _signer;
    private bool _loadingSigner;
    private int _writesInFlight;
    private bool _appendedDeferred;

    private PosDatabase(SqliteConnection conn, string path, int station, Func<DateTimeOffset> now, EntryReader reader)
    {
        _conn = conn;
        Path = path;
        Station = station;
        _now = now;
        Reader = reader;
    }

    /// <summary>
    /// Whether any write by any caller is under way: queueing for the write
    /// lock, between its check and its commit, or telling the guard what it wrote.
    /// </summary>
    public bool WritesInFlight => Volatile.Read(ref _writesInFlight) > 0;

    /// <summary>
    /// This register's identity, from its signing key, making the key on the
    /// first ask.
    /// </summary>
    public IRegisterSigner Signer
    {
        get
        {
            lock (_gate) return _signer ??= SampleRegisterSigner.For(() => Station);
        }
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            lock (_gate) _signer = value;
        }
    }

    public RegisterIdentity Identity => Signer.Identity;

    /// <summary>Whatever last changed the data, locally, received, or taken from a file.</summary>
    public event Action? Appended;

    /// <summary>The file was swapped for another.</summary>
    public event Action? Swapped;

    /// <summary>What entries are checked with: their kinds and schemas.</summary>
    public EntryReader Reader { get; }

    /// <summary>What this register runs and understands, as told to its peers.</summary>
    public VersionAdvert Advert => Reader.Advert(Station);
    public string Path { get; }
    public int Station { get; private set; }

    /// <summary>The highest schema version this build knows how to check and evolve.</summary>
    public static int LatestVersion => Migrations.Value.Count;

    /// <summary>Runs inside every write's transaction, before it is committed. For tests.</summary>
    internal Action? BeforeCommit { get; set; }

    public static PosDatabase Open(string path, int station, Func<DateTimeOffset>? now = null) =>
        Open(path, station, now, LatestVersion);

    /// <summary>
    /// A file's register, for letting the program start before the register number
    /// it needs to open with is known. Reads the recorded number, falling back to
    /// the parked <c>.ready</c> copy. <c>null</c> when there is no file, no number,
    /// or the file is not a database.
    /// </summary>
    public static int? StationOf(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The live file is preferred. The parked `.ready` copy is read only when there is no live
        // file, matching the order `Open` uses.
        var findIn = File.Exists(path) ? path : File.Exists(path + ".ready") ? path + ".ready" : null;
        if (findIn is null) return null;
        using var conn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = findIn,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        }.ToString());
        try
        {
            conn.Open();
            if (!TableExists(conn, null, "local_meta")) return null;
            // The recorded number is read with no signs, spaces or separators allowed, and must be
            // at least 1. Anything else yields null.
            return Scalar(conn, null, "SELECT value FROM local_meta WHERE key = 'station';") is string value
                && int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n >= 1 ? n : null;
        }
        catch (SqliteException e) when (e.SqliteErrorCode is 11 or 26)
        {
            return null;
        }
    }

    /// <summary>
    /// When there is no file at <paramref name="path"/>, moves any log files left
    /// beside it aside under a <c>.orphaned-&lt;stamp&gt;</c> name, so they are kept
    /// rather than applied to a different file.
    /// </summary>
    internal static void SetAsideOrphans(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // With a live file present, its `-wal` and `-shm` are its own and must stay. Moving them
        // would lose committed entries.
        if (File.Exists(path)) return;
        // The stamp uses local time to the second. A second set aside within the same second
        // overwrites the first, because of `overwrite: true`.
        var stamp = FormattableString.Invariant($"{path}.orphaned-{DateTime.Now:yyyyMMdd-HHmmss}");
        foreach (var side in new[] { "-wal", "-shm", "-journal" })
            if (File.Exists(path + side)) File.Move(path + side, stamp + side, overwrite: true);
    }

    /// <summary>Opens a file only up to a schema version: for rolling a database back.</summary>
    internal static PosDatabase Open(string path, int station, Func<DateTimeOffset>? now, int targetVersion) =>
        Open(path, station, now, targetVersion, EntryReader.ThisProgram);

    /// <summary>Opens a file checking its entries with <paramref name="reader"/>.</summary>
    internal static PosDatabase Open(string path, int station, Func<DateTimeOffset>? now, int targetVersion, EntryReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentOutOfRangeException.ThrowIfLessThan(station, 1);

        // A parked copy with no file is what to open next: put it back over the
        // live path, aside from any orphans left there.
        if (!File.Exists(path) && File.Exists(path + ".ready"))
        {
            SetAsideOrphans(path);
            File.Move(path + ".ready", path);
        }

        var conn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,                   // a long-lived register, not a server
            DefaultTimeout = (BusyTimeoutMs + 999) / 1000,
        }.ToString());
        try
        {
            conn.Open();
            Configure(conn);
            // This runs after WAL mode is set but before any migration, so a damaged file is
            // refused unchanged.
            CheckIntegrity(conn, path);      // before migrating, so nothing is written to a damaged file
            var db = new PosDatabase(conn, path, station, now ?? (() => DateTimeOffset.Now), reader);
            db.Migrate(targetVersion);
            db.ClaimStation();
            db.MarkRefusedForRetry();
            return db;
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode is 11 or 26)
        {
            conn.Dispose();
            throw new DatabaseIntegrityException($"{path} is damaged or is not a database: {ex.Message}", ex);
        }
        catch
        {
            conn.Dispose();
            throw;
        }
    }

    private static void Configure(SqliteConnection conn)
    {
        Exec(conn, null, $"PRAGMA busy_timeout = {BusyTimeoutMs};");
        var mode = Scalar(conn, null, "PRAGMA journal_mode = WAL;") as string;
        if (!string.Equals(mode, "wal", StringComparison.OrdinalIgnoreCase))
            throw new DatabaseIntegrityException($"The database would not go into WAL mode (it reports '{mode}').", null);
        // FULL syncs the log before a commit returns, so a power cut keeps every
        // entry a worker was shown.
        Exec(conn, null, "PRAGMA synchronous = FULL;");
        // Foreign keys and recursive triggers are per-connection settings, so `Reopen` must call
        // this too.
        Exec(conn, null, "PRAGMA foreign_keys = ON;");
        Exec(conn, null, "PRAGMA recursive_triggers = ON;");
    }

    private static void CheckIntegrity(SqliteConnection conn, string path)
    {
        var problems = new List<string>();
        using (var command = conn.CreateCommand())
        {
            command.CommandText = "PRAGMA integrity_check;";
            using var reader = command.ExecuteReader();
            while (reader.Read()) problems.Add(reader.GetString(0));
        }
        // The integrity check returns the single row "ok" when the file is sound. Anything else
        // lists problems, and at most ten are shown.
        if (problems is not ["ok"])
            throw new DatabaseIntegrityException($"{path} failed its integrity check; it has not been changed. Restore from a backup or the other register. {string.Join("; ", problems.Take(10))}", null);

        using var fk = conn.CreateCommand();
        fk.CommandText = "PRAGMA foreign_key_check;";
        using var fkReader = fk.ExecuteReader();
        // One row from the foreign key check is enough to refuse the file. Its first column is the
        // table holding the broken reference.
        if (fkReader.Read())
            throw new DatabaseIntegrityException($"{path} has broken references (table {fkReader.GetString(0)}).", null);
    }

    /// <summary>The numbered SQL files bundled with the program, in order.</summary>
    private static List<(int Version, string Name, string Sql)> LoadMigrations()
    {
        var assembly = typeof(PosDatabase).Assembly;
        var found = new List<(int Version, string Name, string Sql)>();
        foreach (var resource in assembly.GetManifestResourceNames().Where(n => n.EndsWith(".sql", StringComparison.Ordinal)))
        {
            // A resource name looks like `<namespace>.Migrations.0003_name.sql`. The version is
            // the first four characters after `.Migrations.`, so `0003_...` is version 3. A name
            // whose first four characters are not a number throws here.
            var name = resource[(resource.IndexOf(".Migrations.", StringComparison.Ordinal) + ".Migrations.".Length)..];
            var version = int.Parse(name[..4], CultureInfo.InvariantCulture);
            using var stream = assembly.GetManifestResourceStream(resource)!;
            using var text = new StreamReader(stream, Encoding.UTF8);
            found.Add((version, name, text.ReadToEnd()));
        }
        found.Sort((a, b) => a.Version.CompareTo(b.Version));
        // The versions must run 1, 2, 3… with no gaps. `LatestVersion` is the count of migrations,
        // which equals the last version only under this rule.
        for (var i = 0; i < found.Count; i++)
            if (found[i].Version != i + 1) throw new InvalidOperationException($"Migrations must be numbered 1, 2, 3... without gaps; found {found[i].Name}.");
        return found;
    }

    /// <summary>The file's schema version (0 if it has never been migrated).</summary>
    public int Version
    {
        get { lock (_gate) return Convert.ToInt32(Scalar(_conn, null, "PRAGMA user_version;"), CultureInfo.InvariantCulture); }
    }

    /// <summary>
    /// Brings the file up to <paramref name="targetVersion"/> at most. Each
    /// version and the SQL that takes the file to it commit together; on a
    /// failure nothing of that version is applied.
    /// </summary>
    private void Migrate(int targetVersion)
    {
        var current = Version;
        // A file from a newer program is refused before anything is written to it. Migrating it
        // down or writing it with an older schema could damage data this build cannot see.
        if (current > LatestVersion)
            throw new DatabaseIntegrityException(
                $"{Path} is at schema version {current}, newer than this program ({LatestVersion}). Update the program; " +
                "an older one must not write to it.", null);

        var applied = false;
        foreach (var (version, name, sql) in Migrations.Value.Where(m => m.Version > current && m.Version <= targetVersion))
        {
            // Each migration and its `user_version` commit in one transaction. A failure leaves
            // the file at the previous version, which is the version reported.
            using var tx = _conn.BeginTransaction();
            try
            {
                Exec(_conn, tx, sql);
                Exec(_conn, tx, $"PRAGMA user_version = {version};");
                tx.Commit();
                applied = true;
            }
            catch (Exception ex)
            {
                // The failed transaction is disposed without a commit when `using` ends, which
                // rolls it back.
                throw new DatabaseIntegrityException($"Migration {name} failed; the database is left at version {version - 1}.", ex);
            }
        }

        // Below version 2 there is no `local_meta` to read, and no projection to rebuild or check.
        if (targetVersion < 2) return;

        // The projected tables are rebuilt after a migration, or when they were
        // written by another projection version or another reader.
        var cachedVersion = Scalar(_conn, null, "SELECT value FROM local_meta WHERE key = 'projection_version';") as string;
        // The `projected_by` key is read only from version 10 on. Below that the reader's own
        // signature stands in, so the comparison never forces a rebuild there.
        var cachedBy = targetVersion >= 10 ? Scalar(_conn, null, "SELECT value FROM local_meta WHERE key = 'projected_by';") as string : Reader.Signature;
        // Three things force a rebuild: a migration applied to a file that already had a schema, a
        // projection version other than 22, or a projection made by another reader. A new file is
        // rebuilt too, because it has no projection version yet.
        if (applied && current > 0
            || cachedVersion != 22.ToString(CultureInfo.InvariantCulture)
            || cachedBy != Reader.Signature)
            RebuildProjections();

        // An entry of a retired kind held unprojected: this program does not read it.
        if (RetiredFormsHeld() is [var retired, ..])
        {
            var (kind, schema) = retired;
            var (_, since, retiredAs) = EntryKinds.Retired[kind];
            throw new DatabaseIntegrityException(
                $"{Path} was made by a development build from before {since}, which {retiredAs} ({kind}, schema {schema}). This " +
                $"program does not read that form. Make a new file; it is filled with the sample data.", null);
        }

        // Only signed entries are kept.
        if (targetVersion >= 12 && Scalar(_conn, null, "SELECT 1 FROM entry WHERE signature IS NULL OR signature = '' LIMIT 1;") is not null)
            throw new DatabaseIntegrityException(
                $"{Path} was made by a development build from before 2026-09-25, which did not sign entries. This program keeps only " +
                "signed entries. Make a new file; it is filled with the sample data.", null);
    }

    /// <summary>Kinds and schemas of held entries that this program no longer reads.</summary>
    private List<(string Kind, int Schema)> RetiredFormsHeld()
    {
        using var command = _conn.CreateCommand();
        // Entries held while their user's trust is pending, or as twice-used
        // invoices, are not retired forms.
        command.CommandText = Scalar(_conn, null, "SELECT 1 FROM pragma_table_info('unprojected') WHERE name = 'held_key';") is null
            ? "SELECT DISTINCT e.kind, e.schema FROM unprojected u JOIN entry e ON e.id = u.entry_id ORDER BY e.kind, e.schema;"
            : "SELECT DISTINCT e.kind, e.schema FROM unprojected u JOIN entry e ON e.id = u.entry_id " +
              "WHERE u.held_key IS NOT 'trust-pending' AND COALESCE(u.held_key, '') NOT LIKE 'invoice-twice:%' " +
              "ORDER BY e.kind, e.schema;";
        var found = new List<(string, int)>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            if (EntryKinds.IsRetired(reader.GetString(0), reader.GetInt32(1)))
                found.Add((reader.GetString(0), reader.GetInt32(1)));
        return found;
    }

    private void ClaimStation()
    {
        lock (_gate)
        {
            var existing = Scalar(_conn, null, "SELECT value FROM local_meta WHERE key = 'station';") as string;
            // The first open records the station. Any later open with another number is refused,
            // because two registers writing under one number would both count `seq` from the same
            // highest value.
            if (existing is null)
                Exec(_conn, null, "INSERT INTO local_meta (key, value) VALUES ('station', $s);", ("$s", Station.ToString(CultureInfo.InvariantCulture)));
            else if (existing != Station.ToString(CultureInfo.InvariantCulture))
                throw new DatabaseIntegrityException(
                    $"{Path} belongs to register {existing}, not register {Station}. Two registers writing as one would " +
                    $"reuse each other's numbers.", null);
        }
    }

    /// <summary>
    /// Runs <paramref name="work"/> in one transaction, and tells anything
    /// watching, once, if the work appended to the log.
    /// </summary>
    /// <returns><paramref name="work"/>'s result.</returns>
    internal T Write<T>(Func<WriteContext, T> work)
    {
        // The count is raised once per call, around every retry pass, so `WritesInFlight` stays
        // true from queueing on the lock until the guard has been told.
        Interlocked.Increment(ref _writesInFlight);
        try { return WriteCounted(work); }
        finally { Interlocked.Decrement(ref _writesInFlight); }
    }

    /// <summary>
    /// Runs <paramref name="work"/> under the gate. A swap that happened inside
    /// it is announced once the gate is released.
    /// </summary>
    public T Exclusive<T>(Func<T> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        T result;
        bool deferred;
        lock (_gate)
        {
            result = work();
            // The flag is read and cleared under the gate, so one swap is announced once, by the
            // `Exclusive` call it happened in.
            deferred = _appendedDeferred;
            _appendedDeferred = false;
        }
        if (deferred)
        {
            Swapped?.Invoke();
            Appended?.Invoke();
        }
        return result;
    }

    /// <summary>
    /// When the gate is held by this thread, as inside `Exclusive`, the events are deferred and
    /// `Exclusive` raises them after it releases the gate. Raising them here would run listeners
    /// under the lock.
    /// </summary>
    private void RaiseAppendedOutsideTheLock()
    {
        if (_gate.IsHeldByCurrentThread)
        {
            _appendedDeferred = true;
            return;
        }
        Swapped?.Invoke();
        Appended?.Invoke();
    }

    /// <summary>
    /// <see cref="Write{T}"/>'s counted body. Kept apart so the count is
    /// incremented once per call, over every guard retry.
    /// </summary>
    private T WriteCounted<T>(Func<WriteContext, T> work)
    {
        var guard = Guard;
        var guarding = guard is { Guarding: true };
        List<LogEntry> appended;
        T result;
        IWriteHold? hold = null;
        HashSet<string>? held = null;
        try
        {
            // Each pass runs the work in a fresh transaction. A pass that finds it touched records
            // outside its hold rolls back, takes a hold on them and runs again. After the third
            // pass, `pass < 3` stops asking, so the loop always ends.
            for (var pass = 1;; pass++)
            {
                // A hold that is no longer fresh is taken again over the same keys.
                if (hold is { Fresh: false } && held != null) { hold.Dispose(); hold = guard!.Hold([.. held.Order(StringComparer.Ordinal)]); RefuseWhenBehind(hold); }
                IReadOnlyList<string>? holdKeys = null;
                lock (_gate)
                {
                    // Load the signer before the transaction, not inside it.
                    if (!_loadingSigner) { _loadingSigner = true; try { _ = Signer.Identity; } finally { _loadingSigner = false; } }
                    // `Station` is saved because the work may change it, as `TakeNumber` does.
                    // Every rollback restores it so a register number that was never committed is
                    // not kept in memory.
                    var station = Station;
                    try
                    {
                using var tx = _conn.BeginTransaction();
                var ctx = new WriteContext(this, tx);
                result = work(ctx);
                if (guarding && ctx.AppendedOwn && pass < 3)
                {
                    // The guard learns which records this write touched; the
                    // write is rolled back and run again under a hold on them.
                    var changed = HoldKeys.Of(ctx.Appended);
                    // A rerun is needed only when this pass touched a key the current hold does
                    // not cover. When the keys are already held, the pass commits as it is.
                    if (changed.Count > 0 && (held == null || changed.Any(k => !held.Contains(k))))
                    {
                        // On a second rerun the hold covers the union of old and new keys, sorted
                        // ordinally, so keys held before are not released.
                        IReadOnlyList<string> witnesses = held == null
                            ? changed
                            : [.. held.Union(changed, StringComparer.Ordinal).Order(StringComparer.Ordinal)];
                        tx.Rollback();
                        Station = station;
                        holdKeys = witnesses;
                    }
                }
                if (holdKeys is null)
                {
                    BeforeCommit?.Invoke();
                    // A hold that went stale while this pass ran refuses the commit.
                    if (held != null && hold is { Fresh: false })
                    {
                        tx.Rollback();
                        Station = station;
                        throw new RegisterBehindException(station, BehindWhy.TookTooLong);
                    }
                    tx.Commit();
                    // The count feeds `Stamp`, which tells watchers a local write happened even
                    // when SQLite's data version, which only counts other connections, stays the
                    // same.
                    _ownWrites++;
                    appended = ctx.Appended;
                    break;
                }
                    }
                    catch { Station = station; throw; }
                }
                hold?.Dispose();
                hold = guard!.Hold(holdKeys);
                held = new HashSet<string>(holdKeys, StringComparer.Ordinal);
                RefuseWhenBehind(hold);
            }
            // The guard is told what was appended only after the commit and while the hold is
            // still kept. A rolled-back pass never reaches here.
            if (appended.Count > 0) guard?.Confirm(appended);
        }
        finally { hold?.Dispose(); }
        // Outside the lock, so a listener may take its own locks.
        if (appended.Count > 0) Appended?.Invoke();
        return result;
    }

    /// <summary>Refuses a write whose hold says this register is behind.</summary>
    private static void RefuseWhenBehind(IWriteHold hold)
    {
        if (hold.BehindOn is { } station) throw new RegisterBehindException(station, hold.Why);
    }

    /// <summary>The guard a writer asks before it writes, if one is assigned.</summary>
    public IWriteGuard? Guard { get; set; }

    /// <summary>The shop's generation: which attempt at it this file belongs to.</summary>
    public int Generation
    {
        get { lock (_gate) return CurrentGeneration(_conn, null); }
    }

    /// <summary>What began a generation, by the number it began.</summary>
    public LogEntry? GenerationFlag(int generation)
    {
        lock (_gate) return FlagOf(_conn, null, generation);
    }

    /// <summary>
    /// Why a restore entry in <paramref name="generation"/> contradicts this file's
    /// own flag for that generation: two registers rolled the shop back while apart.
    /// <c>null</c> when it does not.
    /// </summary>
    private static string? ForkedBy(WriteContext ctx, LogEntry e, int generation)
    {
        // Only the first eight characters of each nonce are shown in the message.
        static string Short(string nonce) => nonce.Length <= 8 ? nonce : nonce[..8];

        // Only restore entries of the same generation can contradict this file's flag. A flag
        // compared with itself, by the same id, never does.
        if (e.Generation != generation || e.Kind is not ("shop.restored" or "shop.restore-followed")) return null;
        if (FlagOf(ctx.Connection, ctx.Transaction, generation) is not { } flag || flag.Id == e.Id) return null;
        try
        {
            var ours = PayloadJson.Read<SignedRestoreFlag>(flag.Payload).Flag.Nonce;
            var theirs = e.Kind == "shop.restored"
                ? PayloadJson.Read<SignedRestoreFlag>(e.Payload).Flag.Nonce
                : PayloadJson.Read<RestoreFollowedPayload>(e.Payload).Nonce;
            // Two restore flags for one generation agree only when their nonces are equal,
            // compared ordinally. Unreadable payloads count as no contradiction.
            return string.Equals(ours, theirs, StringComparison.Ordinal)
                ? null
                : FormattableString.Invariant(
                    $"Register {e.Station} is in a generation {generation} that another roll-back began (flag {Short(theirs)}, not this register's {Short(ours)}): two registers rolled the shop back while apart. Nothing of it is taken here.");
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The flag of a generation is its first `shop.restored` entry in log order (lamport, station,
    /// seq).
    /// </summary>
    private static LogEntry? FlagOf(SqliteConnection conn, SqliteTransaction? tx, int generation) =>
        ReadEntries(conn, tx, "WHERE kind = $kind AND generation = $g ORDER BY lamport, station, seq LIMIT 1",
            ("$kind", "shop.restored"), ("$g", generation)).FirstOrDefault();

    /// <summary>Whether <paramref name="peer"/> is already known to be in generation <paramref name="flag"/>.</summary>
    internal bool KnownInGeneration(int peer, Guid flag)
    {
        lock (_sameGeneration) return _sameGeneration.Contains((peer, flag));
    }

    internal void NoteInGeneration(int peer, Guid flag)
    {
        lock (_sameGeneration) _sameGeneration.Add((peer, flag));
    }

    /// <summary>The highest generation any entry in the file carries; 1 before generations existed.</summary>
    internal static int CurrentGeneration(SqliteConnection conn, SqliteTransaction? tx) =>
        Scalar(conn, tx, "SELECT 1 FROM pragma_table_info('entry') WHERE name = 'generation';") is null
            ? 1
            : Convert.ToInt32(Scalar(conn, tx, "SELECT COALESCE(MAX(generation), 1) FROM entry;"), CultureInfo.InvariantCulture);

    /// <summary>This file's own clock.</summary>
    internal Func<DateTimeOffset> Clock => _now;

    /// <summary>Whether a licence has run out: consulted before anything is appended.</summary>
    public Func<ViewerCause?>? LicenceGate { get; set; }

    /// <summary>What this register has been told about the licence holder, for judging held users and registers.</summary>
    public Func<SiteTrust>? SiteTrust { get; set; }

    /// <summary>
    /// Marks the user-approval rule as in force from this file's highest place,
    /// unless it is marked already.
    /// </summary>
    internal void StartUserApprovalRuleAtOpen()
    {
        // A file with no entries is marked from 0:0:0, which is what `HighestPlace` returns on an
        // empty log.
        if (UserApprovalRuleFrom is null)
            Write(ctx => { ctx.NoteUserApprovalRule($"{ctx.HighestPlace()} opened by a program that checks users' approvals, with an admin on its list"); return 0; });
    }

    /// <summary>
    /// Reads a rule mark's place, <c>lamport:register:seq</c>, from the start of
    /// <paramref name="mark"/>.
    /// </summary>
    public static bool TryParseRuleMark(string? mark, out EntryOrder at)
    {
        // A mark is `lamport:register:seq`, optionally followed by a space and a reason. Only the
        // part before the first space is parsed, and it needs exactly three parts with no signs.
        // For example, "120:2:45 opened by …" gives lamport 120, register 2, seq 45.
        var parts = (mark ?? string.Empty).Split(' ', 2)[0].Split(':');
        if (parts is [var lamport, var register, var seq]
            && long.TryParse(lamport, NumberStyles.None, CultureInfo.InvariantCulture, out var l)
            && int.TryParse(register, NumberStyles.None, CultureInfo.InvariantCulture, out var r)
            && long.TryParse(seq, NumberStyles.None, CultureInfo.InvariantCulture, out var s))
        {
            at = new EntryOrder(l, r, s);
            return true;
        }

        at = default;
        return false;
    }

    /// <summary>
    /// The user-approval rule's place as passed to a register being let in: the
    /// earlier of the rule's mark and this file's highest place, or <c>null</c>
    /// when the rule is not marked.
    /// </summary>
    public string? UserApprovalsForAdmission() => Read(conn =>
    {
        if (ParseRuleMark(Scalar(conn, null, "SELECT value FROM local_meta WHERE key = $k;", ("$k", UserApprovalRuleMeta)) as string) is not { } mark)
            return null;
        using var command = conn.CreateCommand();
        command.CommandText = "SELECT lamport, station, seq FROM entry ORDER BY lamport DESC, station DESC, seq DESC LIMIT 1;";
        using var reader = command.ExecuteReader();
        var highest = reader.Read() ? new EntryOrder(reader.GetInt64(0), reader.GetInt32(1), reader.GetInt64(2)) : default;
        // The place passed on is never later than anything this file holds. A mark above the
        // highest entry is lowered to that entry. With no entries, the highest place is the
        // default order.
        var at = mark.CompareTo(highest) > 0 ? highest : mark;
        return FormattableString.Invariant($"{at.Lamport}:{at.Register}:{at.Seq}");
    });

    /// <summary>
    /// Same format as `TryParseRuleMark`, with one difference: a mark that is present but
    /// unreadable gives the lowest place, 0:0:0, so the rule counts as in force from the start.
    /// Only a missing mark gives null.
    /// </summary>
    internal static EntryOrder? ParseRuleMark(string? mark)
    {
        var parts = (mark ?? string.Empty).Split(' ', 2)[0].Split(':');
        return parts is [var l, var r, var s]
            && long.TryParse(l, NumberStyles.None, CultureInfo.InvariantCulture, out var l0)
            && int.TryParse(r, NumberStyles.None, CultureInfo.InvariantCulture, out var r0)
            && long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var s0)
                ? new EntryOrder(l0, r0, s0)
                : mark is not null ? new EntryOrder(0, 0, 0) : null;
    }

    public void AdoptUserApprovalRule(string? admitterMark)
    {
        // An admitter's mark is adopted only when it parses and no mark is held yet. The insert
        // also ignores an existing key, so the first mark is kept.
        if (TryParseRuleMark(admitterMark, out var mark) && UserApprovalRuleFrom is null)
            Write(ctx => { ctx.NoteUserApprovalRule(FormattableString.Invariant($"{mark.Lamport}:{mark.Register}:{mark.Seq} from the register that let this one in")); return 0; });
    }

    /// <summary>Where the user-approval rule was marked, if it was.</summary>
    public string? UserApprovalRuleFrom => Read(conn => Scalar(conn, null,
        "SELECT value FROM local_meta WHERE key = $k;", ("$k", UserApprovalRuleMeta)) as string);

    /// <summary>Where the register-approval rule was marked, if it was.</summary>
    public string? ApprovalRuleFrom => Read(conn => Scalar(conn, null,
        "SELECT value FROM local_meta WHERE key = $k;", ("$k", ApprovalRuleMeta)) as string);

    /// <summary>Turns the clock's time into the time an appended entry records. Unset, the time is the clock's.</summary>
    public Func<DateTimeOffset, DateTimeOffset>? EntryClock { get; set; }

    string? ILicenceStore.ReadLicenceRow(string key) => LocalSetting(key);
    void ILicenceStore.WriteLicenceRow(string key, string value) => SaveLocalSetting(key, value);

    public bool Holds(Guid id)
    {
        lock (_gate)
            return Scalar(_conn, null, "SELECT 1 FROM entry WHERE id = $id;", ("$id", id.ToString("D"))) is not null;
    }

    /// <summary>The highest sequence number this file holds for this station.</summary>
    public long HighestOwnSequence()
    {
        lock (_gate)
            return Convert.ToInt64(Scalar(_conn, null, "SELECT COALESCE(MAX(seq), 0) FROM entry WHERE station = $s;", ("$s", Station)), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// When this register's newest entry above a sequence number was recorded,
    /// if this file holds one. Times are compared as instants, not as text.
    /// </summary>
    public DateTimeOffset? NewestOwnEntryAbove(long sequence)
    {
        lock (_gate)
        {
            const string sql = "SELECT recorded_at FROM entry WHERE station = $s AND seq > $q " +
                               "ORDER BY julianday(recorded_at) DESC LIMIT 1;";
            return Scalar(_conn, null, sql,
                    ("$s", Station), ("$q", sequence))
                    is string text && DateTimeOffset.TryParse(text,
                        CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)
                ? at
                : null;
        }
    }

    /// <summary>
    /// When this register recorded its newest entry before the time given.
    /// Times are compared as instants, not as text.
    /// </summary>
    public DateTimeOffset? NewestOwnEntryBefore(DateTimeOffset before)
    {
        lock (_gate)
        {
            const string sql = "SELECT recorded_at FROM entry WHERE station = $s AND julianday(recorded_at) < julianday($b) " +
                               "ORDER BY julianday(recorded_at) DESC LIMIT 1;";
            return Scalar(_conn, null, sql, ("$s", Station), ("$b", before.ToString("o", CultureInfo.InvariantCulture)))
                    is string text && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)
                ? at
                : null;
        }
    }

    /// <summary>
    /// Whether this register's newest own entry was signed by its current key
    /// (or is unsigned, or there is none).
    /// </summary>
    public bool CurrentKeyWroteNewestOwnEntry()
    {
        var identity = Identity;
        lock (_gate)
        {
            var newest = ReadEntries("WHERE station = $s ORDER BY seq DESC LIMIT 1", ("$s", Station)).FirstOrDefault();
            return newest is null || string.IsNullOrEmpty(newest.Signature) || newest.SignedBy(identity);
        }
    }

    /// <summary>
    /// The highest register number this file has seen: any entry, this
    /// station, or the register list. A register-add picks one above it.
    /// </summary>
    public int HighestRegisterNumber()
    {
        lock (_gate) return HighestRegisterNumber(_conn, null);
    }

    /// <summary>
    /// The highest of three numbers: any entry's station, the register list's highest, and this
    /// station. Each may be ahead of the others.
    /// </summary>
    internal int HighestRegisterNumber(SqliteConnection conn, SqliteTransaction? tx) => new[]
    {
        Convert.ToInt32(Scalar(conn, tx, "SELECT COALESCE(MAX(station), 0) FROM entry;"), CultureInfo.InvariantCulture),
        SqliteRegisterListRepository.Read(conn, tx).HighestNumber,
        Station,
    }.Max();

    /// <summary>
    /// State that is this register's own and is not shared, kept in the file,
    /// named, so it is backed up with the data it belongs to.
    /// </summary>
    public string? LocalSetting(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        return Read(conn => Scalar(conn, null, "SELECT value FROM local_setting WHERE key = $k;", ("$k", key))) as string;
    }

    public void SaveLocalSetting(string key, string? value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        Write(ctx => value is null
            ? ctx.Exec("DELETE FROM local_setting WHERE key = $k;", ("$k", key))
            : ctx.Exec("INSERT INTO local_setting (key, value) VALUES ($k, $v)\n" +
                       "ON CONFLICT (key) DO UPDATE SET value = excluded.value;", ("$k", key), ("$v", value)));
    }

    /// <summary>
    /// Pins the register this one lets back into its data: the public key that
    /// proved itself, and the number that key's register gave.
    /// </summary>
    public void PinAdmitter(string publicKey, int station)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(publicKey);
        ArgumentOutOfRangeException.ThrowIfLessThan(station, 1);
        SaveLocalSetting(AdmitterSetting,
            PayloadJson.Write(new TrustedRoot(publicKey, station)));
    }

    /// <summary>Forgets what was pinned.</summary>
    public void ForgetAdmitter() => SaveLocalSetting(AdmitterSetting, null);

    /// <summary>What this register will accept back into its data, if anything is pinned.</summary>
    public TrustedRoot? Admitter => ParseAdmitter(LocalSetting(AdmitterSetting));

    internal static TrustedRoot? ParseAdmitter(string? json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            // A pair without a key or a number is not an admitter.
            return JsonSerializer.Deserialize<TrustedRoot>(json, PayloadJson.Options) is { PublicKey.Length: > 0, Station: >= 1 } r
                ? r
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>What this register is called when it shows a name of its own.</summary>
    public string StationName
    {
        get
        {
            var json = Read(conn => Scalar(conn, null, "SELECT value FROM local_setting WHERE key = 'station';")) as string;
            // With no saved station settings the default name for the number is shown.
            return json is null
                ? RegisterRecord.DefaultName(Station)
                : PayloadJson.Read<StationSettings>(json).StationName;
        }
    }

    /// <summary>This file's current register list.</summary>
    public RegisterList Registers()
    {
        lock (_gate) return SqliteRegisterListRepository.Read(_conn, null);
    }

    /// <summary>
    /// Carries this register's own local state over from an existing file, to a
    /// file about to replace it: its settings, suspended invoices, peer versions
    /// and the local marks that go with the station.
    /// </summary>
    internal void CopyLocalStateFrom(PosDatabase other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // The rows are read through the other file's own gate and written in one write here.
        // `INSERT OR REPLACE` makes a second copy a no-op.
        var rows = other.Read(conn => new[] { "local_setting", "suspended_invoice", "peer_version" }.ToDictionary(t => t, t => Rows(conn, $"SELECT * FROM {t};")));
        // Only these marks of `local_meta` travel with the station. Other keys, such as the
        // station number and the projection marks, belong to the file.
        var meta = other.Read(conn => Rows(conn, "SELECT key, value FROM local_meta WHERE key IN ('check_floor', 'removed', 'register_approvals_from', 'user_approvals_from');"));
        Write(ctx =>
        {
            foreach (var (table, table_rows) in rows)
                foreach (var row in table_rows)
                {
                    // Writing the same rows a second time changes nothing.
                    ctx.Exec($"INSERT OR REPLACE INTO {table} ({string.Join(", ", row.Keys)}) VALUES ({string.Join(", ", row.Keys.Select(k => "$" + k))});",
                        row.Select(kv => ("$" + kv.Key, kv.Value)).ToArray());
                }
            foreach (var row in meta)
                ctx.Exec("INSERT OR REPLACE INTO local_meta (key, value) VALUES ($k, $v);", ("$k", row["key"]), ("$v", row["value"]));
            return 0;
        });
    }

    private static List<Dictionary<string, object?>> Rows(SqliteConnection conn, string sql)
    {
        using var command = conn.CreateCommand();
        command.CommandText = sql;
        var rows = new List<Dictionary<string, object?>>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var row = new Dictionary<string, object?>(StringComparer.Ordinal);
            for (var i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>The highest invoice floor any restore set for this station.</summary>
    internal long RollbackInvoiceFloor(SqliteConnection conn, SqliteTransaction tx)
    {
        // A station's floor is looked up under its number as a quoted JSON key, for example
        // `$.invoiceFloors."3"`.
        var station = $"\"{Station.ToString(CultureInfo.InvariantCulture)}\"";
        var floor = Scalar(conn, tx,
            "SELECT MAX(v) FROM (\n" +
            "    SELECT CAST(json_extract(payload, $flag) AS INTEGER) AS v FROM entry WHERE kind = $restored\n" +
            "    UNION ALL\n" +
            "    SELECT CAST(json_extract(payload, $followed) AS INTEGER) FROM entry WHERE kind = $follows);",
            ("$flag", "$.flag.invoiceFloors." + station),
            ("$followed", "$.invoiceFloors." + station),
            ("$restored", "shop.restored"),
            ("$follows", "shop.restore-followed"));
        // With no restore, the floor is 0.
        return floor is null ? 0 : Convert.ToInt64(floor, CultureInfo.InvariantCulture);
    }

    /// <summary>Whether any restore set aside check <paramref name="number"/>.</summary>
    internal static bool CheckSetAside(SqliteConnection conn, SqliteTransaction tx, long number) =>
        Scalar(conn, tx,
            "SELECT 1 FROM entry e, json_each(e.payload, '$.flag.checksSetAside') j WHERE e.kind = $restored AND j.value = $n\n" +
            "UNION ALL\n" +
            "SELECT 1 FROM entry e, json_each(e.payload, '$.checksSetAside') j WHERE e.kind = $follows AND j.value = $n\n" +
            "LIMIT 1;",
            ("$restored", "shop.restored"), ("$follows", "shop.restore-followed"), ("$n", number)) is not null;

    /// <summary>
    /// Where entries this register refused to apply are kept: beside this file,
    /// one file per generation.
    /// </summary>
    public string ArchivePath(int generation) => RollbackArchive.PathFor(Path, generation);

    /// <summary>
    /// Highest sequence number held without a gap per station, counting both
    /// kept and refused entries; 0 for a station whose first entry is missing.
    /// </summary>
    public IReadOnlyDictionary<int, long> HighWater()
    {
        lock (_gate) return HighWater(_conn, null);
    }

    internal static IReadOnlyDictionary<int, long> HighWater(SqliteConnection conn, SqliteTransaction? tx)
    {
        var result = new Dictionary<int, long>();
        using var command = conn.CreateCommand();
        command.Transaction = tx;
        // A station's high-water mark is the last seq before its first gap, counting kept and
        // refused entries alike. Seqs 1, 2, 3 and 5 give 3. A station whose lowest seq is not 1
        // gives 0, so everything from it is asked for again.
        command.CommandText =
            "WITH seen AS (SELECT station, seq FROM entry UNION ALL SELECT station, seq FROM entry_refused)\n" +
            "SELECT s.station,\n" +
            "       CASE WHEN s.lo <> 1 THEN 0 ELSE\n" +
            "         (SELECT MIN(e.seq) FROM seen e WHERE e.station = s.station AND NOT EXISTS\n" +
            "            (SELECT 1 FROM seen f WHERE f.station = e.station AND f.seq = e.seq + 1))\n" +
            "       END\n" +
            "FROM (SELECT station, MIN(seq) AS lo FROM seen GROUP BY station) s;";
        using var reader = command.ExecuteReader();
        while (reader.Read()) result[reader.GetInt32(0)] = reader.GetInt64(1);
        return result;
    }

    /// <summary>
    /// Once per build and reason list: marks the refused entries whose reason is
    /// one of <see cref="RetriedReasons"/> for a retry.
    /// </summary>
    private void MarkRefusedForRetry()
    {
        lock (_gate)
        {
            // The retry marking runs once per build and reason list. A file with the same mark
            // already, or without the tables it needs, is left alone.
            if (!TableExists(_conn, null, "entry_refused") || !TableExists(_conn, null, "local_meta")
                || Scalar(_conn, null, "SELECT value FROM local_meta WHERE key = $k;", ("$k", RefusedRetriedByMeta)) as string == RetryMark)
                return;
        }
        Write(ctx =>
        {
            var matches = string.Join(" OR ", RetriedReasons.Select((_, i) => $"instr(r.why, $r{i}) > 0"));
            var args = RetriedReasons.Select((reason, i) => ($"$r{i}", (object)reason)).ToArray();
            var ids = new List<string>();
            using (var command = ctx.Connection.CreateCommand())
            {
                command.Transaction = ctx.Transaction;
                // Only refused entries that are not in the log are marked. An entry that was kept
                // after all needs no retry.
                command.CommandText = "SELECT r.id FROM entry_refused r WHERE NOT EXISTS (SELECT 1 FROM entry e WHERE e.id = r.id) AND (" + matches + ");";
                foreach (var (name, value) in args) command.Parameters.AddWithValue(name, value);
                using var reader = command.ExecuteReader();
                while (reader.Read()) ids.Add(reader.GetString(0));
            }
            var at = ctx.Now.ToString("o", CultureInfo.InvariantCulture);
            // Existing marks keep their first time, so a mark's seven days are not restarted.
            foreach (var id in ids)
                ctx.Exec("INSERT OR IGNORE INTO local_meta (key, value) VALUES ($k, $v);", ("$k", RefusedRetryPrefix + id), ("$v", at));
            ctx.Exec("INSERT INTO local_meta (key, value) VALUES ($k, $v)\nON CONFLICT (key) DO UPDATE SET value = excluded.value;",
                ("$k", RefusedRetriedByMeta), ("$v", RetryMark));
            return 0;
        });
    }

    /// <summary>
    /// The marker the retry sets: <c>{build} {fingerprint}</c>, where the
    /// fingerprint is a hash of <see cref="RetriedReasons"/>, so a changed list
    /// retries again.
    /// </summary>
    private string RetryMark => Reader.ProgramVersion + " " + Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", RetriedReasons)))).Substring(0, 12);

    /// <summary>Refusal reasons a newer program may no longer give: entries refused for them are retried.</summary>
    internal static readonly string[] RetriedReasons = ["not in GT's format", "is not one this program can check", "is not a kind of proof this program knows", "its content could not be applied", "is not an active admin on this register now"];

    /// <summary>The refused entries marked for a retry.</summary>
    public IReadOnlySet<Guid> RefusedToRetry()
    {
        return Read<IReadOnlySet<Guid>>(conn =>
        {
            using var command = conn.CreateCommand();
            // The id is whatever follows the prefix in the key. A key that does not end in a valid
            // GUID makes `Guid.Parse` throw.
            command.CommandText = "SELECT substr(key, length($p) + 1) FROM local_meta WHERE key LIKE $p || '%';";
            command.Parameters.AddWithValue("$p", RefusedRetryPrefix);
            var ids = new HashSet<Guid>();
            using var reader = command.ExecuteReader();
            while (reader.Read()) ids.Add(Guid.Parse(reader.GetString(0)));
            return ids;
        });
    }

    /// <summary>
    /// Where another register should begin sending from: the high-water marks,
    /// lowered to just before the first refused entry marked for a retry.
    /// </summary>
    public IReadOnlyDictionary<int, long> AskFrom()
    {
        lock (_gate)
        {
            var ask = new Dictionary<int, long>(HighWater(_conn, null));
            if (!TableExists(_conn, null, "entry_refused")) return ask;
            using var command = _conn.CreateCommand();
            command.CommandText = "SELECT r.station, MIN(r.seq) FROM entry_refused r " +
                                  "JOIN local_meta m ON m.key = $p || r.id GROUP BY r.station;";
            command.Parameters.AddWithValue("$p", RefusedRetryPrefix);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var station = reader.GetInt32(0);
                var from = reader.GetInt64(1) - 1;  // the caller's From is "after"; the retry asks at seq
                // The ask is only lowered, and only for a station already in the high-water marks.
                // A refused station with no kept or refused run starting at 1 is left as it is.
                if (ask.TryGetValue(station, out var point) && from < point) ask[station] = from;
            }
            return ask;
        }
    }

    /// <summary>
    /// Stops retrying the refused entries of <paramref name="register"/>, and
    /// any whose entry is gone or whose mark has expired.
    /// </summary>
    public void EndRetries(int register)
    {
        Write(ctx =>
        {
            var asked = ctx.Now;
            var marks = new List<(string Key, string Id, string At)>();
            using (var command = ctx.Connection.CreateCommand())
            {
                command.Transaction = ctx.Transaction;
                command.CommandText = "SELECT key, value FROM local_meta WHERE key LIKE $p || '%';";
                // The prefix is matched with `LIKE`, which treats `_` and `%` in it as wildcards.
                command.Parameters.AddWithValue("$p", RefusedRetryPrefix);
                using var reader = command.ExecuteReader();
                while (reader.Read()) marks.Add((reader.GetString(0), reader.GetString(0)[RefusedRetryPrefix.Length..], reader.GetString(1)));
            }
            foreach (var (key, id, at) in marks)
            {
                // A mark with an unreadable time, or older than `RefusedRetryFor`, is stale and
                // removed.
                var stale = !DateTimeOffset.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var askedOn)
                    || asked - askedOn > RefusedRetryFor;
                // A mark is removed when its refused entry is gone, when it belongs to the named
                // register, or when it is stale.
                if (ctx.Scalar("SELECT station FROM entry_refused WHERE id = $id;", ("$id", id)) is not long station
                    || station == register || stale)
                    ctx.Exec("DELETE FROM local_meta WHERE key = $k;", ("$k", key));
            }
            return 0;
        });
    }

    /// <summary>Entries the given high-water marks have not yet reached.</summary>
    public IReadOnlyList<LogEntry> EntriesAfter(IReadOnlyDictionary<int, long> theirHighWater, int limit = 1000)
        => EntriesAfter(theirHighWater, limit, null);

    /// <summary>
    /// The generation-carrying overload. When the other register is in an
    /// older generation, it gets the flag that began the next one and nothing
    /// else; in a newer one, nothing. At the same generation it is the plain
    /// exchange.
    /// </summary>
    public IReadOnlyList<LogEntry> EntriesAfter(IReadOnlyDictionary<int, long> theirHighWater, int limit,
        int? theirGeneration)
    {
        ArgumentNullException.ThrowIfNull(theirHighWater);
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        lock (_gate)
        {
            var ours = CurrentGeneration(_conn, null);
            // A peer in a newer generation gets nothing from here. A peer in an older one gets
            // only the flag that began the next generation, or nothing when this file holds no
            // such flag, so no entry crosses a roll-back.
            if (theirGeneration is { } generation && generation != ours)
                return generation > ours
                    ? []
                    : FlagOf(_conn, null, generation + 1) is { } flag ? [flag] : [];

            var stations = new List<int>();
            using (var scan = _conn.CreateCommand())
            {
                scan.CommandText = "SELECT DISTINCT station FROM entry ORDER BY station;";
                using var scanned = scan.ExecuteReader();
                while (scanned.Read()) stations.Add(scanned.GetInt32(0));
            }

            var page = new List<LogEntry>();
            var sent = new HashSet<Guid>();
            var perStation = new Dictionary<int, int>();

            // Register saves ahead of everything else, capped at half the limit.
            var prioritised = limit / 2;
            if (prioritised > 0)
            {
                var promoted = new List<LogEntry>();
                foreach (var station in stations)
                    promoted.AddRange(ReadEntries("WHERE station = $s AND seq > $after AND kind = $kind ORDER BY lamport, seq LIMIT $limit",
                        ("$s", station), ("$after", theirHighWater.GetValueOrDefault(station)),
                        ("$kind", "register.saved"), ("$limit", prioritised)));
                // Each station contributes up to `prioritised` saves. Across stations they are
                // merged in log order (lamport, station, seq) and cut to the cap as a whole.
                foreach (var entry in promoted.OrderBy(e => e.Lamport).ThenBy(e => e.Station).ThenBy(e => e.Seq).Take(prioritised))
                {
                    page.Add(entry);
                    sent.Add(entry.Id);
                    perStation[entry.Station] = perStation.GetValueOrDefault(entry.Station) + 1;
                }
            }

            // Fair shares per station first, then fill up to the limit, so one
            // station cannot fill the page alone.
            var remainder = Math.Max(1, (limit - page.Count + stations.Count - 1) / Math.Max(1, stations.Count));
            foreach (var pass in new[] { remainder, int.MaxValue })
                foreach (var station in stations)
                {
                    if (page.Count >= limit) break;
                    var share = Math.Min(limit - page.Count, pass == int.MaxValue ? int.MaxValue : pass);
                    foreach (var entry in ReadEntries("WHERE station = $s AND seq > $after ORDER BY seq LIMIT $limit",
                                 ("$s", station), ("$after", theirHighWater.GetValueOrDefault(station)), ("$limit", share + perStation.GetValueOrDefault(station)))
                             .Where(e => !sent.Contains(e.Id)).Take(share).ToList())
                    {
                        page.Add(entry);
                        sent.Add(entry.Id);
                        perStation[entry.Station] = perStation.GetValueOrDefault(entry.Station) + 1;
                    }
                }
            return page;
        }
    }

    /// <summary>
    /// Applies entries received from another register in one write; what is
    /// refused is also kept in the generation's archive file.
    /// </summary>
    public ApplyResult Apply(IEnumerable<LogEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var list = entries.ToList();
        try
        {
            var written = Write(ctx => ApplyIn(ctx, list));
            // Refused entries are archived only after the write has committed. A write that throws
            // archives nothing.
            SetAsideRefused(written.Refused);
            return written;
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19) // SQLITE_CONSTRAINT
        {
            throw new SyncConflictException($"Applying the entries would break a rule of the log: {ex.Message}", ex);
        }
    }

    /// <summary>The flag entry's own account of where the rollback stopped.</summary>
    private static IReadOnlyDictionary<int, long> RollBackPoint(string? flagPayload)
    {
        // A flag that is missing or unreadable gives an empty point rather than failing the check
        // that reads it.
        try { return PayloadJson.Read<SignedRestoreFlag>(flagPayload!)?.Flag?.Backup?.Point ?? new Dictionary<int, long>(); }
        catch (JsonException) { return new Dictionary<int, long>(); }
    }

    /// <summary>A different key arriving under a register number that already has one.</summary>
    private static NumberCollision? NumberCollision(RegisterList before, RegisterList after, RegisterRecord arrived)
    {
        // A collision needs three things: this number already held a key, the arriving record's
        // current key differs, and none of its keys is the one held. A record that lists the held
        // key among its old keys has rotated the key, not collided.
        var held = before.Find(arrived.Station)?.Current?.PublicKey;
        if (held is null || arrived.Current is not { } current
            || string.Equals(held, current.PublicKey, StringComparison.Ordinal)
            || arrived.Keys.Any(k => string.Equals(k.PublicKey, held, StringComparison.Ordinal))) return null;
        // The pairing codes shown are the key the list holds after applying, and the other of the
        // two.
        var heldPair = after.Find(arrived.Station)?.Current?.PublicKey ?? current.PublicKey;
        var otherPair = string.Equals(heldPair, current.PublicKey, StringComparison.Ordinal)
            ? held : current.PublicKey;
        return new(arrived.Station, new RegisterIdentity(1, heldPair).PairingCode, new RegisterIdentity(1, otherPair).PairingCode);
    }

    /// <summary>Keeps refused entries in their generation's archive file, so they stay traceable.</summary>
    private void SetAsideRefused(IReadOnlyList<LogEntry> refused)
    {
        foreach (var generation in refused.GroupBy(e => e.Generation))
            new RollbackArchive(ArchivePath(generation.Key)).Add(generation, "refused on sync", _now());
    }

    /// <summary>
    /// Restore: entries are kept exactly as they came, after their hash is
    /// checked; entries already held are skipped.
    /// </summary>
    internal int Import(IEnumerable<LogEntry> entries)
    {
        return Write(ctx =>
        {
            var added = 0;
            foreach (var e in entries)
            {
                // A hash mismatch stops the whole import, and the transaction rolls back, so a
                // restore is never partly taken.
                if (!e.HashIsValid)
                    throw new SyncConflictException($"Entry {e.Id} (register {e.Station} #{e.Seq}) does not match its hash; it was damaged or altered.", null);
                // Entries already held by id are skipped, so importing the same file twice adds
                // nothing the second time.
                if (ctx.Scalar("SELECT 1 FROM entry WHERE id = $id;", ("$id", e.Id.ToString("D"))) is not null) continue;
                ctx.Insert(e);
                Projector.Project(ctx, e);
                added++;
            }
            return added;
        });
    }

    /// <summary>How many entries the other register's high-water marks have not yet reached.</summary>
    public long CountAfter(IReadOnlyDictionary<int, long> theirHighWater)
        => CountAfter(theirHighWater, null);

    /// <summary>
    /// How many a generation-carrying exchange would send: for a register in
    /// another generation, what <see cref="EntriesAfter(IReadOnlyDictionary{int, long}, int, int?)"/> would give.
    /// </summary>
    public long CountAfter(IReadOnlyDictionary<int, long> theirHighWater, int? theirGeneration)
    {
        ArgumentNullException.ThrowIfNull(theirHighWater);
        // Across generations the count is what `EntriesAfter` would send with limit 1: the flag or
        // nothing, so at most one.
        if (theirGeneration is { } generation && generation != Generation)
            return EntriesAfter(theirHighWater, 1, generation).Count;
        lock (_gate)
        {
            long total = 0;
            foreach (var (station, count) in StationCounts())
                total += theirHighWater.TryGetValue(station, out var after)
                    ? Convert.ToInt64(Scalar(_conn, null, "SELECT COUNT(*) FROM entry WHERE station = $s AND seq > $after;", ("$s", station), ("$after", after)), CultureInfo.InvariantCulture)
                    : count;
            return total;
        }
    }

    private List<(int Station, long Count)> StationCounts()
    {
        using var command = _conn.CreateCommand();
        command.CommandText = "SELECT station, COUNT(*) FROM entry GROUP BY station ORDER BY station;";
        var result = new List<(int, long)>();
        using var reader = command.ExecuteReader();
        while (reader.Read()) result.Add((reader.GetInt32(0), reader.GetInt64(1)));
        return result;
    }

    /// <summary>Notes that a register has everything this one had when the exchange began.</summary>
    public void RecordCaughtUp(int register, DateTimeOffset at)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(register, 1);
        if (register == Station) throw new ArgumentException("A register does not catch up with itself.", nameof(register));
        // The caught-up seq is this file's own high-water mark for that register, taken before the
        // write.
        var highWater = HighWater().GetValueOrDefault(register);
        Write(ctx => ctx.Exec(
            "INSERT INTO sync_peer (register, caught_up_at, caught_up_seq) VALUES ($r, $at, $seq)\n" +
            "ON CONFLICT (register) DO UPDATE SET caught_up_at = excluded.caught_up_at,\n" +
            "    caught_up_seq = excluded.caught_up_seq;",
            ("$r", register), ("$at", at.ToString("o", CultureInfo.InvariantCulture)), ("$seq", highWater)));
    }

    /// <summary>How up to date each other register is, judged by time and lag rather than by raw counts.</summary>
    public IReadOnlyList<RegisterProgress> Progress()
    {
        var caughtUp = HighWater();
        lock (_gate)
        {
            var seen = new Dictionary<int, DateTimeOffset>();
            using (var command = _conn.CreateCommand())
            {
                command.CommandText = "SELECT register, caught_up_at FROM sync_peer;";
                using var reader = command.ExecuteReader();
                while (reader.Read()) seen[reader.GetInt32(0)] = ParseTime(reader.GetString(1));
            }

            var result = new List<RegisterProgress>();
            foreach (var station in caughtUp.Keys.Union(seen.Keys).Where(s => s != Station).Order())
            {
                var after = caughtUp.GetValueOrDefault(station);
                DateTimeOffset? when = null;
                // A register at 0 has no entry to date its progress, so its time stays null.
                if (after > 0)
                {
                    var recorded = Scalar(_conn, null,
                        "SELECT recorded_at FROM entry WHERE station = $s AND seq = $q UNION ALL " +
                        "SELECT recorded_at FROM entry_refused WHERE station = $s AND seq = $q;",
                        ("$s", station), ("$q", after)) as string;
                    when = recorded is null ? null : ParseTime(recorded);
                }
                result.Add(new(station, after, when, seen.TryGetValue(station, out var s) ? s : null, null));
            }
            return result;
        }
    }

    /// <summary>Records what a station was last heard to run and read, over the sync wire.</summary>
    public void RecordPeerVersion(VersionAdvert advert, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(advert);
        // Adverts for this register, or for register 0 or below, are ignored.
        if (advert.Register == Station || advert.Register <= 0) return;
        Write(ctx => ctx.Exec(
            "INSERT INTO peer_version (register, program_version, schemas, heard_at) VALUES ($r, $v, $s, $at)\n" +
            "ON CONFLICT (register) DO UPDATE SET program_version = excluded.program_version,\n" +
            "    schemas = excluded.schemas, heard_at = excluded.heard_at;",
            ("$r", advert.Register), ("$v", advert.ProgramVersion),
            ("$s", System.Text.Json.JsonSerializer.Serialize(advert.Schemas.OrderBy(kv => kv.Key, StringComparer.Ordinal).ToDictionary(kv => kv.Key, kv => kv.Value))),
            ("$at", at.ToString("o", CultureInfo.InvariantCulture))));
    }

    /// <summary>What each register was last heard to run, ordered by station.</summary>
    public IReadOnlyList<VersionAdvert> PeerVersions()
    {
        lock (_gate)
        {
            using var command = _conn.CreateCommand();
            command.CommandText = "SELECT register, program_version, schemas FROM peer_version ORDER BY register;";
            var result = new List<VersionAdvert>();
            using var reader = command.ExecuteReader();
            while (reader.Read()) result.Add(new(reader.GetInt32(0), reader.GetString(1),
                System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, int>>(reader.GetString(2)) ?? new Dictionary<string, int>()));
            return result;
        }
    }

    /// <summary>Registers whose entries are held here unprojected, leaving out those held for trust or as twice-used invoices.</summary>
    public IReadOnlyList<int> HeldFrom()
    {
        lock (_gate)
        {
            using var command = _conn.CreateCommand();
            command.CommandText = "SELECT DISTINCT e.station FROM unprojected u JOIN entry e ON e.id = u.entry_id " +
                                  "WHERE u.held_key IS NOT 'trust-pending' AND COALESCE(u.held_key, '') NOT LIKE 'invoice-twice:%' ORDER BY e.station;";
            var result = new List<int>();
            using var reader = command.ExecuteReader();
            while (reader.Read()) result.Add(reader.GetInt32(0));
            return result;
        }
    }

    private static DateTimeOffset ParseTime(string text) =>
        DateTimeOffset.ParseExact(text, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    /// <summary>Every entry this file holds, by station and sequence.</summary>
    public IReadOnlyList<LogEntry> AllEntries()
    {
        lock (_gate) return ReadEntries("ORDER BY station, seq");
    }

    public long EntryCount
    {
        get { lock (_gate) return Convert.ToInt64(Scalar(_conn, null, "SELECT COUNT(*) FROM entry;"), CultureInfo.InvariantCulture); }
    }

    /// <summary>
    /// Entries held here that this program's projection does not use yet,
    /// leaving out those held for trust or as twice-used invoices.
    /// </summary>
    public long UnreadEntries
    {
        get { lock (_gate) return Convert.ToInt64(Scalar(_conn, null,
            "SELECT COUNT(*) FROM unprojected WHERE held_key IS NOT 'trust-pending' AND COALESCE(held_key, '') NOT LIKE 'invoice-twice:%';"), CultureInfo.InvariantCulture); }
    }

    /// <summary>
    /// Dealers saved more than once with the same code, in different copies of
    /// the master. Each carries its id and where it was saved; which to keep is
    /// the clerk's to say.
    /// </summary>
    public IReadOnlyList<DealerCollision> DealerCollisions()
    {
        // Dealers collide when their normalised codes are equal but their compared forms differ.
        // The same dealer saved twice the same way is not a collision.
        var heads = Heads("dealer:").Select(h => PayloadJson.Read<DealerPayload>(h.Payload).ToDealer()).ToList();
        var grouped = heads
            .GroupBy(d => Dealer.NormaliseCode(d.Code), StringComparer.Ordinal)
            .Where(g => g.Select(d => d.ForComparison()).Distinct().Count() > 1)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .ToList();
        var result = new List<DealerCollision>();
        foreach (var group in grouped)
        {
            var entries = group.Select(d => (Dealer: d, Entry: FirstEntryOf("dealer.saved", d.Id)))
                .OrderBy(a => a.Entry.Lamport).ThenBy(a => a.Entry.Station).ThenBy(a => a.Entry.Seq).ToList();
            result.Add(new(group.Key,
                [.. entries.Select(a => new DealerAddition(a.Entry.Station, a.Entry.RecordedAt, a.Dealer))],
                group.OrderBy(d => d.Id).First()));
        }
        return result;
    }

    /// <summary>The first entry of a kind for an entity, as the log orders them.</summary>
    private LogEntry FirstEntryOf(string kind, Guid id)
    {
        lock (_gate)
            return ReadEntries("WHERE kind = $kind AND json_extract(payload, '$.id') = $id ORDER BY lamport, station, seq LIMIT 1",
                ("$kind", kind), ("$id", id.ToString("D"))).Single();
    }

    /// <summary>Credit lines returning more than the original still holds; nothing is rewritten, the clerk settles.</summary>
    public IReadOnlyList<OverReturn> OverReturns()
    {
        lock (_gate)
        {
            using var command = _conn.CreateCommand();
            // Returns are summed per original line, with their quantities and amounts negated. A
            // line is reported when the returns exceed either its quantity or its amount.
            command.CommandText = """
                SELECT s.register, s.invoice_seq, l.line_id, l.dealer_code, l.quantity, l.amount_c,
                       SUM(-r.quantity), SUM(-r.amount_c),
                       group_concat(rs.register || '-' || CASE WHEN rs.return_of_register IS NOT NULL THEN 'R' ELSE 'S' END
                                    || rs.invoice_seq, ',')
                FROM sale_line r
                JOIN sale rs ON rs.entry_id = r.entry_id
                JOIN sale_line l ON l.line_id = r.returns_line_id
                JOIN sale s ON s.entry_id = l.entry_id
                WHERE r.returns_line_id IS NOT NULL AND l.returns_line_id IS NULL
                GROUP BY l.entry_id, l.line_no
                HAVING SUM(-r.quantity) > l.quantity OR SUM(-r.amount_c) > l.amount_c
                ORDER BY s.register, s.invoice_seq, l.line_no;
                """;
            var result = new List<OverReturn>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Each return is named register, then `R` for a credit or `S` for a sale, then its
                // invoice seq. A name that does not parse throws.
                var returns = reader.GetString(8).Split(',')
                    .Select(n => InvoiceNumber.TryParse(n, out var p) ? p : throw new global::System.IO.InvalidDataException(n))
                    .OrderBy(n => n.Register).ThenBy(n => n.Sequence).ToList();
                result.Add(new(new(reader.GetInt32(0), reader.GetInt32(1)), Guid.Parse(reader.GetString(2)),
                    reader.GetString(3), reader.GetInt32(4), reader.GetInt32(6),
                    (decimal)reader.GetInt64(5) / 100m, (decimal)reader.GetInt64(7) / 100m, returns));
            }
            return result;
        }
    }

    /// <summary>
    /// Rebuilds every projected table from the log. The log outranks every
    /// table, so this can always regenerate them from nothing.
    /// </summary>
    public void RebuildProjections()
    {
        Write(ctx =>
        {
            RebuildIn(ctx);
            return 0;
        });
    }

    /// <summary>
    /// Empties the projected tables and projects every entry again, judging held
    /// registers and users anew and leaving refused entries out.
    /// </summary>
    private void RebuildIn(WriteContext ctx)
    {
        var heldUsers = TableExists(ctx.Connection, ctx.Transaction, "unprojected")
            ? ReadIds(ctx, "SELECT u.entry_id FROM unprojected u JOIN entry e ON e.id = u.entry_id WHERE e.kind = 'user.saved';")
            : new HashSet<string>();
        var refused = TableExists(ctx.Connection, ctx.Transaction, "entry_refused")
            ? ReadIds(ctx, "SELECT r.id FROM entry_refused r JOIN entry e ON e.id = r.id;")
            : new HashSet<string>();
        var heldRegisters = TableExists(ctx.Connection, ctx.Transaction, "unprojected")
            ? ReadIds(ctx, "SELECT u.entry_id FROM unprojected u JOIN entry e ON e.id = u.entry_id WHERE e.kind = 'register.saved';")
            : new HashSet<string>();
        // Site trust is asked for only when something is held, so a rebuild with nothing held
        // never calls out.
        var site = heldUsers.Count > 0 || heldRegisters.Count > 0 ? SiteTrust?.Invoke() : null;
        var pending = new List<string>();

        // Held register changes are judged first and in log order, so the register list is settled
        // before the user entries that depend on it are checked.
        if (heldRegisters.Count > 0)
        {
            var registers = SqliteRegisterListRepository.Read(ctx.Connection, ctx.Transaction);
            var rollBack = ctx.RollBackHere;
            foreach (var entry in ReadEntries(ctx.Connection, ctx.Transaction, "WHERE kind = 'register.saved' ORDER BY lamport, station, seq")
                         .Where(e => heldRegisters.Contains(e.Id.ToString("D")) && ctx.Reader.CanRead(e.Kind, e.Schema)))
            {
                ChangeVerdict verdict;
                string why;
                var change = SqliteRegisterListRepository.RecordOf(entry);
                if (change is null)
                {
                    verdict = ChangeVerdict.Refused;
                    why = "it is not a register record";
                }
                else
                    (verdict, why) = ctx.CheckRegister(entry, change, registers, site, rollBack);

                if (verdict == ChangeVerdict.Refused)
                {
                    RefuseHeld(ctx, entry, why, _now());
                    refused.Add(entry.Id.ToString("D"));
                }
                else if (verdict == ChangeVerdict.Pending)
                    pending.Add(entry.Id.ToString("D"));
            }
        }

        // The projected tables are emptied after the held ids were read, since `unprojected` is
        // one of the tables this empties. The pending holds are then written back.
        foreach (var table in Projector.Tables.Where(t => TableExists(ctx.Connection, ctx.Transaction, t)))
            ctx.Exec("DELETE FROM " + table + ";");
        foreach (var id in pending)
            ctx.Exec("INSERT INTO unprojected (entry_id, held_key) VALUES ($id, $key);", ("$id", id), ("$key", TrustPending));
        ctx.Exec("INSERT INTO local_meta (key, value) VALUES ('projection_version', $v)\nON CONFLICT (key) DO UPDATE SET value = excluded.value;",
            ("$v", 22.ToString(CultureInfo.InvariantCulture)));
        ctx.Exec("INSERT INTO local_meta (key, value) VALUES ('projected_by', $v)\nON CONFLICT (key) DO UPDATE SET value = excluded.value;",
            ("$v", Reader.Signature));

        // Entries are projected in rowid order, 5000 at a time. The rowid orders them as they were
        // stored, and the paging keeps memory bounded on a large log.
        long after = 0;
        while (true)
        {
            var batch = new List<(long RowId, LogEntry Entry)>();
            using (var command = _conn.CreateCommand())
            {
                command.Transaction = ctx.Transaction;
                command.CommandText = "SELECT rowid, " + EntrySelect(_conn, ctx.Transaction) + " FROM entry WHERE rowid > $after ORDER BY rowid LIMIT 5000;";
                command.Parameters.AddWithValue("$after", after);
                using var reader = command.ExecuteReader();
                while (reader.Read()) batch.Add((reader.GetInt64(0), ReadEntry(reader, 1)));
            }
            if (batch.Count == 0) break;

            foreach (var (_, entry) in batch)
            {
                var id = entry.Id.ToString("D");
                // Refused entries, and register changes still pending, are skipped. They stay in
                // the log but stay out of the tables.
                if (refused.Contains(id) || pending.Contains(id)) continue;
                if (heldUsers.Contains(id) && ctx.Reader.CanRead(entry.Kind, entry.Schema))
                {
                    // Held users are judged against the register list as it stands at this point
                    // in the rebuild, re-read for each entry.
                    var (verdict, problem, disputed) = ctx.CheckUserDisputed(entry, SqliteRegisterListRepository.Read(ctx.Connection, ctx.Transaction), site);
                    if (verdict == ChangeVerdict.Refused)
                    {
                        RefuseHeld(ctx, entry, (disputed ? "disputed: " : string.Empty) + problem, _now());
                        refused.Add(id);
                        continue;
                    }
                    if (verdict == ChangeVerdict.Pending)
                    {
                        ctx.Exec("INSERT INTO unprojected (entry_id, held_key) VALUES ($id, $key);", ("$id", id), ("$key", TrustPending));
                        continue;
                    }
                }
                Projector.Project(ctx, entry);
            }
            after = batch[^1].RowId;
        }
    }

    /// <summary>Register entries held unprojected or refused.</summary>
    internal IReadOnlySet<Guid> UncountedRegisterIds()
    {
        return Read<IReadOnlySet<Guid>>(conn =>
        {
            using var command = conn.CreateCommand();
            command.CommandText = "SELECT id FROM entry WHERE kind = 'register.saved' AND " +
                                  "(id IN (SELECT id FROM entry_refused) OR id IN (SELECT entry_id FROM unprojected));";
            var ids = new HashSet<Guid>();
            using var reader = command.ExecuteReader();
            while (reader.Read()) ids.Add(Guid.Parse(reader.GetString(0)));
            return ids;
        });
    }

    /// <summary>Entries held in the log that were refused.</summary>
    internal IReadOnlySet<Guid> RefusedHeldIds()
    {
        return Read(conn =>
        {
            using var command = conn.CreateCommand();
            command.CommandText = "SELECT r.id FROM entry_refused r JOIN entry e ON e.id = r.id;";
            var ids = new HashSet<Guid>();
            using var reader = command.ExecuteReader();
            while (reader.Read()) ids.Add(Guid.Parse(reader.GetString(0)));
            return ids;
        });
    }

    private static HashSet<string> ReadIds(WriteContext ctx, string sql)
    {
        using var command = ctx.Connection.CreateCommand();
        command.Transaction = ctx.Transaction;
        command.CommandText = sql;
        var ids = new HashSet<string>(StringComparer.Ordinal);
        using var reader = command.ExecuteReader();
        while (reader.Read()) ids.Add(reader.GetString(0));
        return ids;
    }

    /// <summary>Judges the registers and users held for trust again, against what this register knows now.</summary>
    public void JudgeHeldUsers()
    {
        var site = SiteTrust?.Invoke();
        Write(ctx =>
        {
            JudgeHeldUsers(ctx, site);
            return 0;
        });
    }

    private static void RefuseHeld(WriteContext ctx, LogEntry e, string why, DateTimeOffset at)
    {
        ctx.Exec(
            "INSERT OR IGNORE INTO entry_refused (id, station, seq, kind, bytes, recorded_at, why, refused_at)\n" +
            "VALUES ($id, $s, $q, $kind, $bytes, $recorded, $why, $at);",
            ("$id", e.Id.ToString("D")), ("$s", e.Station), ("$q", e.Seq), ("$kind", e.Kind),
            ("$bytes", (long)Encoding.UTF8.GetByteCount(e.Payload)), ("$recorded", e.RecordedAtText), ("$why", why),
            ("$at", at.ToString("o", CultureInfo.InvariantCulture)));
    }

    private static void JudgeHeldRegisters(WriteContext ctx, SiteTrust? site)
    {
        foreach (var entry in ReadEntries(ctx.Connection, ctx.Transaction,
                         "WHERE kind = 'register.saved' AND id IN (SELECT entry_id FROM unprojected WHERE held_key = 'trust-pending') ORDER BY lamport, station, seq")
                     .Where(e => ctx.Reader.CanRead(e.Kind, e.Schema)))
        {
            ChangeVerdict verdict;
            string why;
            var change = SqliteRegisterListRepository.RecordOf(entry);
            if (change is null)
            {
                verdict = ChangeVerdict.Refused;
                why = "it is not a register record";
            }
            else
                (verdict, why) = ctx.CheckRegister(entry, change, SqliteRegisterListRepository.Read(ctx.Connection, ctx.Transaction), site, ctx.RollBackHere);

            if (verdict == ChangeVerdict.Pending) continue;
            ctx.Exec("DELETE FROM unprojected WHERE entry_id = $id;", ("$id", entry.Id.ToString("D")));
            if (verdict == ChangeVerdict.Refused)
                RefuseHeld(ctx, entry, why, DateTimeOffset.UtcNow);
            else
                Projector.Project(ctx, entry);
        }
    }

    private static void JudgeHeldUsers(WriteContext ctx, SiteTrust? site)
    {
        JudgeHeldRegisters(ctx, site);
        var held = ReadEntries(ctx.Connection, ctx.Transaction,
            "WHERE kind = 'user.saved' AND id IN (SELECT entry_id FROM unprojected) ORDER BY lamport, station, seq");
        foreach (var entry in held.Where(e => ctx.Reader.CanRead(e.Kind, e.Schema)))
        {
            var (verdict, problem, disputed) = ctx.CheckUserDisputed(entry, SqliteRegisterListRepository.Read(ctx.Connection, ctx.Transaction), site);
            if (verdict == ChangeVerdict.Pending) continue;
            ctx.Exec("DELETE FROM unprojected WHERE entry_id = $id;", ("$id", entry.Id.ToString("D")));
            if (verdict == ChangeVerdict.Refused)
                RefuseHeld(ctx, entry, (disputed ? "disputed: " : string.Empty) + problem, DateTimeOffset.UtcNow);
            else
                Projector.Project(ctx, entry);
        }
        // Register changes are judged before users, since a user's standing can depend on the
        // register list.
        UserDisputes.Enforce(ctx, site);
    }

    private static bool TableExists(SqliteConnection conn, SqliteTransaction? tx, string table) =>
        Scalar(conn, tx, "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = $t;", ("$t", table)) is not null;

    /// <summary>A digest of every projected table, for comparing two registers.</summary>
    public string ProjectionDigest()
    {
        lock (_gate) return DigestIn(null);
    }

    /// <summary>Whether rebuilding from the log would give the tables as they are now. Nothing is changed.</summary>
    public bool ProjectionMatchesLog()
    {
        lock (_gate)
        {
            // The digest is taken, the rebuild runs in a transaction, and the transaction is
            // rolled back. The file is unchanged whatever the rebuild finds.
            var before = DigestIn(null);
            using var tx = _conn.BeginTransaction();
            RebuildIn(new WriteContext(this, tx));
            var after = DigestIn(tx);
            tx.Rollback();
            return string.Equals(before, after, StringComparison.Ordinal);
        }
    }

    private string DigestIn(SqliteTransaction? tx)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Only tables present in this file are digested. Two registers on different schemas can
        // therefore differ in digest with equal data.
        foreach (var (table, order) in Projector.DigestOrder.Where(d => TableExists(_conn, tx, d.Item1)))
        {
            using var command = _conn.CreateCommand();
            command.Transaction = tx;
            command.CommandText = $"SELECT * FROM {table} ORDER BY {order};";
            using var reader = command.ExecuteReader();
            hash.AppendData(Encoding.UTF8.GetBytes(table + "\n"));
            while (reader.Read())
            {
                for (var i = 0; i < reader.FieldCount; i++)
                    hash.AppendData(Encoding.UTF8.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture) + "\u001F"));
                hash.AppendData("\n"u8);
            }
        }
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>The restore hold this register is under, if any.</summary>
    public RestoreHold? Hold
    {
        get { lock (_gate) return ReadHoldHere(); }
    }

    public (RestoreHold? Hold, RegisterList Registers) HoldAndRegisters()
    {
        lock (_gate) return (ReadHoldHere(), SqliteRegisterListRepository.Read(_conn, null));
    }

    private RestoreHold? ReadHoldHere() => ReadHold(_conn, null);

    private static RestoreHold? ReadHold(SqliteConnection conn, SqliteTransaction? tx) =>
        Scalar(conn, tx, "SELECT value FROM local_meta WHERE key = 'restore_hold';") is string json
            ? JsonSerializer.Deserialize<RestoreHold>(json, PayloadJson.Options)
            : null;

    internal void BeginHold(RestoreHold hold)
    {
        ArgumentNullException.ThrowIfNull(hold);
        Write(ctx =>
        {
            ctx.SetHold(hold);
            return 0;
        });
    }

    /// <summary>
    /// Names the key the hold waits for, unless one is named and
    /// <paramref name="replace"/> is false. Returns the key named, or empty
    /// when there is no hold.
    /// </summary>
    internal string NameHoldKey(string key, bool replace)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        return Write(ctx =>
        {
            var hold = ctx.Hold;
            if (hold is null) return string.Empty;
            // A named key is kept unless `replace` is set. The key actually in force is returned
            // either way.
            if (hold.PublicKey.Length > 0 && !replace) return hold.PublicKey;
            ctx.SetHold(hold with { PublicKey = key });
            return key;
        });
    }

    /// <summary>
    /// Ends the hold when the number it waits for carries its key; otherwise
    /// gives the number back.
    /// </summary>
    internal HoldSettled SettleHold() => Write(ctx =>
    {
        if (ctx.Hold is not { NewNumber: { } number } hold)
            return new HoldSettled(HoldSettlement.Unchanged, null);
        var current = SqliteRegisterListRepository.Read(ctx.Connection, ctx.Transaction).Find(number)?.Current?.PublicKey;
        // A hold with no key named ends as soon as it has a number. One with a key ends only when
        // the number's current key matches. Otherwise the number is given back and the hold stays.
        if (hold.PublicKey.Length == 0 || string.Equals(current, hold.PublicKey, StringComparison.Ordinal))
        {
            ctx.EndHold();
            return new HoldSettled(HoldSettlement.Ended, number);
        }
        ctx.SetHold(hold with { NewNumber = null });
        return new HoldSettled(HoldSettlement.GaveBack, number);
    });

    internal void EndHold()
    {
        Write(ctx =>
        {
            ctx.EndHold();
            return 0;
        });
    }

    /// <summary>Whether, and why, this register has been removed.</summary>
    public RegisterRemoval? Removal()
    {
        lock (_gate)
            return ReadRemoval(_conn, null, Station, () => Signer.Identity.PublicKey, JudgesOwnKey ? _now : null);
    }

    /// <summary>Whether a key missing from its own register's list counts as a removal.</summary>
    public bool JudgesOwnKey { get; set; }

    /// <summary>The removal recorded for this register's current key while a restore hold is on.</summary>
    public RegisterRemoval? HeldRemoval()
    {
        lock (_gate)
        {
            if (Scalar(_conn, null, "SELECT 1 FROM local_meta WHERE key = 'restore_hold';") is null) return null;
            var marker = ReadMarker(_conn, null);
            return marker is { PublicKey.Length: > 0 } && string.Equals(marker.PublicKey, Signer.Identity.PublicKey, StringComparison.Ordinal)
                ? marker.Removal
                : null;
        }
    }

    RegisterRemoval? IRemovalStore.Read() => Removal();

    void IRemovalStore.Write(RegisterRemoval removal) => MarkRemoved(removal);

    /// <summary>Records that this register, under its current key, was removed.</summary>
    public void MarkRemoved(RegisterRemoval removal)
    {
        ArgumentNullException.ThrowIfNull(removal);
        var key = Signer.Identity.PublicKey;
        // A marker already concerning this key or station is kept as it is, so the first removal
        // recorded stands.
        Write(ctx => ReadMarker(ctx.Connection, ctx.Transaction) is { } marker && marker.Concerns(key, ctx.Station)
            ? 0
            : ctx.Exec("INSERT INTO local_meta (key, value) VALUES ($k, $v)\nON CONFLICT (key) DO UPDATE SET value = excluded.value;",
                ("$k", RemovedMeta), ("$v", PayloadJson.Write(new RemovalMarker(key, ctx.Station, removal)))));
    }

    internal static RemovalMarker? ReadMarker(SqliteConnection conn, SqliteTransaction? tx)
    {
        if (Scalar(conn, tx, "SELECT value FROM local_meta WHERE key = $k;", ("$k", RemovedMeta)) is not string json) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // An older marker is the removal alone, for whatever key and station.
            return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("removal", out _)
                ? PayloadJson.Read<RemovalMarker>(json)
                : new RemovalMarker(string.Empty, 0, PayloadJson.Read<RegisterRemoval>(json));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    internal static RegisterRemoval? ReadRemoval(SqliteConnection conn, SqliteTransaction? tx, int station, Func<string> ownKey, Func<DateTimeOffset>? judgedAt = null)
    {
        // Under a restore hold no removal is reported, since the hold decides what the register
        // may do.
        if (Scalar(conn, tx, "SELECT 1 FROM local_meta WHERE key = 'restore_hold';") is not null) return null;
        // A marker made for this key, or for this station, or an older one with no key, is the
        // removal.
        if (ReadMarker(conn, tx) is { } marker && marker.Concerns(ownKey(), station)) return marker.Removal;
        if (Scalar(conn, tx, "SELECT 1 FROM pragma_table_info('register_retired') WHERE name = 'station';") is null) return null;

        string? json = null;
        var retiredBy = 0;
        using (var command = conn.CreateCommand())
        {
            command.Transaction = tx;
            command.CommandText = "SELECT retirement_json, seq_station FROM register_retired WHERE station = $s;";
            command.Parameters.AddWithValue("$s", station);
            using var reader = command.ExecuteReader();
            if (reader.Read())
            {
                json = reader.GetString(0);
                retiredBy = reader.GetInt32(1);
            }
        }
        // With no retirement row, a key missing from its own register's list counts as a removal
        // only when `judgedAt` is given, that is, when `JudgesOwnKey` is set.
        if (json is null)
            return judgedAt is not null && OwnKeyStanding.NotListedIn(conn, tx, station, ownKey())
                ? RegisterRemoval.KeyNotOnOwnList(judgedAt())
                : null;

        var retirement = PayloadJson.Read<RegisterRetirement>(json);
        return RegisterRemoval.FromRetirement(retirement,
            retiredBy == station ? null : SqliteRegisterListRepository.Read(conn, tx).Label(retiredBy), retirement.At);
    }

    /// <summary>The register entry of the register that carries <paramref name="publicKey"/>, if any.</summary>
    public LogEntry? RegisterEntryFor(string publicKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(publicKey);
        lock (_gate)
        {
            var record = SqliteRegisterListRepository.Read(_conn, null).Records
                .FirstOrDefault(r => r.Keys.Any(k => string.Equals(k.PublicKey, publicKey, StringComparison.Ordinal)));
            if (record is null) return null;
            var head = Heads(_conn, null, "register:").FirstOrDefault(h => h.Key == RegisterRecord.EntryKey(record.Station));
            return head is null ? null : ReadEntries("WHERE id = $id", ("$id", head.EntryId.ToString("D"))).FirstOrDefault();
        }
    }

    /// <summary>The lowest check number this register may use.</summary>
    public long CheckFloor
    {
        get { lock (_gate) return CheckFloorIn(_conn, null); }
    }

    internal static long CheckFloorIn(SqliteConnection conn, SqliteTransaction? tx) =>
        Scalar(conn, tx, "SELECT value FROM local_meta WHERE key = 'check_floor';") is string value
            ? long.Parse(value, CultureInfo.InvariantCulture)
            : 0;

    internal static void RaiseCheckFloor(WriteContext ctx, long floor)
    {
        if (floor > CheckFloorIn(ctx.Connection, ctx.Transaction))
            ctx.Exec("INSERT INTO local_meta (key, value) VALUES ('check_floor', $v)\nON CONFLICT (key) DO UPDATE SET value = excluded.value;",
                ("$v", floor.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Replaces this file with <paramref name="ready"/>, keeping the old one as
    /// <paramref name="keepOldAs"/>, and reopens.
    /// </summary>
    internal void SwapIn(string ready, string keepOldAs)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ready);
        ArgumentException.ThrowIfNullOrWhiteSpace(keepOldAs);
        lock (_gate)
        {
            // The check comes before anything moves, so an earlier kept file is never overwritten.
            if (File.Exists(keepOldAs))
                throw new IOException(keepOldAs + " already exists; the file it would keep is not moved over it.");
            // The ready file is first parked beside the live path. If the program stops mid-swap,
            // with no live file, the next `Open` finds the `.ready` copy and moves it into place.
            var parked = Path + ".ready";
            File.Move(ready, parked);
            // The connection is closed before the files move, so SQLite has checkpointed or
            // released its `-wal` and `-shm` files, which then move with the main file.
            _conn.Dispose();
            foreach (var side in new[] { string.Empty, "-wal", "-shm" })
                if (File.Exists(Path + side)) File.Move(Path + side, keepOldAs + side);
            File.Move(parked, Path);
            _conn = Reopen(Path);
            // The swap counts as a write so `Stamp` changes, even though the new file's data
            // version starts afresh.
            _ownWrites++;
            // The station is taken from the new file when it records a valid one. Otherwise the
            // current number is kept.
            if (Scalar(_conn, null, "SELECT value FROM local_meta WHERE key = 'station';") is string value
                && int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n >= 1)
                Station = n;
        }
        // Listeners learn of the swap after the gate is released, or from `Exclusive` when the
        // swap ran inside it.
        RaiseAppendedOutsideTheLock();
    }

    private SqliteConnection Reopen(string path)
    {
        var conn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
            DefaultTimeout = (BusyTimeoutMs + 999) / 1000,
        }.ToString());
        conn.Open();
        Configure(conn);
        CheckIntegrity(conn, path);
        return conn;
    }

    /// <summary>
    /// Copies this file to <paramref name="destination"/>, without the signing
    /// key, the pinned admitter, the removal mark or the licence rows.
    /// </summary>
    public void SnapshotTo(string destination)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destination);
        if (File.Exists(destination))
            throw new IOException(destination + " already exists; a snapshot never overwrites a file.");
        using var target = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = destination,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        }.ToString());
        target.Open();
        // The copy is taken under the gate so no write of this register lands mid-copy. The rows
        // that must not travel are removed from the copy afterwards, never from this file.
        lock (_gate) _conn.BackupDatabase(target);
        Exec(target, null, "DELETE FROM local_setting WHERE key = $k;", ("$k", "register-signing-key"));
        Exec(target, null, "DELETE FROM local_setting WHERE key = 'sync-admitter';");
        Exec(target, null, "DELETE FROM local_meta WHERE key = $k;", ("$k", RemovedMeta));
        foreach (var key in LicenceRows.NotInABackup)
            Exec(target, null, "DELETE FROM local_setting WHERE key = $k;", ("$k", key));
        Exec(target, null, "INSERT INTO local_meta (key, value) VALUES ('snapshot_taken_at', $at), ('snapshot_of', $s)\nON CONFLICT (key) DO UPDATE SET value = excluded.value;",
            ("$at", _now().ToString("o", CultureInfo.InvariantCulture)), ("$s", Station.ToString(CultureInfo.InvariantCulture)));
        // The copy is checked after the rows are removed, so a snapshot that fails the check is
        // not taken as good.
        CheckIntegrity(target, destination);
    }

    /// <summary>Copies a checked snapshot into a new file and opens it.</summary>
    public static PosDatabase RestoreSnapshot(string snapshot, string destination, int station, Func<DateTimeOffset>? now = null)
    {
        if (!File.Exists(snapshot)) throw new FileNotFoundException("No snapshot there.", snapshot);
        if (File.Exists(destination))
            throw new IOException(destination + " already exists; restore into a new file and swap it in.");
        using (var source = new SqliteConnection(new SqliteConnectionStringBuilder
               {
                   DataSource = snapshot,
                   Mode = SqliteOpenMode.ReadOnly,
                   Pooling = false,
               }.ToString()))
        using (var target = new SqliteConnection(new SqliteConnectionStringBuilder
               {
                   DataSource = destination,
                   Mode = SqliteOpenMode.ReadWriteCreate,
                   Pooling = false,
               }.ToString()))
        {
            source.Open();
            // The snapshot is checked before anything is copied, so a damaged snapshot never
            // creates the destination file.
            CheckIntegrity(source, snapshot);
            target.Open();
            source.BackupDatabase(target);
        }
        // The restored file is opened with the usual checks and migrations, and must belong to
        // `station`.
        return Open(destination, station, now);
    }

    /// <summary>This register's own writes and SQLite's data version: changes when anyone writes.</summary>
    internal (long OwnWrites, long DataVersion) Stamp()
    {
        // SQLite's data version changes only when another connection commits, so this register's
        // own writes are counted separately.
        lock (_gate)
            return (_ownWrites, Convert.ToInt64(Scalar(_conn, null, "PRAGMA data_version;"), CultureInfo.InvariantCulture));
    }

    internal T Read<T>(Func<SqliteConnection, T> read)
    {
        lock (_gate) return read(_conn);
    }

    /// <summary>The payloads of the master heads with <paramref name="key"/>, or starting with it when <paramref name="prefix"/>.</summary>
    internal List<string> HeadPayloads(string key, bool prefix)
    {
        lock (_gate)
        {
            using var command = _conn.CreateCommand();
            var payload = RecordMerging.On(_conn, null) ? "COALESCE(h.merged, e.payload)" : "e.payload";
            command.CommandText = prefix
                ? "SELECT " + payload + " FROM master_head h JOIN entry e ON e.id = h.entry_id WHERE h.key >= $k AND h.key < $end ORDER BY h.key;"
                : "SELECT " + payload + " FROM master_head h JOIN entry e ON e.id = h.entry_id WHERE h.key = $k;";
            command.Parameters.AddWithValue("$k", key);
            // The prefix range ends at the prefix with its last character raised by one. "dealer:"
            // runs up to, but not including, "dealer;", which matches every key that starts with
            // the prefix. An empty prefix throws.
            if (prefix) command.Parameters.AddWithValue("$end", key[..^1] + (char)(key[^1] + 1));
            var result = new List<string>();
            using var reader = command.ExecuteReader();
            while (reader.Read()) result.Add(reader.GetString(0));
            return result;
        }
    }

    internal List<RecordHead> Heads(string prefix)
    {
        lock (_gate) return Heads(_conn, null, prefix);
    }

    internal static List<RecordHead> Heads(SqliteConnection conn, SqliteTransaction? tx, string prefix)
    {
        using var command = conn.CreateCommand();
        command.Transaction = tx;
        var merging = RecordMerging.On(conn, tx);
        command.CommandText =
            $"SELECT h.key, {(merging ? "COALESCE(h.version, e.id)" : "e.id")}, e.station, e.recorded_at, {(merging ? "COALESCE(h.merged, e.payload)" : "e.payload")}\n" +
            "FROM master_head h JOIN entry e ON e.id = h.entry_id\n" +
            "WHERE h.key >= $k AND h.key < $end ORDER BY h.key;";
        command.Parameters.AddWithValue("$k", prefix);
        command.Parameters.AddWithValue("$end", prefix[..^1] + (char)(prefix[^1] + 1));
        var result = new List<RecordHead>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            result.Add(new RecordHead(reader.GetString(0), Guid.Parse(reader.GetString(1)), reader.GetInt32(2),
                DateTimeOffset.ParseExact(reader.GetString(3), "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                reader.GetString(4)));
        return result;
    }

    private List<LogEntry> ReadEntries(string where, params (string, object?)[] args) =>
        ReadEntries(_conn, null, where, args);

    internal static List<LogEntry> ReadEntries(SqliteConnection conn, SqliteTransaction? tx, string where, params (string, object?)[] args)
    {
        using var command = conn.CreateCommand();
        command.Transaction = tx;
        command.CommandText = $"SELECT {EntrySelect(conn, tx)} FROM entry {where};";
        foreach (var (name, value) in args) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        var result = new List<LogEntry>();
        using var reader = command.ExecuteReader();
        while (reader.Read()) result.Add(ReadEntry(reader, 0));
        return result;
    }

    internal static LogEntry ReadEntry(SqliteDataReader r, int at) =>
        new(Guid.Parse(r.GetString(at)), r.GetInt32(at + 1), r.GetInt64(at + 2), r.GetInt64(at + 3),
            DateTimeOffset.ParseExact(r.GetString(at + 4), "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            r.GetString(at + 5), r.GetInt32(at + 6), r.GetString(at + 7), r.GetString(at + 8), r.GetInt32(at + 9))
        {
            // A null signature is read as empty. Only files from before signatures can hold one.
            Signature = r.IsDBNull(at + 10) ? string.Empty : r.GetString(at + 10),
        };

    /// <summary>The entry columns, in <see cref="EntryColumns"/> order, for a file of any schema version.</summary>
    internal static string EntrySelect(SqliteConnection conn, SqliteTransaction? tx)
    {
        // Older files are read with the columns they lack filled in: generation 1 and a null
        // signature. Every read then has `EntryColumnCount` columns.
        if (Scalar(conn, tx, "SELECT 1 FROM pragma_table_info('entry') WHERE name = 'signature';") is not null)
            return EntryColumns;
        return Scalar(conn, tx, "SELECT 1 FROM pragma_table_info('entry') WHERE name = 'generation';") is not null
            ? "id, station, seq, lamport, recorded_at, kind, schema, payload, hash, generation, NULL"
            : "id, station, seq, lamport, recorded_at, kind, schema, payload, hash, 1, NULL";
    }

    internal static object? Scalar(SqliteConnection conn, SqliteTransaction? tx, string sql, params (string, object?)[] args)
    {
        using var command = conn.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        foreach (var (name, value) in args) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        var result = command.ExecuteScalar();
        return result is DBNull ? null : result;
    }

    internal static int Exec(SqliteConnection conn, SqliteTransaction? tx, string sql, params (string, object?)[] args)
    {
        using var command = conn.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        foreach (var (name, value) in args) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command.ExecuteNonQuery();
    }

    /// <summary>A pragma's value, by name; only letters and underscores are taken.</summary>
    public string Pragma(string name)
    {
        // Only ASCII letters and underscores are allowed, since the name is put straight into the
        // SQL.
        if (!name.All(c => char.IsAsciiLetter(c) || c == '_'))
            throw new ArgumentException("Not a pragma name.", nameof(name));
        lock (_gate)
            return Convert.ToString(Scalar(_conn, null, "PRAGMA " + name + ";"), CultureInfo.InvariantCulture) ?? string.Empty;
    }

    public void Dispose()
    {
        lock (_gate) _conn.Dispose();
    }

    /// <summary>One write's view of the file: its transaction, and what it appended.</summary>
    internal sealed partial class WriteContext
    {
        private readonly PosDatabase _db;
        private readonly SqliteTransaction _tx;

        public WriteContext(PosDatabase db, SqliteTransaction tx)
        {
            _db = db;
            _tx = tx;
            Appended = new List<LogEntry>();
            DayCloses = new DayCloseCache();
            InvoicesTwice = new List<RefusedEntry>();
        }

        /// <summary>Whether this write appended an entry of this register's own.</summary>
        public bool AppendedOwn { get; private set; }

        public List<LogEntry> Appended { get; }

        public DayCloseCache DayCloses { get; }

        public List<RefusedEntry> InvoicesTwice { get; }

        public LogEntry? EntryById(string id) =>
            ReadEntries(Connection, Transaction, "WHERE id = $id", ("$id", id)).FirstOrDefault();

        public EntryOrder Order(string id)
        {
            var entry = EntryById(id) ?? throw new InvalidOperationException("Entry " + id + " is not in this register's log.");
            return new EntryOrder(entry.Lamport, entry.Station, entry.Seq);
        }

        public SqliteTransaction Transaction => _tx;

        public SqliteConnection Connection => _db._conn;

        public EntryReader Reader => _db.Reader;

        public int Station => _db.Station;

        public DateTimeOffset Now => _db._now();

        public object? Scalar(string sql, params (string, object?)[] args) => PosDatabase.Scalar(_db._conn, _tx, sql, args);

        public int Exec(string sql, params (string, object?)[] args) => PosDatabase.Exec(_db._conn, _tx, sql, args);

        public List<RecordHead> Heads(string prefix) => PosDatabase.Heads(_db._conn, _tx, prefix);

        public int ForgetAdmitter() => Exec("DELETE FROM local_setting WHERE key = $k;", ("$k", AdmitterSetting));

        public RestoreHold? Hold => ReadHold(Connection, Transaction);

        public void SetHold(RestoreHold hold)
        {
            ArgumentNullException.ThrowIfNull(hold);
            Exec("INSERT INTO local_meta (key, value) VALUES ('restore_hold', $v)\nON CONFLICT (key) DO UPDATE SET value = excluded.value;",
                ("$v", JsonSerializer.Serialize(hold, PayloadJson.Options)));
        }

        public void EndHold()
        {
            // Ending a hold also forgets the pinned admitter, since the pin served only to let
            // this register back in.
            Exec("DELETE FROM local_meta WHERE key = 'restore_hold';");
            ForgetAdmitter();
        }

        /// <summary>Whether register changes need approval here.</summary>
        public bool ApprovalRuleOn =>
            Scalar("SELECT 1 FROM local_meta WHERE key = $k;", ("$k", ApprovalRuleMeta)) is not null;

        public void NoteApprovalRule(LogEntry entry)
        {
            ArgumentNullException.ThrowIfNull(entry);
            Exec("INSERT OR IGNORE INTO local_meta (key, value) VALUES ($k, $v);",
                ("$k", ApprovalRuleMeta),
                ("$v", FormattableString.Invariant($"{entry.Lamport}:{entry.Station}:{entry.Seq} {entry.Id:D}")));
        }

        public EntryOrder? UserApprovalRuleAt =>
            ParseRuleMark(Scalar("SELECT value FROM local_meta WHERE key = $k;", ("$k", UserApprovalRuleMeta)) as string);

        /// <summary>What is wrong with a user entry's place in its register's log, if anything.</summary>
        public string? UserEntryProblem(LogEntry e) =>
            Scalar("SELECT MAX(lamport) FROM entry WHERE station = $s AND seq < $q;", ("$s", e.Station), ("$q", e.Seq)) is long earlier
            && e.Lamport < earlier
                ? "it is dated before an earlier entry of its own register's"
                : null;

        /// <summary>The highest place in the log, as <c>lamport:station:seq</c>.</summary>
        public string HighestPlace()
        {
            using var command = _db._conn.CreateCommand();
            command.Transaction = _tx;
            command.CommandText = "SELECT lamport, station, seq FROM entry ORDER BY lamport DESC, station DESC, seq DESC LIMIT 1;";
            using var reader = command.ExecuteReader();
            return reader.Read()
                ? FormattableString.Invariant($"{reader.GetInt64(0)}:{reader.GetInt32(1)}:{reader.GetInt64(2)}")
                : "0:0:0";
        }

        public void NoteUserApprovalRule(LogEntry entry)
        {
            ArgumentNullException.ThrowIfNull(entry);
            NoteUserApprovalRule(FormattableString.Invariant($"{entry.Lamport}:{entry.Station}:{entry.Seq} {entry.Id:D}"));
        }

        public void NoteUserApprovalRule(string why)
        {
            Exec("INSERT OR IGNORE INTO local_meta (key, value) VALUES ($k, $v);", ("$k", UserApprovalRuleMeta), ("$v", why));
        }

        /// <summary>Where this generation's restore rolled the shop back to, if this generation began with one.</summary>
        public IReadOnlyDictionary<int, long>? RollBackHere =>
            Scalar("SELECT payload FROM entry WHERE kind = $kind AND generation = $g ORDER BY lamport, station, seq LIMIT 1;",
                ("$kind", "shop.restored"), ("$g", Generation)) is string payload
                ? RollBackPoint(payload)
                : null;

        public (ChangeVerdict Verdict, string Why) CheckRegister(LogEntry e, RegisterRecord change, RegisterList registers, SiteTrust? site, IReadOnlyDictionary<int, long>? rollBack)
        {
            ArgumentNullException.ThrowIfNull(change);
            var ruleOn = ApprovalRuleOn;
            var (verdict, why) = RegisterChangeTrust.Check(change, e, registers,
                (id, order) => SqliteUserRepository.At(_db._conn, _tx, id, order),
                id => SqliteUserRepository.Now(_db._conn, _tx, id),
                site, new CarryContext(ruleOn, rollBack));
            switch (verdict)
            {
                // A proven change approved while the rule is off turns the rule on, at this entry.
                // A carried proof does not turn it on. From then on, unproven register changes are
                // refused.
                case ChangeVerdict.Approved when change.Proof is { } proof && proof.Kind != "carried" && !ruleOn:
                    // The first approved change turns the rule on.
                    NoteApprovalRule(e);
                    break;
                // While the rule is off, an unproven change is turned from refused into approved.
                // The reason is still returned.
                case ChangeVerdict.Refused when change.Proof is null && !ruleOn:
                    // Before the rule is on, an unproven change is taken.
                    return (ChangeVerdict.Approved, why);
            }
            return (verdict, why);
        }

        public (ChangeVerdict Verdict, string Why) CheckUser(LogEntry e, RegisterList registers, SiteTrust? site)
        {
            var (verdict, why, _) = CheckUserDisputed(e, registers, site);
            return (verdict, why);
        }

        public (ChangeVerdict Verdict, string Why, bool Disputed) CheckUserDisputed(LogEntry e, RegisterList registers, SiteTrust? site)
        {
            var at = new EntryOrder(e.Lamport, e.Station, e.Seq);
            // The check knows whether the current generation began with a restore, because user
            // entries after a roll-back are judged differently.
            var restored = Scalar("SELECT 1 FROM entry WHERE kind = $kind AND generation = $g LIMIT 1;",
                ("$kind", "shop.restored"), ("$g", Generation)) is not null;
            var context = new UserTrustContext(
                id => SqliteUserRepository.At(_db._conn, _tx, id, at, true),
                id => SqliteUserRepository.Now(_db._conn, _tx, id),
                () => SqliteUserRepository.AllBefore(_db._conn, _tx, at),
                () => SqliteUserRepository.AllNow(_db._conn, _tx),
                registers,
                site,
                UserApprovalRuleAt,
                restored,
                id => IsHeld(id),
                id => SqliteUserRepository.EntryStanding(_db._conn, _tx, id),
                (userId, after) => SqliteUserRepository.SameWriterBetween(_db._conn, _tx, userId, e.Station, after, at),
                signature => SqliteUserRepository.SignatureUsedBy(_db._conn, _tx, signature, e.Id),
                (source, record) => SqliteUserRepository.SourceHeld(_db._conn, _tx, source, record, e.Id))
            {
                MadeOn = (userId, on) => SqliteUserRepository.MadeOn(_db._conn, _tx, userId, on),
                KeysOf = userId =>
                {
                    var saves = SqliteUserRepository.Saves(_db._conn, _tx)
                        .Where(s => s.Record.Id == userId && s.Order.CompareTo(at) < 0).ToList();
                    var under = new HashSet<string>(saves.SelectMany(s => s.MadeOn ?? Array.Empty<string>()), StringComparer.Ordinal);
                    // A save with no `MadeOn` list is an older kind. It stands on every earlier
                    // save of the same user, so those are counted as superseded.
                    foreach (var legacy in saves.Where(s => s.MadeOn is null))
                        under.UnionWith(saves.Where(o => o.Order.CompareTo(legacy.Order) < 0).Select(o => o.EntryId));
                    // A user's keys are the approvals of the saves before this entry that no later
                    // save was made on.
                    return [.. saves.Where(s => !under.Contains(s.EntryId)).Select(s => s.Record.Approval).OfType<string>()];
                },
            };
            var (verdict, why, _, disputed) = UserChangeTrust.CheckEntry(e, context);
            return (verdict, why, disputed);
        }

        public LogEntry Append(string kind, string payload) => Append(kind, payload, null);

        public LogEntry Append(string kind, string payload, int? schemaOverride) => Append(kind, payload, schemaOverride, null);

        /// <summary>
        /// Appends a record's save, carrying what changed since <paramref name="before"/>
        /// where the kind and the file merge records.
        /// </summary>
        public LogEntry AppendRecord(string kind, string payload, string? before, IReadOnlyList<string>? changed = null)
        {
            // An edit is carried only when the kind merges records, this reader's schema for it
            // has reached the merging version, and the file has merging turned on. Otherwise the
            // whole payload is appended.
            if (!RecordMerging.Since.TryGetValue(kind, out var since)
                || _db.Reader.Schemas.GetValueOrDefault(kind) < since
                || !RecordMerging.On(Connection, Transaction))
                return Append(kind, payload);
            var key = EntryReader.HeldKey(kind, payload) ?? throw new ArgumentException($"A {kind} entry names no record.", nameof(payload));
            var edit = RecordMerging.EditFor(this, key, payload, before);
            return Append(kind, (changed is null ? edit : new RecordEdit(edit.Base, changed, null)).Into(payload));
        }

        public LogEntry Append(string kind, string payload, int? schemaOverride, int? generation)
        {
            if (!_db.Reader.Schemas.TryGetValue(kind, out var latest))
                throw new ArgumentException($"Unknown entry kind '{kind}'.", nameof(kind));
            // A requested schema is used only when it lies between 1 and the latest this reader
            // knows. Anything else gives the latest.
            var schema = schemaOverride is { } wanted && wanted >= 1 && wanted <= latest ? wanted : latest;

            // The refusals come in this order: a restore hold, then a removal of this register,
            // then an expired licence, then a record held unprojected. Each is checked before a
            // sequence number is taken, so a refused append uses no number.
            if (Scalar("SELECT 1 FROM local_meta WHERE key = 'restore_hold';") is not null)
                throw new RestoreHoldException();
            if (ReadRemoval(Connection, Transaction, _db.Station, () => _db.Signer.Identity.PublicKey, _db.JudgesOwnKey ? _db._now : null) is { } removal)
                throw new RegisterRetiredException(removal);
            if (_db.LicenceGate?.Invoke() is { } cause)
                throw new RegisterRetiredException(cause);

            var heldKey = EntryReader.HeldKey(kind, payload);
            // Records held for trust under a user key do not block an append. Any other held
            // record refuses one that names it, so it is not written over while held.
            if (heldKey is not null && !heldKey.StartsWith(Projector.UserKey(string.Empty), StringComparison.Ordinal)
                && Scalar("SELECT 1 FROM unprojected WHERE held_key = $k LIMIT 1;", ("$k", heldKey)) is not null)
                throw new HeldRecordException(heldKey, EntryReader.Describe(heldKey));

            // `seq` is the highest this station holds plus one, so the first entry is 1. It runs
            // inside the write's transaction, so two writes cannot take the same number.
            var seq = Convert.ToInt64(Scalar("SELECT COALESCE(MAX(seq), 0) + 1 FROM entry WHERE station = $s;", ("$s", _db.Station)), CultureInfo.InvariantCulture);
            // The largest lamport in the file is capped at a fixed ceiling before the increment.
            // The clock then never overflows a long, however high a received entry sets it.
            var lamport = Math.Min(Convert.ToInt64(Scalar("SELECT COALESCE(MAX(lamport), 0) FROM entry;"), CultureInfo.InvariantCulture), 9223372035781033982L) + 1;
            var now = _db._now();
            var recordedAt = _db.EntryClock?.Invoke(now) ?? now;
            // The id is a version 7 GUID built from the recorded time, so ids sort roughly by when
            // they were made. The generation is the file's current one unless the caller names
            // another.
            var entry = LogEntry.Create(Guid.CreateVersion7(recordedAt), _db.Station, seq, lamport, recordedAt, kind, schema, payload,
                generation ?? Generation).SignedBy(_db.Signer);
            Insert(entry);
            Projector.Project(this, entry);
            // Marking the append as own is what makes `WriteCounted` ask the guard for a hold.
            // `Import` and `Insert` do not set it, so received entries never trigger the hold.
            AppendedOwn = true;
            Appended.Add(entry);
            return entry;
        }

        /// <summary>Stores an entry as it is. Nothing unsigned is kept.</summary>
        public void Insert(LogEntry e)
        {
            // An entry with no signature is refused here, for appended, applied and imported
            // entries alike. This keeps the version 12 rule true after open as well.
            if (string.IsNullOrEmpty(e.Signature))
                throw new SyncConflictException($"Entry {e.Id} (register {e.Station} #{e.Seq}) carries no signature: nothing unsigned is kept.", null);
            Exec("INSERT INTO entry (id, station, seq, lamport, recorded_at, kind, schema, payload, hash, generation, signature)\n" +
                 "VALUES ($id, $station, $seq, $lamport, $at, $kind, $schema, $payload, $hash, $generation, $signature);",
                ("$id", e.Id.ToString("D")), ("$station", e.Station), ("$seq", e.Seq), ("$lamport", e.Lamport),
                ("$at", e.RecordedAtText), ("$kind", e.Kind), ("$schema", e.Schema), ("$payload", e.Payload),
                ("$hash", e.Hash), ("$generation", e.Generation), ("$signature", e.Signature));
        }

        public int Generation => CurrentGeneration(Connection, Transaction);

        /// <summary>Gives this register a new number and name; a number that already has entries is never taken.</summary>
        public void TakeNumber(int number, string name)
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(number, 1);
            ArgumentException.ThrowIfNullOrWhiteSpace(name);
            // A number that already has entries is never reused, since its `seq` would continue
            // another register's sequence.
            if (Scalar("SELECT 1 FROM entry WHERE station = $n LIMIT 1;", ("$n", number)) is not null)
                throw new InvalidOperationException(FormattableString.Invariant(
                    $"Register {number} already has entries in this register's data: a number is never used twice."));
            var json = Scalar("SELECT value FROM local_setting WHERE key = 'station';") as string;
            // The existing station settings are kept, with only the number and name changed. When
            // there are none, new ones are made from the given pair.
            var settings = json is not null ? PayloadJson.Read<StationSettings>(json) : new StationSettings(number, name);
            Exec("UPDATE local_meta SET value = $n WHERE key = 'station';", ("$n", number.ToString(CultureInfo.InvariantCulture)));
            Exec("INSERT INTO local_setting (key, value) VALUES ('station', $v)\nON CONFLICT (key) DO UPDATE SET value = excluded.value;",
                ("$v", PayloadJson.Write(settings with { RegisterNumber = number, StationName = name })));
            _db.Station = number;
        }

        public int HighestRegisterNumber() => _db.HighestRegisterNumber(Connection, Transaction);
    }

    /// <summary>What settling a restore hold did, and the number it concerned.</summary>
    internal readonly record struct HoldSettled(HoldSettlement What, int? Number);

    /// <summary>A removal, with the key and station it was recorded for.</summary>
    internal sealed record RemovalMarker(string PublicKey, int Station, RegisterRemoval Removal)
    {
        /// <summary>Whether the removal applies to <paramref name="key"/> or <paramref name="station"/>.</summary>
        public bool Concerns(string key, int station) =>
            PublicKey.Length == 0 || string.Equals(PublicKey, key, StringComparison.Ordinal) || Station == station;
    }

    internal enum HoldSettlement
    {
        Unchanged = 0,
        Ended = 1,
        GaveBack = 2,
    }
}
