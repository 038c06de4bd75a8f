using System.Collections.Generic;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// Keyed concurrency control in front of the write queue: a handler that names the records it may write holds those records until its work
/// is confirmed, so operations on disjoint records proceed together while operations sharing a record serialize.
/// </summary>
public interface IWriteGuard
{
    /// <summary>Whether a hold actually excludes.</summary>
    bool Guarding { get; }

    /// <summary>Claims <paramref name="keys"/> until the returned hold is disposed.</summary>
    IWriteHold Hold(IReadOnlyList<string> keys);

    /// <summary>Confirms the entries a handler recorded under its hold.</summary>
    void Confirm(IReadOnlyList<LogEntry> own);
}
