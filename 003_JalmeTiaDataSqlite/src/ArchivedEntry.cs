namespace JalmeTia.Data.Sqlite;

/// <summary>
/// An entry set aside rather than applied, together with why and when.
/// </summary>
/// <param name="Entry">The entry itself.</param>
/// <param name="Why">Why it was set aside.</param>
/// <param name="At">When it was set aside.</param>
public sealed record ArchivedEntry(LogEntry Entry, string Why, DateTimeOffset At);
