namespace JalmeTia.Data.Sqlite;

/// <summary>
/// Thrown when a record fails the database's integrity checks, so that it is not accepted.
/// </summary>
/// <param name="message">The record and what was done about it</param>
/// <param name="inner">The exception that stopped it</param>
public sealed class DatabaseIntegrityException(string message, Exception? inner = null) : Exception(message, inner);
