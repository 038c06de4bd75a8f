using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using JalmeTia.ViewModels.Appearance;

namespace JalmeTia.ViewModels.Display;

/// <summary>Each person's display and accessibility, laid over the register's where they have none of their own.</summary>
public sealed class UserDisplayStore : IPersonalDisplayStore
{
    private readonly JalmeTia.Core.Security.IUserDisplayRepository _users;
    private readonly Action<string>? _problem;

    public UserDisplayStore(JalmeTia.Core.Security.IUserDisplayRepository users, Action<string>? problem = null)
        => (this._users, _problem) = (users, problem);

    /// <inheritdoc />
    public (DisplayPreferences? Prefs, Guid? Loaded) Load(string userId, DisplayPreferences baseline)
    {
        // The baseline fills every setting the person has not saved; a null Prefs means they have
        // none at all.
        ArgumentNullException.ThrowIfNull(baseline);
        (JalmeTia.Core.Security.UserDisplay? saved, Guid? loaded) = _users.Loaded(userId);
        return (saved is null ? null : baseline.WithUserDisplay(saved), loaded);
    }

    /// <inheritdoc />
    public Guid? Save(string userId, DisplayPreferences preferences, Guid? loaded, DisplayPreferences? shown = null)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        try
        {
            return _users.Save(preferences.ToUserDisplay(userId), loaded, shown?.ToUserDisplay(userId));
        }
        catch (JalmeTia.Core.Security.UserDisplayChangedMeanwhileException ex)
        {
            // Another register saved a newer one, which wins. Say so, then pass it on so the page can
            // settle to what was kept.
            _problem?.Invoke("Display settings changed but not saved for the signed-in person: " + ex.Message);
            // Rethrown so the page can reload and settle; refused writes below return null
            // instead.
            throw;
        }
        catch (Exception ex) when (ex is JalmeTia.Data.RegisterRetiredException or JalmeTia.Data.RestoreHoldException or JalmeTia.Data.HeldRecordException)
        {
            // The register refuses the write. The palette has applied already, so report it and give
            // the register back.
            _problem?.Invoke("Display settings changed but not kept for the signed-in person: " + ex.Message);
            return null;
        }
    }
}

/// <summary>Drives the Display and accessibility page.</summary>
public sealed partial class DisplayViewModel : ObservableObject
{
    private readonly IDisplayPreferencesStore _store;
    private readonly IPersonalDisplayStore? _personal;
    private DisplayPreferences _station;
    private DisplayPreferences _prefs;
    private string? _personId, _personName;
    private Guid? _personVersion;
    private double _width;
    private double _height;

    /// <param name="personal">
    /// Cashier display settings, or <c>null</c> where there are none: a register without cashier logins keeps
    /// every setting at the station.
    /// </param>
    public DisplayViewModel(IDisplayPreferencesStore store, IPersonalDisplayStore? personal = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
        _personal = personal;
        _station = store.Load();
        _prefs = _station;
        this.ZoomPercent = _prefs.ZoomPercent;
        this.ZoomInCommand = new RelayCommand(() => SetZoom(DisplayScale.StepUp(this.Scale)));
        this.ZoomOutCommand = new RelayCommand(() => SetZoom(DisplayScale.StepDown(this.Scale)));
        this.ResetCommand = new RelayCommand(() => SetZoom(null));
        List<DisplaySizeChoice> choices = [new DisplaySizeChoice(null, "Auto - fit the screen", this)];
        // Auto plus 80% to 200% in steps of 10, thirteen fixed sizes in all.
        for (int percent = 80; percent <= 200; percent += 10)
        {
            choices.Add(new DisplaySizeChoice(percent, percent.ToString(CultureInfo.InvariantCulture) + "%", this));
        }
        this.Choices = choices;
        this.TextBiggerCommand = new RelayCommand(() => SetTextSize(AppearanceRules.TextSizeUp(_prefs.TextSizePercent)));
        this.TextSmallerCommand = new RelayCommand(() => SetTextSize(AppearanceRules.TextSizeDown(_prefs.TextSizePercent)));
        this.TextSizeChoices = AppearanceRules.TextSizes.Select(p => new TextSizeChoice(p, p.ToString(CultureInfo.InvariantCulture) + "%", p == _prefs.TextSizePercent, this)).ToArray();
        // Recalculate runs before ResolveAppearance here, so the first layout uses the default
        // text factor of 1 until the next resize or setting change.
        Recalculate();
        ResolveAppearance();
    }

    /// <summary>The choices in the list, with Auto first: the same order as the tiles.</summary>
    public IReadOnlyList<DisplaySizeChoice> Choices { get; }

    /// <summary>The text size's choices, one chip each like the display zoom's.</summary>
    public IReadOnlyList<TextSizeChoice> TextSizeChoices { get; }

    /// <summary>Larger by one notch, to its end.</summary>
    public IRelayCommand TextBiggerCommand { get; }

    /// <summary>Smaller by one notch, to its end.</summary>
    public IRelayCommand TextSmallerCommand { get; }

    /// <summary>"90% (Windows' 108%)" where another setting is in front of the app's: the one that explains.</summary>
    [ObservableProperty]
    public partial string TextSizeDescription { get; private set; } = string.Empty;

    /// <summary>The percentage chosen, or <c>null</c> for "fit the screen".</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAuto))]
    public partial int? ZoomPercent {get;private set;}

    /// <summary>Whether the size chosen is "fit the screen".</summary>
    public bool IsAuto => this.ZoomPercent is null;

    /// <summary>The scale actually in force, for showing next to the chip.</summary>
    [ObservableProperty]
    public partial double Scale {get;private set;} = 1;

    /// <summary>Wide, or one column with the till below.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNarrow))]
    public partial RegisterLayout Layout {get;private set;}

    /// <summary>Whether the register is showing one column.</summary>
    public bool IsNarrow => Layout == RegisterLayout.Narrow;

    /// <summary>Who the settings being changed belong to, or <c>null</c> where they are the station's.</summary>
    public string? FollowingPerson
        => _personId;

    /// <summary>Who the settings belong to, in words, so the cashier is never changing settings that follow them without being told.</summary>
    [ObservableProperty]
    public partial string WhoseText { get; private set; } = RegisterOwnText;

    /// <summary>Follows someone's own settings, or the station's again.</summary>
    public void Follow(string? userId, string? name = null)
    {
        // A register without cashier logins never follows anyone, whatever id is passed.
        if (_personal is null) userId = null;
        (DisplayPreferences? loaded, Guid? loadedVersion) = userId is null
            ? (null, null)
            : _personal!.Load(userId, _station);
        // Never record a person with nothing for this register to show for them.
        var came = userId is null ? _station : _station.WithPersonalFrom(loaded ?? (userId == _personId ? _prefs : _station));
        // The version and name are set before the early return, so a re-follow that changes
        // nothing still refreshes the version that later saves are checked against.
        _personVersion = loadedVersion;
        _personName = userId is null ? null : name;
        WhoseText = userId is null
            ? RegisterOwnText
            : "These are " + (string.IsNullOrWhiteSpace(name) ? "the signed-in person" : name)
              + "'s own: they follow them to every register, and this register's come back when they sign out.";
        // Same person and same settings: the text, version and name are already updated, and
        // nothing else needs redrawing.
        if (userId == _personId && came == _prefs) return;
        _personId = userId;
        _prefs = came;
        foreach (TextSizeChoice choice in this.TextSizeChoices) choice.IsSelected = choice.Percent == _prefs.TextSizePercent;
        ResolveAppearance();
        Recalculate();
    }

    /// <summary>Says so, so a cashier is never changing settings that follow them without knowing it.</summary>
    public const string RegisterOwnText
        = "These are this register's: with cashier logins on, each person's own follow them to every register.";

    /// <summary>"90%, one column" or "Auto (75%)".</summary>
    [ObservableProperty]
    public partial string Description { get; private set; } = string.Empty;

    /// <summary>Larger by one notch, to its end.</summary>
    public IRelayCommand ZoomInCommand { get; }

    /// <summary>Smaller by one notch, to its end.</summary>
    public IRelayCommand ZoomOutCommand { get; }

    /// <summary>Back to "fit the screen".</summary>
    public IRelayCommand ResetCommand { get; }

    /// <summary>Called when the page is shown and again when the window is resized.</summary>
    public void SetAvailableSize(double width, double height)
    {
        _width = width;
        _height = height;
        Recalculate();
    }

    /// <summary>How many design units of width the wide view needs, from the designer.</summary>
    public void SetWideMinWidth(double designUnits)
    {
        // Zero or negative design widths fall back to 1450.
        double value = designUnits > 0 ? designUnits : 1450;
        // Changes under half a design unit are ignored so repeated measuring does not keep
        // re-laying out.
        if (Math.Abs(value - _wideMinWidth) < 0.5) return;
        _wideMinWidth = value;
        Recalculate();
    }
    double _wideMinWidth = 1450;

    /// <summary>Chooses a zoom.</summary>
    public void SetZoom(int? percent)
    {
        // Zoom is always the station's, even while a person is followed: it is written to the
        // station store and copied into the settings on screen, never into the person's.
        this.ZoomPercent = percent is int p ? DisplayScale.ClampManual(p) : null;
        _station = _station with { ZoomPercent = this.ZoomPercent };
        _store.Save(_station);
        _prefs = _prefs with { ZoomPercent = this.ZoomPercent };
        Recalculate();
        foreach (DisplaySizeChoice choice in this.Choices) choice.IsSelected = choice.Percent == this.ZoomPercent;
    }

    /// <summary>The settings on screen: the followed person's, or the station's.</summary>
    public DisplayPreferences Preferences =>_prefs;

    /// <summary>The theme in force, resolved from the choice and Windows' own.</summary>
    [ObservableProperty]
    public partial EffectiveTheme Theme {get;private set;}

    /// <summary>Every colour the page wears, already resolved for the theme chosen.</summary>
    [ObservableProperty]
    public partial Palette Palette { get; private set; } = Palettes.Light;

    /// <summary>Every point size on the page is this times its design size.</summary>
    [ObservableProperty]
    public partial double TextFactor { get; private set; } = 1.0;

    /// <summary>
    /// Whether the Atkinson Hyperlegible font is installed. This library builds with no UI framework, so
    /// it cannot find out itself; the view says it into this.
    /// </summary>
    public bool AtkinsonHyperlegibleAvailable { get; set; }

    /// <summary>Raised when the palette or the text factor changes, so the view can write the theme over.</summary>
    public event EventHandler? AppearanceChanged;

    /// <summary>Chooses a theme.</summary>
    public void SetTheme(ThemeChoice theme) => Change(_prefs with { Theme = theme });

    /// <summary>Turns the contrast up or down.</summary>
    public void SetHighContrast(bool on) => Change(_prefs with { HighContrast = on });

    /// <summary>Turns the strong focus highlight on or off.</summary>
    public void SetStrongFocus(bool on) => Change(_prefs with { StrongFocus = on });

    /// <summary>Chooses whether the register makes sounds.</summary>
    public void SetSounds(SoundMode mode) => Change(_prefs with { Sounds = mode });

    /// <summary>Chooses a text size; snapped to one the ladder has.</summary>
    public void SetTextSize(int percent)
    {
        Change(_prefs with { TextSizePercent = AppearanceRules.SnapTextSize(percent) });
        foreach (TextSizeChoice choice in this.TextSizeChoices) choice.IsSelected = choice.Percent == _prefs.TextSizePercent;
    }

    /// <summary>Turns bold text on or off.</summary>
    public void SetBoldText(bool on) => Change(_prefs with { BoldText = on });

    /// <summary>The weight body text takes now, for every label that does not carry its own.</summary>
    public TextWeight BodyWeight => AppearanceRules.Weight(TextWeight.Normal, _prefs.BoldText, AppearanceRules.HasSemiBold(_prefs.Font));

    /// <summary>The weight a carrier that is one stop heavier than body takes now.</summary>
    public TextWeight EmphasisWeight => AppearanceRules.Weight(TextWeight.SemiBold, _prefs.BoldText, AppearanceRules.HasSemiBold(_prefs.Font));

    /// <summary>
    /// Raised with the reason when a change could not be saved because another register saved a newer one;
    /// the page has settled to what was kept by then.
    /// </summary>
    public event EventHandler<string>? ChangeRefused;

    /// <summary>Chooses a font.</summary>
    public void SetFont(FontChoice font) => Change(_prefs with { Font = font });

    /// <summary>Windows' own choices, from the designer; everything after follows what they say.</summary>
    public void SetSystem(bool windowsDark, bool windowsHighContrast, SystemColorSet systemColors, double windowsTextScale)
    {
        _windowsDark = windowsDark;
        _windowsHighContrast = windowsHighContrast;
        _systemColors = systemColors;
        _windowsTextScale = windowsTextScale;
        ResolveAppearance();
        Recalculate();
    }

    bool _windowsDark, _windowsHighContrast;
    SystemColorSet _systemColors;
    double _windowsTextScale = 1;


    /// <summary>The version of the settings on screen, or <c>null</c> where they are the station's.</summary>
    public Guid? PersonVersion => _personVersion;

    /// <summary>
    /// Whether the followed person's saved settings have changed since the version <paramref name="shown"/>,
    /// which has to be offered before they are overwritten: what changed, in words, or <c>null</c> where
    /// nothing did or no one is followed.
    /// </summary>
    public string? MovedSince(Guid? shown)
    {
        string? loadedTo = _personId;
        if (loadedTo is null || _personal is null) return null;
        // Reloads to compare versions: null when the version saved now is the one shown, including
        // where neither has one.
        if (_personal.Load(loadedTo, _station).Loaded == shown) return null;
        return "Display and accessibility for " + (string.IsNullOrWhiteSpace(_personName) ? "the signed-in person" : _personName);
    }

    /// <summary>Changes every setting on the page at once, from the confirm dialog: the signed-in person's where someone is followed, else the station's.</summary>
    public void ChangeAll(DisplayPreferences prefs, Guid? shown, DisplayPreferences? opened = null)
    {
        ArgumentNullException.ThrowIfNull(prefs);
        // The zoom stays what the page has; it is the station's.
        prefs = prefs with { ZoomPercent = this.ZoomPercent, TextSizePercent = AppearanceRules.SnapTextSize(prefs.TextSizePercent) };
        if (prefs == _prefs) return;
        // Without the settings the dialog opened on, the ones on screen stand in as what the
        // person was shown.
        Save(prefs, shown, opened ?? _prefs);
        Changed();
    }

    void Change(DisplayPreferences prefs)
    {
        // An unchanged setting saves nothing, so a repeated click never bumps the person's
        // version.
        if (prefs == _prefs) return;
        try
        {
            Save(prefs, _personVersion, _prefs);
        }
        catch (JalmeTia.Core.Security.UserDisplayChangedMeanwhileException ex)
        {
            // The page has already settled to the kept settings inside Save, so Changed is not run
            // again.
            this.ChangeRefused?.Invoke(this, ex.Message);
            return;
        }
        Changed();
    }

    /// <summary>The rest of a change, once it is on the device.</summary>
    void Changed()
    {
        foreach (TextSizeChoice choice in this.TextSizeChoices) choice.IsSelected = choice.Percent == _prefs.TextSizePercent;
        ResolveAppearance();
        Recalculate();
    }

    /// <summary>
    /// Where someone is followed, only their record is written and _station stays as it was, so
    /// signing out brings the register's own settings back; with no one followed the change becomes
    /// the station's and goes to the station store.
    /// </summary>
    void Save(DisplayPreferences prefs, Guid? loaded, DisplayPreferences shownAtLoad)
    {
        if (_personId is { } person && _personal is { } personal)
        {
            // A null from the personal store means the write was refused and already reported, so
            // the version last loaded is kept and the next save still compares against it.
            try { _personVersion = personal.Save(person, prefs, loaded, shownAtLoad) ?? _personVersion; }
            catch (JalmeTia.Core.Security.UserDisplayChangedMeanwhileException)
            {
                (DisplayPreferences? again, Guid? version) = personal.Load(person, _station);
                _personVersion = version;
                // What was kept of theirs is what the page settles to, not what the person chose.
                _prefs = again is null ? _prefs : _station.WithPersonalFrom(again);
                Changed();
                throw;
            }
            // Only reached after a save that did not clash; on a refused write the palette has
            // changed anyway, so the page and the register can differ until the next load.
            _prefs = prefs; return;
        }
        _prefs = prefs;
        _station = prefs;
        _store.Save(prefs);
    }

    void ResolveAppearance()
    {
        Theme = AppearanceRules.Resolve(_prefs.Theme, _prefs.HighContrast, _windowsDark, _windowsHighContrast);
        Palette = AppearanceRules.PaletteFor(Theme, _systemColors);
        TextFactor = AppearanceRules.TextFactor(_prefs.TextSizePercent, _windowsTextScale);
        // The extra 0.005 keeps rounding noise from adding the Windows part when Windows' text
        // scale does not enlarge anything; e.g. 90% with Windows at 120% shows "90% (Windows'
        // 108%)".
        TextSizeDescription = TextFactor > AppearanceRules.Multiplier(_prefs.TextSizePercent) + 0.005
            ? _prefs.TextSizePercent + "% (Windows' " + Percent(TextFactor) + ")"
            : _prefs.TextSizePercent + "%";
        AppearanceChanged?.Invoke(this, EventArgs.Empty);
    }

    void Recalculate()
    {
        (RegisterLayout layout, double scale) = DisplayScale.Choose(this.ZoomPercent, _width, _height, this.TextFactor, _wideMinWidth);
        Layout = layout;
        Scale = scale;
        string applied = Percent(this.Scale);
        string text = this.ZoomPercent is int manual
            ? Math.Abs(manual / 100d - this.Scale) > 0.005 ? $"{manual}% (limited to {applied} by the window size)" : $"{manual}%"
            : "Auto (" + applied + ")";
        Description = text + (IsNarrow ? ", one column" : string.Empty);
    }
    static string Percent(double scale) => (scale * 100).ToString("0", CultureInfo.InvariantCulture) + "%";
}

/// <summary>One selectable display (zoom) size.</summary>
public sealed partial class DisplaySizeChoice : ObservableObject
{
    public DisplaySizeChoice(int? percent, string label, DisplayViewModel display)
    {
        ArgumentNullException.ThrowIfNull(display);
        this.Percent = percent;
        this.Label = label;
        // Read while the view model's constructor runs, after ZoomPercent is set, so the stored
        // zoom starts selected.
        this.IsSelected = percent == display.ZoomPercent;
        this.SelectCommand = new RelayCommand(() => display.SetZoom(percent));
    }

    /// <summary>The zoom percentage, or <c>null</c> for Auto (fit the screen).</summary>
    public int? Percent { get; }

    /// <summary>Gets the user-visible text.</summary>
    public string Label { get; }

    /// <summary>Gets or sets whether is selected.</summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    public IRelayCommand SelectCommand { get; }
}

/// <summary>One selectable text size.</summary>
public sealed partial class TextSizeChoice : ObservableObject
{
    public TextSizeChoice(int percent, string label, bool selected, DisplayViewModel display)
    {
        ArgumentNullException.ThrowIfNull(display);
        this.Percent = percent;
        this.Label = label;
        this.IsSelected = selected;
        this.SelectCommand = new RelayCommand(() => display.SetTextSize(percent));
    }

    /// <summary>Gets the percentage of scale.</summary>
    public int Percent { get; }

    /// <summary>Gets the user-visible text.</summary>
    public string Label { get; }

    /// <summary>Gets or sets whether is selected.</summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    public IRelayCommand SelectCommand { get; }
}
