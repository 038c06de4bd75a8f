using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Security;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Settings;

/// <summary>Takes a register out of use for good, after the admin PIN. Needs a reason, which is recorded.</summary>
public sealed partial class RetireRegisterViewModel : DialogViewModel
{
    /// <summary>The register being taken out of use.</summary>
    public RetireRegisterViewModel(RegisterRecord target, string? holds)
    {
        // A null target is refused here, so Title, Warning and Means can read Target.Label without
        // checking.
        ArgumentNullException.ThrowIfNull(target);
        Target = target;
        // Null becomes empty, so Holds is never null and "nothing held" is always the empty
        // string.
        Holds = holds ?? string.Empty;
    }

    public override string Title => $"Take {Target.Label} out of use";

    /// <summary>The register being taken out of use.</summary>
    public RegisterRecord Target { get; }

    /// <summary>What this register still holds of the target register; empty if nothing.</summary>
    public string Holds { get; }

    /// <summary>Shown before anything is typed: what taking the register out of use means.</summary>
    public string Warning =>
        $"Enter takes {Target.Label} out of use. {Target.Label} can never be used again: its number is never given out "
      + "again, and a register taken out of use is never added back. This cannot be undone. A computer that takes its place is added as a new register (Alt-L).";

    /// <summary>What this register does with whatever it can still reach, first.</summary>
    public string Means =>
        "This register first fetches everything " + Target.Label + " has, if it can reach it. Anything it sold that has "
      + "not reached this register by then is lost.";

    /// <summary>What the person looking after the shop must do, if the computer may have left the shop.</summary>
    public static string InSomeoneElsesHands =>
        "If that computer may be in someone else's hands: pair the card terminal again (Settings > Devices), "
        + "and ask your accountant or lawyer whether you must tell your vendors - their tax IDs typed before it was taken out of use could be read on it.";

    /// <summary>
    /// The toolkit generates a public Reason property from this field, and OnAccepting reads that
    /// property.
    /// </summary>
    [ObservableProperty]
    private string _reason = string.Empty;

    /// <summary>What is wrong right now (empty when nothing is).</summary>
    [ObservableProperty]
    public partial string? Problem { get; private set; }

    protected override IReadOnlyList<RailAction> BuildActions() =>
    [
        new RailAction("Enter", "Take it out of use (admin PIN)", new RelayCommand(Accept), RailTone.Danger, true)
        {
            // The help text promises a reason and a recorded log entry; OnAccepting is where the
            // reason rule is kept.
            Help = "Takes the register out of use for good, after the admin PIN - its number is never used again. "
                 + "This register copies everything it has first, when it can reach it. Needs a reason. Recorded.",
        },
        new RailAction("Esc", "Cancel", new RelayCommand(Cancel), RailTone.Normal, true)
        {
            Help = "Closes without taking anything out of use.",
        },
    ];

    protected override bool OnAccepting()
    {
        if (string.IsNullOrWhiteSpace(Reason))
        {
            // Blank or whitespace-only reasons are refused before the card-number check, and
            // Problem tells the person what is missing.
            Problem = "Type the reason: it goes in the log with your name.";
            // Returning false keeps the dialog open, so nothing is taken out of use until the
            // reason passes.
            return false;
        }

        // Runs only once the reason has text. A null answer from the filter means the reason is
        // accepted, and it also clears any earlier Problem.
        Problem = CardNumberFilter.RefusalFor(Reason);
        return Problem is null;
    }
}
