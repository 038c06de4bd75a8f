using System.Globalization;

namespace JalmeTia.ViewModels.Infrastructure;

/// <summary>
/// The hosts' number reads: a blank field is not necessarily zero, and a discount
/// is read as either a percent or a dollar figure.
/// </summary>
public static class NumberText
{
    /// <summary>
    /// A field's decimal. A <b>blank</b> — nothing in the box — is
    /// <paramref name="blank"/>. A lead <c>$</c> and a trailing <c>%</c> ride past.
    /// </summary>
    public static bool TryDecimal(string? text, out decimal value, decimal blank = 0m)
    {
        // Blank, including whitespace, is a success with the caller's default rather than a parse
        // failure.
        if (string.IsNullOrWhiteSpace(text))
        {
            value = blank;
            return true;
        }
        // Only one side each: a trailing "$" or leading "%" stays and fails the parse.
        var number = text.Trim().TrimStart('$').TrimEnd('%');
        // Invariant culture, so the point is always "." and commas read as group separators:
        // "1,234.5" is 1234.5.
        return decimal.TryParse(number, NumberStyles.Number, Culture, out value);
    }

    /// <summary>
    /// The register's discount figure: a <c>$</c> in front or behind makes it dollars
    /// off, anything else — a trailing <c>%</c> allowed — a percent off. A blank reads
    /// nothing off either way.
    /// </summary>
    public static bool TryDiscount(string? text, out decimal percent, out decimal dollars)
    {
        // Both outputs are zeroed first, so the kind not chosen always reads zero.
        percent = dollars = 0m;
        if (string.IsNullOrWhiteSpace(text))
            return true;
        var trimmed = text.Trim();
        if (trimmed.StartsWith('$') || trimmed.EndsWith('$'))
            return decimal.TryParse(trimmed.Trim('$').Trim(), NumberStyles.Number, Culture, out dollars);
        return decimal.TryParse(trimmed.TrimEnd('%').Trim(), NumberStyles.Number, Culture, out percent);
    }

    /// <summary>Dollars, as <see cref="JalmeTia.Core.Money"/> formats them, behind a <c>$</c>.</summary>
    public static string Dollars(decimal amount) => "$" + JalmeTia.Core.Money.Format(amount);

    /// <summary>
    /// Only a leading sign is allowed; a point or group separator fails.
    /// </summary>
    public static bool TryInt(string? text, out int value) =>
        int.TryParse(text?.Trim(), NumberStyles.AllowLeadingSign, Culture, out value);

    /// <summary>
    /// Up to three decimals with no trailing zeros: 12.500 gives "12.5", 0.3333 gives "0.333".
    /// </summary>
    public static string Percent(decimal value) => value.ToString("0.###", Culture);

    private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;
}
