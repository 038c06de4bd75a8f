using JalmeTia.Core.Security;
using JalmeTia.Core.Sync;
using JalmeTia.ViewModels.Dialogs;

namespace JalmeTia.ViewModels.Sync;

public static partial class RestoreFlow
{
    /// <summary>
    /// Rolls the whole shop back to a backup: what goes is said first, then the permission, then the roll-back
    /// itself; it is written to the security record and said in one line.
    /// </summary>
    private static async Task<bool> RollBackAsync(RegisterServices s, IRegisterRestore restore, BackupInfo backup)
    {
        const string title = "Roll the shop back";
        RollbackOutcome done;
        try
        {
            if (!await s.Dialogs.ShowAsync(new RollbackWarningViewModel(backup, restore.PreviewRollBack(backup)))) return false;
            var what = "Roll the shop back to " + backup.Name;
            var auth = await s.Authorization.RequireAsync(Permission.BackupRestore, what);
            // Without permission nothing is rolled back and nothing is recorded.
            if (!auth.Granted) return false;
            done = restore.RollBackShop(backup, auth.Operator);
            s.RecordSecurity($"{what} (backup {backup.Id.Substring(0, 12)}) by {auth.Operator.Name}{(auth.AdminPinEntered ? " (admin PIN)" : string.Empty)}. {done.Message}");
        }
        catch (Exception error) when (error is InvalidOperationException or IOException)
        {
            await s.Dialogs.ShowAsync(new MessageViewModel(title, "Nothing was rolled back: " + error.Message));
            return false;
        }
        await s.Dialogs.ShowAsync(new MessageViewModel(title, Followed(done)));
        return true;
    }
}
