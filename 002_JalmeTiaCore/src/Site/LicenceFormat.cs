namespace JalmeTia.Core.Site;

using JalmeTia.Core.Security;
using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>
/// The shapes of the words and the rules they go by, each in one place, so
/// the documents and the files that carry them read and write the same ones:
/// seconds precision, UTC, the z everywhere, and one space between a name
/// and its words.
/// </summary>
internal static partial class LicenceFormat
{
    /// <summary>2024-05-31T22:00:00Z — UTC, seconds, the z everywhere.</summary>
    public const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

    /// <summary>A fingerprint — sixty-four lower-case hex characters.</summary>
    [GeneratedRegex("^[0-9a-f]{64}\\z")]
    public static partial Regex Fingerprint();

    /// <summary>A nonce — thirty-two lower-case hex characters.</summary>
    [GeneratedRegex("^[0-9a-f]{32}\\z")]
    public static partial Regex Nonce();

    /// <summary>A customer — two to eight capitals, then two groups of four capitals or digits.</summary>
    [GeneratedRegex("^[A-Z]{2,8}-[0-9A-Z]{4}-[0-9A-Z]{4}\\z")]
    public static partial Regex Customer();

    /// <summary>A positive count — at least 1 and fewer than a million, written plain.</summary>
    [GeneratedRegex("^[1-9][0-9]{0,5}\\z")]
    public static partial Regex Positive();

    /// <summary>A count that may be none — zero, or a positive count fewer than a million.</summary>
    [GeneratedRegex("^(0|[1-9][0-9]{0,5})\\z")]
    public static partial Regex Count();

    /// <summary>A printed slip's number — at least 1, under a thousand million.</summary>
    [GeneratedRegex("^[1-9][0-9]{0,8}\\z")]
    public static partial Regex Sequence();

    /// <summary>
    /// Only digits, separators and the final Z are allowed, so offsets, fractions, lower-case z and
    /// padding never reach TryParseExact.
    /// </summary>
    [GeneratedRegex("^[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}Z\\z")]
    private static partial Regex TimePattern();

    /// <summary>A time, as it is written in a licence and an issue date.</summary>
    public static string Time(DateTimeOffset at) =>
        at.ToUniversalTime().ToString(TimeFormat, CultureInfo.InvariantCulture);

    /// <summary>Reads a time from one, and is false for anything that would not be written the same back.</summary>
    public static bool TryTime(string? text, out DateTimeOffset at)
    {
        // at is set before the checks, so on every false return it holds default and never a
        // half-read value.
        at = default;
        // The pattern and the exact format together mean a time is only accepted when Time would
        // write it back the same, character for character. AssumeUniversal and AdjustToUniversal
        // give an offset of zero.
        return text is not null
            && TimePattern().IsMatch(text)
            && DateTimeOffset.TryParseExact(text, TimeFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out at);
    }

    /// <summary>Reads a time from one.</summary>
    /// <exception cref="FormatException">It is not a document time.</exception>
    public static DateTimeOffset ParseTime(string? text) =>
        TryTime(text, out DateTimeOffset at) ? at : throw new FormatException("not a document time: " + text);

    /// <summary>
    /// The part of a document line after its name and the one space. Exact
    /// case, nothing else trimmed — trimming would let one copy of a
    /// document read as another.
    /// </summary>
    public static string? Field(string line, string name) =>
        line.StartsWith(name + ": ", StringComparison.Ordinal)
            ? line[(name.Length + 2)..]
            : null;

    /// <summary>
    /// Reads a count written plain — only text that <see cref="Count"/>,
    /// <see cref="Positive"/> or <see cref="Sequence"/> has let through.
    /// </summary>
    public static int Number(string text) => int.Parse(text, NumberStyles.None, CultureInfo.InvariantCulture);

    /// <summary>
    /// Whether a text carries a good signature from a key, checked with the
    /// register's own verification.
    /// </summary>
    public static bool Verify(string publicKey, string purpose, string text, string signature)
    {
        // Version 1 here matches the identity LicenceKeyId uses for fingerprints. A key that
        // reports a problem fails verification outright, before any signature check.
        RegisterIdentity key = new(1, publicKey);
        return key.Problem() is null && RegisterSignatures.Verify(key, purpose, text, signature);
    }
}
