using JalmeTia.Core.Security;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// Persists the wrapped signing key in <c>local_setting</c> — this station's own (never synced).
/// Writes go through a <see cref="PosDatabase.WriteContext"/>.
/// </summary>
public sealed class SqliteRegisterKeyStore : IRegisterKeyStore
{
    private readonly PosDatabase _db;

    /// <summary>The <c>local_setting</c> key the wrapped key lives under.</summary>
    public const string SettingKey = "register-signing-key";

    /// <param name="db">The store database holding the <c>local_setting</c> row.</param>
    public SqliteRegisterKeyStore(PosDatabase db) => _db = db;

    /// <inheritdoc />
    public string? Load()
    {
        var text = _db.Read(conn => PosDatabase.Scalar(conn, null,
                "SELECT value FROM local_setting WHERE key = $k;",
                ("$k", SettingKey))
            as string);
        // The row holds a JSON string, so it is unwrapped; a missing row returns null.
        return text is null ? null : PayloadJson.Read<string>(text);
    }

    /// <inheritdoc />
    public void Save(string wrapped)
    {
        // Null or empty is refused, so Load never returns an empty key that was saved.
        ArgumentException.ThrowIfNullOrEmpty(wrapped);

        // Upsert: one row for this station, overwritten on each save.
        _db.Write(ctx => ctx.Exec(
            "INSERT INTO local_setting (key, value) VALUES ($k, $v) " +
            "ON CONFLICT (key) DO UPDATE SET value = excluded.value;",
            ("$k", SettingKey), ("$v", PayloadJson.Write(wrapped))));
    }

    /// <inheritdoc />
    public T Exclusive<T>(Func<T> work)
    {
        ArgumentNullException.ThrowIfNull(work);

        // The work runs as one database read.
        return _db.Read(_ => work());
    }
}
