namespace JalmeTia.Data.Sqlite;

/// <summary>Thrown when a document folded in from another station conflicts with what this station holds</summary>
/// <param name="message">The conflict and what was done about it</param>
/// <param name="inner">The exception that stopped it</param>
public sealed class SyncConflictException(string message, Exception? inner = null) : Exception(message, inner);
