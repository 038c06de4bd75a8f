using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace JalmeTia.Core.Security;

/// <summary>
/// The one way a record is written as the text its approval is signed over: web names, enums by
/// name, nothing indented, and only the members it is read back into - so every register writes the
/// same record the same way.
/// </summary>
public static class RecordCanonical
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        WriteIndented = false,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { StoredOnly } },
    };

    /// <summary>Leaves out every member without a setter: what is worked out from the record is not the record.</summary>
    private static void StoredOnly(JsonTypeInfo info)
    {
        if (info.Kind is not JsonTypeInfoKind.Object) return;
        for (var i = info.Properties.Count - 1; i >= 0; i--)
        {
            if (info.Properties[i].Set is null) info.Properties.RemoveAt(i);
        }
    }
}
