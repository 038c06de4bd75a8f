using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core.Security;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Security;

/// <summary>Shared-admin-PIN setup steps, pure dialog flows the keeper screen and settings both use.</summary>
public static class AdminSetup
{
    /// <summary>
    /// Gives a register with no admin its first one. On a shared-PIN register this sets the shared admin
    /// PIN; otherwise it asks for a name and a PIN and adds that user as an admin.
    /// <paramref name="shared"/> settles which: unset, the vault's own mode decides.
    /// </summary>
    public static async Task<bool> CreateFirstAdminAsync(PinVault vault, IDialogService dialogs, string why, bool? shared = null)
    {
        ArgumentNullException.ThrowIfNull(vault);
        ArgumentNullException.ThrowIfNull(dialogs);

        // An explicit shared argument overrides the vault's own mode; null defers to it.
        if ((shared ?? vault.SharedAdminPinMode))
        {
            return await dialogs.ShowAsync(new NewPinViewModel("Set the shared admin PIN", why,
                pin => Try(new PinChange(vault.SetSharedAdminPin), pin), noun: "PIN"));
        }

        // The name check trims before comparing and ignores case, so " ann" and "Ann" count as the
        // same user.
        var name = new PromptViewModel("The first admin", why + " Type the first admin's name:", string.Empty,
            t => string.IsNullOrWhiteSpace(t) ? "Type a name."
                : vault.Users.Any(u => string.Equals(u.Name, t.Trim(), StringComparison.CurrentCultureIgnoreCase))
                    ? "There is already a user with that name." : null,
            null, true, null, null);
        if (!await dialogs.ShowAsync(name)) { return false; }

        // Trimmed again here because the dialog's text is kept as typed; the validator only judged
        // the trimmed form.
        var who = name.Text.Trim();
        return await dialogs.ShowAsync(new NewPinViewModel(
            $"PIN for {who}", $"{who} is an admin and approves with this PIN.",
            pin => Try(new PinChange(p => vault.AddUser(who, UserRole.Admin, p)), pin),
            noun: "PIN"));
    }

    /// <summary>Runs a change and turns its one complaint into words the dialog can show, rather than a
    /// stack trace on the keeper's screen.</summary>
    public static string? Try(PinChange change, ReadOnlySpan<char> pin)
    {
        ArgumentNullException.ThrowIfNull(change);
        try { change(pin); return null; }
        catch (ArgumentException failed) { return failed.Message.Split(" (Parameter", StringSplitOptions.None)[0]; }
        catch (InvalidOperationException failed) { return failed.Message; }
    }
}
