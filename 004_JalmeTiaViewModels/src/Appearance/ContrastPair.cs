namespace JalmeTia.ViewModels.Appearance;

/// <summary>One foreground/background pairing the fixed palettes are held to.</summary>
public sealed record ContrastPair(string Name, Rgb Foreground, Rgb Background, ContrastNeed Need)
{
    /// <summary>A legibility pair is ordinary text (4.5:1); a deliberately quiet one is the 3:1 rule.</summary>
    public double Required => Need is ContrastNeed.Text ? 4.5 : 3.0;

    /// <summary>
    /// Compared with Required; a pair passes when Ratio is at least that value.
    /// </summary>
    public double Ratio => Foreground.ContrastWith(Background);
}
