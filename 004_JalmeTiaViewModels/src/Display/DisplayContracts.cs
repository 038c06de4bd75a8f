/*
 * Declares enums for dialog kinds, register layouts and stack orders. It also declares two stores
 * for DisplayPreferences: one with no key, and one keyed by a user id string.
 */
namespace JalmeTia.ViewModels.Display;

public enum DialogKind
{
    Small,
    Settings,
    Lookup,
    Report,
    Search,
    Return,
    Help,
    FormBesideMoney,
    Tenders,
    Reports,
    DealerForm,
    ReportIssue,
    Issues,
    Setup,
    SetupThemed,
}

public interface IDisplayPreferencesStore
{
    DisplayPreferences Load();
    void Save(DisplayPreferences preferences);
}

public interface IPersonalDisplayStore
{
    (DisplayPreferences? Prefs, Guid? Loaded) Load(string userId, DisplayPreferences baseline);
    /// <summary>
    /// The loaded Guid? that Load returns is passed back in here, and a new Guid? comes out. The
    /// shown argument defaults to null, so callers may leave it out.
    /// </summary>
    Guid? Save(string userId, DisplayPreferences preferences, Guid? loaded, DisplayPreferences? shown = null);
}

public enum RegisterLayout { Wide, Narrow }

public enum StackOrder { None, ByRow, ByColumn, Pairs }
