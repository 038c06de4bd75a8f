using System.Globalization;

namespace JalmeTia.ViewModels.Appearance;

/// <summary>One colour, without a framework type in it so the arithmetic never touches a brush.</summary>
public readonly record struct Rgb(byte R, byte G, byte B)
{
    /// <summary>Parses #RRGGBB, with or without the leading #.</summary>
    public static Rgb Parse(string hex)
    {
        // A null string throws ArgumentNullException rather than the FormatException used for a
        // bad shape.
        ArgumentNullException.ThrowIfNull(hex);
        // TrimStart removes every leading '#', so "##FFFFFF" parses too.
        var t = hex.TrimStart('#');
        // Only six digits are taken; #RGB shorthand and #AARRGGBB with alpha are both refused.
        if (t.Length != 6) throw new FormatException($"'{hex}' is not #RRGGBB.");
        // A non-hex pair such as "ZZ" throws FormatException from byte.Parse; invariant culture
        // keeps parsing the same on any machine.
        return new Rgb(
            byte.Parse(t[..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(t.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(t.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Always upper case with two digits per channel, so Parse(x.Hex) gives back x.
    /// </summary>
    public string Hex => FormattableString.Invariant($"#{R:X2}{G:X2}{B:X2}");

    /// <summary>
    /// sRGB weights on linearised channels: white is 1.0, black 0.0, and green counts most.
    /// </summary>
    public double RelativeLuminance => 0.2126 * Channel(R) + 0.7152 * Channel(G) + 0.0722 * Channel(B);

    /// <summary>WCAG contrast between this colour and another, 1 to 21, in either order.</summary>
    public double ContrastWith(Rgb other)
    {
        // Order does not matter; the lighter luminance always goes on top, so the result is at
        // least 1.
        var a = RelativeLuminance;
        var b = other.RelativeLuminance;
        // The 0.05 flare terms cap the ratio at 21: white against black is 1.05 / 0.05.
        return (Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05);
    }

    /// <summary>
    /// Undoes the sRGB gamma: small values are linear, the rest follow a 2.4 power curve.
    /// </summary>
    private static double Channel(byte value)
    {
        var c = value / 255.0;
        // 0.04045 is where the two pieces of the curve meet; byte 10 gives about 0.0039 through
        // the linear piece.
        return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
    }

    public override string ToString() => Hex;
}
