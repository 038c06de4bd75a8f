using CommunityToolkit.Mvvm.Input;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.Core.Sync;

namespace JalmeTia.ViewModels.Sync;

/// <summary>
/// Asked before the whole shop is rolled back to a backup, saying what goes (everything after it, set
/// aside in an archive) and has to be said before the admin PIN is asked - the other register
/// has to come back too. The answer is yes or no; the PIN and the rest is the flow's.
/// </summary>
public sealed class RollbackWarningViewModel : DialogViewModel
{
    /// <summary>Opens the warning, saying what goes before the PIN is asked.</summary>
    /// <param name="backup">The backup the shop is to become.</param>
    /// <param name="setAside">What the broken history holds past it, from the first register.</param>
    public RollbackWarningViewModel(BackupInfo backup, RollbackPreview setAside)
    {
        // Neither argument is checked for null; Question and WhatGoes read both when spoken.
        Backup = backup;
        SetAside = setAside;
    }

    /// <inheritdoc/>
    public override string Title => "Roll the shop back to this backup";

    /// <summary>The backup the shop is to become.</summary>
    public BackupInfo Backup { get; }

    /// <summary>What the broken history holds past the backup, from the first register.</summary>
    public RollbackPreview SetAside { get; }

    /// <summary>What the dialog reads: the roll-back on a backup, on the shop.</summary>
    public string Question => "Roll the whole shop back to " + Backup.Name + "?";

    /// <summary>What goes, read aloud with the buttons.</summary>
    public string WhatGoes => SetAside.Entries == 0
        ? "Nothing on this register came after the backup."
        : "Everything on this register after the backup is set aside: " + SetAside.Describe()
          + ". None of it counts in any total afterwards.";

    /// <summary>What the register keeps and what happens on the other one.</summary>
    public string WhatHappens =>
        "The other register does the same with what it has, as soon as any sale on it is finished. "
        + "Nothing is deleted: it is kept in an archive the office can print (F11, Reports) to "
        + "re-enter what matters. Invoice and check numbers already used are not used again.";

    /// <summary>The closing words - read before the admin PIN.</summary>
    public static string ForGood => "This cannot be undone from the register. It needs the admin PIN, and is recorded.";

    /// <inheritdoc/>
    protected override IReadOnlyList<RailAction> BuildActions() =>
    [
        new RailAction("Y", "Roll back (admin PIN)", new RelayCommand(Accept), RailTone.Danger)
        {
            // Y only accepts; the admin PIN and the roll-back itself follow in the flow that
            // opened this dialog.
            Help = "Rolls the whole shop back to this backup, after the admin PIN: "
                + "both registers set aside what came after it.",
        },
        new RailAction("N", "No", new RelayCommand(Cancel))
        {
            Help = "Leaves everything as it is.",
        },
        new RailAction("Esc", "No", new RelayCommand(Cancel), ShowOnRail: false)
        {
            Help = "Leaves everything as it is.",
        },
    ];
}
