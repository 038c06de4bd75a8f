/*
 * Describes one backup as a record that is written to and read from indented camelCase JSON. For
 * builds it from a BackupInfo plus the key id, snapshot length and program version, and ToInfo
 * drops those three again. FromJson returns null rather than throwing on unreadable or incomplete
 * text.
 */
using System.Text.Json;
using JalmeTia.Core.Sync;

namespace JalmeTia.Core.Backup;

public sealed record BackupManifest(
    string Id,
    DateTimeOffset TakenAt,
    int Register,
    long Entries,
    IReadOnlyDictionary<int, long> Point,
    string KeyId,
    long SnapshotLength,
    string ProgramVersion)
{
    public BackupInfo ToInfo() => new(Id, TakenAt, Register, Entries, Point);

    /// <summary>
    /// Point is compared by contents, key by key; a record's generated equality would compare the
    /// dictionary by reference.
    /// </summary>
    public bool Equals(BackupManifest? other) =>
        other is not null
        && Id == other.Id && TakenAt == other.TakenAt && Register == other.Register
        && Entries == other.Entries && KeyId == other.KeyId
        && SnapshotLength == other.SnapshotLength && ProgramVersion == other.ProgramVersion
        && Point.Count == other.Point.Count
        && Point.All(p => other.Point.TryGetValue(p.Key, out long value) && value == p.Value);

    /// <summary>
    /// Point is left out, which still gives equal manifests equal hashes.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Id, TakenAt, Register, Entries, KeyId, SnapshotLength, ProgramVersion);

    public static BackupManifest For(
        BackupInfo info, string keyId, long snapshotLength, string programVersion)
    {
        ArgumentNullException.ThrowIfNull(info);
        return new(info.Id, info.TakenAt, info.Register, info.Entries, info.Point,
            keyId, snapshotLength, programVersion);
    }

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    // 读不出来的当成没有，由调用方决定怎么报。
    public static BackupManifest? FromJson(string json)
    {
        try
        {
            BackupManifest? m = JsonSerializer.Deserialize<BackupManifest>(json, Json);
            // An Id of any length other than 64, or a missing Point or KeyId, yields null.
            return m is { Id.Length: 64, Point: not null, KeyId: not null } ? m : null;
        }
        catch (JsonException) { return null; }
    }

    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };
}
