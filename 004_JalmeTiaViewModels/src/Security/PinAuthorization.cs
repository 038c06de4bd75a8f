using JalmeTia.Core.Security;
using JalmeTia.Data;
using JalmeTia.Data.Site;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Security;

/// <summary>
/// The live gate on a register with the site's security switched on: what the window and
/// every screen sign with. It reads the settings each time rather than holding them.
/// </summary>
public sealed class PinAuthorization : IAuthorization, ICashierSignIn
{
    private readonly PinVault _vault;
    private readonly ISettingsStore _settings;
    private readonly IDialogService _dialogs;
    private Operator? _cashier;

    public PinAuthorization(PinVault vault, ISettingsStore settings, IDialogService dialogs)
    {
        ArgumentNullException.ThrowIfNull(vault);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(dialogs);

        _vault = vault;
        _settings = settings;
        _dialogs = dialogs;
        // Asked when the offer is made, since the reset desk is set after construction.
        _vault.ResetOffered = () => PinReset is not null;
    }

    public event EventHandler? OperatorChanged;

    /// <summary>
    /// The remote PIN reset offered from the admin prompt. Set after construction; null when there is
    /// no site, in which case no reset is offered.
    /// </summary>
    public IPinResetDesk? PinReset { get; set; }

    /// <summary>
    /// One admin-PIN entry, handing the prompt's cancel to <paramref name="whilePrompting"/>. When the
    /// prompt is left through "forgot" and a reset desk is there, the remote reset runs and the prompt
    /// is shown again.
    /// </summary>
    private async Task<bool> AskAdminPinAsync(Func<PinEntryViewModel> prompt, Action<Action>? whilePrompting = null)
    {
        while (true)
        {
            // A fresh prompt each round, since a closed dialog has wiped its digits and cannot be
            // shown again.
            var entry = prompt();
            // The caller gets this round's cancel each time, so it can always close the prompt on
            // screen.
            whilePrompting?.Invoke(entry.Cancel);
            if (await _dialogs.ShowAsync(entry)) { return true; }

            var desk = PinReset;
            // A plain cancel, or forgot with no reset desk, ends the loop as refused.
            if (!entry.ForgotChosen || desk is null) { return false; }

            await PinResetFlow.RunAsync(desk, _vault, _dialogs, Now);
        }
    }

    /// <summary>Whether cashiers sign in with their own PINs, as the site's security settings say.</summary>
    public bool CashierLogins => _settings.Store.Security.CashierLogins;

    /// <summary>
    /// The signed-in cashier, while cashier sign-ins are on and the vault still lets them sign in.
    /// Otherwise the cashier is dropped and nobody is signed in.
    /// </summary>
    private Operator? SignedIn
    {
        get
        {
            var cashier = _cashier;
            // A cashier is dropped as soon as sign-ins are switched off or the vault stops letting
            // them sign in, so a later read sees nobody.
            if (cashier is not null && (!CashierLogins || !_vault.CanSignIn(cashier.Id)))
            {
                // Clears only if the field still holds the cashier that was read, so a sign-in
                // that lands meanwhile is not wiped out.
                Interlocked.CompareExchange(ref _cashier, null, cashier);
                return null;
            }
            return cashier;
        }
    }

    public Operator CurrentOperator => SignedIn ?? Operator.Station(_settings.Station.StationName);

    /// <summary>Somebody has to be able to be asked about a sale when cashier sign-ins are switched on.</summary>
    public bool SignInRequired => CashierLogins && SignedIn is null;

    public AccessDecision Check(Permission permission) =>
        AccessPolicy.Decide(permission, _settings.Store.Security, _vault.AdminPinSet, SignedIn is not null,
            _vault.Problem, _vault.IsLocked);

    public Task<AuthorizationResult> RequireAsync(Permission permission, string reason) =>
        RequireAsync(permission, reason, whilePrompting: null);

    /// <summary>
    /// Hands the prompt back its cancel, so a caller can close it exactly as Cancel does, before the
    /// entry's wait for a key press ever ends.
    /// </summary>
    public async Task<AuthorizationResult> RequireAsync(Permission permission, string reason, Action<Action>? whilePrompting)
    {
        var who = CurrentOperator;
        var decision = Check(permission);

        switch (decision.Kind)
        {
            case AccessKind.Allow:
                return AuthorizationResult.Allowed(who);

            case AccessKind.AdminPin:
                Operator? admin = null;
                var approved = await AskAdminPinAsync(() => new PinEntryViewModel(
                    "Admin PIN",
                    $"{(string.IsNullOrWhiteSpace(reason) ? SecuritySettings.Describe(permission) : reason)} - needs {(_vault.SharedAdminPinMode ? "the" : "an")} admin PIN.",
                    pin =>
                    {
                        var check = _vault.CheckAdmin(pin, permission == Permission.Settings,
                            permission == Permission.Settings ? "the admin PIN for Settings" : PinPrompt.AdminFor(permission));
                        // Keeps the last correct admin; a wrong try after a right one does not
                        // clear it.
                        admin = check.IsCorrect ? check.Who : admin;
                        return check;
                    },
                    // Only offered where there is a remote reset to go to.
                    PinReset is not null), whilePrompting);
                // A wrong-PIN run can lock the vault mid-prompt; every open dialog is closed and
                // listeners told, and the request is refused even if approved.
                if (_vault.IsLocked)
                {
                    _dialogs.CancelAll();
                    OperatorChanged?.Invoke(this, EventArgs.Empty);
                    return AuthorizationResult.Refused(who, "This register is locked.");
                }
                // Approval needs both a closed-with-OK dialog and an admin recorded by the check.
                return approved && admin is not null ? AuthorizationResult.AllowedByAdmin(admin) : AuthorizationResult.Refused(who, "Cancelled.");

            default:
                await _dialogs.ShowAsync(new MessageViewModel(SecuritySettings.Describe(permission), decision.Reason));
                return AuthorizationResult.Refused(who, decision.Reason);
        }
    }

    public async Task<bool> SignInAsync()
    {
        if (!CashierLogins) { return false; }

        var problem = _vault.Problem;
        if (problem is not null)
        {
            await _dialogs.ShowAsync(new MessageViewModel("Sign in", problem));
            return false;
        }
        if (_vault.IsLocked) { return false; }

        var dialog = new SignInViewModel(_vault, _settings.Station.StationName);
        var signedIn = await _dialogs.ShowAsync(dialog);
        // Checked before the result, since the sign-in dialog can end with the vault locked.
        if (_vault.IsLocked)
        {
            OperatorChanged?.Invoke(this, EventArgs.Empty);
            return false;
        }
        if (!signedIn || dialog.SignedIn is null) { return false; }

        _cashier = dialog.SignedIn;
        OperatorChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>Who is signed in at the station, or null when nobody is and signing-in is off.</summary>
    public Operator? Cashier => CashierLogins ? SignedIn : null;

    /// <summary>Makes <paramref name="who"/> the signed-in cashier, when cashier sign-ins are on.</summary>
    public void CarryOnAs(Operator who)
    {
        ArgumentNullException.ThrowIfNull(who);
        if (!CashierLogins) { return; }

        _cashier = who;
        OperatorChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SignOut()
    {
        // No event when nobody was signed in.
        if (_cashier is null) { return; }
        _cashier = null;
        OperatorChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>What the unlock prompt says when every admin PIN on the register is shared.</summary>
    public static string NoAdminPinUnlocks(bool resetOffered) =>
        "Every admin PIN on this register is shared with someone else, so none unlocks it. " +
        PinVault.AdminPinWaysOut(resetOffered);

    /// <summary>
    /// Unlocks a locked register: with an admin PIN where one is set, otherwise by creating the first
    /// admin. Where a remote reset is offered, the prompt offers it too.
    /// </summary>
    public async Task<bool> UnlockAsync()
    {
        var locked = _vault.Lock;
        if (locked is null) { return true; }

        if (_vault.AdminPinSet)
        {
            // The result is ignored: success is read from the vault's lock state afterwards, which
            // also covers a remote reset run from the prompt.
            await AskAdminPinAsync(() => new PinEntryViewModel(
                "Unlock the register",
                $"This register is locked ({locked.Reason}). " +
                (_vault.EveryAdminPinShared ? NoAdminPinUnlocks(PinReset is not null) : $"Type {(_vault.SharedAdminPinMode ? "the" : "an")} admin PIN to unlock it."),
                pin => _vault.CheckAdmin(pin, "the admin PIN to unlock the register"),
                PinReset is not null));
        }
        else
        {
            await AdminSetup.CreateFirstAdminAsync(_vault, _dialogs,
                $"This register is locked ({locked.Reason}) and has no admin. Creating one unlocks it.");
        }

        // Listeners are told only when the register actually came unlocked.
        var unlocked = !_vault.IsLocked;
        if (unlocked) { OperatorChanged?.Invoke(this, EventArgs.Empty); }
        return unlocked;
    }

    /// <summary>The clock handed to the remote PIN reset.</summary>
    public Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.Now;

    /// <summary>Settings changed underneath: names and access may have moved.</summary>
    public void SettingsChanged() => OperatorChanged?.Invoke(this, EventArgs.Empty);
}
