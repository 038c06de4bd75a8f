namespace JalmeTia.ViewModels.Appearance;

/// <summary>
/// Rules for the theme, the text weight and the text size, free of any operating-system type so
/// they can be tested on their own.
/// </summary>
public static class AppearanceRules
{
    /// <summary>The smallest text size, in percent.</summary>
    public const int TextSizeMin = 100;

    /// <summary>
    /// The theme shown for the operator's choice and the high-contrast and dark settings of the app
    /// and of Windows.
    /// </summary>
    public static EffectiveTheme Resolve(ThemeChoice choice,
        bool appHighContrast, bool windowsDark, bool windowsHighContrast)
    {
        // Windows' high-contrast mode wins, then the app's own; otherwise the choice, with Default
        // following Windows' dark setting.
        return windowsHighContrast ? EffectiveTheme.SystemHighContrast
            : appHighContrast ? EffectiveTheme.HighContrast
            : choice switch
            {
                ThemeChoice.Light => EffectiveTheme.Light,
                ThemeChoice.Dark => EffectiveTheme.Dark,
                _ => windowsDark ? EffectiveTheme.Dark : EffectiveTheme.Light,
            };
    }

    /// <summary>
    /// The palette for a theme; Windows' high contrast is built from the <paramref name="system"/>
    /// colours, or falls back to the app's own high-contrast palette when none are given.
    /// </summary>
    public static Palette PaletteFor(EffectiveTheme theme, SystemColorSet? system) => theme switch
    {
        EffectiveTheme.Dark => Palettes.Dark,
        EffectiveTheme.HighContrast => Palettes.HighContrast,
        EffectiveTheme.SystemHighContrast when system is not null => Palette.FromSystem(system),
        EffectiveTheme.SystemHighContrast => Palettes.HighContrast,
        _ => Palettes.Light,
    };

    /// <summary>
    /// The weight to ask a face for: bold text raises Normal to SemiBold and anything heavier to Bold,
    /// and a SemiBold the face does not have is asked for as Bold.
    /// </summary>
    public static TextWeight Weight(TextWeight asked, bool boldText, bool fontHasSemiBold)
    {
        // Bold text raises the weight and never lowers it: Normal becomes SemiBold, and SemiBold
        // or heavier becomes Bold.
        var want = boldText ? asked is TextWeight.Normal ? TextWeight.SemiBold : TextWeight.Bold : asked;

        // A SemiBold asked for directly, with bold text off, is returned as it is even when the
        // face lacks it.
        if (want is not TextWeight.SemiBold || fontHasSemiBold || !boldText) return want;

        return TextWeight.Bold;
    }

    /// <summary>Whether the font has a SemiBold cut: only the default one does.</summary>
    public static bool HasSemiBold(FontChoice font) => font == FontChoice.Default;

    /// <summary>The largest text size, in percent.</summary>
    public const int TextSizeMax = 400;
    /// <summary>The step between text sizes, in percent.</summary>
    public const int TextSizeStep = 25;

    /// <summary>The text sizes offered, from smallest to largest.</summary>
    public static IReadOnlyList<int> TextSizes { get; } =
        Enumerable.Range(0, (TextSizeMax - TextSizeMin) / TextSizeStep + 1)
            .Select(i => TextSizeMin + i * TextSizeStep)
            .ToArray();

    /// <summary>An out-of-range value from startup or caller code still reaches a supported size.</summary>
    public static int SnapTextSize(int percent)
    {
        var clamped = Math.Clamp(percent, TextSizeMin, TextSizeMax);
        // Example: 137 gives (37/25)=1.48, rounded to 1, so 125; 138 gives 1.52, rounded to 2, so
        // 150; 112.5-style midpoints round up.
        return TextSizeMin + (int)Math.Round((clamped - TextSizeMin) / (double)TextSizeStep,
            MidpointRounding.AwayFromZero) * TextSizeStep;
    }

    /// <summary>One step up from the nearest supported size.</summary>
    public static int TextSizeUp(int percent) => SnapTextSize(SnapTextSize(percent) + TextSizeStep);

    /// <summary>One step down from the nearest supported size; mirrors <see cref="TextSizeUp"/>.</summary>
    public static int TextSizeDown(int percent) => SnapTextSize(SnapTextSize(percent) - TextSizeStep);

    /// <summary>The text size as a factor of normal, from the nearest supported size.</summary>
    public static double Multiplier(int textSizePercent) => SnapTextSize(textSizePercent) / 100.0;

    /// <summary>The larger of the app's text size and Windows' text scale, the latter kept between 1 and 2.25.</summary>
    public static double TextFactor(int textSizePercent, double windowsTextScale) =>
        Math.Max(Multiplier(textSizePercent),
            double.IsFinite(windowsTextScale) ? Math.Clamp(windowsTextScale, 1.0, 2.25) : 1.0);
}
