namespace JalmeTia.Core.Sync;

using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

/// An edit declared on a record's payload: the older records it supersedes
/// (`Base`), and the names it changed and left the same.
public sealed record RecordEdit(
  System.Collections.Generic.IReadOnlyList<System.Guid> Base,
  System.Collections.Generic.IReadOnlyList<string>? Changed,
  System.Collections.Generic.IReadOnlyList<string>? Same = null)
{
  public const string Property = "edit";

  /// The edit from an entry's root object, or null when none is declared OR
  /// the declaration is malformed: an ill-formed one changes nothing.
  public static RecordEdit? Of(System.Text.Json.Nodes.JsonObject root)
  {
    ArgumentNullException.ThrowIfNull(root);
    if (root[Property] is not System.Text.Json.Nodes.JsonObject node
        || node["base"] is not System.Text.Json.Nodes.JsonArray baseNode) return null;
    var bases = new System.Collections.Generic.List<System.Guid>();
    foreach (System.Text.Json.Nodes.JsonNode? b in baseNode)
    {
      // One unreadable or non-GUID base entry rejects the whole edit rather than being skipped.
      if (b is not System.Text.Json.Nodes.JsonValue v || !v.TryGetValue<string>(out var text)
          || !System.Guid.TryParse(text, out var id)) return null;
      bases.Add(id);
    }
    System.Text.Json.Nodes.JsonNode? changedNode = node["changed"];
    // A missing `changed` yields a replacing edit, and any `same` is then ignored.
    if (changedNode is null) return new RecordEdit(bases, null);
    if (Names(changedNode) is not { } changed) return null;
    // A present but malformed `same` rejects the edit even when `changed` is well formed.
    if (node["same"] is { } sameNode && Names(sameNode) is null) return null;
    return new RecordEdit(bases, changed, node["same"] is { } same ? Names(same) : null);
  }

  /// The edit written over a create's payload, as the field
  /// `RecordEdit.Property` — replacing any earlier declaration of one.
  public string Into(string payload)
  {
    var root = RecordMerge.Parse(payload);
    // Any earlier declaration is dropped first so the rewritten payload carries exactly one.
    _ = root.Remove(Property);
    var node = new System.Text.Json.Nodes.JsonObject
    {
      ["base"] = new System.Text.Json.Nodes.JsonArray([.. Base.Select(b => (System.Text.Json.Nodes.JsonNode?)System.Text.Json.Nodes.JsonValue.Create(b.ToString("D")))]),
    };
    // A null `changed` is left out of the declaration.
    if (Changed is not null)
    {
      node["changed"] = new System.Text.Json.Nodes.JsonArray([.. Changed.Select(c => (System.Text.Json.Nodes.JsonNode?)System.Text.Json.Nodes.JsonValue.Create(c))]);
    }
    // An empty `same` is left out, never written as an empty array.
    if (Same is { Count: > 0 })
    {
      node["same"] = new System.Text.Json.Nodes.JsonArray([.. Same.Select(c => (System.Text.Json.Nodes.JsonNode?)System.Text.Json.Nodes.JsonValue.Create(c))]);
    }
    root[Property] = node;
    return root.ToJsonString();
  }

  /// True when this declares a creating edit (no base).
  public bool Creates => Base.Count == 0;

  /// True when this declares a replacing edit.
  public bool Replaces => Changed is null && Base.Count > 0;

  /// A name array, or null when the node is not an array of strings: a
  /// wrong-typed declaration rejects the edit, it never throws.
  internal static System.Collections.Generic.List<string>? Names(System.Text.Json.Nodes.JsonNode node)
  {
    if (node is not System.Text.Json.Nodes.JsonArray array) return null;
    var names = new System.Collections.Generic.List<string>();
    foreach (System.Text.Json.Nodes.JsonNode? name in array)
    {
      // A non-string item, such as a number or nested array, fails the whole list instead of
      // throwing.
      if (name is not System.Text.Json.Nodes.JsonValue v || !v.TryGetValue<string>(out var text)) return null;
      names.Add(text);
    }
    return names;
  }

}
