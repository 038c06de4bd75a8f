using JalmeTia.Core.Security;

namespace JalmeTia.Data.Sqlite;

/// <summary>Noticing that this register stopped being on the list its own log holds.</summary>
public static class OwnKeyStanding
{
    /// <summary>
    /// Marks this register as removed the first time the list finds it without its own key.
    /// Returns the marking it just recorded, or null when it recorded none: when the register
    /// is still listed, or when it is already marked.
    /// </summary>
    public static RegisterRemoval? MarkWhenNotListed(SqliteStores stores, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(stores);

        var database = stores.Database;
        // Already being marked stops a second marking, so the date of the first one is kept.
        if (!NotListed(stores, database.Signer.Identity.PublicKey) || database.Removal() is not null)
        {
            return null;
        }

        var removal = RegisterRemoval.KeyNotOnOwnList(now);
        database.MarkRemoved(removal);
        return removal;
    }

    /// <summary>
    /// Whether the list of registers in the log, as read by <paramref name="stores"/>, does
    /// not carry <paramref name="ownKey"/> — the key this register signs by.
    /// </summary>
    /// <remarks>
    /// False under a restore's hold, when no record of this register has reached it, when
    /// its record is retired, and when any record of it in the log carries the key.
    /// </remarks>
    public static bool NotListed(SqliteStores stores, string ownKey)
    {
        ArgumentNullException.ThrowIfNull(stores);
        ArgumentException.ThrowIfNullOrWhiteSpace(ownKey);

        var db = stores.Database;
        return db.Read(conn => NotListedIn(conn, null, db.Station, ownKey));
    }

    /// <summary>Whether, within <paramref name="conn"/>/<paramref name="tx"/>, this register is not on the list with its own key.</summary>
    /// <remarks>
    /// The newest record of the register is checked first; failing that, any record of it
    /// in the log that carries the key still counts as being listed.
    /// </remarks>
    internal static bool NotListedIn(Microsoft.Data.Sqlite.SqliteConnection conn, Microsoft.Data.Sqlite.SqliteTransaction? tx, int station, string ownKey)
    {
        // While a restore's hold is on, the list may be partial, so the register never counts as
        // unlisted.
        if (PosDatabase.Scalar(conn, tx, "SELECT 1 FROM local_meta WHERE key = 'restore_hold';", Array.Empty<(string, object?)>()) is not null)
        {
            return false;
        }

        var newest = SqliteRegisterListRepository.Read(conn, tx).Find(station);
        // A register with no record yet, or a retired one, is not counted as removed here.
        if (newest is null || newest.Retired is not null)
        {
            return false;
        }

        if (newest.Keys.Any(k => string.Equals(k.PublicKey, ownKey, StringComparison.Ordinal)))
        {
            return false;
        }

        // Older records still count: a key found on any of them keeps the register listed.
        return !OnAnyRecordOf(conn, tx, station, ownKey);
    }

    /// <summary>Whether any record of <paramref name="station"/> in the log carries <paramref name="key"/>.</summary>
    private static bool OnAnyRecordOf(Microsoft.Data.Sqlite.SqliteConnection conn, Microsoft.Data.Sqlite.SqliteTransaction? tx, int station, string key)
    {
        using var command = conn.CreateCommand();
        command.Transaction = tx;
        // Refused entries, and entries not yet applied to the list, are left out so that neither
        // can make the register look listed.
        command.CommandText = "SELECT payload FROM entry WHERE kind = $k AND id NOT IN (SELECT id FROM entry_refused) AND id NOT IN (SELECT entry_id FROM unprojected);";
        command.Parameters.AddWithValue("$k", EntryKinds.RegisterSaved);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var record = PayloadJson.Read<RegisterRecord>(reader.GetString(0));
            // Every register record is read and filtered here by station, so the cost grows with
            // all register records in the log.
            if (record.Station != station)
            {
                continue;
            }

            if (record.Keys.Any(k => string.Equals(k.PublicKey, key, StringComparison.Ordinal)))
            {
                return true;
            }
        }

        return false;
    }
}
