using System;
using System.Collections.Generic;
using System.Linq;

namespace JalmeTia.ViewModels.Appearance;

/// <summary>
/// Every colour the variants paint with, and every pairing the designer claims is legible.
/// The variants are immutable values, built once at start-up.
/// </summary>
public sealed record Palette
{
    /// <summary>
    /// Used in the title bar, and by the tests to tell one variant from another.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// FromSystem sets this from the window colour alone: a relative luminance below 0.5 counts as
    /// dark. For example, a window colour at 0.02 gives true, and one at 0.9 gives false.
    /// </summary>
    public required bool IsDark { get; init; }

    /// <summary>
    /// A system high-contrast scheme was found at start-up and this palette was built from it.
    /// </summary>
    public bool IsHighContrast { get; init; }

    // -- Backgrounds ---------------------------------------------------------

    /// <summary>The background behind everything the operator is working in.</summary>
    public required Rgb WindowBackground { get; init; }

    /// <summary>
    /// A panel, menu or dialog. Also the background of the keys'
    /// <i>unpressed</i> state, the face of the on-screen keyboard, and the
    /// key-name panel — controls that carry a border and no fill of their own.
    /// </summary>
    public required Rgb Surface { get; init; }

    // -- Text ----------------------------------------------------------------

    public required Rgb Text { get; init; }

    /// <summary>
    /// Hints, counters, key names — anything that was drawn grey and must stay legible.
    /// </summary>
    public required Rgb MutedText { get; init; }

    /// <summary>Control borders, on the window and on panels.</summary>
    public required Rgb Border { get; init; }

    /// <summary>
    /// The edge of every dialog — a <see cref="Surface"/>-coloured panel laid on the
    /// window or on a <see cref="BrandPage"/>. High contrast sets it equal to
    /// <see cref="Border"/>, foreground on their background.
    /// </summary>
    public required Rgb DialogEdge { get; init; }

    // -- Entry fields --------------------------------------------------------

    /// <summary>Background of a text box.</summary>
    public required Rgb Entry { get; init; }

    /// <summary>
    /// Checked only against Entry. FocusRing and StrongFocusRing are also checked against Entry, so
    /// a change to Entry must keep all three pairs passing.
    /// </summary>
    public required Rgb EntryText { get; init; }

    // -- The receipt ---------------------------------------------------------

    /// <summary>A posted line.</summary>
    public required Rgb Line { get; init; }

    /// <summary>
    /// The line currently selected — the cursor through the list while counting. Separate from
    /// item <see cref="Key"/>: a key is a button the operator presses, a line is just where the
    /// cursor is, and the two must not be able to look alike.
    /// </summary>
    public required Rgb ActiveLine { get; init; }

    /// <summary>
    /// Checked only against ActiveLine. The high contrast palette uses HighlightText on Highlight,
    /// the scheme's own selected pair.
    /// </summary>
    public required Rgb ActiveLineText { get; init; }

    /// <summary>The wash under a row worth more than five pieces.</summary>
    public required Rgb LargeQuantity { get; init; }

    // -- The totals panel ----------------------------------------------------

    /// <summary>The totals panel.</summary>
    public required Rgb TotalsBack { get; init; }

    /// <summary>Subtotal and tax.</summary>
    public required Rgb TotalsGreen { get; init; }

    /// <summary>TOTAL, drawn large and bold.</summary>
    public required Rgb TotalsRed { get; init; }

    // -- Meanings, word first ------------------------------------------------

    public required Rgb Danger { get; init; }

    /// <summary>
    /// Checked on both Surface and WindowBackground, because it is used for the save key and for
    /// success messages.
    /// </summary>
    public required Rgb Positive { get; init; }

    /// <summary>
    /// Checked as text on Surface, BrandPage and BrandCard, and reused for the waiting message on
    /// panels. A new background behind key names needs its own entry in Pairs. The high contrast
    /// palette keeps it apart from ActiveLine by using WindowText against Highlight.
    /// </summary>
    public required Rgb Key { get; init; }

    /// <summary>
    /// Checked only on Surface. It has no window or page pairing, so it is only held legible on
    /// keys.
    /// </summary>
    public required Rgb Caution { get; init; }

    /// <summary>
    /// Checked only through AccentText on top of it, the F9 pairing. No entry in Pairs checks it
    /// against the window or a panel.
    /// </summary>
    public required Rgb Accent { get; init; }

    /// <summary>
    /// Checked only against Accent.
    /// </summary>
    public required Rgb AccentText { get; init; }

    /// <summary>
    /// Checked only through BadgeText on it. Nothing checks it against the line or the window
    /// behind the badge.
    /// </summary>
    public required Rgb Badge { get; init; }

    /// <summary>
    /// Checked only against Badge.
    /// </summary>
    public required Rgb BadgeText { get; init; }

    /// <summary>
    /// No entry in Pairs checks this border. Its contrast against Badge or the background is not
    /// verified, and the high contrast palette simply points it at the foreground.
    /// </summary>
    public required Rgb BadgeBorder { get; init; }

    // -- Status line — the one place meaning arrives as a colour plus a word -

    public required Rgb Ok { get; init; }

    /// <summary>
    /// Checked only against WindowBackground. The high contrast palette gives Ok and Bad the same
    /// colour, so the status word must always be shown alongside the colour.
    /// </summary>
    public required Rgb Bad { get; init; }

    // -- The printed report --------------------------------------------------

    public required Rgb Paper { get; init; }

    /// <summary>
    /// Checked only against Paper. Paper has no other pairing, so the printed report is checked on
    /// its own, not against the screen colours.
    /// </summary>
    public required Rgb Ink { get; init; }

    // -- States --------------------------------------------------------------

    /// <summary>
    /// A key that cannot be pressed. Checked against the disabled need rather than as text.
    /// </summary>
    public required Rgb DisabledText { get; init; }

    /// <summary>Keyboard focus.</summary>
    public required Rgb FocusRing { get; init; }

    /// <summary>
    /// A focus ring that must stand out on the window, on panels and on entry fields alike.
    /// </summary>
    public required Rgb StrongFocusRing { get; init; }

    // -- The setup surfaces ---------------------------------------------------

    /// <summary>The left panel of the setup pages, at its top.</summary>
    public required Rgb BrandPanel { get; init; }

    /// <summary>
    /// The left panel at its foot. A single flat fill read as a panel set into the dark
    /// ground; the gradient to here is what makes the column part of the window.
    /// </summary>
    public required Rgb BrandPanelDeep { get; init; }

    /// <summary>
    /// The wordmark and the panel's sign-off — the product's one name on its own ground.
    /// </summary>
    public required Rgb BrandPanelText { get; init; }

    /// <summary>The panel's one sentence.</summary>
    public required Rgb BrandPanelMuted { get; init; }

    /// <summary>The panel's one label above a list.</summary>
    public required Rgb BrandPanelEyebrow { get; init; }

    /// <summary>The setup window's page.</summary>
    public required Rgb BrandPage { get; init; }

    /// <summary>A setup card.</summary>
    public required Rgb BrandCard { get; init; }

    /// <summary>
    /// The edge of a setup card. The high contrast palette points it at the foreground.
    /// </summary>
    public required Rgb BrandCardBorder { get; init; }

    /// <summary>The edge of the highlighted setup card.</summary>
    public required Rgb BrandSelected { get; init; }

    /// <summary>A choice's number box.</summary>
    public required Rgb BrandNumber { get; init; }

    /// <summary>The number itself.</summary>
    public required Rgb BrandNumberText { get; init; }

    /// <summary>The highlighted number's box fill.</summary>
    public required Rgb BrandNumberSelected { get; init; }

    /// <summary>
    /// Checked only against BrandNumberSelected, using the text need. The high contrast palette
    /// gives it HighlightText on Highlight.
    /// </summary>
    public required Rgb BrandNumberSelectedText { get; init; }

    /// <summary>The title of the receipt sample on a setup card.</summary>
    public required Rgb BrandSample { get; init; }

    /// <summary>Every colour, by the name of its role.</summary>
    public IReadOnlyDictionary<string, Rgb> Colors => new Dictionary<string, Rgb>
    {
        { nameof(WindowBackground), WindowBackground }, { nameof(Surface), Surface },
        { nameof(Text), Text }, { nameof(MutedText), MutedText }, { nameof(Border), Border },
        { nameof(Entry), Entry }, { nameof(EntryText), EntryText },
        { nameof(Line), Line }, { nameof(ActiveLine), ActiveLine }, { nameof(ActiveLineText), ActiveLineText }, { nameof(LargeQuantity), LargeQuantity },
        { nameof(TotalsBack), TotalsBack }, { nameof(TotalsGreen), TotalsGreen }, { nameof(TotalsRed), TotalsRed },
        { nameof(Danger), Danger }, { nameof(Positive), Positive }, { nameof(Key), Key },
        { nameof(Caution), Caution }, { nameof(Accent), Accent }, { nameof(AccentText), AccentText },
        { nameof(Badge), Badge }, { nameof(BadgeText), BadgeText }, { nameof(BadgeBorder), BadgeBorder },
        { nameof(Ok), Ok }, { nameof(Bad), Bad },
        { nameof(Paper), Paper }, { nameof(Ink), Ink },
        { nameof(DisabledText), DisabledText }, { nameof(FocusRing), FocusRing },
        { nameof(StrongFocusRing), StrongFocusRing }, { nameof(DialogEdge), DialogEdge },
        { nameof(BrandPanel), BrandPanel }, { nameof(BrandPanelDeep), BrandPanelDeep },
        { nameof(BrandPanelText), BrandPanelText }, { nameof(BrandPanelMuted), BrandPanelMuted },
        { nameof(BrandPanelEyebrow), BrandPanelEyebrow },
        { nameof(BrandPage), BrandPage }, { nameof(BrandCard), BrandCard },
        { nameof(BrandCardBorder), BrandCardBorder }, { nameof(BrandSelected), BrandSelected },
        { nameof(BrandNumber), BrandNumber }, { nameof(BrandNumberText), BrandNumberText },
        { nameof(BrandNumberSelected), BrandNumberSelected },
        { nameof(BrandNumberSelectedText), BrandNumberSelectedText }, { nameof(BrandSample), BrandSample },
    };

    /// <summary>
    /// Every pairing the designer claims is legible, with the contrast it must meet.
    /// </summary>
    public IReadOnlyList<ContrastPair> Pairs =>
    [
        new("body text on window", Text, WindowBackground, ContrastNeed.Text),
        new("body text on panels", Text, Surface, ContrastNeed.Text),
        new("hints on window", MutedText, WindowBackground, ContrastNeed.Text),
        new("hints on panels", MutedText, Surface, ContrastNeed.Text),
        new("typing in entry fields", EntryText, Entry, ContrastNeed.Text),

        new("posted line", Text, Line, ContrastNeed.Text),
        new("active line", ActiveLineText, ActiveLine, ContrastNeed.Text),

        new("quantity over 5 line", Text, LargeQuantity, ContrastNeed.Text),
        new("subtotal and tax (22px)", TotalsGreen, TotalsBack, ContrastNeed.Text),
        new("TOTAL (40px bold)", TotalsRed, TotalsBack, ContrastNeed.LargeText),

        new("destructive key on button", Danger, Surface, ContrastNeed.Text),
        new("problem message on window", Danger, WindowBackground, ContrastNeed.Text),

        new("save key on button", Positive, Surface, ContrastNeed.Text),
        new("success message on window", Positive, WindowBackground, ContrastNeed.Text),

        new("key names on button", Key, Surface, ContrastNeed.Text),
        new("waiting message on panel", Key, Surface, ContrastNeed.Text),
        new("caution key on button", Caution, Surface, ContrastNeed.Text),

        new("F9 on the accent", AccentText, Accent, ContrastNeed.Text),
        new("item badge", BadgeText, Badge, ContrastNeed.Text),

        new("status ready", Ok, WindowBackground, ContrastNeed.Text),
        new("status trouble", Bad, WindowBackground, ContrastNeed.Text),
        new("report page", Ink, Paper, ContrastNeed.Text),

        new("greyed key", DisabledText, Surface, ContrastNeed.Disabled),
        new("focus ring on panel", FocusRing, Surface, ContrastNeed.NonText),
        new("focus ring on entry field", FocusRing, Entry, ContrastNeed.NonText),
        new("strong focus ring on panel", StrongFocusRing, Surface, ContrastNeed.NonText),
        new("strong focus ring on entry field", StrongFocusRing, Entry, ContrastNeed.NonText),
        new("strong focus ring on window", StrongFocusRing, WindowBackground, ContrastNeed.NonText),

        new("dialog edge on the window under it", DialogEdge, WindowBackground, ContrastNeed.NonText),
        new("dialog edge on its own surface", DialogEdge, Surface, ContrastNeed.NonText),
        new("dialog edge on its own page", DialogEdge, BrandPage, ContrastNeed.NonText),

        // The setup pages.
        new("setup panel heading, top", BrandPanelText, BrandPanel, ContrastNeed.Text),
        new("setup panel heading, foot", BrandPanelText, BrandPanelDeep, ContrastNeed.Text),
        new("setup panel sentences", BrandPanelMuted, BrandPanel, ContrastNeed.Text),
        new("setup panel sentences, foot", BrandPanelMuted, BrandPanelDeep, ContrastNeed.Text),
        new("setup panel label", BrandPanelEyebrow, BrandPanel, ContrastNeed.Text),
        new("setup page text", Text, BrandPage, ContrastNeed.Text),
        new("setup page hints", MutedText, BrandPage, ContrastNeed.Text),
        new("setup page key", Key, BrandPage, ContrastNeed.Text),
        new("setup card title", Text, BrandCard, ContrastNeed.Text),
        new("setup card sentence", MutedText, BrandCard, ContrastNeed.Text),
        new("setup sample data title", BrandSample, BrandCard, ContrastNeed.Text),
        new("setup highlighted card edge", BrandSelected, BrandCard, ContrastNeed.NonText),
        new("setup highlighted card edge on page", BrandSelected, BrandPage, ContrastNeed.NonText),
        new("setup choice number", BrandNumberText, BrandNumber, ContrastNeed.Text),
        new("setup Esc key on its card", Key, BrandCard, ContrastNeed.Text),
        new("setup highlighted choice number", BrandNumberSelectedText, BrandNumberSelected, ContrastNeed.Text),
    ];

    /// <summary>
    /// Builds a palette from a system high-contrast scheme. Every role takes one of the
    /// scheme's colours — page, foreground, highlight, its foreground and the disabled
    /// foreground. The border and the edges take the foreground, which every scheme sets
    /// apart from the page it sits on.
    /// </summary>
    public static Palette FromSystem(SystemColorSet c)
    {
        // The check happens before any of the scheme's colours is read, so a null set fails here
        // and not partway through the initializer.
        ArgumentNullException.ThrowIfNull(c);
        // Every role takes one of five scheme colours, so distinctions the other variants draw by
        // hue collapse here. Surface, Line, Entry and both brand panel stops all equal Window, so
        // panels do not stand apart and the gradient is flat. MutedText equals WindowText, so
        // hints stop looking grey. Danger, Positive, Key, Caution, Ok and Bad are all WindowText,
        // so words alone carry their meaning. Any pair in Pairs that matches the same two scheme
        // colours passes exactly when the scheme itself passes.
        return new Palette
        {
            Name = "Windows high contrast",
            IsDark = c.Window.RelativeLuminance < 0.5,
            IsHighContrast = true,

            WindowBackground = c.Window, Surface = c.Window,
            Text = c.WindowText, MutedText = c.WindowText,
            // The edges read foreground on their own background, just like the border.
            Border = c.WindowText, DialogEdge = c.WindowText,
            Entry = c.Window, EntryText = c.WindowText,
            Line = c.Window, ActiveLine = c.Highlight, ActiveLineText = c.HighlightText,
            LargeQuantity = c.Window,
            TotalsBack = c.Window, TotalsGreen = c.WindowText, TotalsRed = c.WindowText,
            Danger = c.WindowText, Positive = c.WindowText, Key = c.WindowText, Caution = c.WindowText,
            Accent = c.Highlight, AccentText = c.HighlightText,
            Badge = c.Window, BadgeText = c.WindowText, BadgeBorder = c.WindowText,
            Ok = c.WindowText, Bad = c.WindowText,
            Paper = c.Window, Ink = c.WindowText,
            DisabledText = c.GrayText, FocusRing = c.Highlight, StrongFocusRing = c.WindowText,
            // The setup pages and their panel.
            BrandPanel = c.Window, BrandPanelDeep = c.Window, BrandPanelText = c.WindowText,
            BrandPanelMuted = c.WindowText, BrandPanelEyebrow = c.WindowText,
            BrandPage = c.Window, BrandCard = c.Window, BrandCardBorder = c.WindowText,
            BrandSelected = c.Highlight,
            BrandNumber = c.Window, BrandNumberText = c.WindowText,
            BrandNumberSelected = c.Highlight, BrandNumberSelectedText = c.HighlightText,
            BrandSample = c.WindowText,
        };
    }
}
