using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
using JalmeTia.Core.Store;
using JalmeTia.Core.StoredValue;
using JalmeTia.Devices;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Feedback;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Security;
using JalmeTia.ViewModels.StoredValue;

namespace JalmeTia.ViewModels.Sale;

public sealed partial class SaleViewModel : ObservableObject
{
private async Task EditLineAsync()
{
    if (SelectedLine is null) return;
    var edit = new EditLineViewModel(SelectedLine.Line, DiscountMode);
    if (await _s.Dialogs.ShowAsync(edit))
    {
        // The index is taken before the edit changes the list, so the selection can return to the
        // same row or the nearest one left.
        var index = Lines.IndexOf(SelectedLine);
        if (edit.Deleted) _invoice.RemoveLine(edit.Original.Id);
        else
        {
            var line = edit.Edited;
            // A dollar discount is approved once per line: a line that already carries an approval
            // is replaced without asking for the PIN again.
            if (line is not null && line.HasDollarDiscount && line.DiscountApproval is null)
            {
                var granted = await _s.Authorization.RequireAsync(Permission.DollarDiscount,
                    $"{Money.Format(line.DiscountOff)} off {line.DealerCode} {line.Description}");
                if (!granted.Granted)
                {
                    // On a refusal the edit is thrown away whole, and the early return skips the
                    // refresh and reselection because nothing changed.
                    SetEntryMessage(DollarsRefused(granted) + " The line is as it was.");
                    FocusRequested?.Invoke(this, EntryField.Dealer);
                    return;
                }
                // The approval is stored on the line itself, so later edits of the same line do
                // not ask again.
                line = line with { DiscountApproval = DiscountApproval.From(granted) };
            }
            if (line is not null) _invoice.ReplaceLine(line);
        }
        RefreshAll();
        // Clamping keeps the selection on a real row after a delete: the last row was removed, so
        // the row above it is selected instead; an empty list selects nothing.
        SelectedLine = Lines.Count == 0 ? null : Lines[Math.Clamp(index, 0, Lines.Count - 1)];
        // A line edit can leave the store's dollar discount larger than the goods left, and the
        // invoice then drops it; the note says so here.
        if (_invoice.StoreDiscountDropped != 0m) SetEntryMessage(StoreDollarsDroppedText().TrimStart());
    }
    FocusRequested?.Invoke(this, EntryField.Dealer);
}

private string StoreDiscountHelp => StoreDiscountHelpFor(_s.Settings.Store.StoreDiscount);

private static string StoreDiscountHelpFor(StoreDiscountMode mode) => mode switch
{
    StoreDiscountMode.PercentOnly => "A percent off the whole invoice, paid by the store, not by the vendors.",
    StoreDiscountMode.DollarsOnly => "Dollars off the whole invoice (the admin PIN), paid by the store, not by the vendors.",
    _ => "A percent off the whole invoice, or dollars off it with a $ first ($25 - the admin PIN), paid by the store, not by the vendors.",
};

private static string StoreDiscountLabelFor(StoreDiscountMode mode) => mode switch
{
    StoreDiscountMode.PercentOnly => "Discount on the whole invoice: a percent (10). The store pays it, not the vendors.",
    StoreDiscountMode.DollarsOnly => "Discount on the whole invoice: dollars off ($25 - asks the admin PIN). The store pays it, not the vendors.",
    _ => "Discount on the whole invoice: a percent (10), or dollars off with a $ first ($25 - asks the admin PIN). Shift+5 sets a percent, Shift+4 dollars. The store pays it, not the vendors.",
};

private async Task StoreDiscountAsync()
{
    // The key can reach here while the command is disabled, so the check is repeated before
    // anything changes.
    if (!StoreDiscountCommand.CanExecute(null)) return;
    // Store discounts are allowed on the invoice before the prompt opens, so the prompt's check
    // sees them allowed.
    _invoice.StoreDiscountsAllowed = true;
    var prompt = new StoreDiscountPromptViewModel(_s.Settings.Store.StoreDiscount,
        StoreDiscountLabelFor(_s.Settings.Store.StoreDiscount),
        _invoice.StoreDiscountAmount != 0m ? NumberText.Dollars(_invoice.StoreDiscountAmount) : NumberText.Percent(_invoice.StoreDiscountPercent),
        StoreDiscountProblem);
    if (!await _s.Dialogs.ShowAsync(prompt) || !NumberText.TryDiscount(prompt.Text, out var pct, out var dollars))
    // Esc, or text that could not be read.
    { FocusRequested?.Invoke(this, EntryField.Dealer); return; }
    // A dollar figure asks for the same permission as a line's dollars; a bare $ with no amount
    // clears the store's dollar discount.
    if (dollars != 0m || prompt.Text.Trim().StartsWith('$'))
    {
        // A bare $ reads as zero dollars: it clears the dollar discount and asks for no PIN.
        if (dollars == 0m) _invoice.SetStoreDiscountAmount(0m, null);
        else
        {
            var granted = await _s.Authorization.RequireAsync(Permission.DollarDiscount,
                Money.Format(dollars) + " off the whole sale");
            // A null result counts as a refusal, so the discount stays as it was and nothing is
            // logged.
            if (granted is not null && granted.Granted)
            {
                _invoice.SetStoreDiscountAmount(dollars, DiscountApproval.From(granted));
                _s.Log.Write("Sale", "dollar store discount " + Money.Format(dollars)
                    + " off the whole sale, " + _invoice.StoreDiscountApproval!.Summary);
            }
        }
    }
    // Clearing the amount ($0) needs no PIN; setting a percentage is the permission's to say yes to.
    else if ((await _s.Authorization.RequireAsync(Permission.StoreDiscount,
        "Store discount of " + prompt.Text.Trim() + "%")).Granted)
        _invoice.SetStoreDiscount(pct);
    RefreshAll();
    FocusRequested?.Invoke(this, EntryField.Dealer);
}

private async Task TaxRateAsync()
{
    // Set to zero so the comparison below has a value when the prompt was cancelled; gave is false
    // then and the rate is left alone.
    decimal pct = 0m;
    var prompt = new PromptViewModel("Tax rate (F7)",
        "Sales tax rate for this invoice only, percent. 0 for no tax.",
        NumberText.Percent(_invoice.TaxRatePercent), PercentProblem);
    var gave = await _s.Dialogs.ShowAsync(prompt) && NumberText.TryDecimal(prompt.Text, out pct);
    // Typing the rate already on the invoice needs no permission and only sets it again.
    if (gave && pct != _invoice.TaxRatePercent)
    {
        var granted = await _s.Authorization.RequireAsync(Permission.TaxOverride,
            $"Tax rate {prompt.Text.Trim()}% for this invoice");
        gave = granted.Granted;
    }
    if (gave)
    {
        _invoice.SetTaxRate(pct);
        RefreshAll();
    }
    FocusRequested?.Invoke(this, EntryField.Dealer);
}

/// <summary>The note for a store dollar discount that was taken off because it came to more than
/// the goods left.</summary>
private string StoreDollarsDroppedText() => _invoice.StoreDiscountDropped == 0m ? string.Empty
    : " The store's " + Money.Format(_invoice.StoreDiscountDropped) + " off was more than the goods left, so it was taken off."
      + " F6 gives a store discount again.";

/// <summary>The message for a dollar figure that was not approved, told apart from a cancelled PIN
/// prompt so that case is not reported as a refusal.</summary>
private static string DollarsRefused(AuthorizationResult auth) => (auth.Refusal is null or "Cancelled.")
    ? "Not posted: a dollar discount needs the admin PIN. Type it, or change the discount."
    : "Not posted: " + auth.Refusal;

/// <summary>
/// Both bounds are inclusive: 0 and 100 are accepted, 100.01 is not.
/// </summary>
private static string? PercentProblem(string text) => NumberText.TryDecimal(text, out var pct)
    && pct is >= 0m and <= 100m ? null : "Type a percentage from 0 to 100.";

/// <summary>Checks the F6 entry: a percent, or dollars off with a $ first, as Store settings allow.</summary>
private string? StoreDiscountProblem(string text)
{
    if (!NumberText.TryDiscount(text, out var pct, out var dollars)) return "Type a percent (10), or dollars off with a $ first ($25).";
    var mode = _s.Settings.Store.StoreDiscount;
    // A leading $ marks a dollar entry even when the amount is zero, which is the way to clear the
    // dollar discount.
    var given = dollars != 0m || text.Trim().StartsWith('$');
    // The largest of the two figures is checked against the store's mode, since only one of them
    // is set for a given entry.
    return StoreDiscounts.Refusal(mode, given, Math.Max(pct, dollars))
        ?? (given || dollars != 0m ? _invoice.StoreDiscountAmountProblem(dollars)
            : PercentProblem(text));
}

private void ToggleExempt()
{
    // Exemption needs a customer with a tax ID; the message says how to attach one.
    if (!_invoice.CanExempt)
    {
        SetEntryMessage("Tax exemption needs a customer with a tax ID. Attach one first: F3 finds them.");
        return;
    }
    _invoice.SetTaxExempt(!_invoice.TaxExempt);
    RefreshAll();
}

/// <summary>F8</summary>
private bool CanVoid() => !_invoice.IsEmpty && Counter is CounterStage.Cart or CounterStage.Paying or CounterStage.NotRecorded;

private async Task VoidAsync()
{
    if (!CanVoid()) return;
    // Cleared, not cancelled: a register that is no longer active records nothing.
    if (IsReadOnly)
    {
        var keepIt = new ConfirmViewModel("Clear transaction (F8)",
            $"Clear this transaction of {TotalText}? This register is no longer active: nothing is sold and nothing is recorded here. Ring it up on another register.",
            "Clear transaction", destructive: true, noLabel: "No");
        // On a register that is no longer active the cart is only dropped: no void is recorded,
        // and no PIN is asked for.
        if (await _s.Dialogs.ShowAsync(keepIt)) { StartNewSale(); SetEntryMessage("Transaction cleared; nothing was recorded on this register.", false); }

        FocusRequested?.Invoke(this, EntryField.Dealer);
        return;
    }
    var confirm = new ConfirmViewModel("Clear cart (F8)",
        $"Clear the whole cart of {TotalText}? Nothing is sold; it is recorded as cancelled and cannot be recalled.",
        "Clear cart", destructive: true, noLabel: "No");
    var goAhead = await _s.Dialogs.ShowAsync(confirm);
    AuthorizationResult? auth = null;
    if (goAhead)
    {
        auth = await _s.Authorization.RequireAsync(Permission.Void,
            $"Cancel this transaction of {TotalText}");
        // A null result from the PIN prompt is treated as a refusal.
        goAhead = auth is not null && auth.Granted;
    }
    if (goAhead)
    {
        // The void is recorded before the new sale replaces the invoice, since the record needs
        // the cart being cancelled.
        _s.Sales.RecordVoid(_invoice, _s.Clock.Now, _s.Settings.Station.StationName, auth!.Operator.AsCashier(), auth.AdminPinEntered);
        StartNewSale();
        SetEntryMessage("Transaction cancelled.", false);
    }
    FocusRequested?.Invoke(this, EntryField.Dealer);
}

/// <param name="preset">A tender already chosen, or null to ask for one.</param>
private async Task SaleFinishedAsync(TenderChoice? preset)
{
    // The drawer watch holds the next sale: say why and ring nothing up.
    if (_s.Devices.DrawerWatch.HoldsNextSale) { SetEntryMessage(DrawerOpenMessage); return; }
    // A register that is no longer active rings nothing up.
    if (IsReadOnly && _s.Standing.Current is { } finishedElsewhere)
    {
        await _s.Dialogs.ShowAsync(new MessageViewModel("Checkout (F9)", finishedElsewhere.Describe() + " Ring this sale up on another register; F8 clears it here, and nothing is recorded."));
        FocusRequested?.Invoke(this, EntryField.Dealer);
        return;
    }
    var taxProblem = _invoice.TaxSetup.Problem;
    // A tax setup problem stops checkout before any tender is offered.
    if (taxProblem is not null) { await _s.Dialogs.ShowAsync(new MessageViewModel("Checkout", taxProblem)); return; }
    // Refunds are not built yet.
    if (_invoice.Totals.Total < 0m) { await _s.Dialogs.ShowAsync(new MessageViewModel("Checkout", "This sale totals less than zero. Refunds are not built yet.")); return; }
    // Each gift card on the sale is checked again before the tender: a reloaded card must read as it
    // did when the load went on, and a new one must not have been activated on another register.
    foreach (var line in _invoice.GiftCards)
    {
        if (line.Reload)
        {
            var again = ReloadReading(line.Card);
            // A load with no earlier reading is passed as long as the card reads without a problem
            // now.
            if (again.Problem is null && (line.Seen is null || line.Seen == again.Seen)) continue;

            await _s.Dialogs.ShowAsync(new MessageViewModel("Checkout", again.Problem
                ?? line.Card.Label + " changed since the load went on this sale: it holds " + Money.Format(again.Balance) + " now. Check the balance with the customer, then remove the load from the sale (Alt-F7, then F8) and load it again."));
            FocusRequested?.Invoke(this, EntryField.Dealer);
            return;
        }
        // A new card is checked against the stored value book, which knows of activations on other
        // registers.
        var moved = _s.StoredValueBook.ActivationProblem(line.Card);
        if (moved is not null)
        {
            await _s.Dialogs.ShowAsync(new MessageViewModel("Checkout", moved + " It was activated on another register since it went on this sale. Take it off: Alt-F7, then F8."));
            FocusRequested?.Invoke(this, EntryField.Dealer);
            return;
        }
    }

    var chosen = preset;
    if (chosen is null)
    {
        var store = _s.Settings.Store;
        var question = new TenderChoiceViewModel(_invoice.Totals.Total, store.GiftCards.On, store.AllowStoreCredit, store.Layaways.On,
            _s.Devices.PaymentTerminal.Status.State != DeviceState.Offline, _s.Devices.PaymentTerminal.IsSeparateMachine,
            CashDiscountPlan.For(_invoice, store.CashDiscount));
        if (!await _s.Dialogs.ShowAsync(question) || question.Chosen is not { } picked)
        { FocusRequested?.Invoke(this, EntryField.Dealer); return; }
        chosen = picked;
    }

    // A layaway leaves this path before a payment view is made.
    if (chosen is TenderChoice.Layaway) { await OpenLayawayAsync(); return; }

    // The payment gets its own copy of the gift card codes, so pruning the codes here does not
    // change the payment's.
    var payment = new PaymentViewModel(_s, _invoice, Sounds, chosen.Value, new Dictionary<string, string>(_giftCardCodes));
    payment.LayawayRequested += async (_, _) => { ClosePayment(); await OpenLayawayAsync(); };
    // A finished payment starts the next sale, which also clears the payment and the codes.
    payment.Finished += (_, _) => StartNewSale();
    payment.Returned += (_, _) => ClosePayment();
    // The payment's state moves the counter and the commands; a new total drops the codes of gift
    // cards no longer on the sale.
    payment.PropertyChanged += (_, e) =>
    {
        if (e.PropertyName is nameof(PaymentViewModel.IsSending) or nameof(PaymentViewModel.IsComplete)
            or nameof(PaymentViewModel.NotRecorded) or nameof(PaymentViewModel.HasApprovedCards))
        {
            OnPropertyChanged(nameof(Counter));
            RefreshCommands();
            OnPropertyChanged(nameof(InvoiceText));
        }
        else if (e.PropertyName == nameof(PaymentViewModel.Total))
        {
            // ToList takes a snapshot of the keys first, because removing from the dictionary
            // while it is being enumerated would throw.
            foreach (var gone in _giftCardCodes.Keys.Where(k => _invoice.GiftCards.All(c => c.Card.AccountId != k)).ToList())
                _giftCardCodes.Remove(gone);
            RefreshAll();
        }
    };
    Payment = payment;
    await payment.OpenedAsync();
}

private void ClosePayment()
{
    Payment = null;
    FocusRequested?.Invoke(this, EntryField.Dealer);
}

/// <summary>Back at rest for the next sale. On a new business day the register runs the dealer
/// accounts and its daily checks here, while nothing is in front of the cashier.</summary>
private void StartNewSale()
{
    // Codes belong to one sale and are dropped before the next one starts.
    _giftCardCodes.Clear();
    // A new business day since the dealer accounts last ran.
    if (_dealerAccountsRunOn is { } ranOn && ranOn != BusinessDate.Today(_s.Clock))
    {
        RunDealerAccounts();
        _s.Health.CheckClockAsync();
        _s.TakenKeys.CheckAsync();
        _s.AutomaticJobs.ReportDuplicates();
    }
    // The exempt setting is read from the old invoice before it is replaced, so the change can be
    // noticed.
    var exemptListSetting = _invoice.TaxSetup.AllowExemptSales;
    _invoice = NewInvoice();
    var versions = StoreVersionsKey();
    // The key rails are rebuilt when exempt sales came or went, or the store's settings changed.
    if (exemptListSetting != _invoice.TaxSetup.AllowExemptSales || versions != _railsBuiltFor)
    {
        _railsBuiltFor = versions;
        AltKeys = BuildAltKeys();
        FunctionKeys = BuildFunctionKeys();
        ExtraKeys = BuildExtraKeys();
        OnPropertyChanged(nameof(AltKeys));
        OnPropertyChanged(nameof(FunctionKeys));
        OnPropertyChanged(nameof(ExtraKeys));
        OnPropertyChanged(nameof(ExtraButtons));
        OnPropertyChanged(nameof(RailButtons));
        OnPropertyChanged(nameof(ActiveShortcuts));
    }
    ClearEntry();
    Payment = null;
    RefreshAll();
    FollowRestoreIfIdle();
    _s.Licence.LatchIfIdle(LicenceIdle);
    FocusRequested?.Invoke(this, EntryField.Dealer);
    WarnOfLicenceIfDueAsync();
    FollowFloat();
    AskForOpeningFloatIfDueAsync();
    OfferUpdateIfIdleAsync();
}

/// <summary>Ctrl-Q: with a sale in progress, asks to return to it or let it go and quit.</summary>
private async Task QuitAsync()
{
    // An empty cart or a payment already complete goes to the usual path, which lets it go without
    // asking.
    if (!_invoice.IsEmpty && Payment?.IsComplete != true && IsReadOnly)
    {
        var asked = new ConfirmViewModel("Quit (Ctrl-Q)", $"A sale of {TotalText} is on screen. This register is no longer active: nothing is sold and nothing is recorded here. Ring it up on another register. Quit?", "Quit", destructive: true, noLabel: "No");
        if (!await _s.Dialogs.ShowAsync(asked)) return;

        QuitRequested?.Invoke(this, EventArgs.Empty);
        return;
    }
    if (!await ForfeitCartAsync("Quit (Ctrl-Q)", "quit")) return;

    QuitRequested?.Invoke(this, EventArgs.Empty);
}

/// <summary>The caution before a cart is let go; a cart that is already sold needs none.</summary>
private async Task<bool> ForfeitCartAsync(string title, string verb)
{
    // An empty cart or a completed sale has nothing to forfeit, so the caller may go on at once.
    if (_invoice.IsEmpty || Payment?.IsComplete == true) return true;
    if (IsReadOnly)
    {
        var asked = new ConfirmViewModel(title, $"A sale of {TotalText} is on screen. This register is no longer active: nothing is sold and nothing is recorded here. " +
            $"Ring it up on another register. Clear it and {verb}?",
            "Clear it and " + verb, destructive: true, noLabel: "Return to it");
        if (!await _s.Dialogs.ShowAsync(asked)) return false;

        StartNewSale();
        return true;
    }
    var confirm = new ConfirmViewModel(title,
        $"A sale of {TotalText} ({ItemCountText}) is in progress. Return to it, or forfeit the cart and {verb}? " +
        "Forfeiting records it as cancelled; Alt-F2 Save Cart keeps it instead.",
        "Forfeit the cart and " + verb, destructive: true, noLabel: "Return to it");
    var goAhead = await _s.Dialogs.ShowAsync(confirm);
    AuthorizationResult? auth = null;
    if (goAhead)
    {
        auth = await _s.Authorization.RequireAsync(Permission.Void,
            $"{title}: forfeiting this transaction of {TotalText}");
        goAhead = auth is not null && auth.Granted;
    }
    // A refused or cancelled PIN keeps the cart and tells the caller not to go on.
    if (!goAhead) { FocusRequested?.Invoke(this, EntryField.Dealer); return false; }

    // A forfeited cart is recorded as a void under the approving operator before it is cleared.
    _s.Sales.RecordVoid(_invoice, _s.Clock.Now, _s.Settings.Station.StationName, auth!.Operator.AsCashier(), auth.AdminPinEntered);
    StartNewSale();
    return true;
}

/// <summary>The PIN box on the landing screen, open while a cashier signs in from there.</summary>
[ObservableProperty]
public partial SignInViewModel? LandingPin { get; private set; }
/// <summary>The landing screen's message: why a PIN box could not be opened.</summary>
[ObservableProperty]
public partial string LandingMessage { get; private set; }

/// <summary>The title of the landing screen.</summary>
public string LandingTitle => "GT-Mall-Manager";
/// <summary>The PIN box is open on the landing screen.</summary>
public bool IsLandingPinShown => LandingPin is not null;

/// <summary>The lock window is open on this screen.</summary>
public bool IsLockOpen { get; private set; }

/// <summary>Locks the register where it is: the admin PIN opens any lock, a cashier PIN only their own
/// lock. A sale in progress stays on screen; keys are off until the PIN comes back.</summary>
public IAsyncRelayCommand LockCommand { get; }

/// <summary>Ctrl+L: lock the register.</summary>
public RailAction LockKey => _lockKey ??= new RailAction("Ctrl+L", "Lock", LockCommand) { Help = "Locks the register where it is - the sale, the screen, a window open on it. Only the cashier signed in opens it again (their PIN), or the admin; with cashier logins off, Unlock needs no PIN. Not while the card terminal is working on a card: lock once it has answered." };

/// <summary>The card terminal is working on a card: locking waits until it has answered.</summary>
public bool LockWaitsForTerminal => _s.Devices.PaymentTerminal is GuardedPaymentTerminal { IsWorking: true };

/// <summary>F10: lets a sale in progress go, signs the cashier out and closes the register to the
/// landing screen.</summary>
public IAsyncRelayCommand CloseRegisterCommand { get; }

/// <summary>The landing's any key, as a command the window binds to.</summary>
public IRelayCommand LandingContinueCommand => _landingContinue ??= new RelayCommand(() => LandingAnyKey());

/// <summary>Starts the register: straight on when it is locked, otherwise at the landing screen,
/// trying a paused hold and offering an update that is waiting.</summary>
public async Task BootAsync()
{
    if (IsLocked) { await StartAsync(); return; }
    _landing = Landing.Boot;
    RefreshAll();
    if (Hold.IsPaused) await Hold.TryNowAsync();
    // An update that is waiting is offered now, before any sale.
    await OfferUpdateIfIdleAsync();
}

/// <summary>Any key while the register waits at the landing screen: with a cashier to sign in (logins on,
/// sign-in required) the register asks for their PIN, otherwise it just opens. False when the key was
/// not this screen's to answer.</summary>

public bool LandingAnyKey()
{
    // False here lets the key go on to the PIN box or elsewhere.
    if (!IsSignInWaiting || LandingPin != null) return false; // the PIN box finds its own keys
    var signIn = SignIn;
    if (signIn is { CashierLogins: true } && SignInRequired)
    {
        var refusal = _s.Pins.Problem;
        // A problem with the PIN store is shown on the landing instead of opening the PIN box.
        if (refusal != null) { LandingMessage = refusal; return true; }
        if (NobodyCanSignIn) return false; // the landing already says why nobody can sign in here
        var pinBox = new SignInViewModel(_s.Pins, _s.Settings.Station.StationName);
        pinBox.CloseRequested += (_, accepted) => LandingPinClosed(pinBox, accepted);
        LandingMessage = string.Empty;
        LandingPin = pinBox;
        RefreshAll(); // a key is dead while the PIN box is open; the backdrop's buttons wait with it
        return true;
    }
    OpenFromLanding();
    return true;
}

/// <summary>The landing's PIN box closed: an accepted PIN carries the register on as that cashier;
/// anything else leaves the landing as it is.</summary>
private void LandingPinClosed(SignInViewModel pin, bool accepted)
{
    LandingPin = null;
    if (accepted && pin.SignedIn is { } who && SignIn is { } signIn)
    {
        // The sale on screen and the boot state are read before carrying on as the cashier and
        // leaving the landing, which change both.
        var saleOnScreen = SaleOnScreen();
        var bootTime = _landing == Landing.Boot;
        signIn.CarryOnAs(who);
        OpenFromLanding();
        AfterSignInAsync(saleOnScreen, !bootTime);
        return;
    }
    // Declined or refused: the PIN box's own message stays, and the landing's backdrop buttons take
    // keys again.
    RefreshAll();
}

/// <summary>Leaves the landing screen for the sale, keys back on; at boot the register starts now.</summary>
private void OpenFromLanding()
{
    // The stage is read before it becomes Open; only a boot start runs the start-up.
    var bootTime = _landing == Landing.Boot;
    _landing = Landing.Open;
    RefreshAll();
    FocusRequested?.Invoke(this, EntryField.Dealer);
    // StartAsync is not awaited: the landing has already left, and the start-up runs on its own.
    if (bootTime) StartAsync();
    // Back from a closed register: only the licence warning is checked.
    else WarnOfLicenceIfDueAsync();
}

private async Task CloseRegisterAsync()
{
    if (!await ForfeitCartAsync("Close register (F10)", "close the register")) return;
    var who = SignIn?.Cashier;
    // The cashier is read before signing out so the log can name them.
    SignIn?.SignOut();
    _s.RecordSecurity(who is null ? "register closed (F10)" : $"register closed (F10), {WhoText(who)} signed out");
    _landing = Landing.Closed;
    RefreshAll();
}

private static string WhoText(Operator who) => string.IsNullOrWhiteSpace(who.Name) ? "someone" : who.Name;

/// <summary>Ctrl+L: lock the register where it is (the sale, the screen, a window) until a PIN opens
/// it again.</summary>
private async Task LockAsync()
{
    // The terminal is working on a card: locking now would take the screen away from it.
    if (LockWaitsForTerminal) { Sounds.Play(SoundCue.Error); return; }

    var lockedBy = SignIn?.Cashier;
    var sale = _invoice.IsEmpty ? string.Empty
        : $"A sale of {TotalText} ({ItemCountText}) is waiting under the lock.";
    var window = new LockViewModel(_s.Settings.Store.StoreName, StationLine, lockedBy, sale,
        pin => CheckLockingCashier(lockedBy, pin),
        // the admin PIN opens any lock
        pin => _s.Pins.CheckAdmin(pin, approvesUserChanges: false, "the admin PIN on the lock screen (Ctrl+L), the admin override"),
        // whether an admin's unlock may carry on as that admin: not the locking cashier, not the shared
        // admin, and only with cashier logins on
        (admin, cashier) => admin.Id != cashier.Id && admin.Id != "admin-shared"
            && SignIn is { CashierLogins: true });
    _s.RecordSecurity(lockedBy is null ? "locked (Ctrl+L)" : $"locked (Ctrl+L), {WhoText(lockedBy)} signed in");
    // The flag goes up before the window shows so the commands turn off while it is open, and the
    // finally clause brings it down even when showing throws.
    IsLockOpen = true;
    RefreshCommands();
    bool opened;
    try
    {
        // The lock window is shown again until it gives a result, unless the register was locked
        // meanwhile.
        do opened = await _s.Dialogs.ShowAsync(window);
        while (window.Result is null && !IsLocked);
    }
    finally { IsLockOpen = false; }
    // The register was locked while the window was open: every window goes.
    if (IsLocked)
    {
        // A lock that came in while the lock window was open closes every window, and no unlock is
        // logged.
        _s.Dialogs.CancelAll();
        RefreshAll();
        return;
    }
    // A PIN opened it: the log says whose lock it was and who opened it; an admin may carry on as
    // themself.
    if (opened)
    {
        if (window.OpenedByAdmin is { } overrode)
        {
            // Carrying on as the admin switches the sign-in; otherwise the register stays with the
            // locking cashier.
            if (window.CarryOnAsAdmin) SignIn?.CarryOnAs(overrode);
            _s.RecordSecurity($"unlocked (Ctrl+L lock) with the admin PIN ({overrode.Name}), "
                + $"carrying on as {(window.CarryOnAsAdmin ? overrode.Name : lockedBy is null ? "the register" : WhoText(lockedBy))}");
        }
        else _s.RecordSecurity(lockedBy is null ? "unlocked (Ctrl+L lock; no PIN needed)" : $"unlocked (Ctrl+L lock) by {WhoText(lockedBy)}");
    }
    RefreshAll();
}

/// <summary>The lock window's PIN answer: the locking cashier's own PIN opens it; they cannot once an
/// admin has taken their PIN away (the refusal is the PIN check's).</summary>
private PinCheck CheckLockingCashier(Operator lockedBy, ReadOnlySpan<char> pin)
{
    const string where = "the cashier's PIN on the lock screen (Ctrl+L)";
    var check = _s.Pins.CheckUser(lockedBy.Id, pin, where);
    // A cashier whose PIN must be reset cannot open their own lock; the message sends them to the
    // admin, and the refusal is logged.
    if (check.Outcome == PinCheckOutcome.NotSet)
    {
        _s.RecordSecurity($"PIN refused at {where}: {WhoText(lockedBy)} can no longer sign in");
        return check with { Message = "That cashier can no longer sign in here. The admin opens the lock (Alt+A)." };
    }
    // Only a wrong PIN gets the cashier wording; other outcomes keep the check's own message.
    return check.Outcome == PinCheckOutcome.Wrong ? check with { Message = WrongCashier(check.Message) } : check;
}

/// <summary>
/// The PIN check's wrong-PIN message, said as a wrong cashier.
/// </summary>
private static string WrongCashier(string message) =>
    "Wrong Cashier." + (message.StartsWith("Wrong PIN.", StringComparison.Ordinal)
        ? message["Wrong PIN.".Length..] : (" " + message)).TrimEnd();
}
