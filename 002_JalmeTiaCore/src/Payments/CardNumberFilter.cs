namespace JalmeTia.Core.Payments;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// A card number can never reach a field that is stored or printed, and a cashier who types one
/// into a name, an address or a remark gets that said here - on the screen, not on the invoice
/// afterwards.
/// </summary>
/// <remarks>
/// Everything here is computed from the string alone - no clock, no network, no rule.
/// <para />
/// The test: a run of digits, possibly broken by up to <see cref="MaxSeparators"/> separator
/// characters between groups, of <see cref="MinDigits"/> to <see cref="MaxDigits"/> digits, that
/// passes Luhn. GUIDs in the text are never read as digits.
/// </remarks>
public static partial class CardNumberFilter
{
    /// <summary>The one marker a repaired field gets, in place of the run it found.</summary>
    public const string Replacement = "[card number removed]";

    /// <summary>
    /// Shown when a field holds what looks like a card number.
    /// </summary>
    public const string RefusalMessage =
        "That looks like a card number. Card numbers are never stored - remove it to save.";

    /// <summary>The shortest run checked.</summary>
    private const int MinDigits = 13;

    /// <summary>
    /// The longest run checked: no card number is longer than 19 digits.
    /// </summary>
    private const int MaxDigits = 19;

    /// <summary>The most separator characters that may stand between two groups of one run.</summary>
    private const int MaxSeparators = 3;

    /// <summary>
    /// The lookarounds stop a longer run of hex digits from matching as a GUID, which would hide
    /// digits that are not part of one.
    /// </summary>
    [GeneratedRegex("(?<![0-9A-Fa-f])[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}(?![0-9A-Fa-f])")]
    private static partial Regex GuidText();

    /// <summary>
    /// The text with every card number replaced by <see cref="Replacement"/>. Everything outside a
    /// run of digits is returned unchanged.
    /// </summary>
    public static string Redact(string? text)
    {
        // Null comes back as empty and empty comes back as itself, so callers always get a
        // non-null string.
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
        StringBuilder? built = null;
        var copied = 0;

        // A GUID never holds a card, so its digits are not read.
        var hidden = GuidMask(text);
        var groups = new List<(int Start, int End)>();
        var found = new List<(int Start, int End)>();
        for (var start = 0; start < text.Length;)
        {
            // A masked GUID digit is skipped like any other non-digit, and a run can never start
            // inside one.
            if (!IsDigitAt(text, hidden, start))
            {
                start++;
                continue;
            }

            // ReadRun returns the index just past the run, so the scan never reads the same digits
            // twice.
            start = ReadRun(text, hidden, start, groups);
            AddPassingSpans(text, groups, found);
            foreach (var (from, to) in found)
            {
                built ??= new StringBuilder(text.Length);
                // Only the passing spans are replaced. Separators and digits between them are
                // copied as they stand.
                built.Append(text, copied, from - copied).Append(Replacement);
                copied = to;
            }
        }
        // When nothing was found, the same string instance is returned and nothing is allocated.
        return built is null ? text : built.Append(text, copied, text.Length - copied).ToString();
    }

    /// <summary>Whether any run of digits in the text passes the test and begins like a card does.</summary>
    public static bool ContainsCardNumber(string? text)
    {
        if (string.IsNullOrEmpty(text)) return false;

        var hidden = GuidMask(text);
        var groups = new List<(int Start, int End)>();
        var found = new List<(int Start, int End)>();
        for (var start = 0; start < text.Length;)
        {
            if (!IsDigitAt(text, hidden, start))
            {
                start++;
                continue;
            }

            start = ReadRun(text, hidden, start, groups);
            // Unlike Redact, a run is reported here only when it also begins with a card prefix,
            // so Luhn-passing numbers such as other identifiers do not block saving.
            AddPassingSpans(text, groups, found, brandOnly: true);
            if (found.Count > 0) return true;
        }
        return false;
    }

    /// <summary>
    /// <see cref="RefusalMessage"/> when any of the typed values holds a card number; null when
    /// there is nothing to say.
    /// </summary>
    public static string? RefusalFor(params ReadOnlySpan<string> typed)
    {
        foreach (var value in typed)
        {
            if (ContainsCardNumber(value)) return RefusalMessage;
        }
        return null;
    }

    /// <summary>
    /// Whether a run of digits begins with a prefix the card networks issue from.
    /// </summary>
    public static bool HasCardPrefix(ReadOnlySpan<int> digits)
    {
        // Fewer than four digits cannot be tested against the four-digit ranges below.
        if (digits.Length < 4) return false;
        var firstTwo = digits[0] * 10 + digits[1];
        var firstThree = firstTwo * 10 + digits[2];
        var firstFour = firstThree * 10 + digits[3];

        return digits[0] == 4 || firstTwo is >= 51 and <= 55 || firstFour is >= 2221 and <= 2720
            || firstTwo is 34 or 37
            || firstFour == 6011 || firstThree is >= 644 and <= 649 || firstTwo == 65
            || firstThree is >= 300 and <= 305
            || firstTwo is 36 or 38 or 39
            || firstFour is >= 3528 and <= 3589
            || firstTwo is 62 or 50
            || firstTwo is >= 56 and <= 69;
    }

    /// <summary>Whether the digits in the text, taken together, are a card number.</summary>
    public static bool IsCardNumber(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Unlike Redact, every digit in the text counts together, whatever lies between them, and
        // GUIDs are not masked.
        var digits = text.Where(char.IsDigit).Select(DigitValue).ToArray();
        return digits.Length is >= MinDigits and <= MaxDigits && Luhn(digits);
    }

    /// <summary>
    /// The GUIDs in the text, as a mask laid over it; null when there are none.
    /// </summary>
    private static bool[]? GuidMask(string text)
    {
        bool[]? mask = null;
        foreach (var found in GuidText().EnumerateMatches(text.AsSpan()))
        {
            mask ??= new bool[text.Length];
            mask.AsSpan(found.Index, found.Length).Fill(true);
        }

        return mask;
    }

    private static bool IsDigitAt(string text, bool[]? hidden, int i) =>
        char.IsDigit(text[i]) && hidden?[i] != true;

    private static bool IsSeparator(char c) => c is '-' or '.' or '/' or '_' || char.IsWhiteSpace(c);

    /// <summary>
    /// char.IsDigit accepts decimal digits from any script, and GetNumericValue turns each into its
    /// value 0-9.
    /// </summary>
    private static int DigitValue(char c) => (int)char.GetNumericValue(c);

    /// <summary>
    /// Reads the run of digits that starts at <paramref name="start"/>, plus every later group
    /// joined to it by up to <see cref="MaxSeparators"/> separator characters, into
    /// <paramref name="groups"/> (cleared first). The return value is the index the scan continues
    /// from, just past the run.
    /// </summary>
    private static int ReadRun(string text, bool[]? hidden, int start, List<(int Start, int End)> groups)
    {
        groups.Clear();
        for (var i = start; ;)
        {
            var from = i;
            while (i < text.Length && IsDigitAt(text, hidden, i)) i++;
            groups.Add((from, i));

            var after = i;
            while (after < text.Length && after - i < MaxSeparators && IsSeparator(text[after])) after++;
            // A group not followed by separators and then a digit ends the run, and so does the
            // end of the text.
            if (after == i || after >= text.Length || !IsDigitAt(text, hidden, after)) return i;
            i = after;
        }
    }

    /// <summary>
    /// The spans of the run, from the start of one group to the end of another, whose digits pass
    /// the test. Overlapping passing stretches are joined into one span.
    /// </summary>
    private static void AddPassingSpans(string text, List<(int Start, int End)> groups, List<(int Start, int End)> spans, bool brandOnly = false)
    {
        spans.Clear();

        // No stretch longer than MaxDigits is read.
        Span<int> digits = stackalloc int[MaxDigits];
        var startIndex = -1;
        var endIndex = -1;
        for (var from = 0; from < groups.Count; from++)
        {
            var count = 0;
            for (var to = from; to < groups.Count; to++)
            {
                var (begin, end) = groups[to];
                // Stretches only grow as to increases, so once one is over MaxDigits no later to
                // can fit and the loop stops.
                if (count + (end - begin) > MaxDigits) break;
                // The buffer is refilled from index 0 for each new from, so stale digits past
                // count are never read.
                for (var i = begin; i < end; i++) digits[count++] = DigitValue(text[i]);
                if (count >= MinDigits && Luhn(digits[..count]) && (!brandOnly || HasCardPrefix(digits[..count])))
                {
                    // Stretches are found in order of from. One that starts after the current
                    // joined span ends opens a new span.
                    if (startIndex >= 0 && from > endIndex)
                    {
                        spans.Add((groups[startIndex].Start, groups[endIndex].End));
                        startIndex = -1;
                    }
                    if (startIndex < 0) startIndex = from;
                    // A later stretch can end before an earlier one that overlaps it, so the end
                    // is kept as the furthest seen.
                    endIndex = Math.Max(endIndex, to);
                }
            }
        }
        if (startIndex >= 0) spans.Add((groups[startIndex].Start, groups[endIndex].End));
    }

    /// <summary>
    /// The Luhn check used by card processors, computed over the digits a cashier typed.
    /// </summary>
    private static bool Luhn(ReadOnlySpan<int> digits)
    {
        var sum = 0;
        for (var i = 0; i < digits.Length; i++)
        {
            // Counted from the right, so every second digit starting one left of the check digit
            // is doubled. Example: 18 becomes 9.
            var d = digits[^(i + 1)];
            if (i % 2 == 1)
            {
                d *= 2;
                if (d > 9) d -= 9;
            }
            sum += d;
        }
        return sum % 10 == 0;
    }
}
