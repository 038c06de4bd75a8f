/*
 * Creates a register's SQLite database in one of three ways: starting a new shop, joining an
 * existing one, or restoring a backup. Each way also records the activation in the new database.
 * All three run through Build, which first renames aside any data left by a start over. Build then
 * refuses to write over an existing database, fills a staging file, and moves it into place only
 * when the maker returns. A start-over marker beside the database is written by MarkStartOver,
 * read by FirstRun and StartOverWayOf, and removed once the old data is moved aside. Activation,
 * register key and licence rows live in the local_setting table, and CarryIdentity copies them
 * between databases.
 */
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
using JalmeTia.Core.Store;
using JalmeTia.Core.Sync;
using JalmeTia.Core.Tax;
using JalmeTia.Data.InMemory;
using JalmeTia.Data.Security;
using JalmeTia.Devices.Settings;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// Details gathered for a new shop. Each read of Store builds fresh store settings, with the name
/// trimmed and a fixed receipt message.
/// </summary>
public sealed record NewShop(
    string StoreName,
    string? Address,
    TaxSettings Tax,
    string StationName,
    string AdminName,
    string AdminPin)
{
    public string? AdminApproval { get; init; }

    public StoreSettings Store => new(StoreName.Trim(), "Thank you for shopping!", Tax)
    {
        Address = Address
    };

    /// <summary>
    /// The printed form gives only the store name, so the admin PIN and approval stay out of the
    /// text.
    /// </summary>
    public override string ToString() => "NewShop " + StoreName;
}

/// <summary>
/// A register key in wrapped form plus its public key. MakeNewShop checks the keyring opened on
/// this machine against PublicKey.
/// </summary>
public sealed record ActivationKey(string Wrapped, string PublicKey)
{
    /// <summary>
    /// Only the public key appears in the printed form, never the wrapped key.
    /// </summary>
    public override string ToString() => "ActivationKey " + PublicKey;
}

public static class ShopSetup
{
    /// <summary>
    /// Key of the local_setting row that holds the activation JSON, and also the name passed to
    /// Admit for the first register.
    /// </summary>
    public const string ActivationKey = "activation";

    /// <summary>
    /// Appended to the database path to name the file being built before it is moved into place.
    /// </summary>
    public const string StagingSuffix = ".setup";

    /// <summary>
    /// Appended to the database path to name the start-over marker that FirstRun and
    /// MoveAsideIfStartedOver look for.
    /// </summary>
    public const string StartOverSuffix = ".start-over";

    /// <summary>
    /// Marker line, after the timestamp line, that asks the next launch to join the shop.
    /// </summary>
    public const string StartOverJoinLine = "join";

    /// <summary>
    /// Builds a new shop's database at path. When dataKey is given, the company data key exported
    /// while making it reaches the callback only after the database is in place. Those bytes are
    /// zeroed whatever the outcome, and if Build throws the callback is never called.
    /// </summary>
    public static RegisterRecord StartNewShop(
        string path,
        NewShop shop,
        Activation activation,
        IKeyWrapper wrapper,
        DeviceConfiguration devices,
        Func<DateTimeOffset> now,
        ActivationKey? key = null,
        Action<byte[]>? dataKey = null,
        byte[]? firstKey = null)
    {
        ArgumentNullException.ThrowIfNull(shop);
        ArgumentNullException.ThrowIfNull(activation);
        ArgumentNullException.ThrowIfNull(wrapper);
        byte[]? made = null;
        try
        {
            // The maker only captures the exported key into made. Calling dataKey out here means
            // the caller never receives a key for a database that failed to land.
            var record = Build(path, staging => MakeNewShop(
                staging, shop, activation, wrapper, devices, now, key,
                dataKey is null ? null : k => made = k, firstKey: firstKey));
            if (made is not null)
            {
                dataKey!(made);
            }
            return record;
        }
        finally
        {
            if (made is not null)
            {
                CryptographicOperations.ZeroMemory(made);
            }
        }
    }

    /// <summary>
    /// Fills a fresh database at staging for register number, which must be at least 1. It stores
    /// the wrapped key and the activation and sets up the company data key. It then opens the
    /// register keyring, admits the register, and saves the store, station and admin user.
    /// </summary>
    internal static RegisterRecord MakeNewShop(
        string staging,
        NewShop shop,
        Activation activation,
        IKeyWrapper wrapper,
        DeviceConfiguration devices,
        Func<DateTimeOffset> now,
        ActivationKey? key,
        Action<byte[]>? madeKey,
        int number = 1,
        byte[]? firstKey = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(number, 1);
        using var stores = SqliteStores.Open(
            staging, number, lastIssuedFloor: 0, SampleData.Store, devices, now);
        // The wrapped key goes in before the keyring below is opened; that keyring's identity is
        // then checked against key.PublicKey.
        Keep(stores.RegisterKey, key);
        Record(stores.Database, activation);

        var company = new CompanyKeyring(wrapper, stores.CompanyDataKey);
        // With firstKey an existing company data key is imported; otherwise a new one is created
        // for this activation.
        if (firstKey is not null)
        {
            company.ImportCompanyDataKey(firstKey);
        }
        else
        {
            company.CreateAtActivation();
        }
        if (madeKey is not null)
        {
            // The exported key goes to StartNewShop's capture, which passes it on and zeroes it.
            madeKey(company.ExportCompanyDataKeyForBackup());
        }

        using var keyring = new RegisterKeyring(
            wrapper,
            stores.RegisterKey,
            () => stores.Database.Station);
        // Set before the register and the admin user are saved below.
        stores.Database.Signer = keyring;
        // A differing public key fails setup here, and Build then discards the staging file.
        if (key is not null && keyring.Identity.PublicKey != key.PublicKey)
        {
            throw new InvalidOperationException(
                "The register key activation was done with cannot be opened on " +
                "this computer.");
        }
        // The new register is admitted with its keyring's public key under the activation name,
        // stamped with the current time.
        var register = new RegisterRecord(number, [], shop.StationName.Trim(), null)
            .Admit(keyring.Identity.PublicKey, ShopSetup.ActivationKey, now());
        stores.Registers.Save(register);

        stores.Settings.Store = shop.Store;
        stores.Settings.Station = new StationSettings(number, shop.StationName.Trim());
        // The admin gets a random id such as u- followed by 32 hex digits, since the N format
        // drops the dashes.
        stores.Users.Save(
            new RegisterUser(
                $"u-{Guid.NewGuid():N}",
                shop.AdminName.Trim(),
                UserRole.Admin,
                shop.AdminPin,
                true,
                shop.AdminApproval),
            FixedUserSigner.NoAdmin);
        // A setup sheet is recorded only when an existing key was imported and the keyring reports
        // a key id.
        if (firstKey is not null && company.KeyId is { } storeKey)
        {
            BackupService.SheetKeptAtSetup(stores.Database, storeKey, now());
        }
        return register;
    }

    /// <summary>
    /// Builds a database as register 1 holding the key and the activation, then starts a restore
    /// hold. The station name is set only when a non-blank name is given.
    /// </summary>
    public static void JoinTheShop(
        string path,
        Activation activation,
        DeviceConfiguration devices,
        Func<DateTimeOffset> now,
        ActivationKey? key = null,
        string? name = null)
    {
        ArgumentNullException.ThrowIfNull(activation);
        Build(path, staging =>
        {
            using var stores = SqliteStores.Open(
                staging, 1, lastIssuedFloor: 0, SampleData.Store, devices, now);
            Keep(stores.RegisterKey, key);
            Record(stores.Database, activation);
            if (!string.IsNullOrWhiteSpace(name))
            {
                stores.Settings.Station = new StationSettings(1, name.Trim());
            }
            // The hold carries no backup, and its PublicKey is empty when no key is given.
            stores.Database.BeginHold(new RestoreHold(now(), Backup: null!)
            {
                PublicKey = key?.PublicKey ?? string.Empty
            });
            return true;
        });
    }

    /// <summary>
    /// Rebuilds the database from a chosen backup and writes the activation, register key and
    /// company key into it. It then keeps a copy of the backup file in a backups folder beside the
    /// database.
    /// </summary>
    public static void RestoreToReplace(
        string path,
        BackupInfo backup,
        IBackupCatalog backups,
        Activation activation,
        Func<DateTimeOffset> now,
        ActivationKey? key = null,
        byte[]? dataKey = null,
        IKeyWrapper? wrapper = null)
    {
        ArgumentNullException.ThrowIfNull(backup);
        ArgumentNullException.ThrowIfNull(backups);
        ArgumentNullException.ThrowIfNull(activation);
        Build(path, staging =>
        {
            var chosen = backups.Fetch(backup.Id)
                ?? throw new InvalidOperationException(
                    Capital(backup.Name) + " cannot be found where the backups are kept.");
            // The backup id is the file's hash, so a mismatch means the file changed after it was
            // taken.
            if (!string.Equals(BackupFile.Hash(chosen), backup.Id, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    Capital(backup.Name) + " is not the file it was: it has changed since it was taken.");
            }
            DatabaseRestore.BuildReplacement(chosen, staging, backup, now(), now);

            using (var config = PosDatabase.Open(staging, backup.Register, now))
            {
                Keep(new SqliteRegisterKeyStore(config), key);
                Record(config, activation);
                // A hold left by the restore is begun again with the new key's public key, its
                // other fields kept.
                if (key is not null && config.Hold is { } hold)
                {
                    config.BeginHold(hold with { PublicKey = key.PublicKey });
                }
                // A data key is imported with the given wrapper, or with this machine's wrapper
                // when none is given. Without a data key the store is marked as restored from
                // elsewhere.
                if (dataKey is not null)
                {
                    new CompanyKeyring(
                        wrapper ?? KeyWrappers.ForThisMachine(),
                        new SqliteCompanyDataKeyStore(config))
                        .ImportCompanyDataKey(dataKey);
                }
                else
                {
                    CompanyKeyring.MarkRestoredFromElsewhere(
                        new SqliteCompanyDataKeyStore(config));
                }
            }

            // For a database at data/pos.db, the copy lands in data/backups under the backup's
            // file name. A copy already there is left as it is.
            var backupsDir = Path.Combine(
                Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".", "backups");
            Directory.CreateDirectory(backupsDir);
            var kept = Path.Combine(backupsDir, Path.GetFileName(chosen));
            if (!File.Exists(kept))
            {
                File.Copy(chosen, kept);
            }
            return true;
        });
    }

    /// <summary>
    /// Reads the activation JSON from local_setting; returns null when the row is missing or its
    /// value is not text.
    /// </summary>
    public static Activation? ActivationOf(PosDatabase db)
    {
        ArgumentNullException.ThrowIfNull(db);
        var json = db.Read(conn => PosDatabase.Scalar(
            conn,
            null,
            "SELECT value FROM local_setting WHERE key = $k;",
            ("$k", ActivationKey))) as string;
        return json is null ? null : PayloadJson.Read<Activation>(json);
    }

    /// <summary>
    /// Copies the register signing key, the activation and every row whose key starts with licence
    /// into the target database. The target's licence rows are deleted first, so only the source's
    /// remain, while the other two keys are upserted.
    /// </summary>
    internal static void CarryIdentity(PosDatabase from, PosDatabase to)
    {
        ArgumentNullException.ThrowIfNull(from);
        ArgumentNullException.ThrowIfNull(to);
        var rows = from.Read(conn =>
        {
            using var command = conn.CreateCommand();
            command.CommandText =
                "SELECT key, value FROM local_setting WHERE key = $rk OR key = " +
                "$act OR key LIKE 'licence%';";
            command.Parameters.AddWithValue(
                "$rk", "register-signing-key");
            command.Parameters.AddWithValue("$act", ActivationKey);
            using var reader = command.ExecuteReader();
            var pairs = new List<(string Key, string Value)>();
            while (reader.Read())
            {
                pairs.Add((reader.GetString(0), reader.GetString(1)));
            }
            return pairs;
        });
        to.Write(ctx =>
        {
            ctx.Exec("DELETE FROM local_setting WHERE key LIKE 'licence%';");
            foreach (var (key, value) in rows)
            {
                ctx.Exec(
                    "INSERT INTO local_setting (key, value) VALUES ($k, $v)\n" +
                    "ON CONFLICT (key) DO UPDATE SET value = excluded.value;",
                    ("$k", key),
                    ("$v", value));
            }
            return 0;
        });
    }

    /// <summary>
    /// Without a key the store is left as it was opened.
    /// </summary>
    private static void Keep(IRegisterKeyStore store, ActivationKey? key)
    {
        if (key is not null)
        {
            store.Save(key.Wrapped);
        }
    }

    // Writes the activation on its own, without the licence grant it may carry.
    public static void RecordActivation(PosDatabase db, Activation activation)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(activation);
        // Clearing Grant means Record keeps no licence from this activation.
        Record(db, activation with { Grant = null });
    }

    /// <summary>
    /// The upsert replaces an earlier activation, so recording again is allowed.
    /// </summary>
    private static void Record(PosDatabase db, Activation activation)
    {
        db.Write(ctx => ctx.Exec(
            "INSERT INTO local_setting (key, value) VALUES ($k, $v)\n" +
            "ON CONFLICT (key) DO UPDATE SET value = excluded.value;",
            ("$k", ActivationKey),
            ("$v", PayloadJson.Write(activation))));
        // A grant that comes with the activation is kept as the licence.
        if (activation.Grant is { } grant)
        {
            LicenceDesk.KeepGrant(db, grant);
        }
    }

    // Leaves a marker beside the database: when it was written and, on a
    // second line, whether the next launch joins the shop.
    public static void MarkStartOver(string databasePath, DateTimeOffset at, StartOverWay way)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        File.WriteAllText(
            databasePath + StartOverSuffix,
            at.ToString("o", CultureInfo.InvariantCulture) + Environment.NewLine +
            (way == StartOverWay.Join
                ? StartOverJoinLine + Environment.NewLine
                : string.Empty));
    }

    // What the marker says the next launch should do: join the shop when a
    // later line says so, otherwise search. A marker that cannot be read
    // means search.
    public static StartOverWay StartOverWayOf(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        try
        {
            var marker = databasePath + StartOverSuffix;
            return File.Exists(marker)
                && File.ReadAllLines(marker).Skip(1).Any(l =>
                    string.Equals(l.Trim(), StartOverJoinLine, StringComparison.Ordinal))
                    ? StartOverWay.Join
                    : StartOverWay.Choices;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return StartOverWay.Choices;
        }
    }

    // Makes the new database at a staging path, removed if making it fails,
    // and moves it into place only once it is whole.
    private static T Build<T>(string path, Func<string, T> make)
    {
        // Moving aside comes before Refuse, so data left by a start over no longer blocks the
        // build.
        MoveAsideIfStartedOver(path);
        Refuse(path);
        var staging = path + StagingSuffix;
        // A staging file left by an earlier failed run is removed first, together with its -wal,
        // -shm and -journal files.
        Discard(staging);
        try
        {
            var outcome = make(staging);
            // Runs only after make succeeds, just before the staging file takes the real path.
            PosDatabase.SetAsideOrphans(path);
            File.Move(staging, path);
            return outcome;
        }
        catch
        {
            // Cleanup errors are swallowed so the original exception is the one rethrown.
            TryDiscard(staging);
            throw;
        }
    }

    // After a start over, the data that is there is renamed aside with its
    // sidecar files, not deleted.
    private static void MoveAsideIfStartedOver(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var marker = path + StartOverSuffix;
        if (!File.Exists(marker))
        {
            return;
        }
        // The stamp is .abandoned- plus the local marked time as yyyyMMdd-HHmmss. So pos.db
        // becomes pos.db.abandoned-<stamp>, and pos.db.ready becomes
        // pos.db.abandoned-<stamp>.ready.
        var stamp = "." + "abandoned-" + MarkedAt(marker).ToString(
            "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        foreach (var (from, to) in new[]
        {
            (path, path + stamp),
            (path + ".ready", path + stamp + ".ready"),
        })
        {
            // Each file moves with its -wal, -shm and -journal companions, overwriting any earlier
            // files with the same stamp.
            foreach (var extra in new[] { string.Empty, "-wal", "-shm", "-journal" })
            {
                if (File.Exists(from + extra))
                {
                    File.Move(from + extra, to + extra, overwrite: true);
                }
            }
        }
        // The marker is deleted last, so a failed move leaves it in place for the next attempt.
        File.Delete(marker);
    }

    /// <summary>
    /// Reads the marker's first line as a round-trip timestamp in local time. An unreadable or
    /// unparsable marker falls back to the current time.
    /// </summary>
    private static DateTime MarkedAt(string marker)
    {
        try
        {
            var text = File.ReadLines(marker).FirstOrDefault();
            return text is not null &&
                DateTimeOffset.TryParse(
                    text.Trim(), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var at)
                ? at.LocalDateTime
                : DateTime.Now;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return DateTime.Now;
        }
    }

    /// <summary>
    /// Deletes the file and its SQLite companions; File.Delete does not throw when a file is
    /// absent.
    /// </summary>
    private static void Discard(string file)
    {
        foreach (var extra in new[] { file, file + "-wal", file + "-shm", file + "-journal" })
        {
            File.Delete(extra);
        }
    }

    private static void TryDiscard(string file)
    {
        try { Discard(file); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Throws when the database or its .ready file already exists. Otherwise it creates the
    /// containing folder, falling back to the current directory.
    /// </summary>
    private static void Refuse(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (File.Exists(path) || File.Exists(path + ".ready"))
        {
            throw new IOException(path + " already exists: the setup only makes a new register's data, never over what is there.");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".");
    }

    /// <summary>
    /// Upper-cases only the first character, so "backup 3" becomes "Backup 3"; empty text is
    /// returned as is.
    /// </summary>
    private static string Capital(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];
}
