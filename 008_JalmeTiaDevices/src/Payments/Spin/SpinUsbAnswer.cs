using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml;

namespace JalmeTia.Devices.Payments.Spin;

/// <summary>
/// A Spin XML answer read from a USB terminal: the amounts, the card brand and final digits, the
/// authorization and processor references, and the terminal's own words.
/// </summary>
/// <remarks>
/// ResultCode is a string because it may be negative. The card's own ExtData entries are never
/// kept as values; they only serve to scrub the result texts through SpinText.Scrub. A frame
/// longer than MaxLength is read as nothing.
/// </remarks>
public sealed record SpinUsbAnswer(
    string ResultCode, string Text, string RefId, string TransType, string PaymentType, bool Voided,
    string Brand, string Last4, string ProcessorReference, string AuthCode,
    decimal? Amount, decimal? BaseAmount, decimal? TotalAmount, decimal? Fee,
    bool PartialApproval, decimal? ApprovedAmount, decimal? DueAmount, bool SurchargeApplied,
    string HostResponseCode, string Invoice, string Batch)
{
    private static readonly string[] PaymentTypes =
        ["Credit", "Debit", "EBT_Food", "EBT_Cash", "Gift", "Card", "Cash", "Check"];

    /// <summary>The ExtData keys kept as values.</summary>
    private static readonly HashSet<string> Kept = new(StringComparer.OrdinalIgnoreCase)
    { "Amount", "BaseAmount", "TotalAmt", "Fee", "CardType", "AcntLast4",
      "isPartialApprovalTxn", "approvedAmnt", "dueAmnt", "isSurChargeApplied",
      "InvNum", "BatchNum", "RRN", "txnId", "NumTrans" };

    /// <summary>
    /// The ExtData keys that describe the card itself: held apart, never kept as values.
    /// </summary>
    private static readonly string[] CardOnly = ["BIN", "AcntFirst4", "ExpDate", "Name"];

    /// <summary>
    /// Kept keys that are dropped when they are written after the cardholder's Name.
    /// </summary>
    private static readonly HashSet<string> BeforeName = new(StringComparer.OrdinalIgnoreCase)
    { "Amount", "dueAmnt", "isPartialApprovalTxn", "approvedAmnt",
      "InvNum", "CardType", "Fee", "BatchNum", "AcntLast4" };

    /// <summary>A largest plausible answer.</summary>
    public const int MaxLength = 256 * 1024;

    /// <summary>
    /// HostResponseCode values read as an issuer approval; on a failed result they make the
    /// outcome unsure.
    /// </summary>
    public static readonly IReadOnlySet<string> ApprovalCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    { "00", "08", "10", "11", "85", "87", "Y1", "Y3" };

    /// <summary>HostResponseCode values read as a decline.</summary>
    public static readonly IReadOnlySet<string> DeclineCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    { "01", "02", "04", "05", "07", "12", "13", "14", "15", "41", "43", "51", "54", "55", "57", "58",
      "59", "61", "62", "63", "65", "75", "78", "N7", "R0", "R1" };

    public bool IsSuccess => ResultCode == "0";

    /// <summary>Whether the host itself answered (a response code or a message of its own).</summary>
    public bool HostAnswered { get; init; }

    /// <summary>
    /// The outcome of the answer, so a declined card is told apart from one whose result is not
    /// known: paying again after an unsure answer may repeat a charge that was approved.
    /// </summary>
    public SpinUsbCategory Category
    {
        get
        {
            // The Approved and Partial categories come only from a ResultCode of exactly "0".
            // Every other path below leads to a failed or unknown outcome.
            if (ResultCode == "0")
                return PartialApproval ? SpinUsbCategory.Partial : SpinUsbCategory.Approved;

            // An approval code on a failed result is never read as either outcome.
            if (HostResponseCode is { } answered && ApprovalCodes.Contains(answered))
                return SpinUsbCategory.Unsure;

            // The busy and refused checks come before the decline check, so a text that says both
            // "Terminal in use" and "DECLINE" is read as Busy.
            if (Says(Text ?? string.Empty, "Service busy")
                || Says(Text ?? string.Empty, "Terminal in use")
                || Says(Text ?? string.Empty, "handles a different query"))
                return SpinUsbCategory.Busy;

            if (Says(Text ?? string.Empty, "Not pars request"))
                return SpinUsbCategory.Refused;

            if (Says(Text ?? string.Empty, "DECLINE")
                || HostResponseCode is { } declined && DeclineCodes.Contains(declined))
                return SpinUsbCategory.Declined;

            // A cancel counts only while the host has not answered and nothing timed out.
            if (!HostAnswered
                && !(TimedOut(Text ?? string.Empty) || TimedOut(TerminalMessage))
                && (Says(TerminalMessage, "Canceled") || Says(TerminalMessage, "Cancelled")))
                return SpinUsbCategory.Cancelled;

            // Any result this getter cannot place is treated as Unsure, never as Declined, so the
            // till does not charge the card again.
            return SpinUsbCategory.Unsure;
        }
    }

    public CardTerminalSummary Summary { get; init; }

    public int? TransactionCount { get; init; }

    public string TerminalMessage { get; init; }

    /// <summary>A case-insensitive search for a word in the terminal's text.</summary>
    private static bool Says(string text, string what) =>
        text?.Contains(what, StringComparison.OrdinalIgnoreCase) == true;

    private static bool TimedOut(string text) =>
        Says(text, "timeout") || Says(text, "time out") || Says(text, "timed out") || Says(text, "timedout");

    /// <summary>
    /// Whether the answer is about the given reference; an answer without a reference counts only
    /// when none is required.
    /// </summary>
    public bool IsAbout(string id, bool required)
    {
        // When the answer has no RefId, it counts as a match only if the caller did not require
        // one. An empty RefId is not null, so it must match the id exactly.
        return RefId is { } answered ? string.Equals(RefId, id, StringComparison.Ordinal) : !required;
    }

    /// <summary>
    /// Reads a Response element, either at the root or inside an xmp wrapper; null when the text
    /// is too long, is not XML, or carries no whole-number ResultCode. DTDs are prohibited and no
    /// resolver is used. Card data, the iPOSToken, the EMVData and <paramref name="hide"/> are
    /// scrubbed from the texts kept.
    /// </summary>
    public static SpinUsbAnswer Parse(string reply, string hide = null)
    {
        ArgumentNullException.ThrowIfNull(reply);
        // Checking the length before parsing means an oversized reply is rejected without being
        // read. MaxCharactersInDocument then sets the same limit inside the reader.
        if (reply.Length > MaxLength)
            return null;
        XElement root;
        try
        {
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
                MaxCharactersInDocument = MaxLength,
                ConformanceLevel = ConformanceLevel.Document,
            };
            using var reader = XmlReader.Create(new StringReader(reply.Trim()), settings);
            root = XElement.Load(reader);
        }
        catch (XmlException) { return null; }

        // A bare Response at the root, or the first Response inside an xmp wrapper.
        var response = Is(root, "response") ? root : Is(root, "xmp")
            ? root.Elements().FirstOrDefault(e => Is(e, "response")) : null;
        // The ResultCode must be one to six characters long, made of ASCII digits with optional
        // leading '-' signs, such as "0" or "-1". Any other value makes the whole answer null.
        if (response == null || One(response, "ResultCode")?.Trim() is not ({ Length: > 0 and <= 6 } resultCode)
            || resultCode.TrimStart('-') is not { Length: > 0 } resultDigits
            || !resultDigits.All(char.IsAsciiDigit))
            return null;

        var (values, cardRead) = ExtData(One(response, "ExtData"));

        // Everything scrubbed from the texts kept: the tokens, the caller's value, and the card's
        // own entries both raw and decoded, with the cardholder's name also word by word.
        var writtenOut = new List<string>
        {
            One(response, "iPOSToken"),
            One(response, "EMVData"),
            hide,
        };
        // Both the raw value and its percent-decoded form are scrubbed, because the text may hold
        // either one. Distinct stops the same piece from being added twice when decoding changes
        // nothing.
        foreach (var (name, value) in cardRead)
            foreach (var piece in new[] { value, Decode(value) ?? value }.Distinct(StringComparer.Ordinal))
            {
                writtenOut.Add(piece);
                // Each part of the cardholder's name is scrubbed separately, so a text that names
                // the holder in a different order is still caught.
                if (string.Equals(name, "Name", StringComparison.OrdinalIgnoreCase))
                    writtenOut.AddRange(piece.Split([' ', ',', '/', '.', '-', '\''], StringSplitOptions.RemoveEmptyEntries));
            }

        // The host's message first, then RespMSG, then the terminal's prompt.
        var host = Decode(One(response, "HostResponseMessage"));
        var cgi = Decode(One(response, "RespMSG"));
        var prompt = One(response, "Message");
        // An empty host message falls through to RespMSG, and an empty RespMSG falls through to
        // the terminal's prompt. The prompt may still be null.
        var answered = host is { Length: > 0 } ? host
            : cgi is { Length: > 0 } ? cgi
            : prompt;

        // A missing RefId stays null; one that is empty, too long or not letters and digits
        // is kept as empty.
        var echoed = One(response, "RefId")?.Trim();
        // A null RefId means the terminal sent no RefId at all. An empty RefId means it sent one
        // that could not be used, and IsAbout treats the two cases differently.
        var reference = echoed is null
            ? null
            : echoed.Length is 0 or > 50 || !echoed.All(char.IsAsciiLetterOrDigit)
                ? string.Empty
                : echoed;
        var paymentType = One(response, "PaymentType")?.Trim();
        var hostCode = One(response, "HostResponseCode")?.Trim();
        // A HostResponseCode is kept only when it is exactly two letters or digits. Any other
        // value becomes null, so it affects neither Category nor HostAnswered.
        var hostAnswer = hostCode is { Length: 2 } code && code.All(char.IsAsciiLetterOrDigit) ? code : null;

        return new SpinUsbAnswer(
            ResultCode: resultCode,
            Text: SpinText.Scrub(answered, writtenOut),
            RefId: reference,
            TransType: One(response, "TransType")?.Trim() is { Length: > 0 and <= 20 } tran
                && tran.All(char.IsAsciiLetter) ? tran : null,
            PaymentType: PaymentTypes.FirstOrDefault(t => string.Equals(t, paymentType, StringComparison.OrdinalIgnoreCase)),
            Voided: Flag(One(response, "Voided")),
            Brand: SpinAnswer.Clean(Get(values, "CardType"), 20, true),
            Last4: Get(values, "AcntLast4")?.Trim() is { Length: 4 } four && four.All(char.IsAsciiDigit)
                ? four : null,
            ProcessorReference: SpinAnswer.Reference(One(response, "PNRef"))
                ?? SpinAnswer.Reference(Get(values, "RRN")) ?? SpinAnswer.Reference(Get(values, "txnId")),
            AuthCode: SpinAnswer.Clean(One(response, "AuthCode"), 12, false),
            Amount: Number(Get(values, "Amount")),
            BaseAmount: Number(Get(values, "BaseAmount")),
            TotalAmount: Number(Get(values, "TotalAmt")),
            Fee: Number(Get(values, "Fee")),
            PartialApproval: Flag(Get(values, "isPartialApprovalTxn")),
            ApprovedAmount: Number(Get(values, "approvedAmnt")),
            DueAmount: Number(Get(values, "dueAmnt")),
            SurchargeApplied: Flag(Get(values, "isSurChargeApplied")),
            HostResponseCode: hostAnswer,
            Invoice: Digits(Get(values, "InvNum")),
            Batch: Digits(Get(values, "BatchNum")))
        {
            TerminalMessage = SpinText.Scrub(prompt, writtenOut),
            // The host answered when it gave a valid response code, a message, or a RespMSG
            // other than a bare cancel.
            HostAnswered = hostAnswer != null
                || host is { Length: > 0 }
                || cgi is { Length: > 0 } && cgi.Trim('.', ' ') is not ("Canceled" or "Cancelled" or "CANCELED" or "CANCELLED"),
            Summary = response.Elements().Where(e => Is(e, "TransReport")).Take(2).ToList() is [{ } report]
                ? SpinSummary.FromTransReport(report) : null,
            // At most six digits, so int.Parse cannot overflow.
            TransactionCount = Get(values, "NumTrans") is { Length: > 0 and <= 6 } count && count.All(char.IsAsciiDigit)
                ? int.Parse(count, CultureInfo.InvariantCulture) : null,
        };
    }

    /// <summary>
    /// Splits ExtData's "key=value" pairs into the kept values and the card's own entries.
    /// </summary>
    internal static (Dictionary<string, string>, List<(string Name, string Value)>) ExtData(string text)
    {
        // A part without '=' belongs to the value before it.
        var parts = new List<(string Key, string Value)>();
        foreach (var field in (text ?? string.Empty).Split(','))
        {
            var trimmed = field.Trim();
            var eq = trimmed.IndexOf('=');
            // The '=' must come after at least one character, so "=5" and a part with no '=' are
            // both joined to the previous value. For example "Name=DOE, JOHN,BIN=4" gives Name
            // "DOE, JOHN".
            if (eq > 0) parts.Add((trimmed[..eq].Trim(), trimmed[(eq + 1)..].Trim()));
            else if (trimmed.Length > 0 && parts.Count > 0)
                parts[^1] = (parts[^1].Key, parts[^1].Value + "," + trimmed);
        }

        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Keys whose reading is not trusted, removed from the values at the end.
        var cardRead = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var held = new List<(string Name, string Value)>();
        // Once Name has been seen, any BeforeName key that comes later is marked and dropped; the
        // same key written before Name is still kept.
        var afterName = false;
        foreach (var (key, value) in parts)
        {
            if (CardOnly.Contains(key, StringComparer.OrdinalIgnoreCase))
            {
                held.Add((key, value));
                afterName |= string.Equals(key, "Name", StringComparison.OrdinalIgnoreCase);
            }
            else if (afterName && BeforeName.Contains(key)) cardRead.Add(key);
            else if (Kept.Contains(key) && !values.TryAdd(key, value) && !string.Equals(values[key], value, StringComparison.Ordinal))
                // The same key twice with different values: neither is kept.
                cardRead.Add(key);
        }
        foreach (var key in cardRead) values.Remove(key);
        return (values, held);
    }

    /// <summary>The value under a key; null when absent or empty.</summary>
    private static string Get(Dictionary<string, string> values, string key) =>
        values.TryGetValue(key, out var value) && value.Length > 0 ? value : null;

    private static bool Is(XElement element, string name) =>
        string.Equals(element.Name.LocalName, name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Because a repeated element gives null here, a frame with two ResultCode elements is rejected
    /// as a whole.
    /// </summary>
    private static string One(XElement response, string name)
    {
        // The element's value by local name, ignoring case; null when absent or present more than once.
        var held = response.Elements().Where(e => Is(e, name)).Take(2).ToList();
        return held.Count is 1 ? held[0].Value : null;
    }

    private static string Decode(string text)
    {
        if (text is null) return null;
        // A malformed escape sequence makes UnescapeDataString throw. In that case the trimmed raw
        // text is used instead.
        try { return Uri.UnescapeDataString(text).Trim(); }
        catch (UriFormatException) { return text.Trim(); }
    }

    private static bool Flag(string text) =>
        string.Equals(text?.Trim(), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only digits and a decimal point are accepted, so signs, thousands separators and exponents
    /// fail to parse. Zero and negative values also give null, so "0.00" is treated as absent.
    /// </summary>
    private static decimal? Number(string text) =>
        decimal.TryParse(text?.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value) && value > 0 ? value : null;

    /// <summary>
    /// Invoice and batch values are kept only when they are one to twelve ASCII digits. Anything
    /// else gives null.
    /// </summary>
    private static string Digits(string text) =>
        text?.Trim() is { Length: > 0 and <= 12 } digits && digits.All(char.IsAsciiDigit) ? digits : null;
}
