using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;

namespace JalmeTia.Devices.Payments.Spin;

/// <summary>
/// A station's own totals, one line per application (card brand), read from a JSON summary listing, from
/// XML elements or from key=value text.  A station that reports no totals yields none.
/// </summary>
public static class SpinSummary
{
    /// <summary>The largest transaction count a summary line accepts.</summary>
    public const int MostCount = 999999;

    /// <summary>The largest amount a summary line accepts.</summary>
    public const decimal MostAmount = 9_999_999_999.99m;

    /// <summary>
    /// The total keys looked up in every form; matching is case-insensitive wherever they are used.
    /// </summary>
    private static readonly string[] Fields =
        [
            "TransactionsCount", "SaleAmount",
            "ReturnAmount", "VoidAmount",
            "TotalAmount", "AuthAmount",
        ];

    /// <summary>The summary one form's listing carries, or <c>null</c> when that form names none.</summary>
    public static CardTerminalSummary? FromJson(JsonElement root)
    {
        // A listing that is missing or not an array yields no summary at all, rather than an empty
        // one.
        if (SpinAnswer.Prop(root, "SummaryDetails") is not { ValueKind: JsonValueKind.Array } details) return null;
        return FromDetails(details);
    }

    /// <summary>One summary line per entry of the listing that carries any figure.</summary>
    private static CardTerminalSummary? FromDetails(JsonElement details)
    {
        var lines = new List<CardTerminalSummaryLine>();
        foreach (var entry in details.EnumerateArray())
        {
            // An entry without a reports object still gives a line when its figures are absent;
            // Line then drops it.
            var reports = SpinAnswer.Prop(entry, "TransactionsSummaryReports");
            var values = Fields.ToDictionary(f => f, f => SpinAnswer.Str(SpinAnswer.Prop(reports, f)),
                StringComparer.OrdinalIgnoreCase);
            if (Line(SpinAnswer.Str(SpinAnswer.Prop(entry, "Application")), values) is { } line) lines.Add(line);
        }
        // An empty summary is never returned; no readable line means null.
        return lines.Count == 0 ? null : new CardTerminalSummary(lines);
    }

    /// <summary>The totals a transaction report names, or <c>null</c> when it names none.</summary>
    public static CardTerminalSummary? FromTransReport(XElement transReport)
    {
        ArgumentNullException.ThrowIfNull(transReport);
        // A report whose text is JSON carries either a summary listing or an object holding one.
        var text = transReport.Value.Trim();
        // Only a leaf element whose text opens with a bracket or brace is read as JSON; anything
        // else falls to the element or text form.
        if (!transReport.HasElements && text.Length > 0 && (text[0] is '[' or '{'))
        {
            try
            {
                using var document = JsonDocument.Parse(text);
                return document.RootElement.ValueKind == JsonValueKind.Array
                    ? FromDetails(document.RootElement)
                    : FromJson(document.RootElement);
            }
            catch (JsonException)
            {
                // Text that looks like JSON but does not parse yields no summary instead of being
                // retried as key=value text.
                return null;
            }
        }
        var lines = new List<CardTerminalSummaryLine>();
        if (transReport.HasElements)
        {
            // Element form: the total fields are grouped by their parent element, and each group takes the
            // Application named beside it or beside its parent.
            foreach (var group in transReport.Descendants().Where(e => Fields.Contains(e.Name.LocalName, StringComparer.OrdinalIgnoreCase))
                                           .GroupBy(e => e.Parent))
            {
                // The first element of each field within a group wins when a parent repeats it.
                var values = Fields.ToDictionary(f => f, f => group.FirstOrDefault(e => string.Equals(e.Name.LocalName, f, StringComparison.OrdinalIgnoreCase))?.Value,
                    StringComparer.OrdinalIgnoreCase);
                // The Application is sought among the group's siblings first, then among its
                // parent's children.
                var application = group.Key?.Elements().Concat((group.Key.Parent?.Elements()) ?? []).FirstOrDefault(e => string.Equals(e.Name.LocalName, "Application", StringComparison.OrdinalIgnoreCase))?.Value;
                if (Line(application, values) is { } line) lines.Add(line);
            }
        }
        else
        {
            // Text form: Application=VISA,TransactionsCount=3,SaleAmount=238.00,...;Application=MASTERCARD,...
            // Each Application starts a new line; keys that are not total fields are ignored.
            string? currentApplication = null;
            var current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in text.Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var assign = entry.IndexOf('=', StringComparison.Ordinal);
                // An entry with no '=' or with an empty key is skipped.
                if (assign <= 0) continue;
                var key = entry[..assign].Trim();
                var value = entry[(assign + 1)..].Trim();
                if (string.Equals(key, "Application", StringComparison.OrdinalIgnoreCase))
                {
                    // A new Application closes the line gathered so far; figures before the first
                    // Application form a line named "Terminal".
                    if (Line(currentApplication, current) is { } done) lines.Add(done);
                    currentApplication = value;
                    current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                else if (Fields.Contains(key, StringComparer.OrdinalIgnoreCase)) current[key] = value;
            }
            // The last application has no following Application to close it, so it is flushed
            // here.
            if (Line(currentApplication, current) is { } last) lines.Add(last);
        }
        return lines.Count == 0 ? null : new CardTerminalSummary(lines);
    }

    /// <summary>One application's line from its total values, or <c>null</c> when none of its figures reads.</summary>
    private static CardTerminalSummaryLine? Line(string? application, IReadOnlyDictionary<string, string?> values)
    {
        decimal? Amount(string key)
        {
            // Amounts outside plus or minus MostAmount, or unreadable, count as absent; the rest
            // are kept as magnitudes, so -12.50 becomes 12.50.
            if (!values.TryGetValue(key, out var raw) || !decimal.TryParse(raw?.Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var v) || Math.Abs(v) > MostAmount) return null;
            return Math.Abs(v);
        }
        // NumberStyles.None rejects signs and separators, so a count reads only as plain digits
        // from 0 to MostCount.
        int? count = values.TryGetValue("TransactionsCount", out var rawCount) && int.TryParse(rawCount?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var c) && c <= MostCount ? c : null;
        // The application name is cleaned and limited to 30 characters before it is checked.
        var cleaned = SpinAnswer.Clean(application, 30, false);
        // A name holding four digits in a row is not shown.
        var name = cleaned is not null && !cleaned.Where((ch, i) => i + 3 < cleaned.Length && cleaned.Skip(i).Take(4).All(char.IsAsciiDigit)).Any()
            ? cleaned
            : "Terminal";
        // The total keeps its sign.
        decimal? total = values.TryGetValue("TotalAmount", out var rawTotal) && decimal.TryParse(rawTotal?.Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var t) && Math.Abs(t) <= MostAmount ? t : null;
        var line = new CardTerminalSummaryLine(name,
            count, Amount("SaleAmount"), Amount("ReturnAmount"),
            Amount("VoidAmount"), total, Amount("AuthAmount"));
        // A line with every figure absent is dropped, so an application named alone adds nothing.
        return line.Count is null && line.Sales is null && line.Returns is null && line.Voids is null && line.Total is null && line.Auths is null
            ? null
            : line;
    }
}
