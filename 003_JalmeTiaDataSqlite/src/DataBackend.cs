namespace JalmeTia.Data.Sqlite;

/// <summary>
/// Which data store the running host projects into.
/// </summary>
public enum DataBackend
{
    /// Pure in-memory tables.
    InMemory,

    /// Tables kept in SQLite.
    Sqlite,
}
