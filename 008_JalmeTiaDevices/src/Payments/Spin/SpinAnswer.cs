using System.Text;
using System.Text.Json;
using JalmeTia.Core;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Security;

namespace JalmeTia.Devices.Payments.Spin;

/// <summary>
/// One charge SPIn answered for: its code, its text, and the details a merchant names
/// the sale by later.
/// </summary>
/// <remarks>
/// The details are the way the charge was paid, the card's brand and last four digits,
/// the authorisation code, the processor's own reference and the amounts. A merchant who
/// holds a charge's authorisation code and its processor's reference may void it, settle
/// the batch and reconcile a statement to it.
/// </remarks>
public sealed record SpinAnswer(
    string StatusCode,
    string Text,
    string? PaymentType,
    string? Brand,
    string? Last4,
    string? ProcessorReference,
    string? AuthCode,
    decimal? Amount,
    bool Voided,
    string? ReferenceId = null,
    decimal? TotalAmount = null,
    int? DelaySeconds = null)
{
    /// <summary>What a merchant is told about this code.</summary>
    public SpinCategory Category => StatusCode switch
    {
        "0000" => SpinCategory.Approved,
        "0001" => SpinCategory.Partial,
        "1015" => SpinCategory.Declined,
        "1012" => SpinCategory.Cancelled,
        "1000" or "2008" => SpinCategory.Busy,
        "2001" or "2011" or "2005" or "2003" or "2004" => SpinCategory.NotConnected,
        "2002" or "1009" => SpinCategory.AuthRefused,
        "1010" or "2201" or "1013" or "1007" or "1017" or "1016" or "2006" => SpinCategory.Refused,
        "1001" or "2009" => SpinCategory.NotFound,
        _ => SpinCategory.Unsure,
    };

    /// <summary>
    /// Whether this answer is about the attempt the caller asked for.
    /// </summary>
    /// <remarks>
    /// When SPIn names the attempt, the name wins: an answer recalled under a reference no
    /// one asked about cannot have been this attempt's. When it does not, the caller
    /// decides whether silence is enough: one the merchant may force asks about no attempt
    /// in particular, and one a sale acts on demands the name.
    /// </remarks>
    public bool IsAbout(string? id, bool required) =>
        ReferenceId is null ? !required :
        string.Equals(ReferenceId, id, StringComparison.Ordinal);

    /// <summary>
    /// Reads what SPIn answered, and nothing it has no business receiving.
    /// </summary>
    /// <remarks>
    /// Reads the answer field by field, and not its raw text: the text is added
    /// to a receipt, a file and a page, and so holds nothing it was not written
    /// to hold. The account's own authorisation key is one such value, and each
    /// caller passes it as <paramref name="hide"/>.
    /// </remarks>
    public static SpinAnswer? Parse(ReadOnlySpan<byte> body, string? hide = null)
    {
        JsonDocument doc;
        try
        {
            // A depth of 16 turns away a body nested deeper than any answer read here, so a deeply
            // nested one is refused as unreadable.
            var reader = new Utf8JsonReader(body, new JsonReaderOptions { MaxDepth = 16 });
            // An empty body, or one holding only whitespace, leaves nothing to read and is treated
            // like a body that does not parse.
            if (!JsonDocument.TryParseValue(ref reader, out var read) || read is null)
            {
                return null;
            }
            doc = read;
        }
        catch (JsonException)
        {
            return null;
        }
        using (doc)
        {
            var root = doc.RootElement;
            JsonElement gr, code;
            // Without a four-digit status code there is no answer to categorise, so the whole body
            // is refused rather than read in part.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("GeneralResponse", out gr)
                || gr.ValueKind != JsonValueKind.Object
                || !gr.TryGetProperty("StatusCode", out code)
                || code.ValueKind != JsonValueKind.String
                || code.GetString() is not { Length: 4 } statusCode
                || !statusCode.All(char.IsAsciiDigit))
            {
                return null;
            }
            // A missing or non-object CardData gives null, and every Prop on it below gives null
            // too, so an answer without a card still parses.
            var card = Prop(root, "CardData");
            // What the text must never show: the card's details, the tokens SPIn gave
            // back and the secret the caller passes.
            List<string> secret = [
                Str(Prop(card, "Name")) ?? "",
                Str(Prop(card, "First4")) ?? "",
                Str(Prop(card, "BIN")) ?? "",
                Str(Prop(card, "ExpirationDate")) ?? "",
                Str(Prop(root, "Token")) ?? "",
                Str(Prop(root, "IPosToken")) ?? "",
                hide ?? "",
            ];
            // The host's message is preferred; the general message stands in only when the host's
            // is missing or empty.
            var message = Str(Prop(gr, "HostResponseMessage"));
            var text = message is { Length: > 0 } ? message : Str(Prop(gr, "Message"));
            var amounts = Prop(root, "Amounts");
            var paymentType = Str(Prop(root, "PaymentType"));
            // A reference that is there but not well formed becomes "" rather than null, so
            // IsAbout sees that SPIn named some attempt and finds it is not the one asked about.
            var reference = Str(Prop(root, "ReferenceId"))?.Trim();
            reference = reference is { Length: > 0 and <= SpinReference.MaxLength } && reference.All(char.IsAsciiLetterOrDigit)
                ? reference
                : reference is null ? null : "";
            // A delay SPIn calls for, read as the processor sends it, into whole seconds.
            int? delaySeconds = decimal.TryParse(
                    Str(Prop(gr, "DelayBeforeNextRequest")),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var delay) && delay > 0
                ? (int)Math.Min(Math.Ceiling(delay), 3600)
                : null;
            // Only the text is scrubbed; every other field is already limited to fixed names,
            // digits or short runs of letters.
            return new(
                statusCode, SpinText.Scrub(text, secret),
                PaymentTypes.FirstOrDefault(t =>
                        string.Equals(t, paymentType, StringComparison.OrdinalIgnoreCase)),
                Clean(Str(Prop(card, "CardBrand")), 20, letters: true)
                    ?? Clean(Str(Prop(card, "CardType")), 20, letters: true),
                Str(Prop(card, "Last4")) is { Length: 4 } l && l.All(char.IsAsciiDigit) ? l : null,
            // What the processor gave this charge by, a reconciliation reads it by.
            Reference(Str(Prop(root, "PNReferenceId")))
                ?? Reference(Str(Prop(root, "RRN"))),
                Clean(Str(Prop(root, "AuthCode")), 12, letters: false),
                Number(Prop(amounts, "Amount")),
                Prop(root, "Voided") is { ValueKind: JsonValueKind.True },
                reference, Number(Prop(amounts, "TotalAmount")), delaySeconds);
        }
    }

    internal static JsonElement? Prop(JsonElement? element, string name)
    {
        // Anything but an object, and null, give null, so chained lookups never throw on a missing
        // level.
        if (element is not { ValueKind: JsonValueKind.Object } e)
        {
            return null;
        }
        // Names are matched whatever their case.
        foreach (var p in e.EnumerateObject())
        {
            // The first property whose name matches is used; a later duplicate differing only by
            // case is ignored.
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return p.Value;
            }
        }
        return null;
    }

    /// <summary>
    /// A number is kept as its raw text, so 1234 and "1234" read alike; a boolean, object or array
    /// gives null.
    /// </summary>
    internal static string? Str(JsonElement? element) => element?.ValueKind switch
    {
        JsonValueKind.String => element.Value.GetString(),
        JsonValueKind.Number => element.Value.GetRawText(),
        _ => null,
    };

    // SPIn answers a sum as a quoted figure or as a number.
    private static decimal? Number(JsonElement? element)
    {
        // "12.50" and 12.50 both read as 12.50; anything else gives null.
        var raw = element?.ValueKind switch
        {
            JsonValueKind.String => element.Value.GetString(),
            JsonValueKind.Number => element.Value.GetRawText(),
            _ => null,
        };
        // Zero and negative sums give null, as does a figure too large for a decimal.
        return decimal.TryParse(
                raw,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var amount) && amount > 0 ? amount : null;
    }

    // The names SPIn calls the ways a charge was paid.
    private static readonly string[] PaymentTypes =
        ["Credit", "Debit", "EBT_Food", "EBT_Cash", "Card", "Cash", "Check", "Gift"];

    internal static string? Clean(string? raw, int max, bool letters)
    {
        // Only for a brand are spaces and dashes kept; an authorisation code keeps letters and
        // digits only.
        var clean = raw is null ? null : new string([.. raw.Where(c =>
            char.IsAsciiLetterOrDigit(c) || (letters && (c is ' ' or '-')))]).Trim();
        // A value that is empty after cleaning, or longer than max, gives null rather than being
        // cut short.
        return clean is not null && clean.Length > 0 && clean.Length <= max ? clean : null;
    }

    // A processor's own reference, kept only in what it is and what it is not: a
    // report's index is a line's worth of letters, digits and the usual separators, and
    // never card data, which is this program's business to keep off every channel.
    internal static string? Reference(string? raw)
    {
        var clean = raw?.Trim();
        // A reference that the card filter would alter is dropped whole rather than kept in part.
        return clean is { Length: > 0 and <= 40 } && clean.All(c =>
                char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_') &&
            JalmeTia.Core.Payments.CardNumberFilter.Redact(clean) == clean
            ? clean : null;
    }
}
