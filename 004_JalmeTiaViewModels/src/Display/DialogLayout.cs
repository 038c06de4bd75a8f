using System;
using System.Linq;
using JalmeTia.ViewModels.Appearance;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.DealerAccounts;
using JalmeTia.ViewModels.Dealers;
using JalmeTia.ViewModels.Help;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Issues;
using JalmeTia.ViewModels.Layaways;
using JalmeTia.ViewModels.Reports;
using JalmeTia.ViewModels.Returns;
using JalmeTia.ViewModels.Search;
using JalmeTia.ViewModels.Sale;
using JalmeTia.ViewModels.Security;
using JalmeTia.ViewModels.Settings;
using JalmeTia.ViewModels.Setup;
using JalmeTia.ViewModels.Sync;
using JalmeTia.ViewModels.Updates;

namespace JalmeTia.ViewModels.Display;

/// <summary>
/// The size a popup asks for and the room it may take: each dialog family
/// gets its design size, grown with the text size and capped to a share of
/// the room.
/// </summary>
public static class DialogLayout
{
    /// <summary>The share of the room a popup may ever take.</summary>
    public const double RoomShare = 0.95;

    /// <summary>The popup window's chrome allowance, in units.</summary>
    public const double Chrome = 56;

    /// <summary>The narrow thresholds of the settings and report families.</summary>
    public const double SettingsNarrowBelow = 900, ReportNarrowBelow = 1100;

    /// <summary>The tallest the reports popup may be at 100%.</summary>
    public const double ReportsMaxHeight = 960;

    /// <summary>How much a popup grows back at the grown text size.</summary>
    public static double Grow(double textFactor) => 1 + (System.Math.Max(1, textFactor) - 1) * 0.5;

    /// <summary>The narrow threshold of a family (0 where none).</summary>
    public static double NarrowBelow(DialogKind kind) => kind switch
    {
        DialogKind.Settings => SettingsNarrowBelow,
        DialogKind.Report => ReportNarrowBelow,
        DialogKind.Search => SettingsNarrowBelow,
        DialogKind.Return => 760,
        DialogKind.Help => 760,
        DialogKind.FormBesideMoney => 760,
        DialogKind.Reports => 700,
        DialogKind.DealerForm => 820,
        DialogKind.Issues => 600,
        DialogKind.Small => 560,
        DialogKind.SetupThemed => 760,
        _ => 0
    };

    /// <summary>The family a dialog's kind decides its size by.</summary>
    public static DialogKind KindOf(DialogViewModel dialog) => dialog switch
    {
        SettingsViewModel => DialogKind.Settings,
        LookupViewModel or OpenSourceNoticesViewModel => DialogKind.Lookup,
        VendorAuditViewModel or PrintedReportViewModel or CheckRunViewModel => DialogKind.Report,
        StoreSearchViewModel or SaleDetailViewModel => DialogKind.Search,
        ReturnViewModel => DialogKind.Return,
        HelpViewModel => DialogKind.Help,
        DealerPaymentViewModel or LayawayMoneyViewModel or NoReceiptReturnViewModel => DialogKind.FormBesideMoney,
        TenderChoiceViewModel { Options.Count: > 4 } => DialogKind.Tenders,
        ReportsViewModel => DialogKind.Reports,
        DealerFormViewModel => DialogKind.DealerForm,
        ReportIssueViewModel => DialogKind.ReportIssue,
        IssuesViewModel or SyncConflictsViewModel => DialogKind.Issues,
        SetupChoiceViewModel or ActivationViewModel or NewShopViewModel
            or RecoveryKeyStepViewModel => DialogKind.SetupThemed,
        NewPinViewModel { Branding: not null } => DialogKind.SetupThemed,
        BackupSourceChoiceViewModel { Branding: not null } or RestoreViewModel { Branding: not null }
            => DialogKind.SetupThemed,
        ConfirmViewModel { Branding: not null }
            or UpdateOfferViewModel => DialogKind.SetupThemed,
        OwnerPasswordViewModel { Branding: not null }
            or PromptViewModel { Branding: not null } => DialogKind.SetupThemed,
        LetRegisterInViewModel or RetireRegisterViewModel or RollKeyViewModel => DialogKind.Setup,
        _ => DialogKind.Small
    };

    /// <summary>The wide cap of the reports popup — a sum over its own buttons, so a button added adds room.</summary>
    public static double ReportsWidth(ReportsViewModel reports) =>
        System.Math.Max(1180, (reports ?? throw new System.ArgumentNullException(nameof(reports)))
            .Actions.Count(action => action.ShowOnRail) * 150);

    /// <summary>The wide cap of the tender window — one button per option, plus one.</summary>
    public static double TendersWidth(int options) => System.Math.Max(760, (options + 1) * 132 + 48);

    /// <summary>The size a dialog window asks for.</summary>
    public static DialogSize For(DialogViewModel dialog, double scale, double textFactor,
        double roomWidth, double roomHeight)
    {
        System.ArgumentNullException.ThrowIfNull(dialog);
        // Only the reports and tender popups pass a design width, because their width depends on
        // their content. Every other dialog passes 0, which the Max calls in the family sizes
        // ignore.
        return For(KindOf(dialog), scale, textFactor, roomWidth, roomHeight,
            dialog switch
            {
                ReportsViewModel reports => ReportsWidth(reports),
                TenderChoiceViewModel tenders => TendersWidth(tenders.Options.Count),
                _ => 0
            });
    }

    /// <summary>
    /// The size a dialog window asks for, a family at a time, capped to the
    /// room's share.
    /// </summary>
    public static DialogSize For(DialogKind kind, double scale, double textFactor,
        double roomWidth, double roomHeight, double designWidth = 0)
    {
        // A room width of zero or less counts as not yet measured, so the width gets no cap at all
        // rather than collapsing to zero.
        var maxW = roomWidth > 0 ? roomWidth * RoomShare : double.PositiveInfinity;
        var maxH = roomHeight > 0 ? roomHeight * RoomShare : double.PositiveInfinity;
        // Grows back at the grown text size, capped to the room.
        var grow = Grow(textFactor);
        // Design sizes grow with both the scale and the text growth, then stop at the room's
        // share. For example, at scale 1.25 and text factor 1.5, grow is 1.25, so a 940 design
        // asks for 1468.75; in a 1400-wide room it stops at 1330.
        double W(double design) => System.Math.Min(design * scale * grow, maxW);
        double H(double design) => System.Math.Min(design * scale * grow, maxH);

        // The minimum sizes follow the scale only, capped to the room.
        double MinW(double design) => System.Math.Min(design * scale, maxW);
        // Minimum sizes leave out the text growth, so a larger text size never raises the floor a
        // window can be shrunk to.
        double MinH(double design) => System.Math.Min(design * scale, maxH);
        // The narrow threshold passes through unchanged, so a popup can switch to its own narrow
        // form. Families not listed in NarrowBelow get 0, meaning they have none.
        var below = NarrowBelow(kind);
        // NaN asks the window to size itself to its content on that axis. Only the room caps in
        // maxW and maxH still hold.
        return kind switch
        {
            DialogKind.Settings => new(W(ReportNarrowBelow), H(780),
                0, 0, maxW, maxH, true, below),
            DialogKind.Lookup => new(W(SettingsNarrowBelow), H(640),
                0, 0, maxW, maxH, true, below),
            DialogKind.Report => new(W(1500), H(SettingsNarrowBelow),
                MinW(720), MinH(480), maxW, maxH, true, below),
            DialogKind.Search or DialogKind.Return => new(W(1240), H(820),
                MinW(720), MinH(480), maxW, maxH, true, below),
            DialogKind.Help => new(W(1200), H(820),
                MinW(640), MinH(420), maxW, maxH, true, below),
            DialogKind.FormBesideMoney => new(W(980), double.NaN,
                0, 0, maxW, maxH, Resizable: false, below),
            DialogKind.Tenders => new(W(System.Math.Max(designWidth, 760)), double.NaN,
                0, 0, maxW, maxH, Resizable: false, below),
            DialogKind.Reports => new(W(System.Math.Max(designWidth, 1180)), double.NaN,
                0, 0, maxW, System.Math.Min(H(ReportsMaxHeight), maxH), Resizable: false, below),
            DialogKind.DealerForm => new(W(940), double.NaN,
                0, 0, maxW, maxH, Resizable: false, below),
            DialogKind.ReportIssue => new(W(860), H(680),
                0, 0, maxW, maxH, Resizable: true, below),
            DialogKind.Issues => new(W(1200), H(800),
                MinW(640), MinH(420), maxW, maxH, true, below),
            DialogKind.Setup => new(W(780), double.NaN,
                0, 0, maxW, maxH, Resizable: false, below),
            DialogKind.SetupThemed => new(W(940), double.NaN,
                0, 0, maxW, maxH, Resizable: false, below),
            _ => new(double.NaN, double.NaN,
                0, 0, System.Math.Min(760 * scale * grow, maxW), maxH,
                Resizable: false, below)
        };
    }

}
#region Display scale

/// <summary>
/// One screen's display scale plus the register's minimum layout size — the
/// scale decides how big the layout draws; the minimum-size bar caps the
/// scale and decides which layout draws.
/// </summary>
public static class DisplayScale
{
    /// <summary>The register's layout size at 100%.</summary>
    public const double DesignWidth = 1920, DesignHeight = 1008;

    /// <summary>The wide layout's minimum size at 100%.</summary>
    public const double MinDesignWidth = 1450, MinDesignHeight = 740;

    /// <summary>The clamp of the automatic scale.</summary>
    public const double AutoMin = 0.85, AutoMax = 1.75;

    /// <summary>The manual setting's range: 80% to 200% in steps of ten.</summary>
    public const int ManualMinPercent = 80, ManualMaxPercent = 200, StepPercent = 10;

    /// <summary>The smallest scale any window's math may produce.</summary>
    public const double Floor = 0.5;

    /// <summary>How much a grown text size grows the layout's minimum height.</summary>
    public const double TextHeightShare = 0.7;

    /// <summary>How much a grown text size grows the layout's minimum width.</summary>
    public const double TextWidthShare = 0.25;

    /// <summary>The narrow layout's design width and minimum width at 100%.</summary>
    public const double NarrowDesignWidth = 960, NarrowMinDesignWidth = 480;

    /// <summary>The largest text factor the wide layout is chosen at.</summary>
    public const double WideMaxText = 1.5;

    /// <summary>
    /// The share of the narrow layout's scale the wide layout's scale must
    /// reach for the wide layout to be chosen.
    /// </summary>
    public const double WideTolerance = 0.83;

    /// <summary>The automatic scale for a screen's working area.</summary>
    public static double Auto(double width, double height) =>
        width <= 0 || height <= 0
            ? 1
            : Math.Clamp(Math.Min(width / DesignWidth, height / DesignHeight), AutoMin, AutoMax);

    /// <summary>The minimum register width at a text size.</summary>
    public static double MinWidthFor(double textFactor, double minDesignWidth = MinDesignWidth) =>
        minDesignWidth * (1 + (Math.Max(1, textFactor) - 1) * TextWidthShare);

    /// <summary>The minimum register height at a text size.</summary>
    public static double MinHeightFor(double textFactor) =>
        MinDesignHeight * (1 + (Math.Max(1, textFactor) - 1) * TextHeightShare);

    /// <summary>
    /// The scale at which the register's minimum size, grown to the current
    /// text size, fills the window exactly — the one number a screen's scale
    /// may never exceed.
    /// </summary>
    public static double Fit(double width, double height, double textFactor = 1,
        double minDesignWidth = MinDesignWidth) =>
        width <= 0 || height <= 0
            ? double.PositiveInfinity
            : Math.Min(width / MinWidthFor(textFactor, minDesignWidth), height / MinHeightFor(textFactor));

    /// <summary>
    /// The current scale for a screen: the manual setting when one was made,
    /// the automatic otherwise — capped where the minimum size cannot fit and
    /// never below the floor.
    /// </summary>
    public static double Effective(int? manualPercent, double width, double height, double textFactor = 1,
        double minDesignWidth = MinDesignWidth) =>
        Math.Max(Floor, Math.Min(
            manualPercent is { } percent ? ClampManual(percent) / 100.0 : Auto(width, height),
            Fit(width, height, textFactor, minDesignWidth)));

    /// <summary>The narrow layout's minimum width at a text size.</summary>
    public static double NarrowMinWidthFor(double textFactor) => NarrowMinDesignWidth * Math.Max(1, textFactor);

    /// <summary>The automatic scale for the narrow layout.</summary>
    public static double AutoNarrow(double width, double height) =>
        width <= 0 || height <= 0
            ? 1
            : Math.Clamp(Math.Min(width / NarrowDesignWidth, height / DesignHeight), AutoMin, AutoMax);

    /// <summary>
    /// Which layout draws and at which scale: the wide layout while the text
    /// factor stays at or below <see cref="WideMaxText"/> and its scale
    /// reaches the tolerated share of the narrow layout's scale, the narrow
    /// layout otherwise. Without a measured room the wide layout draws.
    /// </summary>
    public static (RegisterLayout Layout, double Scale) Choose(int? manualPercent, double width, double height,
        double textFactor = 1, double minDesignWidth = MinDesignWidth)
    {
        // The wide scale is already capped by Fit, so it is never larger than the scale at which
        // the wide layout's minimum size still fits the room.
        var chosen = Effective(manualPercent, width, height, textFactor, minDesignWidth);
        // Without a measured room, the narrow scale has nothing to divide by, so the wide layout
        // is kept at the effective scale.
        if (width <= 0 || height <= 0)
        {
            return (RegisterLayout.Wide, chosen);
        }

        // The narrow scale follows the same manual-or-automatic rule, but it is capped only by
        // width. For example, with width 1000 and text factor 1.25, the narrow minimum width is
        // 600, so the cap is about 1.667. The automatic narrow scale there is at most 1000 / 960 ≈
        // 1.04.
        var narrowScale = Math.Max(Floor, Math.Min(
            manualPercent is { } percent ? ClampManual(percent) / 100.0 : AutoNarrow(width, height),
            width / NarrowMinWidthFor(textFactor)));
        // The 0.001 slack keeps a text factor meant to be 1.5 (such as 150 / 100) on the wide side
        // despite rounding. The wide layout must also reach 83% of the narrow scale. For example,
        // with a narrow scale of 1.2, the wide layout needs at least 0.996.
        return textFactor <= WideMaxText + 0.001
            && chosen >= narrowScale * WideTolerance
                ? (RegisterLayout.Wide, chosen)
                : (RegisterLayout.Narrow, narrowScale);
    }

    /// <summary>
    /// Whether a width, divided by the text factor, falls below what a layout
    /// needs. Zero means no measurement yet and is not narrow.
    /// </summary>
    public static bool NarrowRoom(double width, double textFactor, double needs) =>
        needs > 0 && width > 0 && width / Math.Max(1, textFactor) < needs;

    /// <summary>Pin a manual setting into its range.</summary>
    public static int ClampManual(int percent) =>
        Math.Clamp(percent, ManualMinPercent, ManualMaxPercent);

    /// <summary>The next setting up from the current scale, on the tens.</summary>
    public static int StepUp(double currentScale) =>
        ClampManual(((int)Math.Floor((currentScale * 100 + 0.5) / StepPercent) + 1) * StepPercent);

    /// <summary>The next setting down from the current scale, on the tens.</summary>
    public static int StepDown(double currentScale) =>
        ClampManual(((int)Math.Ceiling((currentScale * 100 - 0.5) / StepPercent) - 1) * StepPercent);
}
#endregion
#region Preferences

/// <summary>
/// Every display, font and sound preference — the manual zoom plus the
/// appearance choices (theme, text size, high contrast, strong focus,
/// sounds, font, bold text), one immutable set, deserialised as a whole so
/// new fields default cleanly.
/// </summary>
public sealed record DisplayPreferences(
    int? ZoomPercent = null,
    ThemeChoice Theme = ThemeChoice.FollowWindows,
    bool HighContrast = false,
    bool StrongFocus = false,
    SoundMode Sounds = SoundMode.Off,
    int TextSizePercent = 100,
    FontChoice Font = FontChoice.Default,
    bool BoldText = false
)
{
    /// <summary>The default preferences.</summary>
    public static DisplayPreferences Default { get; } = new();

    /// <summary>
    /// These options are shared by every serialise and deserialise call. The string enum converter
    /// writes choices by name, so a renamed member stops matching older files.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    /// <summary>Every field of the preferences, as indented JSON.</summary>
    public string Serialize() => System.Text.Json.JsonSerializer.Serialize(this, Json);

    /// <summary>Adopt every choice from another set, keeping only THIS
    /// set's zoom percentage.</summary>
    public DisplayPreferences WithPersonalFrom(DisplayPreferences person)
    {
        // The other set's zoom is dropped. Zoom stays with this set, while every appearance choice
        // comes from the other set.
        ArgumentNullException.ThrowIfNull(person);
        return person with { ZoomPercent = ZoomPercent };
    }

    /// <summary>The user's own record of the appearance choices.</summary>
    public JalmeTia.Core.Security.UserDisplay ToUserDisplay(string userId) =>
        new(userId, TextSizePercent, Theme.ToString(), HighContrast, StrongFocus,
            Sounds.ToString(), Font.ToString(), BoldText);

    /// <summary>The user's own record applied: the text size snapped to a
    /// step, unreadable names keeping the current choice.</summary>
    public DisplayPreferences WithUserDisplay(JalmeTia.Core.Security.UserDisplay user)
    {
        // Enum.TryParse also accepts numeric strings and values outside the enum. The IsDefined
        // check turns those into a keep-current fallback instead of storing an undefined choice.
        ArgumentNullException.ThrowIfNull(user);
        return this with
        {
            TextSizePercent = AppearanceRules.SnapTextSize(user.TextSizePercent),
            Theme = System.Enum.TryParse<ThemeChoice>(user.Theme, out var theme)
                && System.Enum.IsDefined(theme) ? theme : Theme,
            HighContrast = user.HighContrast,
            StrongFocus = user.StrongFocus,
            Sounds = System.Enum.TryParse<SoundMode>(user.Sounds, out var sounds)
                && System.Enum.IsDefined(sounds) ? sounds : Sounds,
            Font = System.Enum.TryParse<FontChoice>(user.Font, out var font)
                && System.Enum.IsDefined(font) ? font : Font,
            BoldText = user.BoldText
        };
    }

    /// <summary>Deserialise, defaulting anything missing or unreadable. An
    /// older file's named text size maps to its percentage; the text size is
    /// snapped to a step and the zoom clamped to its range.</summary>
    public static DisplayPreferences Deserialize(string text)
    {
        // Empty or whitespace text skips parsing, because it would otherwise raise a
        // JsonException.
        if (string.IsNullOrWhiteSpace(text))
        {
            // The shared Default instance is returned as is, which is harmless because the record
            // is immutable.
            return Default;
        }

        try
        {
            // A JSON text of null deserialises to null, so it falls back to the defaults. Fields
            // missing from the text keep the record's parameter defaults.
            var preferences = System.Text.Json.JsonSerializer.Deserialize<DisplayPreferences>(text, Json) ?? Default;
            // The named size from an older file wins only when the file has no TextSizePercent;
            // OlderTextSize checks this. Whichever value is used is then snapped to a step.
            preferences = preferences with
            {
                TextSizePercent = AppearanceRules.SnapTextSize(
                    OlderTextSize(text) ?? preferences.TextSizePercent)
            };
            // A null zoom stays null, which means the automatic scale. A stored zoom is pinned
            // into 80–200, so a hand-edited 500 becomes 200.
            return preferences.ZoomPercent is { } percent
                ? preferences with { ZoomPercent = DisplayScale.ClampManual(percent) }
                : preferences;
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON from either the record read or the second parse in OlderTextSize ends
            // here. Either way the whole set falls back to the defaults, not just the broken
            // field.
            return Default;
        }
    }

    /// <summary>An older file's named text size, mapped to its own
    /// percentage; null where the file has none.</summary>
    static int? OlderTextSize(string text)
    {
        // The text is parsed a second time because the deserialised record cannot show whether
        // TextSizePercent was present in the file. The using block releases the document's pooled
        // buffers.
        using var document = System.Text.Json.JsonDocument.Parse(text);
        var root = document.RootElement;
        // A file that already has TextSizePercent is newer, so any leftover TextSize name is
        // ignored. A non-object root or a non-string TextSize also gives null.
        if (root.ValueKind != System.Text.Json.JsonValueKind.Object
            || root.TryGetProperty("TextSizePercent", out _)
            || !root.TryGetProperty("TextSize", out var old)
            || old.ValueKind != System.Text.Json.JsonValueKind.String)
        {
            return null;
        }

        // Only the two grown names map to a percentage. Any other name, including the normal size,
        // gives null, and the deserialised TextSizePercent is kept; it is 100 when the file has
        // none.
        return old.GetString() switch
        {
            "Large" => 125,
            "ExtraLarge" => 150,
            _ => null
        };
    }
}
#endregion
#region The store

/// <summary>
/// An in-memory store for display preferences.
/// </summary>
public sealed class InMemoryDisplayPreferencesStore : IDisplayPreferencesStore
{
    /// <summary>What the store holds now.</summary>
    public DisplayPreferences Current { get; private set; } = DisplayPreferences.Default;

    /// <summary>How many times a change was saved.</summary>
    public int SaveCount { get; private set; }

    /// <summary>
    /// Load hands back the same instance that was last saved; nothing is copied.
    /// </summary>
    public DisplayPreferences Load() => Current;

    /// <summary>
    /// The preferences are stored as given, without null checks or the snapping and clamping that
    /// Deserialize applies.
    /// </summary>
    public void Save(DisplayPreferences preferences)
    {
        Current = preferences;
        // SaveCount goes up on every Save call, even when the preferences equal the ones already
        // held.
        SaveCount++;
    }
}
#endregion
