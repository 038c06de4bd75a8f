/*
 * Estimates the width of a text run from a fixed factor per character, then places it in its box
 * and tells whether it fits.
 */
namespace JalmeTia.Core.Checks;

public sealed record PlacedText(double X, double Y, string Text, double Size, double BoxWidth, bool Bold = false, bool AlignRight = false)
{
    public const double CharacterWidth = .6;

    /// <summary>
    /// For example, 10 characters at size 12 gives 10 × 0.6 × 12 = 72.
    /// </summary>
    public double Width => Text.Length * CharacterWidth * Size;

    public double Left => AlignRight ? X + BoxWidth - Width : X;

    public bool Fits => Width <= BoxWidth + .01;
}
