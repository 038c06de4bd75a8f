namespace JalmeTia.Core.Sync;

using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using JalmeTia.Core.DealerAccounts;

/// How a record's fields are grouped and compared by the merge.
public sealed class MergeShape
{
  /// The group of a shape that holds the record as one unit.
  public const string Whole = "*";

  /// <summary>
  /// Left unset unless given at initialisation; it has no default.
  /// </summary>
  public string FieldRoot { get; init; }

  /// The root fields the merge carries.
  public IReadOnlySet<string> Carried { get; init; } = new HashSet<string>(StringComparer.Ordinal);

  /// Whether the whole record counts as one unit.
  public bool OneUnit { get; init; }

  /// <summary>
  /// Field sets compare by ordinal name, so case differences make distinct fields.
  /// </summary>
  public IReadOnlySet<string> WholeWhenChanged { get; init; } = new HashSet<string>(StringComparer.Ordinal);

  public IReadOnlySet<string> NotCompared { get; init; } = new HashSet<string>(StringComparer.Ordinal);

  /// Fields that count under a declared group, by field name.
  public IReadOnlyDictionary<string, string> Groups { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal);

  /// The group a change to `field` counts under: the record's whole group
  /// when the record is one unit, else the field's declared group, else the
  /// field itself.
  public string GroupOf(string field)
  {
    // A one-unit shape puts every field under the Whole group, ignoring any declared Groups.
    if (OneUnit) return Whole;
    // An undeclared field is its own group, so two different undeclared fields never clash under
    // one group.
    return Groups.TryGetValue(field, out var group) ? group : field;
  }

  public (string, string)? LegacyReseal { get; init; }
}

/// One settled entry reduced for the merge: its identifier, the order it
/// sorts by, and the whole payload.
public sealed record MergeEntry(System.Guid Id, EntryOrder Order, string Payload, bool Legacy);

/// One refused disagreement, named by the group it fell under. `More`
/// counts further disagreements under the same group folded into this one.
public sealed record MergeClash(string Group, int Weight, System.Guid Kept, System.Guid Other, int More = 0);

/// Folds the saves of one shared record into the record they make together. A save
/// declares the versions it was made on (its `edit`, see RecordEdit) and the groups it
/// changed; a save without one, or one from before merging (`Legacy`), replaces the whole
/// record on top of every save before it in the log. Each group stands as the last save in
/// the log that wrote it; a save that wrote a group another save wrote without seeing it -
/// and wrote it differently - is a clash under that group, until a later save made on both
/// writes it again. The fields in `Carried` are the head save's own, never merged.
public static class RecordMerge
{
  /// The payload's root object.
  /// <exception cref="JsonException">The payload is not a JSON object.</exception>
  public static JsonObject Parse(string payload)
  {
    ArgumentNullException.ThrowIfNull(payload);
    return JsonNode.Parse(payload) as JsonObject
      ?? throw new JsonException("A record's payload is a JSON object.");
  }

  /// The version a record merged from `frontier` commits as: the one entry's own id when there is
  /// one, otherwise an id made from the ids in order, the same on every register whatever order
  /// they came in.
  public static Guid VersionOf(IReadOnlyList<Guid> frontier)
  {
    ArgumentNullException.ThrowIfNull(frontier);
    if (frontier.Count == 1) return frontier[0];
    var ids = frontier.Distinct().Order().SelectMany(id => id.ToByteArray()).ToArray();
    return new Guid(System.Security.Cryptography.SHA256.HashData(ids).AsSpan(0, 16));
  }

  /// Every save of one record folded, in log order.
  public static MergedRecord Merge(MergeShape shape, IEnumerable<MergeEntry> entries)
  {
    ArgumentNullException.ThrowIfNull(shape);
    ArgumentNullException.ThrowIfNull(entries);
    var saves = entries.OrderBy(e => e.Order).ToList();
    if (saves.Count == 0) throw new ArgumentException("A record is merged from one save at least.", nameof(entries));
    var seen = new Dictionary<Guid, HashSet<Guid>>();
    var writers = new Dictionary<string, (MergeEntry Save, JsonObject Root)>(StringComparer.Ordinal);
    var clashes = new Dictionary<string, MergeClash>(StringComparer.Ordinal);
    for (var i = 0; i < saves.Count; i++)
    {
      var save = saves[i];
      var root = Parse(save.Payload);
      var edit = save.Legacy ? null : RecordEdit.Of(root);
      // What the save was made on: everything before it for a save that declares nothing,
      // otherwise the versions it names and all they were made on.
      var ancestry = new HashSet<Guid>();
      if (edit is null) ancestry.UnionWith(saves.Take(i).Select(s => s.Id));
      else
        foreach (var b in edit.Base)
        {
          ancestry.Add(b);
          if (seen.TryGetValue(b, out var before)) ancestry.UnionWith(before);
        }
      seen[save.Id] = ancestry;
      var (groups, whole, reseal) = Written(shape, root, edit, writers.Keys);
      foreach (var group in groups)
      {
        var clashGroup = whole ?? group;
        // A save made on both sides of a clash settles it by writing its group again.
        if (!reseal && clashes.TryGetValue(clashGroup, out var open) && ancestry.Contains(open.Kept) && ancestry.Contains(open.Other))
          clashes.Remove(clashGroup);
        if (!reseal && writers.TryGetValue(group, out var was) && !ancestry.Contains(was.Save.Id)
            && !SameFields(shape, GroupFields(shape, was.Root, group), GroupFields(shape, root, group)))
        {
          // Another save under the same group is folded into the clash it has already.
          clashes[clashGroup] = clashes.TryGetValue(clashGroup, out var folded)
            ? folded.Kept == save.Id ? folded : new MergeClash(clashGroup, folded.Weight + 1, save.Id, was.Save.Id, folded.More + 1)
            : new MergeClash(clashGroup, 2, save.Id, was.Save.Id);
        }
      }
      foreach (var group in groups) writers[group] = (save, root);
    }
    var head = saves[^1];
    var merged = Parse(head.Payload);
    foreach (var (group, writer) in writers)
      CopyGroup(shape, merged, writer.Root, group);
    // The frontier: the saves no other save was made on.
    var frontier = saves.Select(s => s.Id).Where(id => !seen.Values.Any(a => a.Contains(id))).ToList();
    return new MergedRecord(head.Id, head.Order, merged.ToJsonString(), frontier,
      [.. clashes.Values.OrderBy(c => c.Group, StringComparer.Ordinal)]);
  }

  /// The record `record` (whose text is `payload`) with one more save on top, when that save
  /// comes after its head in the log and was made on all of its frontier; null when it was not,
  /// and the record has to be folded again from every save.
  public static MergedRecord? Extend(MergeShape shape, string payload, MergedRecord record, MergeEntry entry)
  {
    ArgumentNullException.ThrowIfNull(shape);
    ArgumentNullException.ThrowIfNull(record);
    ArgumentNullException.ThrowIfNull(entry);
    if (entry.Order.CompareTo(record.HeadOrder) <= 0) return null;
    var root = Parse(entry.Payload);
    var edit = entry.Legacy ? null : RecordEdit.Of(root);
    if (edit is not null && !record.Frontier.All(edit.Base.Contains)) return null;
    var current = Parse(payload);
    var (groups, whole, reseal) = Written(shape, root, edit, Fields(shape, current).Select(f => shape.GroupOf(f.Key)));
    // Made on everything there is: it clashes with nothing, and settles the clashes of what it writes.
    foreach (var (field, _) in Fields(shape, current).ToList())
      if (!groups.Contains(shape.GroupOf(field))) CopyGroup(shape, root, current, shape.GroupOf(field));
    // Sealing a value again changes nothing, and settles nothing.
    List<string> written = reseal ? [] : whole is null ? groups : [.. groups, whole];
    return new MergedRecord(entry.Id, entry.Order, root.ToJsonString(), [entry.Id],
      [.. record.Clashes.Where(c => !written.Contains(c.Group))]);
  }

  /// The groups `payload` changed against `before`, and the fields of those groups it left as
  /// they were.
  public static (IReadOnlyList<string> Groups, IReadOnlyList<string> Paths) Changes(MergeShape shape, string before, string payload)
  {
    ArgumentNullException.ThrowIfNull(shape);
    var was = Fields(shape, Parse(before)).ToDictionary(f => f.Key, f => f.Value, StringComparer.Ordinal);
    var now = Fields(shape, Parse(payload)).ToDictionary(f => f.Key, f => f.Value, StringComparer.Ordinal);
    var names = was.Keys.Union(now.Keys, StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
    var changed = names.Where(n => !shape.NotCompared.Contains(n)
      && !Same(was.GetValueOrDefault(n), now.GetValueOrDefault(n), shape.NotCompared)).ToList();
    var groups = changed.Select(shape.GroupOf).Distinct(StringComparer.Ordinal).ToList();
    return (groups, [.. names.Where(n => groups.Contains(shape.GroupOf(n)) && !changed.Contains(n))]);
  }

  /// The groups `after` changed against `before`.
  public static IReadOnlyList<string> Changed(MergeShape shape, string before, string after) => Changes(shape, before, after).Groups;

  /// The fields of `payload` that count under `group`.
  public static IReadOnlyDictionary<string, JsonNode> GroupFields(MergeShape shape, string payload, string group)
  {
    ArgumentNullException.ThrowIfNull(shape);
    return GroupFields(shape, Parse(payload), group);
  }

  /// Whether two values are the same, leaving out, at any depth, the members named in `notCompared`.
  public static bool Same(JsonNode? a, JsonNode? b, IReadOnlySet<string> notCompared)
  {
    ArgumentNullException.ThrowIfNull(notCompared);
    if (a is JsonObject x && b is JsonObject y)
      return x.Select(p => p.Key).Union(y.Select(p => p.Key), StringComparer.Ordinal)
        .Where(k => !notCompared.Contains(k))
        .All(k => Same(x[k], y[k], notCompared));
    if (a is JsonArray l && b is JsonArray r)
      return l.Count == r.Count && l.Zip(r).All(p => Same(p.First, p.Second, notCompared));
    return JsonNode.DeepEquals(a, b);
  }

  /// This register's record `current` with the whole of the other register's save `mine` in it,
  /// its carried fields kept.
  public static string WithAll(MergeShape shape, string current, string mine)
  {
    ArgumentNullException.ThrowIfNull(shape);
    var now = Parse(current);
    var result = Parse(mine);
    result.Remove(RecordEdit.Property);
    foreach (var field in shape.Carried)
      Set(result, field, now[field]);
    return result.ToJsonString();
  }

  /// This register's record `current` with the other register's save `mine` in one group.
  public static string WithGroup(MergeShape shape, string current, string mine, string group)
  {
    ArgumentNullException.ThrowIfNull(shape);
    var result = Parse(current);
    result.Remove(RecordEdit.Property);
    CopyGroup(shape, result, Parse(mine), group);
    return result.ToJsonString();
  }

  /// The merged record with its sealed values (those not compared) sealed again through `reseal`,
  /// in `group` or, with none, in the whole record; null when one of them cannot be.
  public static string? WithSealed(MergeShape shape, string merged, string? group, Func<string, string?> reseal)
  {
    ArgumentNullException.ThrowIfNull(shape);
    ArgumentNullException.ThrowIfNull(reseal);
    var root = Parse(merged);
    var fields = FieldsOf(shape, root);
    foreach (var (field, value) in Fields(shape, root).ToList())
    {
      if (!shape.NotCompared.Contains(field) || group is not null && shape.GroupOf(field) != group
          || value is not JsonValue sealedValue || !sealedValue.TryGetValue<string>(out var text) || text.Length == 0) continue;
      if (reseal(text) is not { } again) return null;
      fields[field] = again;
    }
    return root.ToJsonString();
  }

  /// A save of this register made on a record sealed again since it was read: the groups it
  /// changed against what it was made on (`sealedBefore`), over the record as it stands now
  /// (`current`).
  public static string KeepSealedAgain(MergeShape shape, string sealedBefore, string current, string payload)
  {
    ArgumentNullException.ThrowIfNull(shape);
    var (changed, _) = Changes(shape, sealedBefore, payload);
    var now = Parse(current);
    var result = Parse(payload);
    foreach (var group in Fields(shape, now).Select(f => shape.GroupOf(f.Key)).Union(Fields(shape, result).Select(f => shape.GroupOf(f.Key))).Distinct(StringComparer.Ordinal).ToList())
      if (!changed.Contains(group)) CopyGroup(shape, result, now, group);
    return result.ToJsonString();
  }

  /// The groups a save writes, the whole-record group it writes everything under (a replacing
  /// save's is none: it writes each group as itself), and whether it only sealed one again.
  private static (List<string> Groups, string? Whole, bool Reseal) Written(MergeShape shape, JsonObject root, RecordEdit? edit, IEnumerable<string> known)
  {
    var all = Fields(shape, root).Select(f => shape.GroupOf(f.Key)).Union(known).Distinct(StringComparer.Ordinal).ToList();
    if (shape.LegacyReseal is var (flag, group) && root[flag] is JsonValue marked && marked.TryGetValue<bool>(out var resealed) && resealed)
      return ([group], null, true);
    if (edit?.Changed is not { } changed) return (all, null, false);
    var whole = shape.WholeWhenChanged.Select(shape.GroupOf).FirstOrDefault(g => changed.Contains(g));
    return whole is null ? ([.. changed.Distinct(StringComparer.Ordinal)], null, false) : (all, whole, false);
  }

  private static IReadOnlyDictionary<string, JsonNode> GroupFields(MergeShape shape, JsonObject root, string group) =>
    Fields(shape, root).Where(f => shape.GroupOf(f.Key) == group)
      .ToDictionary(f => f.Key, f => f.Value?.DeepClone()!, StringComparer.Ordinal);

  private static bool SameFields(MergeShape shape, IReadOnlyDictionary<string, JsonNode> a, IReadOnlyDictionary<string, JsonNode> b) =>
    a.Keys.Union(b.Keys, StringComparer.Ordinal).Where(k => !shape.NotCompared.Contains(k))
      .All(k => Same(a.GetValueOrDefault(k), b.GetValueOrDefault(k), shape.NotCompared));

  /// The object a record's merged fields sit in: `FieldRoot` when the shape names one.
  private static JsonObject FieldsOf(MergeShape shape, JsonObject root)
  {
    if (shape.FieldRoot is null) return root;
    if (root[shape.FieldRoot] is not JsonObject fields) root[shape.FieldRoot] = fields = new JsonObject();
    return fields;
  }

  /// The merged fields of a record: every field but the carried ones and the edit.
  private static IEnumerable<KeyValuePair<string, JsonNode?>> Fields(MergeShape shape, JsonObject root) =>
    shape.FieldRoot is null
      ? root.Where(p => p.Key != RecordEdit.Property && !shape.Carried.Contains(p.Key))
      : (root[shape.FieldRoot] as JsonObject ?? []).AsEnumerable();

  /// `target` with `source`'s fields in `group`: a field the source does not have is dropped.
  private static void CopyGroup(MergeShape shape, JsonObject target, JsonObject source, string group)
  {
    var into = FieldsOf(shape, target);
    foreach (var (field, _) in Fields(shape, target).Where(f => shape.GroupOf(f.Key) == group).ToList())
      into.Remove(field);
    foreach (var (field, value) in Fields(shape, source).Where(f => shape.GroupOf(f.Key) == group).ToList())
      into[field] = value?.DeepClone();
  }

  private static void Set(JsonObject target, string field, JsonNode? value)
  {
    if (value is null) target.Remove(field);
    else target[field] = value.DeepClone();
  }
}
