using System.Globalization;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// An entry whose place in the log's order lies far beyond the highest place this register had
/// reached when it arrived (more than <see cref="EntryLimits.LamportJumpAlert"/>).
/// </summary>
/// <param name="Entry">The entry that jumped.</param>
/// <param name="From">The highest place this register held before it.</param>
public sealed record LamportJump(LogEntry Entry, long From)
{
    /// <summary>How far ahead the entry lies.</summary>
    public long By => Entry.Lamport - From;

    public string Describe() => string.Create(CultureInfo.InvariantCulture,
        $"Register {Entry.Station}'s entry #{Entry.Seq} ({Entry.Kind}) jumped {By:N0} places ahead in the log's order, from {From:N0} to {Entry.Lamport:N0}. "
        + $"Every register now writes after it. A jump this size means that register's program is broken or was tampered with: check it.");
}
