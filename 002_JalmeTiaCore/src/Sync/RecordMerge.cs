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

/// Reading records' payloads and naming the versions the merge makes of them.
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
}
