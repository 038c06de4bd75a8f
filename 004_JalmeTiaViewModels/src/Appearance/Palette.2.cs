namespace JalmeTia.ViewModels.Appearance;

/// <summary>What a colour says, stated where the colour is.</summary>
public sealed class Palette
{
    /// <summary>
    /// Shown to the user to tell the sets apart, for example "High contrast".
    /// </summary>
    public required string Name { get; init; }

    /// <summary>True for the colour set a dark Windows theme wants.</summary>
    public required bool IsDark { get; init; }

    /// <summary>True only for the system high contrast set.</summary>
    public bool IsHighContrast { get; init; }

    // Surfaces.
    public required Rgb WindowBackground { get; init; }
    /// <summary>
    /// Panels and dialogs sit on Surface over WindowBackground.
    /// </summary>
    public required Rgb Surface { get; init; }
    /// <summary>
    /// The palettes pair Text with Surface for normal reading text.
    /// </summary>
    public required Rgb Text { get; init; }
    public required Rgb MutedText { get; init; }
    public required Rgb Border { get; init; }
    /// <summary>The outline of a dialog's form.</summary>
    public required Rgb DialogEdge { get; init; }

    /// <summary>Where the cashier types.</summary>
    public required Rgb Entry { get; init; }
    public required Rgb EntryText { get; init; }
    public required Rgb Line { get; init; }
    /// <summary>The row being keyed.</summary>
    public required Rgb ActiveLine { get; init; }
    public required Rgb ActiveLineText { get; init; }
    /// <summary>Large quantities.</summary>
    public required Rgb LargeQuantity { get; init; }
    /// <summary>
    /// The totals panel is painted on its own backdrop and is not tied to Surface.
    /// </summary>
    public required Rgb TotalsBack { get; init; }
    public required Rgb TotalsGreen { get; init; }
    public required Rgb TotalsRed { get; init; }

    /// <summary>
    /// Danger and Positive carry meaning, so each set brightens them on dark backgrounds.
    /// </summary>
    public required Rgb Danger { get; init; }
    public required Rgb Positive { get; init; }
    public required Rgb Key { get; init; }
    public required Rgb Caution { get; init; }

    /// <summary>
    /// AccentText is the text drawn on top of Accent, black or white as the accent's lightness
    /// needs.
    /// </summary>
    public required Rgb Accent { get; init; }
    public required Rgb AccentText { get; init; }

    /// <summary>
    /// Badge, BadgeText and BadgeBorder are drawn together as one unit.
    /// </summary>
    public required Rgb Badge { get; init; }
    public required Rgb BadgeText { get; init; }
    public required Rgb BadgeBorder { get; init; }
    /// <summary>
    /// Ok and Bad match Positive and Danger in every shown set, but are separate roles.
    /// </summary>
    public required Rgb Ok { get; init; }
    public required Rgb Bad { get; init; }

    /// <summary>A receipt is drawn on paper whatever the theme.</summary>
    public required Rgb Paper { get; init; }
    /// <summary>
    /// Ink is drawn on Paper and stays black in every set.
    /// </summary>
    public required Rgb Ink { get; init; }
    public required Rgb DisabledText { get; init; }

    public required Rgb FocusRing { get; init; }
    /// <summary>
    /// The stronger ring is black in light, white in dark and yellow in high contrast.
    /// </summary>
    public required Rgb StrongFocusRing { get; init; }

    // Brand-only roles.  Named separately so brand change is not a sale
    // register change.
    public required Rgb BrandPanel { get; init; }
    /// <summary>
    /// Brand roles are painted only by brand screens, so changing them leaves the sale register
    /// alone.
    /// </summary>
    public required Rgb BrandPanelDeep { get; init; }
    public required Rgb BrandPanelText { get; init; }
    public required Rgb BrandPanelMuted { get; init; }
    public required Rgb BrandPanelEyebrow { get; init; }
    public required Rgb BrandPage { get; init; }
    public required Rgb BrandCard { get; init; }
    public required Rgb BrandCardBorder { get; init; }
    public required Rgb BrandSelected { get; init; }
    public required Rgb BrandNumber { get; init; }
    public required Rgb BrandNumberText { get; init; }
    public required Rgb BrandNumberSelected { get; init; }
    public required Rgb BrandNumberSelectedText { get; init; }
    public required Rgb BrandSample { get; init; }
}
