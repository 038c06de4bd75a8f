using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
using JalmeTia.Data.Site;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Security;

/// <summary>
/// The whole "forgot the admin PIN?" path: a sign-in - by the shop's owner, or with a code from
/// support - then whose PIN is to be set, and the new PIN to go in it.
/// </summary>
public static class PinResetFlow
{
    /// <summary>Shown where the action is.</summary>
    public const string Key = "F5";

    /// <summary>The press's name, for its help line.</summary>
    public const string Label = "Forgot the admin PIN? (needs the internet)";

    /// <summary>One sign-in, then what it allows; false when cancelled, or when there was nobody to set a PIN for.</summary>
    public static async Task<bool> RunAsync(
        IPinResetDesk desk,
        PinVault vault,
        IDialogService dialogs,
        Func<DateTimeOffset> now)
    {
        ArgumentNullException.ThrowIfNull(desk);
        ArgumentNullException.ThrowIfNull(vault);
        ArgumentNullException.ThrowIfNull(dialogs);
        ArgumentNullException.ThrowIfNull(now);

        // The sign-in is asked for again when it is refused: the screen comes back with the same way of
        // signing in and the same email, and the reason shown.
        PinResetAsk? granted = null;
        string? problem = null;
        var bySupport = false;
        var email = string.Empty;
        while (granted is null)
        {
            // The dialog is rebuilt on every try, carrying the last reason, way of signing in and
            // email forward.
            var signIn = new PinResetSignInViewModel(problem, bySupport, email);

            var accepted = await dialogs.ShowAsync(signIn);

            bySupport = signIn.BySupport;
            email = signIn.Email ?? string.Empty;
            PinResetAsk attempt;

            try
            {
                // On cancel nothing is sent to the desk; the null placeholder is never read,
                // because the return below comes first.
                attempt = !accepted
                    ? null!
                    : bySupport
                        ? await desk.AskWithSupportCodeAsync(signIn.SupportCode)
                        : await desk.AskAsOwnerAsync(email, signIn.Password, signIn.OwnerCode);
            }
            finally
            {
                // In finally so the typed secrets are dropped even when the desk call throws.
                signIn.Forget();
            }

            if (!accepted)
            {
                return false;
            }

            // A grant carrying no permission is shown as a failed sign-in, word for word, and tried again.
            if (attempt.Granted)
            {
                granted = attempt;
            }
            else
            {
                problem = attempt.Problem;
            }
        }

        // Granted was true for this attempt, so its Grant is taken as present.
        var grant = granted.Grant!;

        // Who is to get a new PIN: the accounts THIS register knows, nobody else's.
        var people = vault.ResettableUsers;
        // With nobody listed the grant is left unused rather than spent.
        if (people.Count == 0)
        {
            await dialogs.ShowAsync(new MessageViewModel("Forgot the admin PIN?", "There is nobody on this register's list to set a PIN for. Close this and the register asks for a first admin."));
            return false;
        }

        // The picker states who allowed the reset and when it runs out, the same grant's expiry
        // the save below checks.
        var lookup = WhoseLookup(people, AllowedBy(grant), grant.ExpiresAt);
        if (!await dialogs.ShowAsync(lookup) || lookup.SelectedValue is not UserInfo who)
        {
            await dialogs.ShowAsync(new MessageViewModel("Forgot the admin PIN?", "Nothing was changed."));
            return false;
        }

        // "admin-shared" is the one id worded as a shared PIN rather than by a person's name.
        var whoseWords = who.Id == "admin-shared" ? "the shared admin PIN" : who.Name + "'s PIN";

        // Captured by the save callback so a second save from the same screen is refused, whatever
        // the vault would do.
        var used = false;

        var saver = NewPinScreen(who, AllowedBy(grant), grant.ExpiresAt, pin =>
        {
            // The grant is used once, on this register, and for its one account.
            if (used)
            {
                return "That permission was used already. Close this and start again.";
            }

            // Checked at save time with the injected clock, not when the grant arrived, so a
            // screen left open past the expiry is refused.
            if (now() >= grant.ExpiresAt)
            {
                return $"That permission ran out at {grant.ExpiresAt.ToLocalTime():h:mm tt}. Close this and start again.";
            }

            try
            {
                vault.ResetPinOnGtWord(who.Id, pin, granted.Signed!, grant.Who);
                // Set only after the vault accepts, so a refused PIN leaves the grant usable for
                // another try before it expires.
                used = true;
                return null;
            }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException)
            {
                // Only these two exception types are shown as the reason on the PIN screen;
                // anything else leaves the flow.
                return e.Message;
            }
        });

        if (!await dialogs.ShowAsync(saver))
        {
            await dialogs.ShowAsync(new MessageViewModel("Forgot the admin PIN?", "Nothing was changed."));
            return false;
        }

        // The first letter is capitalised: "the shared admin PIN" becomes "The shared admin PIN".
        await dialogs.ShowAsync(new MessageViewModel(
            "Forgot the admin PIN?",
            $"{whoseWords[..1].ToUpperInvariant()}{whoseWords[1..]} is set, on every register. Each register's security log notes that {AllowedBy(grant)} allowed it. Type the new PIN at the PIN prompt that opens next."));
        return true;
    }

    /// <summary>The picker over the accounts this register can set a PIN for.</summary>
    public static LookupViewModel WhoseLookup(IReadOnlyList<UserInfo> people, string allowedBy, DateTimeOffset until)
    {
        ArgumentNullException.ThrowIfNull(people);
        return new LookupViewModel(
            "Whose PIN do you want to set?",
            ("Role", "Name", string.Empty),
            query => people
                .Where(u => query.Length == 0 || u.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase))
                .Select(u => new LookupRow(u, u.Role == UserRole.Admin ? "Admin" : "Cashier", u.Name, string.Empty)))
        {
            Notice = $"Allowed by {allowedBy}: one PIN, until {until.ToLocalTime():h:mm tt}. Highlight the person and press Enter.",
        };
    }

    /// <summary>Who allowed it, in words a cashier and an owner both recognise.</summary>
    public static string AllowedBy(PinResetGrant grant)
    {
        ArgumentNullException.ThrowIfNull(grant);
        return grant.BySupport ? $"Tillworks support ({grant.Staff})" : "the shop's owner (on Tillworks' site)";
    }

    /// <summary>The new-PIN screen, worded for who is allowing the change.</summary>
    public static NewPinViewModel NewPinScreen(UserInfo who, string allowedBy, DateTimeOffset until, PinSaver save)
    {
        ArgumentNullException.ThrowIfNull(who);
        return new NewPinViewModel(
            $"New PIN for {who.Name}",
            $"Allowed by {allowedBy}, until {until.ToLocalTime():h:mm tt}. Every register records it.",
            save);
    }
}
