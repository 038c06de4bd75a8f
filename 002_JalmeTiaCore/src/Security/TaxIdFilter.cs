using System.Text.RegularExpressions;

namespace JalmeTia.Core.Security;

/// <summary>
/// Takes a tax ID out of a line of text before the text goes anywhere — the log, the security log, a dump file, a
/// screenshot of an error a tenant quotes four days later.
/// </summary>
/// <remarks>
/// Two things are redacted, and the difference matters. A 9-digit run wearing the shape of a tax ID
/// (<c>ddd-dd-dddd</c> or <c>dd-ddddddd</c>) and not labelled is redacted unconditionally: those shapes are
/// effectively never a phone number, an amount of money, or a quantity, and a false positive in a log is
/// obscuring. A 9-digit run with no separator has no shape to speak of and is redacted only when labelled nearby.
/// A labelled run is redacted on its own even when its 9 digits carry no dashes.
/// </remarks>
public static partial class TaxIdFilter
{
    public const string Replacement = "[tax ID removed]";

    /// <summary>
    /// The backreference makes both separators the same, so 123-45 6789 does not match; the
    /// lookarounds stop a match inside a longer digit or dash run.
    /// </summary>
    [GeneratedRegex(@"(?<![\d-])\d{3}(?<sep>[- ])\d{2}\k<sep>\d{4}(?![\d-])")]
    private static partial Regex SsnShape();

    [GeneratedRegex(@"(?<![\d-])\d{2}-\d{7}(?![\d-])")]
    private static partial Regex EinShape();

    /// <summary>
    /// The lazy gap of up to 15 non-digit characters, on one line, lets text such as "SSN: " sit
    /// between label and digits.
    /// </summary>
    [GeneratedRegex(
        @"(?<label>\b(?:ss\s?\#|(?:ssn|soc(?:ial)?\.?\s*sec(?:urity)?(?:\s*(?:no|num|number))?|f?ein|i?tin|tax\s*-?\s*id|taxpayer\s+id(?:entification)?|federal\s+(?:tax\s+)?id)\b))(?<gap>[^\d\r\n]{0,15}?)(?<value>\d(?:[ -]?\d){8})(?!\d)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Labelled();

    public static string Redact(string? text)
    {
        // Null comes back as an empty string, and empty text as itself.
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
        // The labelled pass runs first so the label and the text after it survive; the shape
        // passes then see only the replacement there, which has no digits.
        var result = Labelled().Replace(
            text,
            match => match.Groups["label"].Value + match.Groups["gap"].Value + Replacement);
        result = SsnShape().Replace(result, Replacement);
        return EinShape().Replace(result, Replacement);
    }
}
