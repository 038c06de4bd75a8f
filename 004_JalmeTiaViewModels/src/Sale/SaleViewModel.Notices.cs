using System.Globalization;
using System.IO;
using JalmeTia.Core;
using JalmeTia.Core.Email;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Site;
using JalmeTia.Core.Store;
using JalmeTia.Core.Sync;
using JalmeTia.Core.Tax;
using JalmeTia.Data.Backup;
using JalmeTia.Data.Update;
using JalmeTia.ViewModels.Dealers;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Licensing;
using JalmeTia.ViewModels.Settings;
using JalmeTia.ViewModels.Sync;
using JalmeTia.ViewModels.Updates;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace JalmeTia.ViewModels.Sale;

public sealed partial class SaleViewModel
{
    /// <summary>
    /// Warns once that another shop's register has been seen on this network,
    /// but only while the register is idle and has been quiet for a while.
    /// </summary>
    public Task WarnOfOtherShopIfIdleAsync()
    {
        // The same guard as the update offer: while the warning is showing, every caller gets that
        // one task back.
        if (_otherShopWarning is { IsCompleted: false } open)
        {
            return open;
        }

        if (_s.OtherShops is null || _s.OtherShopWarnings is not { } warnings
            || !IdleForUpdate || !QuietForPopUp)
        {
            return Task.CompletedTask;
        }

        // Next returns null when there is no sighting left to warn about, for example once every
        // account seen is ignored or dismissed.
        var sighting = warnings.Next(_s.OtherShops());
        // The task is stored only when a warning really opens, so the open-task check above sees
        // it.
        return sighting is null ? Task.CompletedTask : _otherShopWarning = WarnOfOtherShopAsync(warnings, sighting);
    }

    /// <summary>
    /// Asks about the sighting: <c>yes</c> ignores that account on this register
    /// from now on; <c>no</c> dismisses the warning until the program next opens.
    /// </summary>
    private async Task WarnOfOtherShopAsync(OtherShopWarnings warnings, OtherShopSighting sighting)
    {
        if (await _s.Dialogs.ShowAsync(new OtherShopWarningViewModel(sighting)))
        {
            warnings.Ignore(sighting.Customer);
            _s.Log.Write("Sync", "Another shop's register on this network (" + sighting.Label
                + "): that account is ignored on this register from now on, until Settings > Registers stops ignoring it.");
        }
        else
        {
            warnings.Dismiss(sighting.Customer);
            _s.Log.Write("Sync", "The warning about another shop's register on this network (" + sighting.Label
                + ") was dismissed until the program next opens.");
        }
    }

    /// <summary>
    /// When the last issue report was sent — empty while reports are still
    /// waiting or none has been sent yet.
    /// </summary>
    public string IssueQueueText
    {
        get
        {
            // Empty while any report still waits, so a send time is never shown next to unsent
            // reports.
            if (_s.Issues.Queue.Waiting().Count > 0
                || _s.Issues.Sender.LastSentAt is not { } sent)
            {
                return string.Empty;
            }

            return "Issue report sent " + sent.ToString("HH:mm", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Never shown bold.</summary>
    public bool IssuesWaiting => false;

    /// <summary>The tray's symbol for the issue report line.</summary>
    public string IssueQueueSymbol => StatusSymbol(neutral: true);

    /// <summary>The issue report line's tone: always neutral.</summary>
    public StatusTone IssueQueueTone => StatusTone.Neutral;

    /// <summary>
    /// The backup line on the status bar. Empty when this register takes no
    /// backups at all.
    /// </summary>
    public string BackupText
    {
        get
        {
            if (_s.Backup is not NoBackupDesk)
            {
                return BackupStatus.StatusBar(_s.Clock.Now);
            }

            return string.Empty;
        }
    }

    /// <summary>True whenever the backup line is not good.</summary>
    public bool BackupWarning => BackupTone != StatusTone.Good;

    /// <summary>
    /// The backup line's own tone: good while backups are current, caution
    /// when the previous backup was missed, and a problem otherwise.
    /// </summary>
    public StatusTone BackupTone
    {
        get
        {
            // A register that takes no backups counts as good, so BackupWarning stays false and
            // the symbol stays neutral.
            if (_s.Backup is NoBackupDesk)
            {
                return StatusTone.Good;
            }

            // Anything other than current or a single missed backup counts as a problem, including
            // any standing added later.
            return BackupStatus.Standing(_s.Clock.Now) switch
            {
                BackupStanding.BackedUp => StatusTone.Good,
                BackupStanding.Overdue => StatusTone.Caution,
                _ => StatusTone.Problem,
            };
        }
    }

    /// <summary>The backup line's symbol, neutral while it does not warn.</summary>
    public string BackupSymbol => StatusSymbol(neutral: !BackupWarning);

    /// <summary>One copy of the backup standing per render.</summary>
    private BackupStatus BackupStatus => _backupStatus ??= _s.Backup.Status;

    /// <summary>
    /// What the status bar says about locking the backup key for the owner,
    /// worked out once.
    /// </summary>
    public string OwnerLockText => _ownerLockText ??= OwnerLockWords();

    private string OwnerLockWords()
    {
        // A changed key is said first, always.
        if (_s.Backup.KeyChangedNote is { } kept)
        {
            return kept;
        }

        // The owner-lock note is shown only when backups go to the GT server and the register is
        // able to lock for the owner; otherwise the line stays empty.
        if (_s.Backup.OwnerLockNote is not { } note || !_s.Backup.Settings.ToGtServer || !_s.Backup.CanLockForOwner)
        {
            return string.Empty;
        }

        // Only the two known texts are shown; any other note gives an empty line.
        return note switch
        {
            _ when note is OwnerLockStaleText => OwnerLockStaleText,
            _ when note is OwnerLockMissingText => OwnerLockMissingText,
            _ => string.Empty,
        };
    }

    public IAsyncRelayCommand OwnerLockDetailsCommand => _ownerLockDetails ??= new AsyncRelayCommand(
        () => ShowSettingsAsync(new SettingsRequest(null, false, false, true)),
        () => Payment is null && !SettingsWaits);

    /// <summary>
    /// One line per stored e-mail sign-in that no longer works, with addresses
    /// hidden. Empty while every account signs in.
    /// </summary>
    public string EmailNoticeText
    {
        get
        {
            if (_emailNotice is not null)
            {
                return _emailNotice;
            }

            // Built once and cached in _emailNotice; the addresses are hidden over the whole
            // joined text, so an address in a reason is hidden too.
            var text = _s.Mail is null
                ? string.Empty
                : EmailAddress.Hide(string.Join("  ", _s.Mail.SignInProblems().Select(p =>
                    "Email from " + MailAccountName(p.Account) + " not sent: " + p.Why
                    + ". Type the password again in Settings > Email.")));
            return _emailNotice = text;
        }
    }

    /// <summary>
    /// A blank sender name falls back to a generic label, and a UserId marks the account as a
    /// person's own.
    /// </summary>
    private static string MailAccountName(MailAccount account) =>
        string.IsNullOrWhiteSpace(account.FromName)
            ? (account.UserId is null ? "the shop's account" : "a person's own account")
            : account.FromName.Trim();

    /// <summary>
    /// Vendor changes from the portal waiting on this screen to be confirmed.
    /// </summary>
    public string VendorChangesText => VendorPortalFlows.WaitingText(_s);

    /// <summary>The visible mark that developer options are turned on. Empty when off.</summary>
    public string DeveloperOptionsText =>
        _s.DeveloperOptionsOn ? "Developer options on" : string.Empty;

    /// <summary>The clock's health line for the status bar.</summary>
    public string ClockWarningText => _s.Health.StatusBarText;

    /// <summary>The taken register key line for the status bar.</summary>
    public string TakenKeysText => _s.TakenKeys.StatusBarText;

    /// <summary>The settings page behind the taken-key line.</summary>
    public IAsyncRelayCommand TakenKeysDetailsCommand => _takenKeysDetails ??= new AsyncRelayCommand(
        () => ShowSettingsAsync(new SettingsRequest(Backup: true)),
        // Only while nothing else has the screen, so the page cannot open
        // behind a payment.
        () => Payment is null && !SettingsWaits);

    /// <summary>The cash drawer's own warning when it did not report shut.</summary>
    public string DrawerWarningText => _s.Devices.DrawerWatch.Warning;

    /// <summary>The closed-day line for today; empty on an open day.</summary>
    public string DayClosedText =>
        DayClosedWords(_s.EndOfDays.Locks(), BusinessDate.Today(_s.Clock));

    /// <summary>
    /// The closed-day line's words for <paramref name="today"/>, read from
    /// <paramref name="locks"/>. Empty while the day is open.
    /// </summary>
    public static string DayClosedWords(DayLocks locks, DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(locks);
        // The next open day is given with the invariant culture, for example "Mon 3 Mar".
        return locks.IsLocked(today)
            ? string.Create(CultureInfo.InvariantCulture,
                $"Today's End of Day is taken and locks the day: sales now count on {locks.NextOpen(today):ddd d MMM}.")
            : string.Empty;
    }

    /// <summary>The licence warning for the tray; empty while nothing needs saying.</summary>
    public string LicenceWarningText =>
        LicenceWarning?.Words ?? string.Empty;

    /// <summary>The licence warning's tone; good while nothing needs saying.</summary>
    public StatusTone LicenceWarningTone => LicenceWarning?.Tone ?? StatusTone.Good;

    /// <summary>
    /// Both licence words for the status bar, or <c>null</c> while the register
    /// already stands refused.
    /// </summary>
    private (string Words, StatusTone Tone)? LicenceWarning
    {
        get
        {
            // When a standing already refuses the register, that refusal speaks and the licence
            // line stays empty.
            if (_s.Standing.Current is not null)
            {
                return null;
            }

            return LicenceWords.StatusBar(_s.Licence.Warning, _s.Licence.EffectiveNow,
                trial: _s.Licence.Licence?.Trial ?? false);
        }
    }

    /// <summary>
    /// Said when the register's own clock has fallen behind what the licence
    /// has seen. Empty while they agree.
    /// </summary>
    public string LicenceClockText => LicenceWords.ClockBehind(_s.Licence, _s.Clock.Now);

    /// <summary>The settings page behind the licence line.</summary>
    public IAsyncRelayCommand LicenceDetailsCommand => _licenceDetails ??= new AsyncRelayCommand(
        () => ShowSettingsAsync(new SettingsRequest(null, false, true, false)),
        () => Payment is null && !SettingsWaits);

    /// <summary>
    /// The licence's daily message, shown at most once a day and only while
    /// nothing is on the counter, nothing covers it, and no dialog or work is open.
    /// </summary>
    public async Task WarnOfLicenceIfDueAsync()
    {
        // The day comes from the licence's effective time rather than the register clock, so
        // moving the clock back does not show the message twice.
        var today = DateOnly.FromDateTime(_s.Licence.EffectiveNow.LocalDateTime);
        // The same idle test as IdleForUpdate without the entry fields, plus the lock screen; the
        // date check keeps it to once per licence day.
        if (Counter == CounterStage.Clear && Uncovered && _workOpen <= 0 && !IsLockOpen && _s.Dialogs.Open <= 0
            && _warnedOn != today
            && _s.Standing.Current is null
            && LicenceWords.DailyMessage(_s.Licence) is { } message)
        {
            // Once this day even if the customer dismisses it.
            _warnedOn = today;
            await _s.Dialogs.ShowAsync(new MessageViewModel(LicenceWords.Title(_s.Licence), message));
            FocusRequested?.Invoke(this, EntryField.Dealer);
        }
    }

    /// <summary>What this copy is doing about a newer one announced on the server.</summary>
    public UpdateAtHand Update { get; }

    /// <summary>True while the register is paused or showing a viewer.</summary>
    public bool StuckForUpdate => IsPaused || IsViewer;

    /// <summary>Stamps "used now".</summary>
    public void NoteActivity() => _lastActivity = _s.Clock.Now;

    /// <summary>True once nothing has been done on the register for
    /// <see cref="QuietBeforePopUp"/> — and only then does a heads-up open.</summary>
    public bool QuietForPopUp => _s.Clock.Now - _lastActivity >= QuietBeforePopUp;

    /// <summary>
    /// True when nothing needs the register now. Day mode: nothing on the
    /// counter, nothing typed in the entry, no work or dialog open. Paused:
    /// nothing open, and the hold itself is idle.
    /// </summary>
    public bool IdleForUpdate => IsPaused
        ? _s.Dialogs.Open == 0 && _workOpen == 0 && Hold.IdleForUpdate
        : Counter == CounterStage.Clear && Uncovered && _workOpen == 0 && _s.Dialogs.Open == 0
          && DealerCode.Length == 0 && TypeUntouched && DealerFieldText.Length == 0
          && Description.Length == 0 && PriceText.Length == 0;

    /// <summary>
    /// Offers a newer copy once the screen has been quiet, and first finishes a
    /// restart that was waiting for the counter to clear.
    /// </summary>
    public Task OfferUpdateIfIdleAsync()
    {
        // A restart that was waiting for the counter to clear is tried before any new offer, so a
        // register that can now close does not show an offer first.
        CloseForUpdateIfWaiting();

        // Once closing has begun nothing more is offered; the restart event has already been
        // raised.
        if (_updateClose == UpdateClose.Closing)
        {
            return Task.CompletedTask;
        }

        // Returning the open task lets callers await the offer already showing instead of stacking
        // a second dialog.
        if (_updateOffer is { IsCompleted: false } open)
        {
            return open;
        }

        return _s.Updates is null || !IdleForUpdate || !QuietForPopUp
            ? Task.CompletedTask
            : _updateOffer = OfferUpdateAsync();
    }

    /// <summary>The update offer currently showing, or a completed task.</summary>
    public Task UpdateOfferShowing => _updateOffer ?? Task.CompletedTask;

    private async Task OfferUpdateAsync()
    {
        try
        {
            // The guard is re-checked after the server reads the check costs.
            await Update.OfferIfIdleAsync(() => IdleForUpdate && QuietForPopUp);
            // A version not announced yet is put on the screen once; Alt-U there starts its install.
            if (Update.Ready is not null && _s.Updates?.Offer() is { } offer)
            {
                _s.Updates.Dismiss(offer.Version);
                if (await _s.Dialogs.ShowAsync(new UpdateOfferViewModel(offer, Update.Why))) await Update.UpdateNowCommand.ExecuteAsync(null);
            }
        }
        finally
        {
            FocusRequested?.Invoke(this, EntryField.Dealer);
        }
    }

    /// <summary>
    /// Raises a change only on a real change, since the update bar is the only text that depends on
    /// this state.
    /// </summary>
    private void SetUpdateClose(UpdateClose value)
    {
        if (_updateClose != value)
        {
            _updateClose = value;
            OnPropertyChanged(nameof(UpdateNeededText));
        }
    }

    private void RestartForUpdate()
    {
        if (_updateClose == UpdateClose.Closing)
        {
            return;
        }

        // A sale on the counter, or a terminal still holding money, finishes first.
        if (Counter != CounterStage.Clear || LockWaitsForTerminal)
        {
            SetUpdateClose(UpdateClose.Waiting);
            return;
        }

        SetUpdateClose(UpdateClose.Closing);

        UpdateRestarting?.Invoke(this, EventArgs.Empty);
    }

    private void CloseForUpdateIfWaiting()
    {
        if (_updateClose != UpdateClose.Waiting)
        {
            return;
        }

        // The wait is dropped when the update desk has left its restart step, so the bar stops
        // saying a restart is waiting.
        if (_s.Updates?.Step == UpdateDeskStep.HandedOver)
        {
            RestartForUpdate();
        }
        else
        {
            SetUpdateClose(UpdateClose.No);
        }
    }

    /// <summary>
    /// The update-needed bar: the waiting restart line, then what sync is
    /// doing, then the store's tax profile updates. Empty lines disappear.
    /// </summary>
    public string UpdateNeededText => string.Join("  ",
        new[] { _updateClose == UpdateClose.Waiting ? UpdateWaitingText : "", SyncStatus.StatusBar(_s.Coverage()),
            TaxProfileUpdates.StatusBar(_s.Settings.Store.Tax) }.Where(t => !string.IsNullOrEmpty(t)));

    /// <summary>
    /// A pending roll-back with what it waits for on this register, or the
    /// forked-restore notice when there is none pending.
    /// </summary>
    public string RestoreNoticeText =>
        _s.Restore?.Pending is { } pending
            ? pending.WaitingFor(FollowWaitsFor)
            : _s.Restore?.Forked ?? string.Empty;

    /// <summary>Nothing on the counter and the register is not locked.</summary>
    public bool CounterIdle => Counter == CounterStage.Clear && !IsLocked;

    /// <summary>Nothing on the counter and no work open.</summary>
    private bool LicenceIdle => Counter == CounterStage.Clear && _workOpen == 0;

    /// <summary>
    /// Why new work is refused, if it is. Latches the licence first while the
    /// counter is idle.
    /// </summary>
    private ViewerCause? NewWorkRefused()
    {
        // The licence is latched only while nothing is on the counter, so the standing cannot
        // change in the middle of a sale.
        if (CounterIdle)
        {
            _s.Licence.LatchNow();
        }

        return _s.Standing.ForNewWork;
    }

    /// <summary>
    /// Asks before a new piece of work starts, and refuses it with the cause's
    /// own sentence when new work is not allowed.
    /// </summary>
    private async Task<bool> MayStartAsync(string title)
    {
        if (NewWorkRefused() is { } cause)
        {
            // The refusal is shown with the caller's own title, and the screen is refreshed
            // afterwards because latching may have changed the standing.
            await _s.Dialogs.ShowAsync(new MessageViewModel(title, cause.Describe(null)));
            RefreshAll();
            FocusRequested?.Invoke(this, EntryField.Dealer);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Runs a piece of work with <see cref="_workOpen"/> counted, latches the
    /// licence afterwards when idle, then follows up on float, roll-back and
    /// update offers.
    /// </summary>
    private async Task WorkAsync(Func<Task> work, Action? afterwards = null)
    {
        _workOpen++;
        try
        {
            await work();
        }
        finally
        {
            // The count and licence latch run in finally, so a failing piece of work never leaves
            // the register looking busy and blocking updates and roll-backs.
            _workOpen--;
            _s.Licence.LatchIfIdle(LicenceIdle);
        }

        // The follow-ups run only after a successful piece of work; an exception skips them and
        // reaches the caller.
        afterwards?.Invoke();
        FollowFloat();
        FollowRestoreIfIdle();
        // Offered last, once float and roll-back have had their turn, because IdleForUpdate
        // depends on _workOpen already being back at zero.
        await OfferUpdateIfIdleAsync();
    }

    /// <summary>
    /// No sale in hand, no work open, and no dialog open apart from the
    /// roll-back's own messages.
    /// </summary>
    private bool NothingOpenForFollow =>
        CounterIdle && _workOpen == 0 && _s.Dialogs.Open - _followMessages <= 0;

    /// <summary>What is in the way of following right now, in the cashier's words.</summary>
    private string FollowWaitsFor => Counter == CounterStage.Clear
        ? !IsLocked
            ? _workOpen > 0
                ? "close the screen that is open on this register, and it follows."
                : _s.Dialogs.Open - _followMessages > 0
                    ? "answer or close what is open on this register, and it follows."
                    : "this register follows in a moment."
            : "sign in at this register, and it follows."
        : "finish or park this sale, and this register follows.";

    /// <summary>
    /// Tells the cashier the shop was rolled back, counting the message in
    /// <see cref="_followMessages"/> while it is open.
    /// </summary>
    private async Task SayFollowedAsync(RollbackOutcome done)
    {
        _followMessages++;
        try
        {
            await _s.Dialogs.ShowAsync(new MessageViewModel(
                "The shop was rolled back", RestoreFlow.Followed(done)));
        }
        finally
        {
            _followMessages--;
        }
    }


    /// <summary>
    /// Rebuilds what the session must not keep after the store changed under
    /// it: the type-to-find boxes, an empty invoice, the key rails and the
    /// dealer sale.
    /// </summary>
    private void RenewAfterSwap()
    {
        DealerTyping.Close();
        TypeTyping.Close();

        // A sale already on the invoice is kept; only an empty invoice is rebuilt so it picks up
        // the new store's tax.
        if (_invoice.IsEmpty)
        {
            _invoice = NewInvoice();
        }

        _invoice.StoreDiscountsAllowed = _s.Settings.Store.StoreDiscount
            != StoreDiscountMode.Off;

        // Records which store versions the rails were built for, so later checks can tell when
        // they need building again.
        _railsBuiltFor = StoreVersionsKey();
        AltKeys = BuildAltKeys();
        FunctionKeys = BuildFunctionKeys();
        ExtraKeys = BuildExtraKeys();
        OnPropertyChanged(nameof(AltKeys));
        OnPropertyChanged(nameof(FunctionKeys));
        OnPropertyChanged(nameof(ExtraKeys));
        OnPropertyChanged(nameof(ExtraButtons));
        OnPropertyChanged(nameof(RailButtons));
        OnPropertyChanged(nameof(ActiveShortcuts));
        OnPropertyChanged(nameof(DealerName));

        // The dealer sale is filled again after the rails change, and RefreshAll runs last so the
        // screen shows the new state.
        FillDealerSale(true);
        RefreshAll();
    }

    /// <summary>
    /// Logs why the vendor box named no vendor: what was typed, how many
    /// vendors are on file, and how many have a code starting that way.
    /// </summary>
    private void NoteVendorNotNamed(string text)
    {
        var typed = (text ?? string.Empty).Trim();
        // An empty search is relied on to list every vendor for the counts; only lengths and
        // counts are logged, never the typed text.
        var all = _s.Dealers.Search(string.Empty);
        _s.Log.Write("Sale", FormattableString.Invariant(
            $"The vendor box named no vendor: {typed.Length} characters{(typed.All(char.IsLetterOrDigit) ? string.Empty : ", not all letters and digits")}; {all.Count} vendors on file, {all.Count(d => d.Code.StartsWith(typed, StringComparison.OrdinalIgnoreCase))} with a code starting so."));
    }

    /// <summary>
    /// Runs <paramref name="work"/> later on the screen's own thread (see
    /// <see cref="OnScreen"/>), or at once when there is no screen.
    /// </summary>
    private void OnScreenLater(Action work)
    {
        // Without a screen the work runs at once on the calling thread.
        if (_screen is null)
        {
            work();
        }
        else
        {
            _screen.Post(_ => work(), null);
        }
    }


    /// <summary>
    /// Follows a pending roll-back when nothing is open on this register, then
    /// starts a fresh invoice and tells the cashier. A failure to follow is
    /// logged and tried again next time.
    /// </summary>
    public void FollowRestoreIfIdle()
    {
        // The _following flag stops a re-entrant call, for example from a property change raised
        // while following, from starting a second follow of the same roll-back.
        if (_following || _s.Restore is not { Pending: not null } desk
            || !NothingOpenForFollow || IsReadOnly)
        {
            return;
        }

        // Stays null when following fails or yields no outcome, and then the invoice is left alone
        // and nothing is said.
        RollbackOutcome? outcome = null;
        _following = true;
        try
        {
            outcome = desk.TryFollow(counterIdle: true);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            // The pending marker stays, so the next call tries again.
            _s.Log.Write("Security", "The roll-back could not be followed yet: " + ex.Message);
        }
        finally
        {
            _following = false;
            // Raised even on failure, so the notice can switch from the pending roll-back to
            // whatever is left.
            OnPropertyChanged(nameof(RestoreNoticeText));
        }

        if (outcome is null)
        {
            return;
        }

        // The invoice is replaced and the message shown on the screen's thread, because following
        // may have been started from work that finished elsewhere.
        OnScreen(() =>
        {
            _invoice = NewInvoice();
            RefreshAll();
            // The message is not awaited, so this method returns at once; SayFollowedAsync counts
            // the open message so NothingOpenForFollow ignores it.
            _ = SayFollowedAsync(outcome);
        });
    }

    public string InvoiceText =>
        $"Next invoice {_s.Sales.NextNumber} · {_s.Clock.Now.ToString("ddd d MMM yyyy", CultureInfo.InvariantCulture)}";

    public Invoice Invoice => _invoice;

    private bool InEntry() => Payment is null && !_s.Authorization.SignInRequired && !IsLocked
        && !IsPaused;

    /// <summary>A fresh invoice carrying the tax this register is charging today,
    /// with store discounts allowed unless store settings say otherwise.</summary>
    private Invoice NewInvoice() => new(TaxSetup.Resolve(_s.Settings.Store.Tax), _s.Settings.Store.StoreDiscount != StoreDiscountMode.Off);

    private (InvoiceLine? Line, string? Problem) ParseEntry()
    {
        if (!NumberText.TryInt(QuantityText, out var quantity))
        {
            return (null, "Quantity must be a whole number.");
        }

        if (string.IsNullOrWhiteSpace(PriceText))
        {
            return (null, "Type a price.");
        }

        if (!NumberText.TryDecimal(PriceText, out var price))
        {
            return (null, "Price must be an amount.");
        }

        if (!TryEntryDiscount(out var percent, out var flat))
        {
            return (null, "Discount must be a percentage, or dollars off the line with a $ first ($5).");
        }

        // The first problem found wins: card numbers are refused before anything else so they
        // never reach a line, and required fields are checked last.
        var problem = CardNumberFilter.RefusalFor(Description, DealerFieldText, InventoryNumberText)
            ?? InvoiceLine.Validate(DealerCode, Description, quantity, price, percent)
            ?? InvoiceLine.DiscountProblem(quantity, price, percent, flat)
            ?? LineFieldSettings.DiscountRefusal(DiscountMode, percent, flat, EntryDealerSale?.Percent)
            ?? TypeProblem()
            ?? DealerFieldProblem()
            ?? InventoryNumberProblem()
            ?? (MissingRequiredField() is { } missing ? RequiredProblem(missing) : null);
        if (problem is not null)
        {
            return (null, problem);
        }

        // Type, dealer sale and vendor field are decided by the screen at fill
        // time; the line records what was filled and which rate to charge.
        var line = InvoiceLine.Create(DealerCode, EntryTypeCode, Description, quantity, price, percent,
            taxable: true, EntryTaxCategoryId, flat) with
            {
                DealerSalePercent = EntryDealerSale?.Percent,
                // Kept only where the screen shows the box.
                DealerField = DealerFieldShown ? InvoiceLine.NormaliseDealerField(DealerFieldText) : null,
                InventoryNumber = InventoryNumberShown ? InvoiceLine.NormaliseInventoryNumber(InventoryNumberText) : null,
            };
        return (line, null);
    }

    /// <summary>
    /// The amount the numeric fields describe, or <c>null</c> while they do not
    /// describe a line.
    /// </summary>
    private decimal? EntryNumbersAmount()
    {
        if (!NumberText.TryInt(QuantityText, out var quantity)
            || string.IsNullOrWhiteSpace(PriceText) || !NumberText.TryDecimal(PriceText, out var price)
            || !NumberText.TryDiscount(DiscountText, out var percent, out var flat)
            || InvoiceLine.NumbersProblem(quantity, price, percent) is not null
            || InvoiceLine.DiscountProblem(quantity, price, percent, flat) is not null)
        {
            return null;
        }

        // The same checks as ParseEntry for the numbers alone, so a partly typed line gives null
        // instead of an amount.
        return InvoiceLine.CalculateAmount(quantity, price, percent, flat, quantity);
    }

    /// <summary>
    /// The type code the line records — nothing while the type box is hidden.
    /// </summary>
    private string EntryTypeCode => TypeShown ? TypeCode : string.Empty;

    /// <summary>What is wrong with a vendor field that is too long — nothing
    /// while the field is hidden.</summary>
    private string? DealerFieldProblem()
    {
        // Lengths are counted after trimming, so spaces at either end do not count toward the 40.
        if (!DealerFieldShown || DealerFieldText.Trim().Length <= InvoiceLine.DealerFieldMaxLength)
        {
            return null;
        }

        return $"The {DealerFieldLabel} field holds at most 40 characters.";
    }

    /// <summary>What is wrong with an inventory number that is too long — nothing
    /// while the field is hidden.</summary>
    private string? InventoryNumberProblem()
    {
        // Lengths are counted after trimming, so spaces at either end do not count toward the 20.
        if (!InventoryNumberShown || InventoryNumberText.Trim().Length <= InvoiceLine.InventoryNumberMaxLength)
        {
            return null;
        }

        return "The Inventory # holds at most 20 characters.";
    }

    /// <summary>
    /// The field the cashier left blank while the store requires it: the
    /// inventory number first, then the type, then the vendor field.
    /// </summary>
    public EntryField? MissingRequiredField()
    {
        // The order here decides which blank field the cashier is sent to first.
        var fields = _s.Settings.Store.LineFields;
        if (fields.IsRequired(LineField.InventoryNumber) && string.IsNullOrWhiteSpace(InventoryNumberText))
        {
            return EntryField.InventoryNumber;
        }

        if (TypeRequired && string.IsNullOrWhiteSpace(TypeCode))
        {
            return EntryField.Type;
        }

        return fields.IsRequired(LineField.Dealer) && string.IsNullOrWhiteSpace(DealerFieldText)
            ? EntryField.DealerField
            : null;
    }

    private string RequiredProblem(EntryField field) => field switch
    {
        EntryField.InventoryNumber => "Every line needs the vendor's Inventory # here.",
        EntryField.Type => TypeNeeded,
        _ => "Every line needs the " + DealerFieldLabel + " field filled here.",
    };

    /// <summary>
    /// Where the cursor goes next, skipping a discount box that cannot be
    /// edited and any hidden field.
    /// </summary>
    private EntryField NextEntryField(EntryField field)
    {
        // Description jumps to Price and Type jumps to Dealer; every other field moves to the next
        // value of EntryField, so that enum's order is the tab order.
        var next = field switch
        {
            EntryField.Description => EntryField.Price,
            EntryField.Type => EntryField.Dealer,
            _ => (EntryField)((int)field + 1),
        };
        // Skipping recurses through hidden or locked fields; if every later field were hidden it
        // would keep stepping past the defined values.
        return next switch
        {
            EntryField.Discount when !DiscountEditable => NextEntryField(EntryField.Discount),
            EntryField.InventoryNumber when !InventoryNumberShown => NextEntryField(EntryField.InventoryNumber),
            EntryField.Type when !TypeShown => NextEntryField(EntryField.Type),
            EntryField.DealerField when !DealerFieldShown => NextEntryField(EntryField.DealerField),
            _ => next,
        };
    }

    /// <summary>The field that takes the cursor after a type has been picked.</summary>
    private EntryField AfterTypePicked => EntryField.Type;

    public string TypeName => _s.ItemTypes.Find(TypeCode) is { } type ? type.Name : string.Empty;

    /// <summary>
    /// The label above the type box: names the type, and marks the store's
    /// default type.
    /// </summary>
    public string TypeHint => TypeName.Length == 0
        ? string.Empty
        : DefaultTypeCode.Length > 0 && string.Equals(TypeCode.Trim(), DefaultTypeCode, StringComparison.OrdinalIgnoreCase)
            ? "Type: " + TypeName + " (store default)"
            : "Type: " + TypeName;
}
