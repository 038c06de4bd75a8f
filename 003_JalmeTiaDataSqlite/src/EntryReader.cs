using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalmeTia.Core;
using JalmeTia.Core.Sync;
using JalmeTia.Data;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// What this program, or a program reading its log, can make of the entries: which kinds,
/// up to what schema, under which program version, and the fingerprint two registers
/// exchange on reconnecting.
/// </summary>
public sealed class EntryReader
{
    /// <summary>
    /// Signature is built once here from the sorted pairs, so two readers with the same kinds and
    /// schemas always give the same string whatever order the dictionary enumerates in.
    /// </summary>
    private EntryReader(IReadOnlyDictionary<string, int> schemas, string programVersion)
    {
        Schemas = schemas;
        ProgramVersion = programVersion;
        Signature = string.Join(';', schemas
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => $"{kv.Key}={kv.Value.ToString(CultureInfo.InvariantCulture)}"));
    }

    /// <summary>What this program's definitions are: kind to the highest schema it reads.</summary>
    public static EntryReader ThisProgram { get; } = new(
        EntryKinds.Schemas,
        Core.ProgramVersion.Of(typeof(EntryReader).Assembly).ToString());

    public IReadOnlyDictionary<string, int> Schemas { get; }
    public string ProgramVersion { get; }

    /// <summary>Kind=schema pairs, sorted, joined: equal exactly when the two lists are the same.</summary>
    public string Signature { get; }

    /// <summary>
    /// A kind absent from Schemas is never readable; a known kind is readable at any schema up to
    /// its highest unless that kind and schema are retired.
    /// </summary>
    public bool CanRead(string kind, int schema) =>
        Schemas.TryGetValue(kind, out var highest) && schema <= highest
        && !EntryKinds.IsRetired(kind, schema);

    /// <summary>The version handshake this program offers, for register <paramref name="register"/>.</summary>
    public VersionAdvert Advert(int register) => new(register, ProgramVersion, Schemas);

    /// <summary>This reader as though the program were a different version or kinds were
    /// moved: what a register on an older or newer program reads the log as. Each change
    /// is a kind and its schema, null for a kind that register does not reach.</summary>
    internal EntryReader Reading(
        string version, params (string Kind, int? Schema)[] changes)
    {
        // Copied with an ordinal comparer so the changes below never alter the Schemas of this
        // reader or of ThisProgram.
        var schemas = new Dictionary<string, int>(Schemas, StringComparer.Ordinal);
        foreach (var (kind, schema) in changes)
        {
            // A null schema removes the kind, so the derived reader's CanRead is false for it at
            // every schema.
            if (schema is { } wrote) schemas[kind] = wrote; else schemas.Remove(kind);
        }

        return new EntryReader(schemas, version);
    }

    /// <summary>The projection key a saved definition holds, read from its payload: the one
    /// field that says which record this entry is about. Null for a kind without such a key
    /// or a payload that does not carry it.</summary>
    public static string? HeldKey(string kind, string payload)
    {
        ArgumentNullException.ThrowIfNull(kind);
        ArgumentNullException.ThrowIfNull(payload);
        // Each saved kind maps to the payload field holding its identity and to the function that
        // prefixes it; kinds not listed have no held key.
        var key = kind switch
        {
            "dealer.saved" => ("id", (Func<string, string>)(v => $"dealer:{v}")),
            "booth.saved" => ("id", (Func<string, string>)(v => $"booth:{v}")),
            "item-type.saved" => ("id", (Func<string, string>)(v => $"item-type:{v}")),
            "dealer-sale.saved" => ("id", (Func<string, string>)(v => $"dealer-sale:{v}")),
            "settings-section.saved" => ("section", (Func<string, string>)Projector.SettingsKey),
            "user.saved" => ("id", (Func<string, string>)Projector.UserKey),
            "user-display.saved" => ("userId", (Func<string, string>)Projector.UserDisplayKey),
            "customer.saved" => ("id", (Func<string, string>)Projector.CustomerKey),
            "time-clock-person.saved" => ("id", (Func<string, string>)(v => $"time-clock-person:{v}")),
            "register.saved" => ("station", (Func<string, string>)(v => $"register:{v}")),
            "check.issued" or "check.voided" or "check.reprinted"
                => ("number", (Func<string, string>)(v => CheckKey(v))),
            _ => (null, null),
        };
        var (field, idKey) = key;
        if (field is null || idKey is null) return null;

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(payload);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object
                || !doc.RootElement.TryGetProperty(field, out var value)) return null;
            // A numeric id keeps its raw JSON text, so 7 and 7.0 give different keys; booleans,
            // nulls and objects give no key.
            var raw = value.ValueKind switch
            {
                System.Text.Json.JsonValueKind.String => value.GetString(),
                System.Text.Json.JsonValueKind.Number => value.GetRawText(),
                _ => null,
            };
            // A GUID spelled another way is the same record; the key must not care.
            return string.IsNullOrWhiteSpace(raw)
                ? null : idKey(field == "id" && Guid.TryParse(raw, out var g) ? g.ToString("D") : raw);
        }
        catch (System.Text.Json.JsonException)
        {
            // A payload that is not valid JSON is treated like one lacking the field: no key
            // rather than an exception.
            return null;
        }
    }

    /// <summary>
    /// The identity a check claims as a held key: one definition, on the claiming side and
    /// the one that refuses to be claimed.
    /// </summary>
    public static string CheckKey(string number) => $"check:{number}";

    /// <summary>What a saved definition is about, as a sentence: a check sets aside a check,
    /// not "another conflicting saved definition".</summary>
    public static string Describe(string heldKey)
    {
        ArgumentNullException.ThrowIfNull(heldKey);
        var i = heldKey.IndexOf(':', StringComparison.Ordinal);
        // Prefix keeps the colon so it matches the switch cases; a key without a colon matches
        // none and reads as "This record". For "settings:tax" the number is "tax".
        var (prefix, number) = i < 0 ? (heldKey, "") : (heldKey[..(i + 1)], heldKey[(i + 1)..]);
        return prefix switch
        {
            "dealer:" => "This vendor",
            "booth:" => "This booth",
            "item-type:" => "This item type",
            "dealer-sale:" => "This vendor sale",
            "settings:" => $"The {number} section of the settings",
            "user:" => "This user",
            "customer:" => "This customer",
            "user-display:" => "This person's display settings",
            "time-clock-person:" => "This person on the time clock",
            "check:" => $"Check number {number}",
            _ => "This record",
        };
    }
}
