using System.Globalization;

namespace JalmeTia.ViewModels.Infrastructure;

/// <summary>
/// An element's discount figure read apart from the sign that says how it applies:
/// nothing, <c>15</c> off the price, <c>$30</c> off it — <c>$30</c> is thirty
/// dollars off, any other figure a percentage, and nothing is nothing.
/// </summary>
public static class DiscountKind
{
    /// <summary>The figure alone — <c>"30"</c> for both <c>$30</c> and <c>%30</c>.</summary>
    public static string Number(string? text) =>
        (text ?? string.Empty).Replace("$", string.Empty, StringComparison.Ordinal)
                             .Replace("%", string.Empty, StringComparison.Ordinal);

    /// <summary>The field's table form of a figure and its kind — <c>30</c> or <c>$30</c>.</summary>
    public static string Compose(string? number, bool dollars) =>
        dollars ? "$" + Number(number) : Number(number);

    /// <summary>Whether the figure carries a dollar sign.</summary>
    public static bool InDollars(string? text) =>
        text?.Trim() is { } trim && (trim.StartsWith('$') || trim.EndsWith('$'));

    /// <summary>
    /// The figure with its kind replaced: dollar signs and a trailing percent sign are
    /// dropped, a zero figure is nothing at all, and in dollars the figure is tagged
    /// <c>$</c>.
    /// </summary>
    public static string WithKind(string? text, bool dollars)
    {
        // Dollar signs go from both ends but only a trailing percent; a leading "%30" keeps its
        // percent sign.
        var number = (text ?? string.Empty).Trim().Trim('$').TrimEnd('%').Trim();
        // A zero figure in any form, such as "0", "0.00" or "$0", becomes empty, so "$0" with
        // dollars gives "$".
        if (decimal.TryParse(number, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            && value == 0m)
            number = string.Empty;
        // Without dollars the text is returned bare, for example "$30" becomes "30".
        return dollars ? "$" + number : number;
    }
}
