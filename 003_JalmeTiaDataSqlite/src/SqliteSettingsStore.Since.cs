using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace JalmeTia.Data.Sqlite;

public sealed partial class SqliteSettingsStore
{
    /// <summary>
    /// How a store section stands against the head this device loaded: the same head (or nothing
    /// loaded to compare with), saved again since with the same content under new seals, or changed.
    /// </summary>
    /// <param name="before">The section as it was before this edit, written as a payload.</param>
    /// <param name="loaded">The head of each section when this device loaded it; null checks nothing.</param>
    private static SinceLoaded Since(SqliteConnection conn, SqliteTransaction? tx, string section, string before,
        IReadOnlyDictionary<string, Guid>? loaded)
    {
        if (loaded is null || !loaded.TryGetValue(section, out var shown)) return SinceLoaded.Same;
        var key = Projector.SettingsKey(section);
        // The heads are read under the whole prefix and matched by key, since a section's key is
        // the prefix of a longer one's.
        var head = PosDatabase.Heads(conn, tx, Projector.SettingsPrefix).FirstOrDefault(h => h.Key == key);
        if (head is null || head.EntryId == shown) return SinceLoaded.Same;
        // Saved since: the same content under other seals is a save over what was loaded; anything
        // else is a change made meanwhile.
        var notCompared = RecordMerging.ShapeOf(key).NotCompared;
        return Comparable(head.Payload, notCompared) is { } now && JsonNode.DeepEquals(now, Comparable(before, notCompared))
            ? SinceLoaded.SealedAgain
            : SinceLoaded.Changed;
    }

    /// <summary>A section's payload without its author and without the fields that are never compared.</summary>
    private static JsonNode? Comparable(string payload, IReadOnlySet<string> notCompared)
    {
        var node = JsonNode.Parse(payload);
        if (node is JsonObject root)
        {
            root.Remove("by");
            root.Remove("adminPinEntered");
        }
        Strip(node, notCompared);
        return node;
    }

    private static void Strip(JsonNode? node, IReadOnlySet<string> names)
    {
        switch (node)
        {
            case JsonObject o:
                foreach (var name in o.Select(p => p.Key).Where(names.Contains).ToList()) o.Remove(name);
                foreach (var (_, value) in o) Strip(value, names);
                break;
            case JsonArray a:
                foreach (var value in a) Strip(value, names);
                break;
        }
    }
}
