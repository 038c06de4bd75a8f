using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.Core.Sync;

namespace JalmeTia.ViewModels.Sync;

/// <summary>
/// The screen both entry points open: every backup on this register, the newest first, and the
/// cashier says what the shop has to become - this computer is replaced, or the shop is rolled
/// back and both registers adopt it. Choosing is not doing: the warning of 9c asks the rest.
/// </summary>
public sealed partial class RestoreViewModel : DialogViewModel
{
    /// <summary>Names both dialogs have - the reason the plan shares the class.</summary>
    public const string Heading = "Choose the backup";

    /// <summary>
    /// The source of the list and of the take; never null once constructed, since the constructor
    /// throws on null.
    /// </summary>
    private readonly IBackupChoice _restore;
    /// <summary>
    /// Null means there is no other folder to offer: no Alt-F action, and the empty message does
    /// not mention it.
    /// </summary>
    private readonly Func<Task>? _otherFolder;

    /// <summary>
    /// Opens the screen.
    /// </summary>
    /// <param name="restore">What there is to fill in: the backups, and backing up now.</param>
    /// <param name="rollBack">
    /// Whether the plan may offer a roll-back - it spreads beyond this register only when the
    /// shop store is shared, so it is not offered over a folder.
    /// </param>
    /// <param name="otherFolder">
    /// What looks elsewhere - somewhere that keeps the backup safe, a USB drive, a copy brought
    /// from another register. Null when there is nowhere else to look: the screen opened straight
    /// at a folder that holds the backups, and said so, taking it on trust.
    /// </param>
    /// <param name="branding">Null on the moving-computer screen; the data control's band otherwise.</param>
    /// <param name="sourceName">What was opened, read in the lead; null when it is this computer's own register.</param>
    public RestoreViewModel(
        IBackupChoice restore,
        bool rollBack = true,
        Func<Task>? otherFolder = null,
        DialogBranding? branding = null,
        string? sourceName = null)
    {
        ArgumentNullException.ThrowIfNull(restore);
        _restore = restore;
        _otherFolder = otherFolder;
        // Stored before Load and before the actions are built, so the roll-back command's
        // can-execute reads the final value.
        RollBackOffered = rollBack;
        Branding = branding;
        Lead = sourceName is null ? "Newest first." : "In " + sourceName + ", newest first.";
        // Loads in the constructor, so Rows, SelectedRow and Message are set before the screen
        // first shows.
        Load();
    }

    /// <inheritdoc/>
    public override string Title => "Restore from a backup";

    /// <inheritdoc/>
    public override DialogBranding? Branding { get; }

    /// <summary>What is before the list, read where it lands: whose backups they are.</summary>
    public string Lead { get; }

    /// <summary>The backups there are, newest first.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<BackupRow> Rows { get; private set; } = [];

    /// <summary>The backup being read; it leads what happens next, and both actions use it.</summary>
    [ObservableProperty]
    public partial BackupRow? SelectedRow { get; set; }

    /// <summary>Why there is nothing to choose, or what the last take said.</summary>
    [ObservableProperty]
    public partial string Message { get; private set; } = string.Empty;

    /// <summary>
    /// What was chosen, for the dialog that asked. Accept leaves it set.
    /// </summary>
    public RestoreCase? Chosen { get; private set; }

    /// <summary>
    /// Whether the plan may offer a roll-back - it spreads beyond this register only when the
    /// shop store is shared, so it is not offered over a folder.
    /// </summary>
    public bool RollBackOffered { get; }

    // The words the two actions read aloud: what each makes the shop be.
    /// <summary>What taking the backup again does - the dialog speaks it shut.</summary>
    public static string ReplaceWhen =>
        "Use this when this register's computer died or was replaced: it takes the backup, "
        + "then fetches everything newer from the other register before it sells again. "
        + "Nothing is undone.";

    /// <summary>What rolling both registers back does - said before the question is asked.</summary>
    public static string RollBackWhen =>
        "Use this when the data itself went wrong - a damaged database, or a mistake that "
        + "reached both registers: both registers go back to this backup, and everything "
        + "after it is set aside in an archive, not deleted.";

    /// <summary>Takes the backup again: this register becomes the shop.</summary>
    public IRelayCommand ReplaceCommand { get; private set; } = null!;

    /// <summary>Rolls both registers back to the backup, after the warning.</summary>
    public IRelayCommand RollBackCommand { get; private set; } = null!;

    /// <inheritdoc/>
    protected override IReadOnlyList<RailAction> BuildActions()
    {
        // The commands are created here, not in the constructor, and the rail is bound to them;
        // raising the change lets a view already bound pick up the new instances.
        ReplaceCommand = new RelayCommand(
            () => Choose(RestoreCase.ReplaceThisComputer), () => SelectedRow is not null);
        // A roll-back needs both a chosen backup and RollBackOffered; with either missing the key
        // does nothing.
        RollBackCommand = new RelayCommand(
            () => Choose(RestoreCase.RollBackTheShop), () => SelectedRow is not null && RollBackOffered);
        OnPropertyChanged(nameof(ReplaceCommand));
        OnPropertyChanged(nameof(RollBackCommand));

        // Each choice has a top-row key and a hidden numpad key on the same command, so both 1
        // keys act alike and only one shows.
        var actions = new List<RailAction>
        {
            new("D1", "Replace this computer", ReplaceCommand, RailTone.Primary, KeyLabel: "1")
            {
                Help = ReplaceWhen,
            },
            new("NumPad1", "Replace this computer", ReplaceCommand, RailTone.Normal,
                ShowOnRail: false, KeyLabel: "1")
            {
                Help = ReplaceWhen,
            },
            new("D2", "Roll the shop back to this backup", RollBackCommand, RailTone.Danger, KeyLabel: "2")
            {
                Help = RollBackWhen,
            },
            new("NumPad2", "Roll the shop back to this backup", RollBackCommand, RailTone.Normal,
                ShowOnRail: false, KeyLabel: "2")
            {
                Help = RollBackWhen,
            },
        };

        // A function key only does something the dialog can do - over a store with no folder to
        // back up into, the take is not offered nor spoken.
        actions.AddRange(_restore.CanBackUpNow
            ? new RailAction[]
            {
                new("Alt+B", "Back up now", new RelayCommand(BackUpNow))
                {
                    Help = "Takes a backup of this register now, into " + _restore.BackupsWhere + ".",
                },
            }
            : Array.Empty<RailAction>());

        // Copied to a local so the lambda captures this value rather than reading the field later.
        var other = _otherFolder;
        actions.AddRange(other is null
            ? Array.Empty<RailAction>()
            : new RailAction[]
            {
                new("Alt+F", "Look in another folder", new AsyncRelayCommand(async () =>
                {
                    await other();
                    // Reloads after the folder is chosen so the list shows what is there now; the
                    // selection falls back to the newest.
                    Load();
                }))
                {
                    Help = "Looks for backups in another folder - a USB drive, "
                        + "or where the folder backup is sent.",
                },
            });

        actions.Add(new("Up", "Newer backup", new RelayCommand(() => Move(-1)), ShowOnRail: false)
        {
            Help = "Highlights the newer backup above.",
        });
        actions.Add(new("Down", "Older backup", new RelayCommand(() => Move(1)), ShowOnRail: false)
        {
            Help = "Highlights the older backup below.",
        });
        // With a branding band this screen sits inside the data control, so Esc reads as going
        // back rather than closing.
        actions.Add(new("Esc", Branding is null ? "Close" : "Back", new RelayCommand(Cancel))
        {
            Help = Branding is null
                ? "Closes without restoring anything."
                : "Goes back to where the backup is, restoring nothing.",
        });
        return actions;
    }

    private void Load(string? keep = null)
    {
        var rows = new List<BackupRow>();
        // Each row carries where its backup came from, so the spoken name can say it.
        rows.AddRange(_restore.Backups().Select(b => new BackupRow(b, _restore.Where(b))));
        // The same screen returning - after a backup is taken into there - lands where they were.
        Rows = new ReadOnlyCollection<BackupRow>(rows);
        // Keeps the backup whose Id matches keep; if none matches or keep is null, the newest is
        // chosen, and null when the list is empty.
        SelectedRow = Rows.FirstOrDefault(r => r.Backup.Id == keep) ?? Rows.FirstOrDefault();
        // Alt-B is offered ahead of Alt-F when both exist, so only one hint is ever spoken.
        Message = Rows.Count == 0
            ? "No backups found in " + _restore.BackupsWhere + "."
              + (_restore.CanBackUpNow ? " Alt-B takes one now."
                 : _otherFolder is null ? string.Empty : " Alt-F looks in another folder.")
            : string.Empty;
    }

    private void Choose(RestoreCase chosen)
    {
        // The commands already guard this; the check covers a call made while nothing is chosen.
        if (SelectedRow is null)
        {
            return;
        }
        Chosen = chosen;

        // Chosen is set before Accept so the dialog that asked reads it once it closes.
        Accept();
    }

    private void BackUpNow()
    {
        try
        {
            var taken = _restore.BackUpNow();
            // Reloads keeping the new backup's Id, so the selection lands on the one just taken.
            Load(taken.Id);
            // Set after Load, which clears Message whenever the list has rows.
            Message = "Backed up: " + taken.Name + ".";
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            // Failed reporting beside the cause: the list stays, with the reason said.
            Message = "The backup was not taken: " + ex.Message;
        }
    }

    private void Move(int by)
    {
        if (Rows.Count == 0)
        {
            return;
        }
        // With nothing chosen the index is -1, so Down picks the first row and Up clamps to it as
        // well.
        var index = SelectedRow is null ? -1 : Rows.ToList().IndexOf(SelectedRow);
        // Clamped at both ends: Up on the newest and Down on the oldest stay put.
        SelectedRow = Rows[Math.Clamp(index + by, 0, Rows.Count - 1)];
    }

    /// <inheritdoc/>
    partial void OnSelectedRowChanged(BackupRow? value) => RefreshActions();
}
