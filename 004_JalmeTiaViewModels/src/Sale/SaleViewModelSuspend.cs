/*
 * Runs the sale screen's side flows: parking and recalling carts, returns and corrections (with or
 * without a receipt), store search, gift-card and reload readings, layaways, vendor payments, the
 * opening float, reports, help, issue context, settings, start-up and sign-in. Most flows show a
 * dialog through _s.Dialogs, then refresh the screen and hand focus back to the dealer field
 * through FocusRequested. Flows that need authorization pass MayStartAsync first, and most of them
 * run inside WorkAsync. RefreshAll is the common end point: it rebuilds the line rows from
 * _invoice and raises change notices for the properties the screen binds to. StartAsync fixes the
 * start-up order: first admin, sign-in, resuming a hold, dealer accounts, and then the idle
 * prompts.
 */
using JalmeTia.Core;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.Store;
using JalmeTia.Core.StoredValue;
using JalmeTia.Core.Sync;
using JalmeTia.Data;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.DealerAccounts;
using JalmeTia.ViewModels.Help;
using JalmeTia.ViewModels.Issues;
using JalmeTia.ViewModels.Layaways;
using JalmeTia.ViewModels.Reports;
using JalmeTia.ViewModels.Security;
using JalmeTia.ViewModels.Settings;
using JalmeTia.ViewModels.StoredValue;

namespace JalmeTia.ViewModels.Sale;

public sealed partial class SaleViewModel
{
    // Suspend / recall -----------------------------------------------

    private async Task SaveInvoiceAsync()
    {
        // A sale with a gift card on it cannot be parked: finish it or clear the card first.
        if (_invoice.GiftCards.Count > 0)
        {
            // The message is shown and the method returns, so the invoice and its gift cards are
            // left exactly as they were.
            await _s.Dialogs.ShowAsync(new MessageViewModel(
                "Save Cart",
                "A sale with a gift card on it cannot be saved for later. Finish it, or take the card off (F8 clears the cart)."));
            FocusRequested?.Invoke(this, EntryField.Dealer);
            return;
        }

        // The prompt starts with the customer's name, or an empty box if there is no customer. The
        // validator returns error text for a blank or whitespace-only description and null to
        // accept it.
        var prompt = new PromptViewModel(
            "Save Cart (Alt-F2)",
            "A description, so it can be found again:",
            _invoice.Customer?.Name ?? string.Empty,
            text => string.IsNullOrWhiteSpace(text)
                ? "Type a description (a name, \"blue coat\" - anything)."
                : null,
            null, true, null, null);
        // The cart is parked only when the prompt is confirmed; cancelling leaves the sale on
        // screen.
        if (await _s.Dialogs.ShowAsync(prompt))
        {
            // The description is stored as typed, and the time comes from _s.Clock so the recall
            // list can show it.
            _s.Suspended.Suspend(_invoice, prompt.Text, _s.Clock.Now);
            // TotalText is read before StartNewSale, so the message carries the total of the sale
            // that was just parked.
            var total = TotalText;
            StartNewSale();
            // Only the message trims the description; the stored copy keeps any surrounding
            // spaces.
            SetEntryMessage($"Saved \"{prompt.Text.Trim()}\" ({total}). Alt-F3 recalls it.", problem: false);
        }
        // Focus goes back to the dealer field whether the cart was saved or the prompt was
        // cancelled.
        FocusRequested?.Invoke(this, EntryField.Dealer);
    }

    private async Task RecallInvoiceAsync()
    {
        // Recalling replaces _invoice outright, so a sale already on screen would be lost; the
        // recall is refused until the screen is empty.
        if (!_invoice.IsEmpty)
        {
            await _s.Dialogs.ShowAsync(new MessageViewModel(
                "Recall Cart",
                "Finish, save (Alt-F2) or cancel (F8) the sale on screen first."));
            return;
        }
        // The list is read once, and each query filters that same snapshot.
        var parked = _s.Suspended.List();
        // The filter is a case-insensitive substring match on the description, so the empty
        // starting query lists every parked cart. The time is shown as HH:mm in the invariant
        // culture, so a cart parked at 14:05 shows "14:05".
        var lookup = new LookupViewModel(
            "Recall Cart (Alt-F3)",
            ("Saved", "Description", "Total"),
            query => parked
                .Where(p => p.Description.Contains(query, StringComparison.OrdinalIgnoreCase))
                .Select(p => new LookupRow(
                    p,
                    p.SuspendedAt.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture),
                    p.Description,
                    Money.Format(p.Total),
                    false,
                    "")),
            "", null, null);
        var taken = await _s.Dialogs.ShowAsync(lookup);
        // Both must hold: the lookup was accepted and its selection really is a parked invoice.
        if (taken && lookup.SelectedValue is SuspendedInvoice chosen)
        {
            // Recall can come back null; then nothing on screen changes, and only the focus is
            // restored.
            var recalled = _s.Suspended.Recall(chosen.Id);
            if (recalled is not null)
            {
                _invoice = recalled;
                // The dealer code of the last recalled line is remembered, or null if the invoice
                // has no lines.
                _lastDealerCode = recalled.Lines.LastOrDefault()?.DealerCode;
                RefreshAll();
                // RefreshAll has just rebuilt Lines, so the selection lands on the newly built
                // last row.
                SelectedLine = Lines.LastOrDefault();
                SetEntryMessage($"Recalled \"{chosen.Description}\".", problem: false);
            }
        }
        FocusRequested?.Invoke(this, EntryField.Dealer);
    }

    // Returns and corrections start from one picker of completed sales.
    private async Task ReturnsAsync()
    {
        // Authorization is asked before the picker opens.
        if (!await MayStartAsync("Returns and corrections (Ctrl-E)"))
            return;
        // Only the picker runs inside WorkAsync; the authorization prompt comes before it.
        await WorkAsync(ReturnsWorkAsync);
    }

    /// <summary>
    /// This parameterless overload lets the method be passed to WorkAsync as a plain delegate,
    /// keeping the default wording.
    /// </summary>
    private async Task ReturnsWorkAsync() => await ReturnsWorkAsync(title: null);

    /// <summary>The picker behind Returns (null keeps the default wording).</summary>
    private async Task ReturnsWorkAsync(string? title)
    {
        // Only top-level sales: nothing is returned from a return.
        var sales = _s.Sales.Completed.Where(s => !s.IsReturn).OrderByDescending(s => s.CompletedAt).ToList();
        // These are the numbers of sales that have a return recorded against them, taken from each
        // return's ReturnOf.
        var returned = _s.Sales.Completed.Where(s => s.IsReturn).Select(s => s.ReturnOf).ToHashSet();
        // These are the numbers of sales that have a void recorded against them; voids are found
        // among the completed sales and point back through ReturnOf.
        var voided = _s.Sales.Completed.Where(s => s.IsVoid).Select(s => s.ReturnOf).ToHashSet();
        var corrections = _s.Corrections.All();
        // The default title says "Return or correct" only when the store allows returns. The F2
        // no-receipt key is added only with the default title, returns allowed and a register that
        // is not read-only.
        var lookup = new LookupViewModel(
            title ?? (_s.Settings.Store.AllowReturns ? "Return or correct a sale (Ctrl-E)" : "Correct a sale (Ctrl-E)"),
            ("Invoice", "Sold", "Total"),
            query => sales
                .Where(s => s.Number.ToString().Contains(query, StringComparison.OrdinalIgnoreCase)
                            || (s.Customer?.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false))
                .Select(s =>
                {
                    // The first match wins. A correction outranks a void, and a void outranks a
                    // return, so a sale that was both corrected and returned is tagged
                    // "Corrected".
                    string tag = s.IsReturn ? "Return" : s.IsVoid ? "Return of void"
                        : corrections.Any(c => c.Invoice == s.Number) ? "Corrected"
                        : voided.Contains(s.Number) ? "Voided"
                        : returned.Contains(s.Number) ? "Returned" : "";
                    // A row with a tag is flagged. The last text joins the number, the tag and
                    // every line description with spaces. The query itself matches the number as
                    // text or the customer's name, so "42" finds both 1042 and 420.
                    return new LookupRow(
                        s,
                        $"{s.Number}  {tag}",
                        s.CompletedAt.ToString("dd-MM HH:mm", System.Globalization.CultureInfo.InvariantCulture),
                        Money.Format(s.Totals.Total),
                        tag.Length > 0,
                        $"{s.Number} {tag} " + string.Join(' ', s.Lines.Select(l => l.Description)));
                }),
            "",
            title is null && _s.Settings.Store.AllowReturns && !IsReadOnly
                ? new[] { NoReceiptKey() } : null,
            null);
        // The return screen opens only for an accepted pick of a completed sale; RefreshStatus
        // then reflects whatever it recorded.
        if (await _s.Dialogs.ShowAsync(lookup) && lookup.SelectedValue is CompletedSale taken)
        {
            await _s.Dialogs.ShowAsync(new Returns.ReturnViewModel(_s, taken, Sounds));
            RefreshStatus();
        }
        FocusRequested?.Invoke(this, EntryField.Dealer);
    }

    /// <summary>F2 in the returns picker: the customer has no receipt. First a search for the sale;
    /// found, it is a normal return against that sale; not found, a return without it.</summary>
    private LookupAction NoReceiptKey() =>
        new("F2", "No receipt",
            "The customer has no receipt: first a search for the sale by the amount they remember or the item - found, it is a normal return against that sale; not found, a return without it, approved with the admin PIN.",
            async lookup =>
            {
                // search is declared before it is built so that the callback can refer to it. The
                // callback only runs once the search is open, by which time search has been
                // assigned.
                Search.StoreSearchViewModel? search = null;
                search = new Search.StoreSearchViewModel(_s, Search.StoreSearchMode.NoReceipt,
                    async sale =>
                    {
                        // Open the sale so it can be seen, and take it back from there.
                        CompletedSale? chosen = null;
                        // The detail screen's action just records the sale it was asked to take
                        // back. After that screen closes, a recorded sale is passed to the search
                        // as its choice.
                        await _s.Dialogs.ShowAsync(new Search.SaleDetailViewModel(_s, sale,
                            s => { chosen = s; return Task.CompletedTask; }, true));
                        if (chosen is not null)
                            search!.Choose(chosen);
                    },
                    lookup.Query ?? string.Empty);
                // If the search is cancelled, the returns picker stays open as it was.
                if (!await _s.Dialogs.ShowAsync(search))
                    return;
                if (search.Chosen is { } taken)
                {
                    // A sale found in the search is handed to the returns picker as its pick, so
                    // the normal return against that sale follows.
                    lookup.Choose(taken);
                    return;
                }
                // Nothing was chosen, so the no-receipt return is built from what was searched,
                // the words used and the amount remembered.
                var without = new Returns.NoReceiptReturnViewModel(_s, search.Searched, search.Query.Words, search.Query.Amount, Sounds);
                await _s.Dialogs.ShowAsync(without);
                // A no-receipt return was only made if ReturnSale is set. The picker is then
                // cancelled, since the return is already done.
                if (without.ReturnSale is not null)
                {
                    RefreshStatus();
                    lookup.Cancel();
                }
            },
            false,
            Infrastructure.RailTone.Caution);

    /// <summary>Open a sale you only half remember, and look at it or return it from there.</summary>
    private async Task StoreSearchAsync()
    {
        // In Look mode, each sale the search opens gets a detail screen whose return action is
        // ReturnFromFoundAsync.
        await _s.Dialogs.ShowAsync(new Search.StoreSearchViewModel(_s, Search.StoreSearchMode.Look,
            sale => _s.Dialogs.ShowAsync(new Search.SaleDetailViewModel(_s, sale, ReturnFromFoundAsync, false)),
            ""));
        RefreshStatus();
        FocusRequested?.Invoke(this, EntryField.Dealer);
    }

    /// <summary>Returning a sale found from the store search, with the same authorization.</summary>
    private async Task ReturnFromFoundAsync(CompletedSale sale)
    {
        // The authorization prompt uses the same wording as Ctrl-E, so a return started from the
        // search is gated exactly like one started from the picker.
        if (!await MayStartAsync("Returns and corrections (Ctrl-E)"))
            return;
        await _s.Dialogs.ShowAsync(new Returns.ReturnViewModel(_s, sale, Sounds));
        RefreshStatus();
    }

    private Task ShowVendorAuditAsync() =>
        _s.Dialogs.ShowAsync(new VendorAuditViewModel(_s));

    /// <summary>What the card already holds, for the reload screen. A card held elsewhere, or not on
    /// record here, reads as nothing, with the reason.</summary>
    private ReloadReading ReloadReading(StoredValueRef card)
    {
        // A card held by a conflicting hold reads as zero, with the hold's own reason, before the
        // book is consulted.
        if (_s.HeldByConflict(HoldKind.StoredValue, card.AccountId) is { } heldCard)
            return new ReloadReading(0m, 0, heldCard);

        // A null result means the card is not on record. Otherwise the book's two values are
        // passed through unchanged as the reading's first two values.
        var balance = _s.StoredValueBook.ReloadReading(card);
        if (balance is null)
            return new ReloadReading(0m, 0, $"{card.Label} is not on record here, so nothing can be loaded onto it. A new card is sold with F2 or F3; A card sold on the old system can be spent once its balance is brought over; until then take another tender, and tell the office.");
        return new ReloadReading(balance.Value.Item1, balance.Value.Item2, null);
    }

    private async Task GiftCardBalanceAsync()
    {
        // The same gate as the shortcut.
        if (!GiftCardBalanceCommand.CanExecute(null))
            return;
        // AskForCardAsync yields null when no card is given, and then no balance screen opens.
        var card = await StoredValueReportViewModel.AskForCardAsync(_s, "Gift card balance (Ctrl-G)");
        if (card is not null)
            await _s.Dialogs.ShowAsync(new BalanceViewModel(_s, card));
        FocusRequested?.Invoke(this, EntryField.Dealer);
    }

    private async Task LayawaysAsync()
    {
        // Because of short-circuiting, the authorization prompt appears only when the command can
        // run at all.
        if (!LayawaysCommand.CanExecute(null) || !await MayStartAsync("Layaways (Alt-F1)"))
            return;
        await WorkAsync(() => LayawayFlows.OpenListAsync(_s));
        RefreshStatus();
        FocusRequested?.Invoke(this, EntryField.Dealer);
    }

    /// <summary>Turns the sale on screen into a layaway; once it is opened, a new sale starts.</summary>
    private async Task OpenLayawayAsync()
    {
        // The form works on the invoice on screen. Only an accepted form that actually opened a
        // layaway starts a new sale; otherwise the sale stays and focus returns.
        var form = new LayawayMoneyViewModel(_s, _invoice, Sounds);
        if (await _s.Dialogs.ShowAsync(form) && form.Layaway is { } opened)
        {
            StartNewSale();
            SetEntryMessage(
                $"Layaway {opened.Opened.Code} opened for {opened.Opened.Customer.Name}: {Money.Format(opened.Due)} to pay. Alt-F1 finds it.",
                problem: false);
        }
        else
            FocusRequested?.Invoke(this, EntryField.Dealer);
    }

    private async Task DealerPaymentAsync()
    {
        if (!await MayStartAsync("Vendor payment (Alt-F6)"))
            return;
        // The payment is taken for the dealer code currently on screen.
        await WorkAsync(() => DealerAccountFlows.TakePaymentAsync(_s, DealerCode, Sounds));
        RefreshStatus();
        FocusRequested?.Invoke(this, EntryField.Dealer);
    }

    /// <summary>Types the opening float on request; <see cref="AskForOpeningFloatIfDueAsync"/> asks for it
    /// once a day, automatically, when that is switched on.</summary>
    private async Task OpeningFloatAsync()
    {
        // Typing the float on request passes ordered: false, while the automatic daily prompt
        // passes true. Both rebuild the keys afterwards through FloatChanged.
        await WorkAsync(() => OpeningFloat.TypeAsync(_s, BusinessDate.Today(_s.Clock), ordered: false),
            afterwards: FloatChanged);
        FocusRequested?.Invoke(this, EntryField.Dealer);
    }

    /// <summary>Asks for the day's opening float when it is due - the setting is on,
    /// this counter does not have it yet this day (<see cref="OpeningFloatDue"/>), and there is
    /// nothing else going on.</summary>
    public async Task AskForOpeningFloatIfDueAsync()
    {
        var today = BusinessDate.Today(_s.Clock);
        // Any one of these conditions skips the prompt: the setting is off, it was already asked
        // today, the counter is busy or paused, other work or dialogs are open, sign-in is
        // pending, new work is refused by the standing, or the float is not due.
        if (!_s.AskOpeningFloat || _floatAskedOn == today || !CounterIdle || IsPaused || _workOpen > 0
            || _s.Dialogs.Open > 0 || _s.Authorization.SignInRequired || _s.Standing.ForNewWork is not null
            || !OpeningFloatDue)
            return;
        // The date is stored before the dialog opens. A call made while it is open therefore
        // returns at once, and cancelling the dialog does not bring the prompt back the same day.
        _floatAskedOn = today;
        await WorkAsync(() => OpeningFloat.TypeAsync(_s, today, ordered: true), afterwards: FloatChanged);
        FocusRequested?.Invoke(this, EntryField.Dealer);
    }

    private void FloatChanged()
    {
        // The float state changes which extra keys apply, so they are rebuilt and every property
        // that shows keys or the float being due is re-announced.
        ExtraKeys = BuildExtraKeys();
        OnPropertyChanged(nameof(ExtraKeys));
        OnPropertyChanged(nameof(ExtraButtons));
        OnPropertyChanged(nameof(RailButtons));
        OnPropertyChanged(nameof(ActiveShortcuts));
        OnPropertyChanged(nameof(OpeningFloatDue));
        RefreshCommands();
    }

    /// <summary>Runs what is due on the dealer accounts for the day, unless the register is paused
    /// or read-only.</summary>
    public void RunDealerAccounts()
    {
        if (Hold.IsPaused || IsReadOnly)
            return;
        // The run date is recorded before the due items run.
        _dealerAccountsRunOn = BusinessDate.Today(_s.Clock);
        DealerAccountFlows.RunDue(_s);
    }

    private Task ShowReportsAsync()
    {
        NewWorkRefused();
        return WorkAsync(ShowReportsWorkAsync);
    }

    private async Task ShowReportsWorkAsync()
    {
        var reports = new ReportsViewModel(_s);
        if (await _s.Dialogs.ShowAsync(reports) && reports.Chosen is { } entry)
        {
            // A report entry either runs its own flow or supplies a view model to show as a
            // dialog.
            if (entry.Flow is not null)
                await entry.Flow();
            else
                await _s.Dialogs.ShowAsync(entry.Open());
            RefreshStatus();
        }
        FocusRequested?.Invoke(this, EntryField.Dealer);
    }

    // Help and issue reports.

    public HelpViewModel CreateHelp()
    {
        // The title is chosen in order of precedence: waiting sign-in, then payment, then viewer,
        // then the plain sales register.
        var title = IsSignInWaiting ? SignInHelpTitle : IsPaymentMode ? "Payment" : IsViewer ? ViewerHelpTitle : "Sales register";
        // Typing keys are listed only for plain sale entry, and they depend on the current
        // discount mode.
        IReadOnlyList<HelpKey> typingKeys = !IsPaymentMode && !IsViewer && !IsSignInWaiting
            ? TypingKeysFor(DiscountMode)
            : Array.Empty<HelpKey>();
        return new HelpViewModel(title, ActiveShortcuts, typingKeys, HelpTopics.For(_s.Settings.Store));
    }

    private async Task ShowHelpAsync()
    {
        await _s.Dialogs.ShowAsync(CreateHelp());
        // While a payment is on screen, focus is left where the payment put it.
        if (!IsPaymentMode)
            FocusRequested?.Invoke(this, EntryField.Dealer);
    }

    public IssueContext IssueContext
    {
        get
        {
            // Once the payment has completed the sale, its real number is reported. Before that
            // only the next number is known, reported for example as "1043 (being paid)".
            if (Payment is { } payment)
                return payment.Sale is { } sale
                    ? new IssueContext("Payment (sale complete)", sale.Number.ToString())
                    : new IssueContext("Payment", $"{_s.Sales.NextNumber} (being paid)");
            // A sale that is being rung up has no number yet either, so it is also described by
            // the next number.
            if (!_invoice.IsEmpty)
                return new IssueContext("Sale", $"{_s.Sales.NextNumber} (being rung up)");
            return IssueContext.Idle("Sale");
        }
    }

    private async Task ReportIssueAsync()
    {
        await IssueFlow.RunAsync(_s, IssueContext);
        RefreshStatus();
        // As with help, the focus moves to the dealer field only when no payment is on screen.
        if (Payment is null)
            FocusRequested?.Invoke(this, EntryField.Dealer);
    }

    // Settings, start-up and sign-in.

    public async Task ShowSettingsAsync(SettingsRequest? request)
    {
        // With nobody signed in, settings are refused outright with a message.
        if (SettingsWaits)
        {
            await _s.Dialogs.ShowAsync(new MessageViewModel(
                "Settings",
                "Nobody is signed in. Sign in first (Enter, on the sign-in screen)."));
            return;
        }
        AuthorizationResult? granted = null;
        // A request that goes straight to booths needs the Settings permission first; if it is
        // refused, nothing opens.
        if (request?.BoothsFor is { } booths)
        {
            granted = await _s.Authorization.RequireAsync(Permission.Settings, $"Opening Settings > Booths/Stands for {booths}");
            if (!granted.Granted)
            {
                FocusRequested?.Invoke(this, EntryField.Dealer);
                return;
            }
        }
        var viewer = _s.Standing.Current;
        // The settings open display-only when someone is standing as a viewer, or when no grant
        // was taken and the Settings check does not come back with its default kind. Here && binds
        // tighter than ||.
        bool displayOnly = viewer is not null
            || granted is null && _s.Authorization.Check(Permission.Settings).Kind != default;
        var settings = SettingsFlow.Build(_s, this.Display, granted, displayOnly,
            viewer is null ? null : viewer.Describe(null) + " Only Display and accessibility can be changed here.",
            () => Counter == CounterStage.Clear);
        SettingsFlow.Apply(settings, request);
        // Both values are captured before the dialog, so the changes made in it can be detected
        // afterwards.
        bool developerOptions = _s.DeveloperOptionsOn;
        bool typeUntouched = TypeUntouched;
        if (await _s.Dialogs.ShowAsync(settings))
        {
            // A type code the cashier never touched follows the default, which the settings may
            // have changed.
            if (typeUntouched)
                TypeCode = DefaultTypeCode;
            // Devices are reapplied only when developer options were switched on or off.
            if (_s.DeveloperOptionsOn != developerOptions)
                _s.Devices.Apply(_s.Devices.Configuration);
            // An empty invoice is replaced so it picks up the new settings; a sale in progress is
            // kept.
            if (_invoice.IsEmpty)
                _invoice = NewInvoice();
            // Whichever invoice is current, its store-discount permission follows the new setting.
            _invoice.StoreDiscountsAllowed = _s.Settings.Store.StoreDiscount != StoreDiscountMode.Off;
            AltKeys = BuildAltKeys();
            FunctionKeys = BuildFunctionKeys();
            _railsBuiltFor = StoreVersionsKey();
            // A discount box still holding a placeholder ("0", "$" or nothing) is reset to the new
            // default, unless a dealer sale is being entered.
            if (EntryDealerSale is null && DiscountText.Trim() is "0" or "$" or "")
                DiscountText = DiscountDefaultText;
            FillDealerSale(true);
            OnPropertyChanged(nameof(AltKeys));
            ExtraKeys = BuildExtraKeys();
            OnPropertyChanged(nameof(ExtraKeys));
            OnPropertyChanged(nameof(ExtraButtons));
            OnPropertyChanged(nameof(FunctionKeys));
            OnPropertyChanged(nameof(RailButtons));
            OnPropertyChanged(nameof(ActiveShortcuts));
            RefreshAll();
            RunDealerAccounts();
            // Settings can turn sign-in on, so a required sign-in follows at once.
            if (_s.Authorization.SignInRequired && SignIn is { } signIn)
                await signIn.SignInAsync();
        }
        else if (IsLocked)
        {
            // If settings were cancelled while the screen is locked, the screen is refreshed
            // without moving focus.
            RefreshAll();
            return;
        }
        FocusRequested?.Invoke(this, EntryField.Dealer);
    }

    public async Task StartAsync()
    {
        // A locked register only refreshes; none of the start-up steps run.
        if (IsLocked)
        {
            RefreshAll();
            return;
        }
        // The first-admin prompt appears only when no admin PIN exists, the PIN store reports no
        // problem, the register is neither paused nor read-only, and this is not sample mode
        // unless training is on.
        if (!_s.Pins.AdminPinSet && _s.Pins.Problem is null && !Hold.IsPaused && !IsReadOnly
            && (!_s.SampleMode || _s.TrainingMode))
            await AdminSetup.CreateFirstAdminAsync(_s.Pins, _s.Dialogs,
                "There is no admin yet, so anyone at the counter can open Settings. Esc skips for now.", null);
        // Sign-in comes before resuming a paused hold and before running dealer accounts, so those
        // steps happen with the signed-in operator.
        if (_s.Authorization.SignInRequired && SignIn is { } signIn)
            await signIn.SignInAsync();
        if (Hold.IsPaused)
            await Hold.TryNowAsync();
        RunDealerAccounts();
        FollowRestoreIfIdle();
        FocusRequested?.Invoke(this, EntryField.Dealer);
        // The idle prompts come last, each after the one before it has finished.
        await WarnOfLicenceIfDueAsync();
        await AskForOpeningFloatIfDueAsync();
        await OfferUpdateIfIdleAsync();
    }

    private async Task UnlockAsync()
    {
        // Only PIN authorization can unlock; with any other kind the screen is just refreshed.
        if (_s.Authorization is PinAuthorization pins)
            await pins.UnlockAsync();
        RefreshAll();
        FocusRequested?.Invoke(this, EntryField.Dealer);
    }

    private async Task SignInAsync()
    {
        if (SignIn is not { } signIn)
            return;
        // Whether sign-in was waiting is read before signing in, because signing in changes it.
        bool waiting = SignInRequired;
        // Switching cashier in the middle of a sale is refused. When sign-in is waiting, the sale
        // on screen may instead be taken over by whoever signs in.
        if (!_invoice.IsEmpty && !waiting)
        {
            await _s.Dialogs.ShowAsync(new MessageViewModel(
                "Switch cashier",
                "Finish, save (Alt-F2) or cancel (F8) the sale on screen first, so it is recorded against one cashier."));
            return;
        }
        // The sale is summarised before sign-in, so the take-over can be logged with what was on
        // screen.
        var had = SaleOnScreen();
        bool signedIn = await signIn.SignInAsync();
        // The follow-ups run only when this sign-in ended a wait.
        if (signedIn && waiting)
            await AfterSignInAsync(had, askWhatWaited: true);
        FocusRequested?.Invoke(this, EntryField.Dealer);
    }

    /// <summary>The sale on screen in a few words (total and item count), or null when there is none.</summary>
    private string? SaleOnScreen() =>
        _invoice.IsEmpty ? null : $"{TotalText} ({ItemCountText})";

    private async Task AfterSignInAsync(string? had, bool askWhatWaited)
    {
        // A sale that was on screen is logged as taken over by the new operator, and they are told
        // so.
        if (had is not null)
        {
            var name = _s.Authorization.CurrentOperator.Name;
            _s.Log.Write("Security", $"{name} signed in and took over the sale on screen, {had}");
            SetEntryMessage(
                $"Signed in as {name}. The sale on screen is yours now: finish it, save it (Alt-F2) or clear it (F8).",
                problem: false);
        }
        if (askWhatWaited)
        {
            await WarnOfLicenceIfDueAsync();
            await AskForOpeningFloatIfDueAsync();
            await OfferUpdateIfIdleAsync();
        }
    }

    private async Task SignOutAsync()
    {
        if (SignIn is not { } signIn)
            return;
        if (!_invoice.IsEmpty)
        {
            await _s.Dialogs.ShowAsync(new MessageViewModel(
                "Sign out",
                "Finish, save (Alt-F2) or cancel (F8) the sale on screen first, so it is recorded against one cashier."));
            return;
        }
        // Signing out is allowed only with an empty invoice, so every sale belongs to one cashier.
        signIn.SignOut();
        SetEntryMessage("Signed out. Enter signs in.", problem: false);
    }

    private void FollowSignedIn()
    {
        var current = _s.Authorization.CurrentOperator;
        // The display follows a cashier or admin only when cashier logins are on and no sign-in is
        // pending; in every other case it follows nobody.
        if (CashierLogins && !_s.Authorization.SignInRequired
            && current.Kind is OperatorKind.Cashier or OperatorKind.Admin)
            this.Display.Follow(current.Id, current.Name);
        else
            this.Display.Follow(null, null);
    }

    private void RefreshAll()
    {
        FollowSignedIn();
        // The landing PIN is cleared as soon as sign-in is no longer waiting.
        if (LandingPin is not null && !IsSignInWaiting)
            LandingPin = null;
        // The rows are rebuilt from scratch, each with its tax detail and the name of its tax
        // category.
        Lines.Clear();
        var tax = _invoice.Totals.TaxDetail;
        foreach (var line in _invoice.Lines)
            Lines.Add(new LineRowViewModel(line, tax.Line(line.Id), _invoice.TaxSetup.Category(line.TaxCategoryId).Name, DealerFieldLabel));
        // These names are plain strings rather than nameof, so a renamed property must also be
        // renamed here, or its binding stops updating.
        foreach (var property in new[]
                 {
                     "Customer", "CustomerName", "CustomerTaxId", "CashierText", "SignedInCaption", "SignedInName",
                     "SignedInDetail", "SignedInNeedsAttention", "SignedInSwitches", "SignedInSpoken", "StationLine",
                     "SubtotalText", "StoreDiscountText", "StoreDiscountLabel", "EntryDiscountTag", "HasStoreDiscount",
                     "TaxText", "TaxLabel", "TotalText", "ItemCountText", "IsExempt", "Invoice", "SignInRequired",
                     "Mode", "Counter", "IsLocked", "LockReason", "ActiveShortcuts", "GiftCardsText", "IsPaused",
                     "TypeShown", "DealerFieldShown", "DealerFieldLabel", "DealerFieldHelp", "InventoryNumberShown",
                     "IsViewer", "ReadOnlyBanner", "SaleScreenShown", "EntryShown", "DevicesShown", "AfterVendor",
                     "IsSignInWaiting", "IsLandingPinShown", "ViewerPageShown", "SignInKeys", "SignInButtons",
                     "SignInStoreName", "SignInSaleWaiting", "SignInCannotSell", "SignInNobodyCan", "SignInSpoken",
                     "NobodyCanSignIn", "TypeRequired", "DefaultTypeCode", "TypeHint", "DiscountMode",
                     "DiscountEditable", "DiscountShown", "DiscountPercentAllowed", "DiscountDollarsAllowed",
                     "DiscountHelpText"
                 })
            OnPropertyChanged(property);
        // The waiting state is recorded after the notices, for comparison on the next pass.
        _signInWaitingSeen = IsSignInWaiting;
        this.Viewer?.Refresh();
        RefreshEntry();
        RefreshStatus();
        RefreshCommands();
    }
}
