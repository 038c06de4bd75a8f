using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core.Payments;
using JalmeTia.Data.Sqlite;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Settings;

/// <summary>Changes the key that locks the shop's private data, after the admin PIN and a reason,
/// which is recorded.</summary>
public sealed partial class RollKeyViewModel : DialogViewModel
{
    /// <summary>The key state shown on the screen.</summary>
    public RollKeyViewModel(KeyRollStatus status)
    {
        // A null status is refused, so Status is never null for the screen.
        ArgumentNullException.ThrowIfNull(status);
        Status = status;
    }

    public override string Title => "Change the lock on the shop's private data";

    /// <summary>The key state shown on the screen.</summary>
    public KeyRollStatus Status { get; }

    /// <summary>What changing the lock does, in plain language, before anything is typed.</summary>
    public string Means =>
        "The shop's private data - vendors' tax IDs and the card terminal's pairing code - is locked with a key every register "
      + "holds. Changing the lock makes a new key on this register, locks the data again with it, and passes it to the other "
      + "registers when they next connect to the shop's network. Taking a register out of use (Alt-R) does this by itself; do it on "
      + "its own if anything seems wrong.";

    /// <summary>Heading over the list of consequences.</summary>
    public static string AfterwardsHeading => "Afterwards - the new lock keeps the same data; it does not change it:";

    /// <summary>The consequences, as the key roll outcome states them.</summary>
    public IReadOnlyList<string> ChangeAtSource => KeyRollOutcome.ChangeAtSource;

    /// <summary>
    /// The toolkit generates a public Reason property from this field, and OnAccepting reads that
    /// property.
    /// </summary>
    [ObservableProperty]
    private string _reason = string.Empty;

    [ObservableProperty]
    public partial string? Problem { get; private set; }

    protected override IReadOnlyList<RailAction> BuildActions() =>
    [
        new RailAction("Enter", "Change the lock (admin PIN)", new RelayCommand(Accept), RailTone.Danger, true)
        {
            Help = "Makes the new key now, after the admin PIN, and locks the shop's private data again with it. Needs a reason. Recorded.",
        },
        new RailAction("Esc", "Cancel", new RelayCommand(Cancel), RailTone.Normal, true)
        {
            Help = "Closes without changing the lock.",
        },
    ];

    protected override bool OnAccepting()
    {
        // Same rule as taking a register out of use: blank or whitespace-only reasons are refused
        // before the card-number check.
        if (string.IsNullOrWhiteSpace(Reason))
        {
            Problem = "Type the reason: it goes in the log with your name.";
            return false;
        }

        // A reason that looks like a card number is refused, so the log never takes one in; a null
        // result clears Problem and lets the change go ahead.
        Problem = CardNumberFilter.RefusalFor(Reason);
        // A true result lets the new key be made; false keeps the dialog open with Problem shown.
        return Problem is null;
    }
}
