using JalmeTia.Core.Backup;
using JalmeTia.Core.Sync;
using JalmeTia.Data.Backup;
using JalmeTia.Data.Sqlite;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Sync;

namespace JalmeTia.ViewModels.Setup;

/// <summary>
/// Choose a shop backup, then open it. The operator picks where the backups
/// are (without being asked when only one place is ready), picks a backup,
/// and unlocks it with the owner's sign-in or the printed recovery key.
/// The opened backup is handed to the caller; a pick the caller cannot use
/// puts the list of backups back.
/// </summary>
public static class ShopRestoreFlow
{
    /// <summary>The owner sign-in's body text.</summary>
    public const string OwnerSignInPrompt =
        "Type the owner's password for ownerportal.example and the code from their " +
        "authenticator app to open this backup. The password stays on this computer. " +
        "No owner here? Esc to type the printed recovery key instead.";

    /// <summary>The owner sign-in's title bar.</summary>
    public static string OwnerSignInTitle =>
        "Open the backup with the owner's password for ownerportal.example";

    /// <summary>The line asking for the printed recovery key.</summary>
    public static string RecoveryKeyPrompt =>
        "This backup is encrypted. Type the recovery key printed from "
        + "Settings > Backup on the old register (56" +
        " characters; the dashes and spaces do not matter):";

    /// <summary>The line that ends a roll-back this computer could not perform.</summary>
    public static string RollBackOnARunningRegister =>
        "A new computer cannot roll the shop back by itself: it is not one of the shop's "
        + "registers yet, and it has nothing after the backup to set aside. If a register is "
        + "running, roll back there (Settings > Backup, Alt-R, 2), then join this computer to "
        + "the shop (choice 2). If every register is gone, choose 1, Replace this computer: it "
        + "takes the backup and goes on from it.";

    /// <summary>Picks a source and a backup and hands the opened backup to
    /// <paramref name="build"/>; returns what it returns, or null if the operator
    /// went back or nothing could be opened.</summary>
    public static async Task<T?> RunAsync<T>(
        RestoreSteps steps,
        Func<BackupInfo, FirstRunBackups, byte[]?, Task<T?>> build)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(steps);
        ArgumentNullException.ThrowIfNull(build);
        // Only sources that are ready count: with just one, it is used without asking.
        var ready = steps.Sources.Where(s => s.NotReady == null).ToList();
        while (true)
        {
            IBackupSource source;
            if (ready.Count == 1)
            {
                source = ready[0];
            }
            else
            {
                var pick = new BackupSourceChoiceViewModel(steps.Sources, steps.WhereBranding);
                pick.Begin();
                // Cancelling the source list, or closing it with nothing chosen, ends the whole
                // flow with null.
                if (!await steps.Dialogs.ShowAsync(pick) || pick.Chosen is not { } chosen) return null;
                source = chosen;
            }
            FirstRunBackups backups;
            try
            {
                backups = await source.OpenAsync(steps.DatabasePath);
            }
            catch (Exception e) when (
                e is BackupDestinationException or IOException or InvalidOperationException)
            {
                await steps.Dialogs.ShowAsync(new MessageViewModel(
                    source.Name, source.Name + " could not be opened: " + e.Message));
                // The null stands for a source that failed to open; the check below then skips
                // straight to asking again.
                backups = null!;
            }
            if (backups != null)
            {
                try
                {
                    var result = await FromAsync(steps, source, backups, build);
                    if (result != null) return result;
                }
                finally
                {
                    // Runs even when build throws, so a key said for one source never stays behind
                    // for the next.
                    backups.ForgetRecoveryKey();
                }
            }
            // With one ready source there is no list to go back to, so going back or a failed open
            // ends the flow.
            if (ready.Count <= 1) return null;
        }
    }

    /// <summary>Backups from one chosen source, picked and unlocked until
    /// <paramref name="build"/> accepts one; null to go back to the source list.</summary>
    private static async Task<T?> FromAsync<T>(
        RestoreSteps steps, IBackupSource source, FirstRunBackups backups,
        Func<BackupInfo, FirstRunBackups, byte[]?, Task<T?>> build)
        where T : class
    {
        while (true)
        {
            var restoreScreen = new RestoreViewModel(backups, steps.RollBackOffered,
                !backups.ListsFolder ? null : () => OtherFolderAsync(steps, backups),
                steps.ChooseBranding?.Invoke(source.Name), source.Name);
            if (!await steps.Dialogs.ShowAsync(restoreScreen))
            {
                // The source list again — unless it was the only one to go back to.
                return null;
            }
            // Accepting the screen with no row or a row without a backup is treated like going
            // back.
            if (restoreScreen.SelectedRow?.Backup is not { } pickedBackup)
            {
                return null;
            }
            // A new computer cannot roll the shop back: say why and show the list again.
            if (restoreScreen.Chosen == RestoreCase.RollBackTheShop)
            {
                // Roll-back is refused here rather than handed to build; the continue shows the
                // same backup list again.
                await steps.Dialogs.ShowAsync(new MessageViewModel("Roll the shop back", RollBackOnARunningRegister));
                continue;
            }
            byte[]? chosenKey = null;
            // The owner's sign-in is tried first on an encrypted backup.
            if (backups.NeedsRecoveryKey(pickedBackup)
                && await OwnerKeyAsync(steps, backups, pickedBackup) is { } fetched)
            {
                chosenKey = fetched;
            }
            // The sign-in did not open it: ask for the printed recovery key.
            if (chosenKey == null && backups.NeedsRecoveryKey(pickedBackup))
            {
                var ownerSite = steps.ChooseBranding != null;
                var promptScreen = new PromptViewModel(
                    "Recovery key",
                    ownerSite
                        ? "56 characters; the dashes and spaces do not matter."
                        : RecoveryKeyPrompt,
                    string.Empty,
                    text => backups.RecoveryKeyProblem(pickedBackup, text),
                    null,
                    false,
                    ownerSite ? SetupFlow.RecoveryKeyBranding : null,
                    "Type the recovery key");
                // Esc on the key prompt, or a text Parse rejects, returns to the backup list
                // rather than to the sign-in.
                if (!await steps.Dialogs.ShowAsync(promptScreen))
                {
                    continue;
                }
                var bytes = RecoveryKey.Parse(promptScreen.Text);
                if (bytes == null) continue;
                chosenKey = bytes;
            }
            try
            {
                // The key is set on backups before build so build can read the backup; the finally
                // wipes and forgets it whether build accepts, declines or throws.
                if (chosenKey != null) backups.UseRecoveryKey(chosenKey);
                // A null result goes back to the list of backups.
                var result = await build(pickedBackup, backups, chosenKey);
                if (result != null) return result;
            }
            finally
            {
                // Zeroes the caller's bytes too, so build must copy the key if it needs it after
                // returning.
                if (chosenKey != null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(chosenKey);
                // A key that was said in error is not what the next backup asks for.
                backups.ForgetRecoveryKey();
            }
        }
    }

    /// <summary>Asks for another folder to list backups from; a folder that is not
    /// there is refused on the prompt itself, which stays open.</summary>
    private static async Task OtherFolderAsync(RestoreSteps steps, FirstRunBackups backups)
    {
        var prompt = new PromptViewModel(
            "Look in another folder",
            "The folder the backups are in (a USB drive, or where the folder backup is sent):",
            backups.Folder,
            text => !Directory.Exists(text.Trim()) ? "There is no such folder." : null,
            null,
            true,
            null,
            null);
        if (await steps.Dialogs.ShowAsync(prompt))
        {
            // Trimmed the same way as in the check, so the stored folder is the one that was found
            // to exist.
            backups.Folder = prompt.Text.Trim();
        }
    }

    /// <summary>The owner's sign-in as a way to open a backup: the site keeps the
    /// company key locked with the owner's password, and the copy for this backup is
    /// fetched once and opened here. Returns the unlocked key; asks again while the
    /// password is wrong; null when cancelled, when the site holds no matching copy,
    /// or when it refuses or cannot be reached.</summary>
    private static async Task<byte[]?> OwnerKeyAsync(
        RestoreSteps steps, FirstRunBackups backups, BackupInfo backup)
    {
        // No owner locks, or a backup without a key id, skips the sign-in and goes straight to the
        // recovery key.
        if (backups.OwnerLocks is not { } locks || backups.KeyIdOf(backup) is not { } keyId) return null;
        var dialogs = steps.Dialogs;
        LockedCompanyKey? copy = null; // fetched once; a mistyped password tries the same copy again
        string? problem = null;
        while (true)
        {
            var ownerSite = steps.ChooseBranding != null;
            // The owner code is only asked for while no copy has been fetched; after that only the
            // password is retyped.
            var screen = new OwnerPasswordViewModel(OwnerSignInTitle,
                ownerSite
                    ? "No owner here? Esc to type the printed recovery key instead."
                    : OwnerSignInPrompt,
                false, "Open", "Use the recovery key", copy == null,
                ownerSite ? SetupFlow.OpenBackupBranding : null,
                OwnerPasswordViewModel.PasswordHeading);
            if (!await dialogs.ShowAsync(screen))
            {
                screen.Forget();
                return null;
            }
            try
            {
                try
                {
                    // The fetch happens once; later rounds reuse the copy, so a wrong password
                    // costs no second fetch.
                    copy ??= (await locks.FetchCompanyKeyLocksAsync(screen.OwnerCode))
                        .FirstOrDefault(k => string.Equals(k.KeyId, keyId, StringComparison.Ordinal));
                    if (copy == null)
                    {
                        await dialogs.ShowAsync(new MessageViewModel(OwnerSignInTitle,
                            "GALBERIX's site holds no copy of this backup's key locked with the owner's password " +
                            "(it was never locked on a register, or was removed). " +
                            "Type the printed recovery key instead."));
                        return null;
                    }
                    var password = screen.Password;
                    // Opening is done off the UI thread; a null result means the password was
                    // wrong, not that the fetch failed.
                    var opened = await Task.Run(() => CompanyKeyLock.Open(copy, password));
                    if (opened != null)
                    {
                        steps.Record("The company data key (id " + keyId +
                                     ") was opened with the owner's GALBERIX password from GALBERIX's site's copy, " +
                                     "the owner's code confirming the fetch.");
                        return opened;
                    }
                    problem = "That password does not open this backup. Type the owner's password for " +
                              "ownerportal.example as it was when restore by sign-in was set up" +
                              " (Esc for the recovery key).";
                }
                catch (CompanyKeyRefusedException refused) when (refused.Refusal == CompanyKeyRefusal.WrongCode)
                {
                    problem = refused.Message;
                }
                catch (CompanyKeyRefusedException refused)
                {
                    await dialogs.ShowAsync(new MessageViewModel(OwnerSignInTitle,
                        refused.Message + " The printed recovery key opens it now."));
                    return null;
                }
                catch (BackupDestinationException e)
                {
                    await dialogs.ShowAsync(new MessageViewModel(OwnerSignInTitle,
                        e.Message + " The printed recovery key opens it without GALBERIX's site."));
                    return null;
                }
            }
            finally
            {
                // Forget runs on every path out of the try, including returns and exceptions, so
                // typed secrets do not outlive the attempt.
                screen.Forget();
            }
            // Reached only after a wrong password or a Forgotten refusal; the loop then shows the
            // sign-in again.
            await dialogs.ShowAsync(new MessageViewModel(OwnerSignInTitle, problem));
        }
    }
}
