using System.Text;

namespace JalmeTia.ViewModels.Infrastructure;

/// <summary>
/// What a keypad keeps of what its glyphs typed: the digits always, the parts a
/// number the field takes may carry, and — on a field that takes it — the single
/// minus the number sign is, in front.
/// </summary>
public static class EntryCharacters
{
    /// <summary>
    /// Keeps the digits and the parts a field takes: the decimal point while
    /// <paramref name="point"/>, a sign while <paramref name="minusAtStart"/>. Each
    /// part is kept once, counting what <paramref name="kept"/> already has. A minus
    /// counts only in front of everything else; any other is dropped.
    /// </summary>
    public static string Filter(string input, string kept, bool point, bool minusAtStart = false)
    {
        // Counting what is already in the field stops a second point across separate keypad
        // inputs.
        var hasPoint = (kept ?? string.Empty).Contains('.', StringComparison.Ordinal);
        // A minus already kept closes the sign, so only one minus ever reaches the field.
        var minusOpen = minusAtStart && !(kept ?? string.Empty).Contains('-', StringComparison.Ordinal);
        var text = new StringBuilder();
        foreach (var character in input ?? string.Empty)
        {
            // The minus is taken only as the first kept character of this input; "5-" keeps just
            // "5".
            if (character == '-' && minusOpen && text.Length == 0)
            {
                text.Append(character);
                minusOpen = false;
            }
            else if (char.IsAsciiDigit(character))
            {
                // Only ASCII 0 to 9 pass, so other script digits are dropped.
                text.Append(character);
            }
            else if (character == '.' && point && !hasPoint)
            {
                // Only the first point is kept: "1.2.3" with point gives "1.23".
                text.Append(character);
                hasPoint = true;
            }
        }
        return text.ToString();
    }
}
