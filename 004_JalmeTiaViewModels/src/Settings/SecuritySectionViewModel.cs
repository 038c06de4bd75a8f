namespace JalmeTia.ViewModels.Settings;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using JalmeTia.Core.Security;
using JalmeTia.Core.Store;
using JalmeTia.Data;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Security;
using JalmeTia.ViewModels.Sync;

/// <summary>
/// Settings > Security: the admin area is gated by an admin PIN, cashiers have their own named
/// PINs, and every permission that needs a PIN says whose PIN opens it. A business that hands
/// out one shared PIN instead turns on "one PIN for every admin approval"
/// (Security.OneSharedAdminPin) and says so plainly.
///
/// Every user change passes the version the row was read at, and the save checks the versions
/// the settings had when the form was opened.
/// </summary>
public sealed partial class SecuritySectionViewModel : SettingsSectionViewModel
{
    public ObservableCollection<UserInfo> Users { get; } = [];

    public SecuritySectionViewModel(ISettingsStore store, PinVault vault, IDialogService dialogs, LinkWatch? watch = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(vault);
        ArgumentNullException.ThrowIfNull(dialogs);
        _store = store; _loaded = store.Store; _versions = store.StoreVersions();
        _vault = vault; _dialogs = dialogs;

        SecuritySettings security = store.Store.Security;
        CashierLogins = security.CashierLogins;
        List<PermissionChoice> choices = [];
        choices.AddRange(SecuritySettings.Choosable.Select(p => new PermissionChoice(p, security.AdminPinNeededFor(p))));
        Choices = choices.AsReadOnly();

        ToggleSharedAdminPinCommand = new AsyncRelayCommand(ToggleSharedAdminPinAsync);
        SetAdminPinCommand = new AsyncRelayCommand(SetSharedAdminPinAsync, () => OneSharedAdminPin);
        AddCashierCommand = new AsyncRelayCommand(() => AddUserAsync(UserRole.Cashier));
        AddAdminCommand = new AsyncRelayCommand(() => AddUserAsync(UserRole.Admin));
        UserPinCommand = new AsyncRelayCommand(UserPinAsync, () => SelectedUser is not null);
        RenameUserCommand = new AsyncRelayCommand(RenameUserAsync, () => SelectedUser is not null);
        ToggleUserCommand = new AsyncRelayCommand(ToggleUserAsync, () => SelectedUser is not null);
        RoleCommand = new AsyncRelayCommand(ChangeRoleAsync, () => SelectedUser is not null);
        OneSharedAdminPin = security.OneSharedAdminPin;
        LockAfterText = Lockout.LockAfter(security.LockAfterWrongPins)
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
        RefreshUsers();

        // A second window can open, add or disable a user; a row list nobody refreshes would
        // keep showing the old name and a PIN that no longer opens anything.
        _watch = watch;
        if (watch is not null)
            watch.Changed += OnLinkChanged;
    }

    private readonly ISettingsStore _store;
    private readonly StoreSettings _loaded;
    private readonly IReadOnlyDictionary<string, Guid> _versions;
    private readonly PinVault _vault;
    private readonly IDialogService _dialogs;
    private readonly LinkWatch? _watch;
    private string? _stale;          // the user changed underneath this form while it was open

    /// <summary>The list follows the link being used: a user added, disabled or renamed there
    /// shows here. Identity, not order, picks what stays selected.</summary>
    private void OnLinkChanged(object? sender, EventArgs e) => FollowUsers();

    public void FollowUsers()
    {
        // If the vault's list already matches the rows item for item, nothing is rebuilt.
        // Selection and bindings are then left alone when a change notice brings nothing new.
        if (Users.SequenceEqual(_vault.Users)) return;

        UserInfo? was = SelectedUser;
        // The selection is found again by Id, not by position, so a row added or removed above it
        // does not move the highlight onto another user.
        if (was is not null) Reselect(was.Id); else RefreshUsers();
        RefreshAdminText();
    }

    /// <summary>The page is back on screen: take in what another window did while it was away.</summary>
    public override void ShownNow()
    {
        base.ShownNow();
        FollowUsers();
    }

    public override void ReleaseLeases()
    {
        base.ReleaseLeases();
        // The handler is detached here because the watch can outlive this page. A handler left
        // attached would keep the page alive and refresh a page no longer shown.
        if (_watch is not null) _watch.Changed -= OnLinkChanged;
    }

    public override string Title => "Security";
    public override bool OnCards => true;
    public override string SearchTerms => "admin pin permissions operators";
    protected override string LeaseSection => "security";

    // ---- the admin area (card) ----------------------------------------------------------

    public string AdminPinText
    {
        get
        {
            string? problem = _vault.Problem;
            if (problem is not null) return problem;

            if (OneSharedAdminPin)
                return _vault.SharedAdminPinSet
                    ? "One shared admin PIN, set. Whoever types it is recorded as \"Admin\"."
                    : "One shared admin PIN - not set yet (Alt-P).";

            int admins = _vault.Admins.Count;
            return admins switch
            {
                0 => "No admin yet - anyone at the counter can open Settings. Add one (Alt-M).",
                1 => "Each admin has their own PIN: 1 admin. What they approve is recorded with their name.",
                _ => $"Each admin has their own PIN: {admins} admins. What they approve is recorded with their name.",
            };
        }
    }

    /// <summary>Red until the business has an admin at all - the only thing that keeps a wrong
    /// keystroke from turning on a door nobody can get through again.</summary>
    public bool AdminPinMissing => OneSharedAdminPin ? !_vault.SharedAdminPinSet : _vault.Admins.Count == 0;

    [ObservableProperty]
    public partial bool CashierLogins { get; set; }

    // ---- the register lock ---------------------------------------------------------------

    [ObservableProperty, NotifyPropertyChangedFor(nameof(LockAfterHint))]
    public partial string LockAfterText { get; set; } = string.Empty;

    public string LockAfterHint
    {
        get
        {
            int? value = ParseLockAfter(LockAfterText);
            return value switch
            {
                0 => "Wrong PINs never lock the register, so anyone at the counter can keep guessing PINs.",
                1 => "The register locks after one wrong PIN. Only the admin PIN unlocks it.",
                not null => $"The register locks after {value} wrong PINs in a row, or {value} wrong PINs within an hour, even with correct PINs in between. Only the admin PIN unlocks it.",
                _ => "Enter a whole number from 0 to 20.",
            };
        }
    }

    /// <summary>
    /// NumberStyles.None allows no sign, spaces or separators, so "-1", "+3" and "1,0" fail. Trim
    /// removes outer spaces first. Negatives are impossible, so the range is 0 to 20.
    /// </summary>
    private static int? ParseLockAfter(string? text) =>
        int.TryParse(text?.Trim(), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out int value) && value <= 20 ? value : null;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SetAdminPinCommand))]
    public partial bool OneSharedAdminPin { get; private set; }

    /// <summary>The permissions that need an admin approval, each with a working yes/no choice.</summary>
    public IReadOnlyList<PermissionChoice> Choices { get; }

    /// <summary>Refunds get their own line, with what it does spelled out.</summary>
    public PermissionChoice RefundChoice => Choices.Single(c => c.Permission is Permission.Refund);

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(UserPinCommand)),
     NotifyCanExecuteChangedFor(nameof(RenameUserCommand)), NotifyCanExecuteChangedFor(nameof(ToggleUserCommand)),
     NotifyCanExecuteChangedFor(nameof(RoleCommand))]
    public partial UserInfo? SelectedUser { get; set; }

    [ObservableProperty]
    public partial string? Message { get; private set; } = string.Empty;

    public IAsyncRelayCommand ToggleSharedAdminPinCommand { get; }
    public IAsyncRelayCommand SetAdminPinCommand { get; }
    public IAsyncRelayCommand AddCashierCommand { get; }
    public IAsyncRelayCommand AddAdminCommand { get; }
    public IAsyncRelayCommand UserPinCommand { get; }
    public IAsyncRelayCommand RenameUserCommand { get; }
    public IAsyncRelayCommand ToggleUserCommand { get; }
    public IAsyncRelayCommand RoleCommand { get; }

    // ---- settings dialog (the Settings page uses these three) -----------------------------

    public override string? Validate()
    {
        if (ParseLockAfter(LockAfterText) is null)
            return "In Security, \"Wrong PINs before the register locks\" must be a whole number from 0 to 20 (0 means never).";
        // Only active users count. Turned-off users stay in the list for old sales but cannot sign
        // in.
        if (CashierLogins && !Users.Any(u => u.Active))
            return "Cashier logins need at least one user. Add one (Alt-A) in Security, or turn cashier logins off.";
        if (OneSharedAdminPin && !_vault.SharedAdminPinSet)
            return "One shared admin PIN is on, but it is not set. Set it (Alt-P) in Security.";
        // The rule applies only while a shared PIN still exists. With no shared PIN and no admin,
        // the save is allowed and AdminPinText reports an open Settings.
        if (!OneSharedAdminPin && _vault.Admins.Count == 0 && _vault.SharedAdminPinSet)
            return "Each admin needs their own PIN, and there is no admin yet. Add one (Alt-M) in Security.";
        return null;
    }

    public override string? Moved() => MovedByApply();

    public override void Apply()
    {
        // The old lock-after count, for the security log.
        int oldLock = Lockout.LockAfter(_loaded.Security.LockAfterWrongPins);
        // An unparsable count falls back to 10. Validate rejects such text before Apply, so the
        // fallback only matters if Apply is called without it.
        int newLock = ParseLockAfter(LockAfterText) ?? 10;

        // The versions read in the constructor go with the save, so a change made elsewhere after
        // the form opened is checked by SaveStore instead of silently overwritten.
        SaveStore(_store, _loaded, _loaded with
        {
            Security = new SecuritySettings(CashierLogins, [.. Choices.Where(c => c.NeedsPin).Select(c => c.Permission)])
                { OneSharedAdminPin = OneSharedAdminPin, LockAfterWrongPins = ParseLockAfter(LockAfterText) ?? 10,
                  Decided = [.. Choices.Select(c => c.Permission)] },
        }, _versions);
        // The log entry is written only when the effective count changes. For example, text "5"
        // over a stored value that Lockout maps to 5 writes nothing.
        if (newLock != oldLock) _vault.RecordLockAfterChange(oldLock, newLock, By);
    }

    // ---- switching the admin area between the two modes ----------------------------------

    private async Task ToggleSharedAdminPinAsync()
    {
        if (!await ApprovedAsync(OneSharedAdminPin ? "Switch to each admin's own PIN" : "Switch to one shared admin PIN"))
        {
            // What the box shows is the saved setting, not the click.
            OnPropertyChanged(nameof(OneSharedAdminPin));
            return;
        }

        if (!OneSharedAdminPin)
        {
            if (await _dialogs.ShowAsync(new NewPinViewModel("One shared admin PIN",
                "Everyone with admin rights will type this one PIN, and what it approves is recorded as \"Admin\". Each admin's own PIN is kept for switching back.",
                p => AdminSetup.Try(_vault.SetSharedAdminPin, p))))
            {
                OneSharedAdminPin = true;
                Message = "One shared admin PIN set. It is used once you save (Alt-S).";
            }
        }
        else
        {
            // An existing admin is enough to leave shared mode. With none, the first named admin
            // has to be created first. If that is cancelled the mode stays shared, so the register
            // is never left in own-PIN mode with no admin.
            bool admin = _vault.Admins.Count > 0
                         || await AdminSetup.CreateFirstAdminAsync(_vault, _dialogs,
                             "Each admin will have their own PIN - there is no named admin yet.", shared: false);
            if (admin)
            {
                OneSharedAdminPin = false;
                Message = "Each admin has their own PIN once you save (Alt-S); the shared PIN then stops working.";
                RefreshUsers();
            }
        }
        // This is raised again on every path because a cancelled PIN or admin dialog leaves the
        // value unchanged while the bound toggle may already show the click.
        OnPropertyChanged(nameof(OneSharedAdminPin));
        RefreshAdminText();
    }

    private async Task SetSharedAdminPinAsync()
    {
        if (!await ApprovedAsync(_vault.SharedAdminPinSet ? "Change the shared admin PIN" : "Set the shared admin PIN")) return;

        bool had = _vault.SharedAdminPinSet;
        if (await _dialogs.ShowAsync(new NewPinViewModel(had ? "Change the shared admin PIN" : "Set the shared admin PIN",
            "Everyone with admin rights types this one PIN.", p => AdminSetup.Try(_vault.SetSharedAdminPin, p))))
        {
            Message = had ? "Shared admin PIN changed." : "Shared admin PIN set.";
            RefreshAdminText();
        }
    }

    // ---- users -----------------------------------------------------------------------------

    private async Task AddUserAsync(UserRole role)
    {
        string what = role is UserRole.Admin ? "an admin" : "a cashier";
        Func<string, string?> freeName = t => string.IsNullOrWhiteSpace(t) ? "Type a name."
            : _vault.Users.Any(u => string.Equals(u.Name, t.Trim(), StringComparison.CurrentCultureIgnoreCase))
                ? "There is already a user with that name." : null;
        var name = new PromptViewModel("Add " + what, "The user's name, as the register should show it:",
            string.Empty, freeName);
        // The name is asked for before the admin PIN, so the approval sentence can name the new
        // user. Cancelling either dialog adds nothing.
        if (!await _dialogs.ShowAsync(name) || !await ApprovedAsync("Add " + name.Text.Trim() + " as " + what)) return;

        UserInfo? added = null;
        string who = name.Text.Trim();
        if (await _dialogs.ShowAsync(new NewPinViewModel("PIN for " + who, who + " signs in"
            + (role is UserRole.Admin ? " and approves" : string.Empty) + " with this PIN.",
            p => AdminSetup.Try(q => added = _vault.AddUser(who, role, q), p))) && added is not null)
        {
            Reselect(added.Id);
            Message = added.Name + " added (" + (role is UserRole.Admin ? "admin" : "cashier") + ").";
            RefreshAdminText();
        }
    }

    private async Task UserPinAsync()
    {
        UserInfo? user = SelectedUser;
        if (user is null || !await ApprovedAsync("A new PIN for " + user.Name)) return;

        if (await _dialogs.ShowAsync(new NewPinViewModel("New PIN for " + user.Name, user.Name + "'s old PIN stops working.",
            p => FromRow(q => _vault.SetUserPin(user.Id, q, user.Version), p))))
            Message = TakeStale() ?? user.Name + " has a new PIN.";
        // Reselect runs even when the dialog was cancelled, so the row shows the vault's current
        // state.
        Reselect(user.Id);
    }

    /// <summary>A change that lost its race says so afterwards instead of vanishing; a rule the
    /// vault refuses is shown in the PIN dialog.</summary>
    private string? FromRow(PinChange change, ReadOnlySpan<char> pin)
    {
        // Cleared before every try so that a conflict left over from an earlier PIN dialog is
        // never reported for this one. TakeStale reads it once the dialog has closed.
        _stale = null;
        try { change(pin); return null; }
        catch (UserChangedMeanwhileException e) { _stale = e.Message; return null; }
        catch (ArgumentException e) { return e.Message.Split(" (Parameter", StringSplitOptions.None)[0]; }
        catch (InvalidOperationException e) { return e.Message; }
    }

    private string? TakeStale()
    {
        string? stale = _stale;
        _stale = null;
        return stale;
    }

    private async Task RenameUserAsync()
    {
        UserInfo? user = SelectedUser;
        var name = new PromptViewModel("Rename user", "Name:", user?.Name ?? string.Empty,
            t => string.IsNullOrWhiteSpace(t) ? "Type a name." : null);
        if (user is not null && await _dialogs.ShowAsync(name) && await ApprovedAsync("Rename " + user.Name + " to " + name.Text.Trim()))
        {
            // Store returns the vault's reason on failure, and that reason replaces the success
            // message.
            Message = Store(() => _vault.UpdateUser(user.Id, name.Text, user.Active, user.Version))
                      ?? "Renamed to " + name.Text.Trim() + ".";
            Reselect(user.Id);        // follows a rename the way it follows a turn-off
        }
    }

    private async Task ToggleUserAsync()
    {
        UserInfo? user = SelectedUser;
        if (user is null || !await ApprovedAsync(user.Active ? "Turn " + user.Name + " off" : "Let " + user.Name + " sign in again")) return;

        if (user.Active)
            Message = Store(() => _vault.UpdateUser(user.Id, user.Name, false, user.Version))
                      ?? user.Name + " is turned off: kept on old sales, cannot sign in.";
        else if (await _dialogs.ShowAsync(new NewPinViewModel("Let " + user.Name + " sign in again",
                     user.Name + " types a PIN to sign in with. Their old one may have been given to someone else while they were off, so it is checked again.",
                     p => FromRow(q => _vault.TurnBackOn(user.Id, q, user.Version), p))))
            Message = TakeStale() ?? user.Name + " can sign in again.";
        else
            Message = user.Name + " is still turned off: no PIN was typed.";
        Reselect(user.Id);
        RefreshAdminText();
    }

    private async Task ChangeRoleAsync()
    {
        UserInfo? user = SelectedUser;
        if (user is null || !await ApprovedAsync(user.Role is UserRole.Admin ? "Make " + user.Name + " a cashier" : "Make " + user.Name + " an admin"))
            return;

        if (user.Role is UserRole.Admin)
            Message = Store(() => _vault.MakeCashier(user.Id, user.Version)) ?? user.Name + " is a cashier now.";
        else if (await _dialogs.ShowAsync(new NewPinViewModel("Make " + user.Name + " an admin",
                     user.Name + " types a new PIN, used to sign in and to approve.",
                     p => FromRow(q => _vault.MakeAdmin(user.Id, q, user.Version), p))))
            Message = TakeStale() ?? user.Name + " is an admin now.";
        Reselect(user.Id);
        RefreshAdminText();
    }

    // ---- the admin approval for the change itself -----------------------------------------

    /// <summary>Any add, rename, PIN change, disable or role change is itself an admin change,
    /// so it needs an admin PIN - otherwise someone could switch themselves on, or their old
    /// PIN off, and then sign in.</summary>
    ///
    /// <remarks>When wrong tries lock the register, Settings closes WITHOUT saving what was
    /// typed on the other pages: a failed admin check is not a licence to keep the work.</remarks>
    private async Task<bool> ApprovedAsync(string what)
    {
        // When the vault says user changes need no approval, every user action goes straight
        // through with no prompt and no message.
        if (!_vault.UserChangeNeedsApproval) return true;

        bool approved = await _dialogs.ShowAsync(ApprovalPrompt(what, _vault.SharedAdminPinMode,
            pin => _vault.CheckAdmin(pin, true, "the admin PIN to approve a change to a user (Settings > Security)")));
        // Lockout is checked before the approval result is looked at. A locked vault closes every
        // open dialog and Settings itself, and false goes back to the caller, so no user change
        // runs after the lock even if the last PIN was right.
        if (_vault.IsLocked)
        {
            _dialogs.CancelAll();
            RequestCloseSettings();
            return false;
        }

        // Only a plain refusal or cancel writes this message. The lockout path returns before it
        // because the page is closing anyway.
        if (!approved) Message = "Nothing was changed: no admin PIN was typed.";
        return approved;
    }

    /// <summary>The prompt for the admin PIN that approves a change to a user, the action
    /// sentence first.</summary>
    public static PinEntryViewModel ApprovalPrompt(string what, bool shared, PinChecker check)
    {
        // In shared mode there is one PIN, so the prompt says "the"; with named admins any admin's
        // PIN will do, so it says "an".
        string article = shared ? "the" : "an";
        return new PinEntryViewModel("Admin PIN", what + " - type " + article + " admin PIN to confirm it. Every change to a user needs one, and every register checks it.", check, false);
    }

    // ---- the lists -------------------------------------------------------------------------

    private void RefreshAdminText()
    {
        OnPropertyChanged(nameof(AdminPinText));
        OnPropertyChanged(nameof(AdminPinMissing));
    }

    private void Reselect(string id)
    {
        RefreshUsers();
        // When the user has gone from the vault, the selection becomes null, which also disables
        // the row commands.
        SelectedUser = Users.FirstOrDefault(u => u.Id == id);
    }

    private void RefreshUsers()
    {
        Users.Clear();
        foreach (UserInfo user in _vault.Users) Users.Add(user);
    }

    /// <summary>A rule the pages already state plainly reads better than a .NET trailer.</summary>
    private static string? Store(Action change)
    {
        try { change(); return null; }
        catch (ArgumentException e) { return e.Message.Split(" (Parameter", StringSplitOptions.None)[0]; }
        catch (InvalidOperationException e) { return e.Message; }
    }
}
