using System.Collections.Generic;
using JalmeTia.Core.DealerAccounts;

namespace JalmeTia.Data.Sqlite;

/// Where a log entry, or a value a reader found one carrying, is set aside
/// instead of applied — told once each, through <see cref="Skipped"/>.
public static class LogReaders
{
    /// Where the lines are put — unset, they go nowhere.
    public static Action<string>? Skipped { get; set; }

    /// <summary>
    /// Holds the key of every line already told. It is shared by Skip and LeftOut, under one lock.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> Said = [];

    internal static void Skip(string kind, EntryOrder? order, string json, string why)
    {
        var where = order is { } at
            ? $" (Register {at.Register} #{at.Seq})"
            : string.Empty;
        var line = $"A {kind} entry{where} was skipped where it is read: {why}. " +
                   "It was written before this program checked what arrives, " +
                   "or by a register that does not write what this one does.";
        lock (Said)
        {
            // Once more than 1000 keys are held, nothing further is reported. This keeps the set
            // from growing without bound on a log full of bad entries.
            if (Said.Count > 1000) return;
            // With no order, the key falls back to the payload's string hash. That hash differs
            // between runs, and two payloads with equal hashes are told only once.
            var key = order is { } o
                ? $"{kind} {o.Register} {o.Seq}"
                : $"{kind} {json.GetHashCode(StringComparison.Ordinal)}";
            if (!Said.Add(key)) return;
        }
        // Called outside the lock, so a slow listener does not hold up other readers.
        Say(line);
    }

    internal static void LeftOut(string what, string how, string why)
    {
        lock (Said)
        {
            // Keyed on the value alone, so a later report of the same value with another how or
            // why is not told.
            if (Said.Count > 1000 || !Said.Add("value " + what)) return;
        }
        Say($"{what} was {how}: {why}. It is not a value the register writes.");
    }

    private static void Say(string line)
    {
        try { Skipped?.Invoke(line); }
        catch (Exception)
        {
            // A listener that fails does not stop the reading.
        }
    }
}
