using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;

using JalmeTia.ViewModels.Appearance;
using JalmeTia.ViewModels.Display;

namespace JalmeTia.ViewModels.Settings;

/// <summary>
/// Display and accessibility, on a card.
/// </summary>
/// <remarks>
/// The display size is this computer's and is set when the card is accepted. The rest is the
/// person's, written only when the card is accepted and something on it has changed.
/// </remarks>
public sealed partial class DisplaySectionViewModel : SettingsSectionViewModel
{
    private readonly DisplayViewModel _display;
    /// <summary>
    /// PersonVersion of the preferences this card was opened on; passed to ChangeAll and MovedSince
    /// so a change made elsewhere since then can be detected.
    /// </summary>
    private Guid? _shown;
    /// <summary>
    /// Snapshot of the choices as last opened or applied, with ZoomPercent null; Moved and Apply
    /// compare against it so an untouched card writes nothing.
    /// </summary>
    private DisplayPreferences _opened;

    /// <param name="display">The settings form's own display model.</param>
    public DisplaySectionViewModel(DisplayViewModel display)
    {
        ArgumentNullException.ThrowIfNull(display);
        _display = display;
        _shown = display.PersonVersion;

        // The null entry comes first so that Sizes[0] is Auto, the fallback when the current zoom
        // is not one of the listed steps.
        List<Choice<int?>> sizes = [new(null, "Auto - fit the screen (recommended)")];
        // Thirteen steps, 80% to 200% in tens, so Sizes holds 14 entries with Auto.
        for (int p = 80; p <= 200; p += 10)
        {
            sizes.Add(new Choice<int?>(p, p.ToString(CultureInfo.InvariantCulture) + "%"));
        }

        Sizes = sizes;

        DisplayPreferences prefs = display.Preferences;
        // A zoom outside the list, such as 85, finds no match and shows as Auto.
        SelectedSize = Sizes.FirstOrDefault(s => s.Value == display.ZoomPercent) ?? Sizes[0];
        // First throws if the saved value has no matching entry, so TextSizes must contain every
        // value prefs can hold.
        SelectedTextSize = TextSizes.First(t => t.Value == prefs.TextSizePercent);
        SelectedFont = Fonts.First(f => f.Value == prefs.Font);
        SelectedTheme = Themes.First(t => t.Value == prefs.Theme);
        HighContrast = prefs.HighContrast;
        StrongFocus = prefs.StrongFocus;
        BoldText = prefs.BoldText;
        SelectedSounds = SoundModes.First(s => s.Value == prefs.Sounds);

        // Taken after every Selected property is set, so _opened matches what the card shows and
        // Moved starts out null.
        _opened = Chosen();
    }

    public override string Title => "Display and accessibility";
    public override string SearchTerms => "text size font theme high contrast bold sounds";
    public override bool NeedsAdminPin => false;
    public override bool OnCards => true;

    /// <summary>This screen's size; empty means automatic.</summary>
    public IReadOnlyList<Choice<int?>> Sizes { get; }

    [ObservableProperty]
    public partial Choice<int?> SelectedSize { get; set; }

    /// <summary>The sizes of the words.</summary>
    public IReadOnlyList<Choice<int>> TextSizes { get; } = AppearanceRules.TextSizes
        .Select(p => new Choice<int>(p, p == 100 ? "100% (normal)" : p.ToString(CultureInfo.InvariantCulture) + "%"))
        .ToArray();

    [ObservableProperty]
    public partial Choice<int> SelectedTextSize { get; set; }

    /// <summary>
    /// Built lazily, because the field initialisers run before the constructor assigns _display.
    /// </summary>
    private IReadOnlyList<Choice<FontChoice>>? _fonts;

    /// <summary>The typefaces: the Windows default, and Atkinson if this copy carries it.</summary>
    public IReadOnlyList<Choice<FontChoice>> Fonts => _fonts ??= new[]
    {
        new Choice<FontChoice>(FontChoice.Default, "Segoe UI (Windows default)"),
        new Choice<FontChoice>(FontChoice.AtkinsonHyperlegible, _display.AtkinsonHyperlegibleAvailable
            ? "Atkinson Hyperlegible (designed for low vision)"
            : "Atkinson Hyperlegible (not included in this build)"),
    };

    [ObservableProperty]
    public partial Choice<FontChoice> SelectedFont { get; set; }

    public IReadOnlyList<Choice<ThemeChoice>> Themes { get; } = new[]
    {
        new Choice<ThemeChoice>(ThemeChoice.FollowWindows, "Follow Windows (light or dark)"),
        new Choice<ThemeChoice>(ThemeChoice.Light, "Light"),
        new Choice<ThemeChoice>(ThemeChoice.Dark, "Dark"),
    };

    [ObservableProperty]
    public partial Choice<ThemeChoice> SelectedTheme { get; set; }

    [ObservableProperty]
    public partial bool HighContrast { get; set; }

    [ObservableProperty]
    public partial bool BoldText { get; set; }

    [ObservableProperty]
    public partial bool StrongFocus { get; set; }

    public IReadOnlyList<Choice<SoundMode>> SoundModes { get; } = new[]
    {
        new Choice<SoundMode>(SoundMode.Off, "Off"),
        new Choice<SoundMode>(SoundMode.On, "On - posted lines, errors, sales and card outcomes"),
        new Choice<SoundMode>(SoundMode.ErrorsOnly, "Errors only"),
    };

    [ObservableProperty]
    public partial Choice<SoundMode> SelectedSounds { get; set; }

    /// <summary>What this screen is at just now.</summary>
    public string Current => _display.Description;

    /// <summary>Whose choices these are.</summary>
    public string Whose => _display.WhoseText;

    /// <summary>What Windows is already doing on its own.</summary>
    public string WindowsNote => _display.Theme == EffectiveTheme.SystemHighContrast
        ? "Windows high contrast is on, so its colours are used and the theme choice waits until it is off."
        : "Windows high contrast, dark mode and text size are followed automatically. Nothing on the register moves or flashes.";

    /// <summary>The keyboard shortcuts for the sizes.</summary>
    public string KeysHelp =>
        "Ctrl + Plus makes everything bigger, Ctrl + Minus smaller, Ctrl + 0 goes back to Auto. " +
        "Alt + Plus makes the text bigger, Alt + Minus smaller. The display size is kept for this " +
        "register; the rest is the signed-in person's when cashier logins are on.";

    public override string? Validate() => null;

    /// <summary>
    /// Returns null when nothing on the card differs from _opened; otherwise it is left to the
    /// display model to report against _shown.
    /// </summary>
    public override string? Moved()
    {
        // Size is the screen's; it moves the window, not this card. So it never counts here.
        return Chosen() == _opened ? null : _display.MovedSince(_shown);
    }

    public override void Apply()
    {
        DisplayPreferences chosen = Chosen();
        if (chosen != _opened)
        {
            // The size is carried as it is, so this never writes it.
            _display.ChangeAll(chosen with { ZoomPercent = _display.ZoomPercent }, _shown, _opened with { ZoomPercent = _display.ZoomPercent });
            // Resetting the snapshot and the version makes a second Apply with no further edits
            // skip the write.
            _opened = chosen;
            _shown = _display.PersonVersion;
        }

        // Runs on every accept, even when nothing else changed, because the size is not part of
        // the comparison.
        _display.SetZoom(SelectedSize.Value);
    }

    /// <summary>
    /// ZoomPercent is always null here, so the size never affects equality with _opened.
    /// </summary>
    private DisplayPreferences Chosen() => new(null, SelectedTheme.Value, HighContrast, StrongFocus, SelectedSounds.Value, SelectedTextSize.Value, SelectedFont.Value, BoldText);
}
