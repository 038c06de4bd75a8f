using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Updates;

namespace JalmeTia.ViewModels.Setup;

/// <summary>
/// Four doorways into this computer, shown when it has no register data yet:
/// <list type="bullet">
///   <item><b>New shop</b> — this is the shop's first register: the owner activates it, and it starts empty.</item>
///   <item><b>Join this shop's other register</b> — a code is typed on the running register, which gives
///     this one its number and the shop's data.</item>
///   <item><b>Restore from backup</b> — a register died or was replaced: take its backup, get a new
///     number, and catch up before selling.</item>
///   <item><b>Try with sample data</b> — made-up data to try the program on; nothing is kept, and the
///     next start asks again.</item>
///   <item><b>Esc</b> — close the program; it asks again next time it starts.</item>
/// </list>
/// Nothing is saved here: the dialog only records which doorway was taken.
/// </summary>
public sealed partial class SetupChoiceViewModel : DialogViewModel
{
    private const string CloseLabel = "Close the program";

    // The dialog's lead line and its doorway copies, public so the view and whatever else needs the
    // exact wording use these values where they are declared.
    public static string CloseMeans { get; }
        = "Closes the program without setting anything up; it asks again next time.";
    public static string Lead { get; }
        = "This computer has no register data yet. What is it for?";
    public static string NewShopMeans { get; }
        = "This is the first register of a new shop: the owner activates it, and it starts empty, ready for your vendors and settings.";
    public static string JoinMeans { get; }
        = "The shop has a register running already: this computer shows a code to type on it, gets its register number from it, and fetches the shop's data.";
    public static string RestoreMeans { get; }
        = "This computer replaces a register that died or was replaced: it takes that register's backup, gets a new number, and catches up before it sells.";
    public static string SampleMeans { get; }
        = "Made-up vendors, booths and sales to try the program on. Nothing done there is kept, and this computer is not set up: the next start asks again.";
    // The sample doorway's label, shared by its option and its rail actions.
    public const string SampleLabel = "Try it with sample data (nothing is kept)";

    /// <summary>
    /// The doorways themselves, in key order, with Close last; only the sample doorway is set apart.
    /// </summary>
    public IReadOnlyList<SetupOption> Options { get; } =
    [
        new SetupOption("1", "Start a new shop", NewShopMeans,
            SetupChoice.NewShop),
        new SetupOption("2", "Join this shop's other register", JoinMeans,
            SetupChoice.Join),
        new SetupOption("3", "Restore from a backup", RestoreMeans,
            SetupChoice.Restore),
        new SetupOption("4", SampleLabel, SampleMeans,
            SetupChoice.SampleData, SetApart: true),
        new SetupOption("Esc", CloseLabel, CloseMeans, null),
    ];

    /// <summary>
    /// The update offer shown on this dialog, if any. When it becomes ready the actions are rebuilt;
    /// when it restarts the program, the dialog closes.
    /// </summary>
    public UpdateAtHand? Update
    {
        get => _update;
        init
        {
            _update = value;
            // Without an offer no handlers are attached, and the action list never carries an
            // update key.
            if (value is null) return;
            value.PropertyChanged += (_, e) =>
            {
                // Only a change of Ready rebuilds the actions, so the update key appears on the
                // key list once the offer is ready; other property changes leave the actions as
                // they are.
                if (e.PropertyName == "Ready") RebuildActions();
            };
            // A restart closes the dialog as a cancel, so Chosen stays null and the program is not
            // treated as set up.
            value.Restarting += (_, _) => Cancel();
        }
    }

    private readonly UpdateAtHand? _update;

    public SetupChoiceViewModel()
    {
        // The first option starts highlighted, so Enter right after opening takes "Start a new
        // shop".
        Highlighted = Options[0];
    }

    /// <summary>
    /// The option under the keyboard highlight. Up, Down and Tab move it; Enter takes it, so the
    /// window can be driven entirely from the keyboard.
    /// </summary>
    [ObservableProperty]
    public partial SetupOption? Highlighted { get; set; }

    /// <summary>The doorway the operator took, or null when the dialog was closed without one.</summary>
    public SetupChoice? Chosen { get; private set; }

    /// <summary>
    /// Takes an option: one with a choice accepts the dialog with it, one without (Close) cancels it.
    /// </summary>
    public void Take(SetupOption? option)
    {
        // A null option, such as Enter pressed with nothing highlighted, is ignored rather than
        // closing the dialog.
        if (option is null) return;
        // The Close option is the only one with a null choice; taking it cancels rather than
        // accepting, leaving Chosen null.
        if (option.Choice is not { } choice)
        {
            Cancel();
            return;
        }

        // Chosen is set before Accept so that whatever reacts to acceptance already sees the
        // doorway that was taken.
        Chosen = choice;
        Accept();
    }

    /// <summary>Takes the option given as the command parameter.</summary>
    public IRelayCommand<SetupOption> TakeCommand
        => _take ??= new RelayCommand<SetupOption>(Take);

    /// <summary>
    /// Built once on first use, so bindings keep getting the same command instance.
    /// </summary>
    private IRelayCommand<SetupOption>? _take;

    /// <summary>Moves the highlight by a number of options, clamped to the ends while not wrapping - a null highlight counts as one above the first.</summary>
    private void Move(int by, bool wrap = false)
    {
        // A null highlight starts at -1, so Down or Tab lands on the first option and Up clamps to
        // it; with five options, Shift+Tab from the first gives -1, and ((-1 % 5) + 5) % 5 = 4,
        // the Close option.
        var moved = (Highlighted is null ? -1 : Options.ToList().IndexOf(Highlighted)) + by;
        // C# % keeps the sign of the left operand, so a negative index is shifted by the count
        // before the second modulo; without wrapping the index is clamped to 0..Count-1, so Up on
        // the first and Down on the last stay put.
        Highlighted = Options[wrap ? ((moved % Options.Count) + Options.Count) % Options.Count
            : Math.Clamp(moved, 0, Options.Count - 1)];
    }

    public override string Title => "Set up this register";

    // The rail title, heading, summary and footnote of this dialog.
    public override DialogBranding Branding { get; } = new(
        Title: "First run",
        Label: "Set up this register",
        Intro: "This computer has no register data yet. Choose what it's for, and we'll walk you through the rest.",
        Hint: "Press 1 to 4, or use Up and Down and Enter. Esc closes the program.");

    // Digits, arrows, Tab, Enter and Esc; the update key, when there is one, is kept off the rail.
    protected override IReadOnlyList<RailAction> BuildActions()
    {
        // Each digit key bypasses the highlight and accepts its doorway directly, so a digit works
        // wherever the highlight stands.
        RelayCommand Pick(SetupChoice choice) => new(() =>
        {
            Chosen = choice;
            Accept();
        });

        // One command per doorway is shared by the top-row and keypad keys, so both digits act the
        // same.
        var first = Pick(SetupChoice.NewShop);
        var join = Pick(SetupChoice.Join);
        var restore = Pick(SetupChoice.Restore);
        var sample = Pick(SetupChoice.SampleData);

        // Digits come only for the four doorways; Close has no digit and is reached only by Esc or
        // the highlight.
        return
        [
            // The numeral rows, the same four doorways.
            new("D1", "Start a new shop", first, KeyLabel: "1") { Help = NewShopMeans },
            new("NumPad1", "Start a new shop", first, KeyLabel: "1") { Help = NewShopMeans },
            new("D2", "Join this shop's other register", join, KeyLabel: "2") { Help = JoinMeans },
            new("NumPad2", "Join this shop's other register", join, KeyLabel: "2") { Help = JoinMeans },
            new("D3", "Restore from a backup", restore, KeyLabel: "3") { Help = RestoreMeans },
            new("NumPad3", "Restore from a backup", restore, KeyLabel: "3") { Help = RestoreMeans },
            new("D4", SampleLabel, sample, KeyLabel: "4") { Help = SampleMeans },
            new("NumPad4", SampleLabel, sample, KeyLabel: "4") { Help = SampleMeans },
            // Moving the highlight.
            new("Up", "Previous choice", new RelayCommand(() => Move(-1)))
                { Help = "Highlights the choice above." },
            new("Down", "Next choice", new RelayCommand(() => Move(1)))
                { Help = "Highlights the choice below." },
            new("Tab", "Next choice", new RelayCommand(() => Move(1, wrap: true)))
                { Help = "Highlights the next choice; after the last, the first." },
            new("Shift+Tab", "Previous choice", new RelayCommand(() => Move(-1, wrap: true)),
                KeyLabel: "Shift-Tab")
                { Help = "Highlights the previous choice; before the first, the last." },
            new("Enter", "Take the highlighted choice", new RelayCommand(() => Take(Highlighted)))
                { Help = "Takes the highlighted choice - the same as its digit, or a click on it." },
            // Esc closes without choosing.
            new("Esc", CloseLabel, new RelayCommand(Cancel)) { Help = CloseMeans },
            .. (Update?.Key is { } update
                ? [update with { ShowOnRail = false }]
                : System.Array.Empty<RailAction>()),
        ];
    }
}
