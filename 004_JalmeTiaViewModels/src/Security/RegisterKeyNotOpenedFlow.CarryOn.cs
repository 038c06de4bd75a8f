using System.Data.Common;
using System.IO;
using JalmeTia.Core.Security;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Security;

public static partial class RegisterKeyNotOpenedFlow
{
    public const string Title = "This register's key did not open";

    /// <summary>
    /// The panel and what follows it: Not now leaves everything as it is; Carry on asks the admin PIN, sets the old
    /// key aside and makes a new one. True when the register may open: its key opens after all, or it carries on
    /// with a new one.
    /// </summary>
    private static async Task<bool> AskAsync(
        RegisterKeyring keyring,
        PinVault pins,
        IDialogService dialogs,
        string words,
        Func<string> setAside,
        Action<string> record,
        bool hasStoreData)
    {
        var panel = new ConfirmViewModel(Title,
            words + " The key reads: " + Reads(keyring) + ". " + NotNow + " leaves everything as it is; "
            + CarryOn.ToLowerInvariant() + " makes a new key, after the admin PIN.",
            CarryOn, true, NotNow);
        if (!await dialogs.ShowAsync(panel)) return false;

        // It may open now (a computer started again, a store that was busy): then nothing is changed.
        keyring.Reload();
        if (Reads(keyring) == nameof(RegisterKeyState.Ready))
        {
            await dialogs.ShowAsync(new MessageViewModel(Title, OpensNow));
            return true;
        }
        if (hasStoreData)
        {
            await dialogs.ShowAsync(new MessageViewModel(Title, NotWhileHeld));
            return false;
        }
        if (!pins.AdminPinSet)
        {
            await dialogs.ShowAsync(new MessageViewModel(Title, NoAdmin));
            return false;
        }

        Operator? admin = null;
        var pin = new PinEntryViewModel("Admin PIN", "An admin's PIN, to carry on as a new register.", typed =>
        {
            var check = pins.CheckAdmin(typed, "the admin PIN to carry on as a new register");
            if (check.IsCorrect) admin = check.Who;
            return check;
        });
        if (!await dialogs.ShowAsync(pin) || admin is null) return false;

        string kept;
        try
        {
            kept = setAside();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or DbException)
        {
            await dialogs.ShowAsync(new MessageViewModel(Title, NotSetAside(e.Message)));
            return false;
        }
        record($"This register's key did not open; its record was set aside in {kept} on {admin.Name}'s word (admin PIN).");

        try
        {
            var identity = keyring.Renew("its key did not open, and " + admin.Name + " carried on as a new register");
            record($"This computer carries on with a new key ({identity.PairingCode}), on {admin.Name}'s word: it no longer sells as the register the shop knows.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or DbException
                                      or System.Security.Cryptography.CryptographicException)
        {
            record($"A new key could not be made after this register's key did not open ({e.Message}); the old one was set aside in {kept}.");
            await dialogs.ShowAsync(new MessageViewModel(Title, NotMade(e.Message, kept)));
            return false;
        }
        await dialogs.ShowAsync(new MessageViewModel(Title, CarriedOn));
        return true;
    }
}
