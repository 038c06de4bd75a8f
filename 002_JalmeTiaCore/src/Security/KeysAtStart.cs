using System.Threading;

namespace JalmeTia.Core.Security;

/// <summary>
/// The decisions of the start screen - how often a key is tried and what is said when it does not
/// open; the drawing and the ask are the screen's.
/// </summary>
public static class KeysAtStart
{
    /// <summary>How many times the register's own key is tried before giving up.</summary>
    public const int RegisterKeyTries = 30;

    /// <summary>How many times the company key is tried before giving up.</summary>
    public const int CompanyKeyTries = 5;

    /// <summary>Shown when the company key does not open.</summary>
    public const string CompanyKeyNotice = "The key to the shop's private data could not be opened on this computer. This register can sell. Until the key opens it cannot read or save tax IDs and saved passwords, send email, or take a backup, and a card terminal that needs a saved code is not connected (once the key opens, start the program again to connect it). Nothing was changed, and no new key was made. Restart the computer once; if it still says this, the key will not open on this computer however often it is restarted - the data may have come from another computer - and the shop's key has to be brought back from a backup or from the other register: ask Dana.";

    public static readonly TimeSpan Between = TimeSpan.FromSeconds(1);

    /// <summary>Null when the register's own key opens within the tries; else the message to show.</summary>
    public static string RegisterKeyRefusal(RegisterKeyring register, string path, Action<TimeSpan> wait = null)
    {
        ArgumentNullException.ThrowIfNull(register);
        return Opens(() => register.State != RegisterKeyState.CouldNotOpen, RegisterKeyTries, wait)
            ? null
            : RegisterKeyNotOpened(path);
    }

    /// <summary>Whether the company key opens within the tries; when it does, it is marked as at home here.</summary>
    public static bool CompanyKeyOpens(CompanyKeyring company, Action<TimeSpan> wait = null)
    {
        ArgumentNullException.ThrowIfNull(company);
        // MarkHome is reached only after a try succeeds; on refusal the keyring is left as it was.
        if (!Opens(() => company.State != CompanyKeyState.CouldNotOpen, CompanyKeyTries, wait)) { return false; }
        company.MarkHome();
        return true;
    }

    public static string RegisterKeyNotOpened(string path)
        => "This register's own key could not be opened on this computer, so the register cannot open: nothing it recorded could be signed as this register's.\n\nNothing was changed, and no new key was made. It may open in a moment - try again; if it does not, restart the computer and start the program again.\n\nIf it still says this after a restart, the key can no longer be opened here: the computer's security chip was cleared or replaced (an update to the computer's firmware can do that), the data was damaged, or this data was copied here from another computer that was set up from the same image. Then this computer cannot be this register any more: an admin can say so here, and it then has to join the shop again as a new register - ask Dana first if you can.\n\nThe data is in " + path + ".";

    public const string StopTitle = "This register's key could not be opened";

    public const string CarryOnAsNewRegister = "Carry on here as a new register?\n\nOnly if this register's key is gone for good - it still does not open after the computer was restarted. This makes a new key for this computer. The old one is set aside beside the data, not deleted, and cannot be used again unless Dana puts it back.\n\nWhat it means: this computer stops being the register the shop knows. It opens to look things up and print reports only: it cannot sell, and it cannot be set up on Dana's site again as the same register. To sell on this computer again it has to join the shop again as a new register, with a new number (Ctrl-J on the sale screen, with an admin's PIN; a backup is taken and its data set aside first). Everything it recorded stays on this computer. What it had not yet passed to the other register is still only here: joining again does not bring it into the shop's records, and those sales may have to be entered again by hand - ask Dana before deleting anything.\n\nIt needs an admin's PIN.";

    /// <summary>Waiting between tries - the real one sleeps, a test does not.</summary>
    private static bool Opens(Func<bool> opened, int tries, Action<TimeSpan> wait)
    {
        // The wait is passed in so a test can run every try without sleeping.
        wait ??= Thread.Sleep;
        // The first try happens at once and there is no wait after the last one, so 30 tries take
        // up to 29 waits of Between.
        for (var attempt = 1; ; attempt++)
        {
            if (opened()) { return true; }
            if (attempt >= tries) { return false; }
            wait(Between);
        }
    }
}
