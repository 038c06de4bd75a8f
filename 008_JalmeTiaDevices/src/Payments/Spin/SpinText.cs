using System.Text.RegularExpressions;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Security;

namespace JalmeTia.Devices.Payments.Spin;

/// <summary>
/// What SPIn's answers may be kept for: what a customer sees, what a receipt holds and
/// what a log is written from.
/// </summary>
/// <remarks>
/// A text that held a card number, a tax id, a long run of digits or the values the
/// charge carried has those removed here rather than kept where a customer or a log
/// could read it.
/// </remarks>
public static partial class SpinText
{
    /// <summary>The most a kept text holds.</summary>
    public const int MaxLength = 100;

    /// <summary>Six digits or more running together.</summary>
    [GeneratedRegex(@"\d{6,}")]
    private static partial Regex LongDigits();

    /// <summary>
    /// The text with these secrets removed in each form they may come back in, and with
    /// card numbers, tax ids and long runs of digits removed; null when nothing is left.
    /// </summary>
    /// <remarks>
    /// A value shorter than three characters is removed only where it stands alone, not
    /// from inside a longer word or number.
    /// </remarks>
    public static string? Scrub(string? text, IEnumerable<string> secret)
    {
        // A null text gives null; a null list of secrets throws.
        ArgumentNullException.ThrowIfNull(secret);
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        var clean = text;
        // The longest first, so one credential never strips out from inside another.
        foreach (var value in secret.SelectMany(Forms).Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderByDescending(v => v.Length))
        {
            // Short values would match inside ordinary words and numbers, so they match only where
            // no letter or digit touches them.
            var pattern = value.Length < 3
                ? @"(?<![\p{L}\p{N}])" + Regex.Escape(value) + @"(?![\p{L}\p{N}])"
                : Regex.Escape(value);
            // The one-second limit throws RegexMatchTimeoutException rather than let one pattern
            // run on.
            clean = Regex.Replace(
                clean, pattern, "[removed]",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                TimeSpan.FromSeconds(1));
        }
        // Card numbers go before the long-digit rule so that they are removed by their own filter
        // first.
        var result = CardNumberFilter.Redact(clean);
        result = TaxIdFilter.Redact(result);
        result = LongDigits().Replace(result, "[removed]");
        // Control characters become spaces before runs of whitespace are joined, so a line break
        // never survives into a kept text.
        result = Spaces().Replace(new string([.. result.Select(c => char.IsControl(c) ? ' ' : c)]), " ").Trim();
        // A text that was nothing but whitespace and control characters yields null.
        if (result.Length == 0)
        {
            return null;
        }
        // A text over 100 characters keeps its first 100, with trailing space trimmed, then "...".
        return result.Length <= MaxLength ? result : result[..MaxLength].TrimEnd() + "...";
    }

    /// <summary>Whitespace running together.</summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    /// <summary>
    /// The spellings a credential may come back in: a date of four digits also with a
    /// slash, and one with a slash also without it.
    /// </summary>
    private static IEnumerable<string> Forms(string? value)
    {
        // Empty or whitespace-only values yield nothing, so an empty secret never turns into a
        // pattern.
        var v = value?.Trim();
        if (v is not { Length: >= 1 })
        {
            yield break;
        }
        yield return v;
        // "1227" also yields "12/27".
        if (v.Length == 4 && v.All(char.IsAsciiDigit))
        {
            yield return v[..2] + "/" + v[2..];
        }
        // "12/27" also yields "1227".
        if (v.Length == 5 && v[2] == '/')
        {
            yield return v[..2] + v[3..];
        }
    }
}
