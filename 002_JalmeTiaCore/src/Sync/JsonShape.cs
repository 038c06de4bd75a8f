using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace JalmeTia.Core.Sync;

/// <summary>
/// Checks that a deserialized value has every piece its JSON contract requires, so a missing piece is named by its
/// place rather than surfacing later as a bare <see cref="JsonException"/>.
/// </summary>
public static class JsonShape
{
    /// <summary>
    /// More nesting than any real payload has, so a walk stops this far down rather than overflowing its own stack.
    /// </summary>
    private const int MaxDepth = 32;

    /// <summary>Reads each property's declared nullability; not thread-safe, so used under a lock.</summary>
    private static readonly NullabilityInfoContext Nullability = new();

    /// <summary>
    /// Null when <paramref name="value"/> has every piece its shape requires, right on down: present and not null
    /// where the property is non-nullable, every element not null for a non-nullable element type, and the same for
    /// the values of a dictionary -- otherwise the name of the first place it is not, in the
    /// <c>Parameter.Member.Nested</c> style.
    /// </summary>
    public static string? Missing(object value, JsonSerializerOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (value is null)
            return "it is empty";

        // NullabilityInfoContext is not thread-safe, so one lock around the whole walk.
        lock (Nullability)
        {
            // The walk starts with an empty path, so problems at the top level are named by the
            // member alone, with no leading dot.
            return Walk(value, options, path: "", depth: 0);
        }
    }

    private static string? Walk(object value, JsonSerializerOptions options, string path, int depth)
    {
        // Stop at any leaf (see IsLeaf), and anywhere past MaxDepth.
        if (depth > MaxDepth || IsLeaf(value))
            return null;

        // Types the options cannot describe are passed over rather than reported as missing.
        JsonTypeInfo typeInfo;
        try
        {
            typeInfo = options.GetTypeInfo(value.GetType());
        }
        catch (NotSupportedException)
        {
            return null;
        }

        switch (typeInfo.Kind)
        {
            case JsonTypeInfoKind.Object:
                foreach (var property in typeInfo.Properties)
                {
                    // No getter, or neither a setter nor a constructor parameter for it: the deserializer never
                    // fills it, so there is nothing here to require.
                    if (property.Get == null || (property.Set == null && property.AssociatedParameter == null))
                        continue;

                    var name = path.Length == 0 ? property.Name : $"{path}.{property.Name}";
                    var propertyValue = property.Get(value);

                    if (propertyValue == null)
                    {
                        // Null is fine for a value type, a nullable property or a nullable constructor parameter;
                        // anywhere else the piece is missing.
                        if (property.PropertyType.IsValueType || property.IsGetNullable)
                            continue;
                        if (property.AssociatedParameter?.IsNullable == true)
                            continue;
                        return Pascal(name) + " is missing";
                    }

                    // Strings, dictionaries and primitive arrays are enumerable but are not walked
                    // element by element; dictionaries go through Walk so that their values are
                    // checked.
                    if (propertyValue is IEnumerable elements and not string && !IsDictionary(propertyValue) && !IsLeaf(propertyValue))
                    {
                        // Elements are checked against the property's declared element
                        // nullability, which is only available at this point, where the property
                        // is known.
                        var inside = Elements(elements, ElementsMayBeNull(property), options, name, depth + 1);
                        if (inside is not null)
                            return inside;
                    }
                    else
                    {
                        var inside = Walk(propertyValue, options, name, depth + 1);
                        if (inside is not null)
                            return inside;
                    }
                }
                return null;

            case JsonTypeInfoKind.Enumerable:
                // A collection reached without a property, such as the top value or a dictionary
                // value, has no declared nullability, so its null elements are allowed.
                return Elements((IEnumerable)value, mayBeNull: true, options, path, depth + 1);

            case JsonTypeInfoKind.Dictionary:
                // Each pair's value is walked like any other; pairs without a value are passed over.
                foreach (var pair in (IEnumerable)value)
                {
                    // Pair values are read by reflection so that any key and value types work; a
                    // pair is reported under its dictionary's path, with no key in it.
                    var property = pair?.GetType().GetProperty("Value");
                    if (property?.GetValue(pair) is not { } pieceValue)
                        continue;
                    var inside = Walk(pieceValue, options, path, depth + 1);
                    if (inside is not null)
                        return inside;
                }
                return null;

            default:
                return null;
        }
    }

    private static string? Elements(IEnumerable items, bool mayBeNull, JsonSerializerOptions options, string path, int depth)
    {
        var index = 0;
        foreach (var element in items)
        {
            // Indexes count every element, nulls included, so 'Lines[2]' names the third item as
            // it appears in the JSON.
            var location = $"{path}[{index++}]";
            if (element == null)
            {
                if (mayBeNull)
                    continue;
                return Pascal(location) + " is missing";
            }
            // The depth was already raised by the caller, so each element is at the depth of its
            // collection plus one.
            var inside = Walk(element, options, location, depth);
            if (inside is not null)
                return inside;
        }
        return null;
    }

    /// <summary>
    /// Whether a collection's element may be null, from the element type's declared nullability, else from its
    /// single generic argument's, else (nothing declared) always.
    /// </summary>
    private static bool ElementsMayBeNull(JsonPropertyInfo property)
    {
        var elementType = property.AttributeProvider switch
        {
            PropertyInfo p => Nullability.Create(p),
            FieldInfo f => Nullability.Create(f),
            _ => null,
        };
        // Arrays expose ElementType, while generic collections such as List<T> expose one type
        // argument; types with several type arguments fall back to allowing null.
        var result = elementType?.ElementType
            ?? (elementType?.GenericTypeArguments is { Length: 1 } typeArguments ? typeArguments[0] : null);
        // Value-type elements can never be null here, so they are treated as allowed.
        return result is null || result.Type.IsValueType || result.ReadState != NullabilityState.NotNull;
    }

    /// <summary>
    /// Whether to treat <paramref name="value"/> as one JSON token rather than something to walk deeper: a string,
    /// a scalar, an enum, or an array of primitives or enums.
    /// </summary>
    private static bool IsLeaf(object value) => value switch
    {
        string or JsonElement or decimal or DateTimeOffset or DateTime or DateOnly or TimeOnly or TimeSpan or Guid => true,
        _ when value.GetType().IsPrimitive || value.GetType().IsEnum => true,
        Array array => array.GetType().GetElementType() is { } element && (element.IsPrimitive || element.IsEnum),
        _ => false,
    };

    /// <summary>
    /// Whether <paramref name="value"/> is a dictionary: <see cref="System.Collections.IDictionary"/>, or a
    /// generic dictionary or read-only dictionary.
    /// </summary>
    private static bool IsDictionary(object value)
        => value is IDictionary
            || value.GetType().GetInterfaces().Any(i => i.IsGenericType
                && (i.GetGenericTypeDefinition() == typeof(IDictionary<,>) || i.GetGenericTypeDefinition() == typeof(IReadOnlyDictionary<,>)));

    /// <summary>Each dot-joined segment's first character uppercased.</summary>
    private static string Pascal(string path)
        => string.Join('.', path.Split('.').Select(s => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..]));
}
