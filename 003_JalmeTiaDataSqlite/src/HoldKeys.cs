using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// The <i>names</i> a write touches, derived from the entries it is about to record. Two writes that touch disjoint names can proceed
/// together; two that share a name conflict.
/// </summary>
public static class HoldKeys
{
    /// Past this many fine keys, the entries are declared by their coarse prefixes instead.
    public const int MaxFine = 50;

    public const string StoredValue = "stored-value:";
    public const string Layaway = "layaway:";
    public const string Sale = "sale:";
    public const string DealerAccount = "dealer-account:";
    public const string DealerCode = "dealer-code:";
    public const string BoothCode = "booth-code:";
    public const string ItemTypeCode = "item-type-code:";
    public const string CheckPays = "check-pays:";

    /// <summary>
    /// The keys the recorded entries touch, sorted. When they run past <see cref="MaxFine"/>, their <i>coarse</i> prefixes are returned
    /// instead; a coarse name ends in its colon, and <see cref="Conflict"/> reads the two spellings against each other.
    /// </summary>
    public static IReadOnlyList<string> Of(IEnumerable<LogEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // Ordinal sorting gives every caller the same order, so two writers claiming overlapping
        // sets meet their shared keys in the same sequence.
        var keys = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            // Duplicates across entries collapse here, so the MaxFine count is of distinct keys,
            // not of entries.
            keys.UnionWith(Of(entry.Kind, entry.Payload));
        }

        // Past MaxFine distinct keys, each key collapses to its prefix, so 60 "sale:" keys become
        // the single coarse "sale:", which Conflict treats as overlapping every fine "sale:…" key.
        return keys.Count > MaxFine
            ? [.. keys.Select(Coarse).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)]
            : [.. keys];
    }

    /// The coarse form of a key: the prefix through its first colon, or the key itself when it has none.
    public static string Coarse(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        var colon = key.IndexOf(':', StringComparison.Ordinal);
        // "sale:R1-7" becomes "sale:"; a key with no colon is its own coarse form.
        return colon < 0 ? key : key[..(colon + 1)];
    }

    /// Two declarations name the same key: one equals the other, or one is a coarse prefix the other spells out in full.
    public static bool Conflict(string a, string b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        // The trailing-colon test keeps "sale:" matching "sale:R1-7" while "sale" alone never
        // matches it by prefix.
        return string.Equals(a, b, StringComparison.Ordinal)
               || a.EndsWith(':') && b.StartsWith(a, StringComparison.Ordinal)
               || b.EndsWith(':') && a.StartsWith(b, StringComparison.Ordinal);
    }

    /// The keys one entry's kind and payload touch, sorted; none when the payload is not a JSON object.
    public static IReadOnlyList<string> Of(string kind, string payload)
    {
        ArgumentNullException.ThrowIfNull(kind);
        ArgumentNullException.ThrowIfNull(payload);
        var keys = new SortedSet<string>(StringComparer.Ordinal);
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(payload);
        }
        catch (JsonException)
        {
            // A payload that is not valid JSON touches no keys rather than failing the write.
            return [];
        }

        // The document is only disposed on the parsed path; the early returns above never opened
        // one.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return [];
            }

            switch (kind)
            {
                case "sale.completed":
                    foreach (var account in Texts(root, "tenders", "storedValue", "accountId"))
                    {
                        Add(StoredValue, account);
                    }

                    foreach (var card in Texts(root, "giftCards", "card", "accountId"))
                    {
                        Add(StoredValue, card);
                    }

                    // Layaway ids pass through Guids so the same id spelled in another case or
                    // format yields one key.
                    Add(Layaway, Text(root, "layawayOf"), Guids);
                    // A return holds the original sale, so a return and a correction of that sale
                    // serialize.
                    if (Find(root, "returnOf") is { ValueKind: JsonValueKind.Object } returnOf)
                    {
                        Add(Sale, Invoice(returnOf));
                    }

                    break;
                case "sale.corrected":
                    if (Find(root, "invoice") is { ValueKind: JsonValueKind.Object } invoice)
                    {
                        Add(Sale, Invoice(invoice));
                    }

                    break;
                case "stored-value.adjusted":
                    Add(StoredValue, Text(root, "account", "accountId"));
                    break;
                case "card-attempt.recorded":
                    if (Find(root, "sale") is { ValueKind: JsonValueKind.Object } saleAttempt)
                    {
                        Add(Sale, Invoice(saleAttempt));
                    }

                    break;
                case "layaway.opened":
                    Add(Layaway, Text(root, "id"), Guids);
                    break;
                case "layaway.paid":
                case "layaway.cancelled":
                    Add(Layaway, Text(root, "layawayId"), Guids);
                    break;
                case "dealer-account.posted":
                    Add(DealerAccount, Text(root, "dealerCode"), JalmeTia.Core.Sales.Dealer.NormaliseCode);
                    break;
                case "commission.changed":
                    var commission = Text(root, "dealerCode");
                    // A commission change without a dealer code holds one shop-wide key instead of
                    // any dealer's account.
                    keys.Add(commission is { Length: > 0 }
                        ? DealerAccount + JalmeTia.Core.Sales.Dealer.NormaliseCode(commission)
                        : "commission:shop");
                    break;
                case "end-of-day.taken":
                case "end-of-day.reopened":
                    Add("end-of-day:", Text(root, "day"));
                    break;
                case "job.claimed":
                    Add("job:", Text(root, "key"));
                    break;
                case "conflict.decided":
                    var kindDecided = Text(root, "kind");
                    var subject = Text(root, "subject");
                    // Both parts are required; a key from only one of them could match an
                    // unrelated decision.
                    if (kindDecided is { Length: > 0 } && subject is { Length: > 0 })
                    {
                        keys.Add("conflict:" + kindDecided + ":" + subject);
                    }

                    break;
                case "email.queued":
                    Add("email:", Text(root, "id"), Guids);
                    break;
                case "email.attempted":
                    Add("email:", Text(root, "messageId"), Guids);
                    break;
                case "vendor-portal.saved":
                    Add("vendor-portal:", Text(root, "vendorId"), Guids);
                    break;
                case "vendor-w9.decided" or "vendor-w9.received":
                    Add("vendor-w9:", Text(root, "submissionId"));
                    break;
                case "vendor-change.decided":
                    Add("vendor-change:", Text(root, "requestId"));
                    break;
                case "form1099.issued":
                    if (Text(root, "vendorCode") is { Length: > 0 } vendorOn
                        && Text(root, "year") is { Length: > 0 } yearOn)
                    {
                        // The dealer code is normalised the same way as dealer-account keys, and
                        // the year keeps one issue per vendor per year apart from other years.
                        keys.Add("form1099:" + JalmeTia.Core.Sales.Dealer.NormaliseCode(vendorOn) + ":" + yearOn);
                    }

                    break;
                case "time-clock-person.saved":
                    Add("time-clock:", Text(root, "id"), Guids);
                    break;
                case "time-clock.punched":
                    Add("time-clock:", Text(root, "personId"), Guids);
                    break;

                // A register row and its aliases: the row's own held key, its code, and each alias under the register's code prefix.
                case "dealer.saved":
                case "booth.saved":
                case "item-type.saved":
                    // The register's own held key is added alongside the code and alias keys, so
                    // renaming a code still conflicts with the row itself.
                    var codeKey = EntryReader.HeldKey(kind, payload);
                    if (codeKey is not null)
                    {
                        keys.Add(codeKey);
                    }

                    var aliasPrefix = kind switch
                    {
                        "dealer.saved" => DealerCode,
                        "booth.saved" => BoothCode,
                        _ => ItemTypeCode,
                    };
                    // Codes are upper-cased here, so "a12" and "A12" claim the same name.
                    Add(aliasPrefix, Text(root, "code"), static code => code.ToUpperInvariant());
                    if (Find(root, "aliases") is { ValueKind: JsonValueKind.Array } aliasList)
                    {
                        foreach (var alias in aliasList.EnumerateArray())
                        {
                            if (alias.ValueKind == JsonValueKind.String)
                            {
                                // A blank alias key is skipped so no bare prefix is added, which
                                // would act as a coarse key on every code in that register.
                                var key = JalmeTia.Core.Sales.AliasList.Key(alias.GetString() ?? "");
                                if (key is { Length: > 0 })
                                {
                                    keys.Add(aliasPrefix + key);
                                }
                            }
                        }
                    }

                    break;

                // A written check and its corrections are held by the check's number.
                case "check.issued" or "check.voided" or "check.reprinted":
                    if (Text(root, "number") is { Length: > 0 } checkNumber)
                    {
                        // A missing or non-Guid book falls back to the register's check key, so
                        // checks without a book still serialize by number.
                        keys.Add(CheckNumber(Text(root, "book"), checkNumber));
                    }

                    if (kind == "check.issued")
                    {
                        // Only an issue holds what it pays for; voids and reprints touch just the
                        // check itself.
                        Add(CheckPays, Text(root, "paysFor"));
                    }

                    break;
                default:
                    // Any other kind relies on the register's own key; a null result means the
                    // entry touches nothing.
                    var own = EntryReader.HeldKey(kind, payload);
                    if (own is not null)
                    {
                        keys.Add(own);
                    }

                    break;
            }
        }

        return [.. keys];

        // Adds the prefix plus the value, trimmed and shaped by the given function, when the value is present and non-blank.
        void Add(string prefix, string? value, Func<string, string>? shape = null)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                // Values are trimmed before shaping, so padded and unpadded spellings give one
                // key.
                keys.Add(prefix + (shape is null ? value.Trim() : shape(value.Trim())));
            }
        }
    }

    /// The name of a check: under its book's id where the book parses as a non-empty Guid, otherwise the register's own check key.
    public static string CheckNumber(string book, string number)
    {
        // Guid.Empty is treated as no book, so the all-zero id never becomes a shared check
        // prefix.
        return Guid.TryParse(book, out var id) && id != Guid.Empty
            ? FormattableString.Invariant($"check:{id:D}:{number}")
            : EntryReader.CheckKey(number);
    }

    /// An identifier in the Guid's "D" spelling where it parses as one, otherwise as given.
    private static string Guids(string text)
    {
        // The "D" form is lowercase with hyphens, so brace, uppercase and plain spellings of one
        // Guid agree.
        return Guid.TryParse(text, out var id) ? id.ToString("D") : text;
    }

    /// A sale's invoice number as "register-sequence", or <see langword="null"/> when either part is missing.
    private static string? Invoice(JsonElement number)
    {
        // A missing part yields null, which Add skips, so no "sale:" key is built from half an
        // invoice.
        return Text(number, "register") is { Length: > 0 } register && Text(number, "sequence") is { Length: > 0 } sequence
            ? FormattableString.Invariant($"{register}-{sequence}")
            : null;
    }

    /// A nested value reached down a path of property names, or <see langword="null"/>.
    private static JsonElement? Find(JsonElement element, params string[] path)
    {
        var current = element;
        foreach (var name in path)
        {
            // A path through a non-object stops with null instead of throwing.
            if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(name, out var next))
            {
                return null;
            }

            current = next;
        }

        return current;
    }

    /// A nested text value read down a path of property names, or <see langword="null"/>.
    private static string? Text(JsonElement element, params string[] path)
    {
        return Find(element, path) is { } found ? AsText(found) : null;
    }

    /// A string's value, or a number as its own raw text; otherwise <see langword="null"/>.
    private static string? AsText(JsonElement value)
    {
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            _ => null,
        };
    }

    /// Every non-empty text a list of objects holds at a path within each of them, in order.
    private static IEnumerable<string> Texts(JsonElement root, string list, params string[] path)
    {
        if (Find(root, list) is not { ValueKind: JsonValueKind.Array } items)
        {
            yield break;
        }

        foreach (var item in items.EnumerateArray())
        {
            // Empty strings are dropped here, and whitespace-only ones by Add later.
            if (Text(item, path) is { Length: > 0 } text)
            {
                yield return text;
            }
        }
    }
}
