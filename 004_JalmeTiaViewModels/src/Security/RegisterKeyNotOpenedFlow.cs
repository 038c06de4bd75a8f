using System.Data.Common;
using System.IO;
using JalmeTia.Core.Security;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Security;

/// <summary>
/// The panel that opens before the register does, when this computer's own key to its database will not
/// open: an admin decides, at the computer, between leaving it for now and carrying on as a NEW register.
/// </summary>
public static partial class RegisterKeyNotOpenedFlow
{
    /// <summary>
    /// Labels for the two choices the panel offers.
    /// </summary>
    public const string NotNow = "Not now";
    public const string CarryOn = "Carry on as a new register";

    /// <summary>No admin PIN here, so nobody can speak for the key. Nothing was changed.</summary>
    public const string NoAdmin =
        "This register has no admin PIN that can be used here, so nobody can say its key is gone for good. " +
        "Nothing was changed. Ask Tillworks.";

    /// <summary>For a computer the shop knows by its key that did not open: it cannot make a new one.</summary>
    public const string NotWhileHeld =
        "This computer is still waiting to catch up with the shop or to be let in (it was restored from a " +
        "backup or is joining the shop), and the shop knows it by the key that did not open - so a new " +
        "key cannot be made here: the register it is waiting to become would name the old one. Nothing " +
        "was changed. Try again after restarting the computer. If the key still does not open, set this " +
        "computer up again from the start - restore from the backup again, or join the shop again, with " +
        "a new pairing code - and ask Tillworks first if you can.";

    /// <summary>The key opened after all: nothing changed, carry on as the same register.</summary>
    public const string OpensNow =
        "This register's key opens now, so nothing was changed: no new key was made, and the register " +
        "opens as itself.";

    /// <summary>
    /// Shown after the new key is made: the computer is then no longer the register the shop knows
    /// and cannot sell until it joins again.
    /// </summary>
    public const string CarriedOn =
        "This computer has a new key. It is no longer the register the shop knows by its number: it opens to look " +
        "things up and print reports only, and cannot sell. To sell on this computer again it has to join the shop " +
        "again as a new register, with a new number: Ctrl-J on the sale screen (admin PIN). The old key was set " +
        "aside beside the data, not deleted.";

    /// <summary>The refusal to carry on when the old key could not be set aside first: its work is never thrown away.</summary>
    public static string NotSetAside(string why) =>
        $"The old key could not be set aside beside the data ({why}), so nothing was changed: it is never " +
        "thrown away. Try again, or ask Tillworks.";

    /// <summary>The old key was set aside and the new one would not open: the program stops, with the old one still beside the data.</summary>
    public static string NotMade(string why, string kept) =>
        $"A new key could not be made ({why}). The old key's record was set aside in {kept} first and is " +
        "not lost. The program closes; " +
        "start it again, and ask Tillworks if it says this again.";

    /// <summary>
    /// The PIN vault for this screen, over the shop's users for looking only.
    /// </summary>
    public static PinVault VaultAtTheStop(
        PinVault station,
        IUserRepository users,
        Func<bool> oneSharedAdminPin,
        Func<int> lockThreshold,
        Func<string> loginName)
    {
        // The name, shared-PIN and lock-count delegates are passed on unchecked.
        ArgumentNullException.ThrowIfNull(station);
        ArgumentNullException.ThrowIfNull(users);
        // The users are wrapped as look-only, so this screen's vault can read accounts without
        // changing them.
        return station.WithCompanyData(
            new LookOnlyUsers(users),
            loginName,
            oneSharedAdminPin,
            lockThreshold);
    }

    /// <summary>Asks what to do about this computer's key to its database.</summary>
    /// <remarks>
    /// Always discards the PIN approvals given here, whatever was decided.
    /// </remarks>
    public static async Task<bool> RunAsync(
        RegisterKeyring keyring,
        PinVault pins,
        IDialogService dialogs,
        string words,
        Func<string> setAside,
        Action<string> record,
        bool hasStoreData = false)
    {
        // Words is not checked and may be null.
        ArgumentNullException.ThrowIfNull(keyring);
        ArgumentNullException.ThrowIfNull(pins);
        ArgumentNullException.ThrowIfNull(dialogs);
        ArgumentNullException.ThrowIfNull(setAside);
        ArgumentNullException.ThrowIfNull(record);

        try
        {
            // Awaited inside the try so the approvals are discarded only after the whole decision
            // is made, including when it throws.
            return await AskAsync(keyring, pins, dialogs, words, setAside, record, hasStoreData);
        }
        finally
        {
            // Whatever was decided, the approvals given here are not kept.
            pins.DiscardApprovals();
        }
    }

    /// <summary>The keyring's state in words, or why it could not be read.</summary>
    private static string Reads(RegisterKeyring keyring)
    {
        // Only these three kinds of failure become words; any other exception from reading the
        // state leaves this method.
        try
        {
            return keyring.State.ToString();
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or DbException)
        {
            // The message is folded into the text shown, so an unreadable keyring still yields
            // something to display.
            return "not readable (" + e.Message + ")";
        }
    }
}
