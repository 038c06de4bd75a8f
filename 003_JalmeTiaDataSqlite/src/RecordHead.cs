using System.Security.Cryptography;

namespace JalmeTia.Data.Sqlite;

/// <summary>The shared head of a change log entry: the record's subject, its entry id, its recording station and time, and its payload</summary>
internal sealed record RecordHead(
    /// <summary>The subject: "{Kind}:{DocumentKey}"</summary>
    string Key,
    /// <summary>The entry's unique id</summary>
    Guid EntryId,
    /// <summary>The recording station's number</summary>
    int Station,
    /// <summary>When the entry was recorded</summary>
    DateTimeOffset RecordedAt,
    /// <summary>The entry's payload text</summary>
    string Payload);
