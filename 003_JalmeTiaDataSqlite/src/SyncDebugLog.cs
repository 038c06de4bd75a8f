/*
 * Formats sync traffic for a debug trace: Keys and Entry build text, and Write takes it with a
 * tag.
 */
namespace JalmeTia.Data.Sqlite;

using System.Diagnostics;

/// <summary>Debug-only trace of sync traffic.</summary>
public static class SyncDebugLog
{
    public const string FileName = "sync-debug.log";

    public const string Header = "DEBUG BUILD - this file holds secrets (codes, PINs, keys, payloads). Test shops only; never from a real shop's register.";

    public const int PayloadShown = 4096;

    /// <summary>
    /// With Conditional("DEBUG"), calls to Write and their arguments are left out of builds without
    /// DEBUG.
    /// </summary>
    [Conditional("DEBUG")]
    public static void Write(PosDatabase db, string tag, string text)
    {
    }

    public static string Keys(IReadOnlyList<string> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        return $"{keys.Count} key{(keys.Count == 1 ? "" : "s")} [{string.Join(", ", keys)}]";
    }

    public static string Entry(LogEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // A 5000-char payload shows its first 4096 chars, then "... (5000 chars in all)".
        var payload = entry.Payload.Length > PayloadShown
            ? $"{entry.Payload.Substring(0, PayloadShown)}... ({entry.Payload.Length} chars in all)"
            : entry.Payload;
        return $"{entry.Kind} R{entry.Station}#{entry.Seq} lamport={entry.Lamport} gen={entry.Generation} id={entry.Id} payload={payload}";
    }
}
