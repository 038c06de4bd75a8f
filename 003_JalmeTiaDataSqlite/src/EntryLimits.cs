using System.Globalization;
using System.Text;

namespace JalmeTia.Data.Sqlite;

/// <summary>The bounds an entry in the log must keep to.</summary>
public static class EntryLimits
{
    /// <summary>The most an entry's content may carry, in bytes.</summary>
    public const int MaxPayloadBytes = 8 * 1024 * 1024;

    /// <summary>How far ahead of the highest place already reached an entry's place in the log's order may lie.</summary>
    public const long MaxLamportAhead = 1L << 30;

    /// <summary>The highest place in the log's order an entry may take, leaving room for registers to write after it.</summary>
    public const long HighestLamport = long.MaxValue - MaxLamportAhead;

    /// <summary>A jump in a register's place in the log's order that is worth a notice.</summary>
    public const long LamportJumpAlert = 1_000_000L;

    /// <summary>How far ahead of now an entry may claim to have been recorded.</summary>
    public static readonly TimeSpan ClaimAheadAtMost = TimeSpan.FromDays(1);

    /// <summary>What is wrong with <paramref name="entry"/>'s place in the log's order, or null when nothing is.</summary>
    public static string? LamportProblem(LogEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        if (entry.Lamport < 1L)
        {
            return string.Create(CultureInfo.InvariantCulture,
                $"its place in the log's order is {entry.Lamport}, and every entry's is 1 or more");
        }

        // The top MaxLamportAhead places (1 << 30, about 1.07 billion) below long.MaxValue are
        // kept free, so a register can still count upward after the highest allowed entry.
        if (entry.Lamport <= HighestLamport)
        {
            return null;
        }

        return string.Create(CultureInfo.InvariantCulture,
            $"its place in the log's order ({entry.Lamport:N0}) is at the very top of what a number holds, where no register could write after it");
    }

    /// <summary>What is wrong with the size of <paramref name="entry"/>'s content, or null when nothing is.</summary>
    public static string? Problem(LogEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // The limit is in UTF-8 bytes, not characters: a payload of 3 million three-byte
        // characters is 9 million bytes and fails the 8,388,608-byte limit.
        var bytes = Encoding.UTF8.GetByteCount(entry.Payload);
        if (bytes <= MaxPayloadBytes)
        {
            return null;
        }

        // Integer division rounds down, so a payload just over the limit reads as "8 MB".
        return string.Create(CultureInfo.InvariantCulture,
            $"its content is {bytes / (1024 * 1024)} MB, far beyond anything real (the most an entry may carry is {MaxPayloadBytes / (1024 * 1024)} MB)");
    }
}
