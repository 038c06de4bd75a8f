using JalmeTia.Core.Security;
using JalmeTia.Core.Sync;
using JalmeTia.ViewModels.Dialogs;

namespace JalmeTia.ViewModels.Sync;

/// <summary>
/// Bringing a register's data back from a backup: the operator picks a backup and what to do
/// with it - replace this computer, or roll the shop back.
/// </summary>
public static partial class RestoreFlow
{
    /// <summary>
    /// Runs one restore: shows the choice of backups, then carries out what was chosen.
    /// Returns whether the data on this computer changed.
    /// </summary>
    public static async Task<bool> RunAsync(RegisterServices s)
    {
        ArgumentNullException.ThrowIfNull(s);
        // With no restore service there is no database to restore into; the operator is told why
        // and nothing changes.
        if (s.Restore is not { } restore)
        {
            await s.Dialogs.ShowAsync(new MessageViewModel("Restore from a backup",
                "Restoring needs the register's database; this register runs on the demonstration data."));
            return false;
        }

        var choice = new RestoreViewModel(restore, true);
        // A cancelled dialog, or one closed with no backup selected, ends the flow without
        // changing anything.
        if (!await s.Dialogs.ShowAsync(choice) || choice.SelectedRow?.Backup is not { } backup) return false;
        // Any other choice value returns false, so nothing is restored.
        return choice.Chosen switch
        {
            RestoreCase.ReplaceThisComputer => await ReplaceAsync(s, restore, backup),
            RestoreCase.RollBackTheShop => await RollBackAsync(s, restore, backup),
            _ => false,
        };
    }

    /// <summary>One calm line for how a roll-back worked out.</summary>
    public static string Followed(RollbackOutcome done)
    {
        ArgumentNullException.ThrowIfNull(done);
        // When the roll-back set nothing aside, the line says so; otherwise it says where the
        // set-aside entries can be found.
        return done.Message + " " + (done.SetAside.Entries == 0
            ? "Nothing on this register came after the backup."
            : "What this register had after it - " + done.SetAside.Describe() + " - is set aside, not deleted: F11, Reports, \"Set aside by a roll-back\" lists it to re-enter what matters.");
    }

    /// <summary>
    /// Replaces this computer's data with a backup's: the operator's own "yes" first, then the
    /// permission, then the restore itself; the replacement is written to the security record.
    /// </summary>
    private static async Task<bool> ReplaceAsync(RegisterServices s, IRegisterRestore restore, BackupInfo backup)
    {
        // The operator confirms before being asked for permission, so saying No never prompts for
        // a PIN.
        var confirmed = await s.Dialogs.ShowAsync(new ConfirmViewModel("Replace this computer",
            $"Replace this register's data with {backup.Name}? This computer then becomes a new register: Register {backup.Register} is taken out of use, and it gets the next register number from the other register (or takes it itself, "
            + "in a shop with no other). It copies everything newer before it sells. Its data now is kept in a file beside the database, not deleted.",
            "Replace", true, "No"));
        if (!confirmed) return false;
        var what = "Replace this computer with " + backup.Name;
        var auth = await s.Authorization.RequireAsync(Permission.BackupRestore, what);
        // Without permission nothing is restored and nothing is recorded.
        if (!auth.Granted) return false;
        try
        {
            restore.ReplaceThisComputer(backup, auth.Operator);
        }
        catch (Exception error) when (error is InvalidOperationException or IOException)
        {
            await s.Dialogs.ShowAsync(new MessageViewModel("Replace this computer", "Nothing was restored: " + error.Message));
            return false;
        }
        // The record is written only after the restore returns, and it names the operator who
        // granted permission and whether the admin PIN was used. The Substring call needs the
        // backup id to be at least 12 characters long.
        s.RecordSecurity($"{what} (backup {backup.Id.Substring(0, 12)}) by {auth.Operator.Name}{(auth.AdminPinEntered ? " (admin PIN)" : string.Empty)}. "
            + $"This computer is a new register, replacing Register {backup.Register}; selling is paused until it has its number and has caught up.");
        return true;
    }
}
