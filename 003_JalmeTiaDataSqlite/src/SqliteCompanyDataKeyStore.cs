using JalmeTia.Core.Security;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// Persists the wrapped company-data key in <c>local_setting</c> — this station's own (never synced),
/// written transactionally through a <see cref="PosDatabase.WriteContext"/>.
/// </summary>
public sealed class SqliteCompanyDataKeyStore : ICompanyDataKeyStore
{
    private readonly PosDatabase _db;

    /// <summary>
    /// The <c>local_setting</c> key the wrapped data key lives under.
    /// </summary>
    public const string SettingKey = "company-data-key";

    /// <summary>The <c>local_setting</c> key the retired wrapped key lives under.</summary>
    public const string RetiredSettingKey = "company-data-key-retired";

    /// <param name="db">The store database holding the <c>local_setting</c> row.</param>
    public SqliteCompanyDataKeyStore(PosDatabase db) => _db = db;

    /// <inheritdoc />
    public string? Load() => Read(SettingKey);

    /// <inheritdoc />
    public void Save(string wrapped)
    {
        // Null or empty is refused, so a stored row always holds a key.
        ArgumentException.ThrowIfNullOrEmpty(wrapped);
        // Upsert: one row for this station, overwritten on each write.
        _db.Write(ctx => Put(ctx, SettingKey, wrapped));
    }

    /// <inheritdoc />
    public string? LoadRetired() => Read(RetiredSettingKey);

    /// <inheritdoc />
    public void SaveRetired(string? wrapped) => _db.Write(ctx => wrapped is null
        ? ctx.Exec("DELETE FROM local_setting WHERE key = $k;", ("$k", RetiredSettingKey))
        : Put(ctx, RetiredSettingKey, wrapped));

    private string? Read(string key)
    {
        // The row holds the wrapped key as a JSON string, as Put writes it.
        var value = _db.Read(conn => PosDatabase.Scalar(conn, null,
                "SELECT value FROM local_setting WHERE key = $k;",
                ("$k", key))
            as string);
        // A missing row gives null; otherwise the JSON string is unwrapped back to the raw wrapped
        // text.
        return value is null ? null : PayloadJson.Read<string>(value);
    }

    /// <summary>
    /// Writes one of this station's own <c>local_setting</c> rows within the caller's write. Never
    /// appends a log entry.
    /// </summary>
    internal static int Put(PosDatabase.WriteContext ctx, string key, string wrapped) =>
        ctx.Exec(
            "INSERT INTO local_setting (key, value) VALUES ($k, $v) " +
            "ON CONFLICT (key) DO UPDATE SET value = excluded.value;",
            ("$k", key), ("$v", PayloadJson.Write(wrapped)));
}
