using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.Store;
using JalmeTia.Core.Sync;
using JalmeTia.Core.Tax;
using JalmeTia.Data;
using JalmeTia.Devices;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Sync;

namespace JalmeTia.ViewModels.Sale;

public sealed partial class SaleViewModel : ObservableObject
{
    [ObservableProperty]
    public partial bool EntryMessageIsProblem { get; private set; }
    [ObservableProperty] public partial EntryField? FlaggedField { get; private set; }
    [ObservableProperty] public partial bool EntryLargeQuantity { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EntryDiscountIsDealerSale), nameof(EntryDealerSaleText), nameof(EntryDiscountTag), nameof(DiscountHelpText))]
    public partial DealerSale? EntryDealerSale { get; private set; }

    /// <summary>True while the discount field shows the current vendor sale exactly as
    /// it shows for free — so Escape puts that sale back, while a transaction's own
    /// discount (even the same percent, typed) keeps Escape's blank-the-field meaning.</summary>
    public bool EntryDiscountIsDealerSale
    {
        get
        {
            var sale = EntryDealerSale;
            // The same percent typed as a dollar amount, or a different percent, does not count as
            // the vendor's sale.
            return sale != null && NumberText.TryDiscount(DiscountText, out var percent, out var dollars)
                && dollars == 0 && percent == sale.Percent;
        }
    }

    /// <summary>True while the entry writes its discount on the dollars side.</summary>
    public bool EntryDiscountIsDollars =>
        NumberText.TryDiscount(DiscountText, out _, out var dollars) && dollars != 0;

    public string EntryDealerSaleText
    {
        get
        {
            var sale = EntryDealerSale;
            if (sale is null) return string.Empty;
            return EntryDiscountIsDealerSale
                ? $"{sale.DealerCode} sale {sale.Describe(SaleDate)}"
                : $"{sale.DealerCode} sale is {sale.PercentText} - discount changed";
        }
    }

    /// <summary>The register's read on what the entry means for the tax: "sale" while the
    /// discount is the vendor's, "changed" once the cashier has moved it.</summary>
    public string EntryDiscountTag =>
        EntryDealerSale is null ? string.Empty : (EntryDiscountIsDealerSale ? "sale" : "changed");

    /// <summary>Per Setup's Discounts page: with vendor sales on and discounts off,
    /// shadowing is for sales and the line's own discount stays separate.</summary>
    public bool DiscountShown => DiscountEditable || AnyVendorSaleToday;

    /// <summary>This date only - see SaleDate. A tomorrow sale is left out until its day;
    /// a today's sale stays in the sweep all day (its own check is at the priced moment,
    /// per spec/prefs/day-window.md).</summary>
    public bool AnyVendorSaleToday => _s.DealerSales.All().Any(sale => sale.IsActiveOn(SaleDate));

    public bool DiscountInDollars => JalmeTia.ViewModels.Infrastructure.DiscountKind.InDollars(DiscountText);

    public LineDiscountMode DiscountMode => _s.Settings.Store.LineFields.Discount;
    public bool DiscountPercentAllowed => _s.Settings.Store.LineFields.PercentDiscountAllowed;
    public bool DiscountDollarsAllowed => _s.Settings.Store.LineFields.DollarDiscountAllowed;
    public bool DiscountEditable => _s.Settings.Store.LineFields.DiscountTypable;

    public string DiscountDefaultText => DiscountMode == LineDiscountMode.DollarsOnly ? "$" : string.Empty;

    /// <summary>Reads the discount for the grid and the Discount dialog, seeing the lone '$' as
    /// zero.  Reads only - FlagLargeQuantity and CheckDiscountEntry still want the typed '$', and
    /// adapting here stops one flag holding while the other clears.</summary>
    bool TryEntryDiscount(out decimal percent, out decimal dollars)
    {
        // A lone '$' is the dollars-only default for an empty field; it reads as zero here only,
        // and the raw text stays as typed for the other checks.
        if (DiscountText.Trim() == "$") { percent = dollars = 0; return true; }
        return NumberText.TryDiscount(DiscountText, out percent, out dollars);
    }

    public IRelayCommand ToggleDiscountKindCommand { get; }

    /// <summary>The shift chord picks a kind and keeps the amount - the typist never pops
    /// back to the keyboard to type a percent sign.</summary>
    public void SetDiscountKind(bool dollars)
    {
        // Keys for a disallowed kind, or for a field that cannot be typed in, do nothing, so the
        // text is never put into a kind the store forbids.
        if (!DiscountEditable || !(dollars ? DiscountDollarsAllowed : DiscountPercentAllowed)) return;
        DiscountText = JalmeTia.ViewModels.Infrastructure.DiscountKind.WithKind(DiscountText, dollars);
    }

    public string DiscountHelpText
    {
        get
        {
            var note = EntryDealerSaleText.Length > 0 ? EntryDealerSaleText + ". " : string.Empty;
            var text = DiscountMode switch
            {
                LineDiscountMode.Disabled => "Discounts are turned off; only a vendor's sale applies. Enter posts the line.",
                LineDiscountMode.PercentOnly => "In percent; this company gives percent discounts only. Enter posts the line.",
                LineDiscountMode.DollarsOnly => "In dollars off the line, the admin PIN as it posts; this company gives dollars only. Enter posts the line.",
                _ => (DiscountInDollars ? "In dollars off the line - the admin PIN as it posts. " : "In percent. ")
                     + "Shift+4 for dollars, Shift+5 for a percent. Enter posts the line.",
            };
            return note + text;
        }
    }

    /// <summary>Today at this register — the calendar the active-sale check reads.</summary>
    DateOnly SaleDate => BusinessDate.Today(_s.Clock);

    void FillDealerSale(bool force)
    {
        var dealer = _s.Dealers.Find(DealerCode);
        var sale = dealer is null ? null : _s.DealerSales.ActiveFor(dealer.Code, SaleDate);
        // Without force, an unchanged sale leaves the field alone, so a discount the cashier typed
        // over the sale survives a repeat call.
        if (!force && sale == EntryDealerSale) return;
        var hadSale = EntryDealerSale is not null;
        EntryDealerSale = sale;
        // Nothing flagged and nothing in the box: nothing to write - and nothing to write over the
        // tax's place-named line, which a code alone leaves on screen to say why this tax.
        if (sale is null && !hadSale) return;
        // The flag marks this write as the register's own rather than the cashier's while
        // DiscountText changes; finally clears it even if a handler throws.
        _fillingDealerSale = true;
        // When the sale ends, the field goes back to the mode's default ('$' for dollars only,
        // otherwise empty), not to zero.
        try { DiscountText = sale is null ? DiscountDefaultText : NumberText.Percent(sale.Percent); }
        finally { _fillingDealerSale = false; }
    }

    // --- Invoice ---------------------------------------------------------------------

    [ObservableProperty]
    public partial LineRowViewModel? SelectedLine { get; set; }

    public Customer? Customer => _invoice.Customer;
    public string CustomerName => _invoice.Customer?.Name ?? string.Empty;
    public string CustomerTaxId => _invoice.Customer?.MaskedTaxId is { Length: > 0 } mask ? "Tax ID " + mask : string.Empty;
    // ---- Cashier ---------------------------------------------------------------------
    // Several readings of one sign-in, and they must not drift apart: status bar, hover and the
    // Customer panel.

    /// <summary>Who is driving this PC - the one sentence a cashier finds on the screen.</summary>
    public string CashierText =>
        !_s.Authorization.SignInRequired && SignIn is not { CashierLogins: true }
            ? "Cashier: " + _s.Settings.Station.StationName + " operator"
            : !_s.Authorization.SignInRequired
                ? "Cashier: " + _s.Authorization.CurrentOperator.Name + " · Alt-C switch · Ctrl-Shift-L sign out · Ctrl-L lock"
                : "Nobody signed in - Enter signs in";

    public bool SignInRequired => _s.Authorization.SignInRequired;

    /// <summary>Cashier logins are the register's - this PC's own cashiers log in here,
    /// at whichever station this copy runs at.</summary>
    bool CashierLogins => SignIn is { CashierLogins: true };

    /// <summary>The sign-in box's big line: who is in, or that nobody is and that that is the
    /// wait.</summary>
    public string SignedInCaption => !SignInRequired
        ? CashierLogins ? "Signed in - Alt-C switches" : "This register - cashier logins off"
        : "Nobody signed in";

    /// <summary>Who is signed in, or that nobody is.</summary>
    public string SignedInName => !SignInRequired
        ? CashierLogins ? _s.Authorization.CurrentOperator.Name : _s.Settings.Station.StationName
        : "Enter signs in";

    /// <summary>Which PC counts as this one - see StationLine. With cashier logins off the name
    /// already is the PC, so the line only adds the register's default name when it differs;
    /// otherwise it names the station.</summary>
    public string SignedInDetail =>
        !SignInRequired && !CashierLogins
            ? !string.Equals(StationLine, _s.Settings.Station.StationName, StringComparison.Ordinal)
                ? RegisterRecord.DefaultName(_s.Settings.Station.RegisterNumber)
                : string.Empty
            : StationLine;

    /// <returns>True where nobody is signed in yet - the panel and the type go red at once instead of waiting the pass out.</returns>
    public bool SignedInNeedsAttention => SignInRequired;

    /// <summary>True where a cashiers-later answer is welcome here - the panel's Log-in names the key.</summary>
    public bool SignedInSwitches => CashierLogins;

    /// <summary>The speech reading of the line above - 'Signed in: Alice, on Register 1.' when
    /// someone is in, or 'Nobody signed in on Register 1. Enter signs in.' when not.</summary>
    public string SignedInSpoken => !SignInRequired
        ? CashierLogins ? "Signed in: " + _s.Authorization.CurrentOperator.Name + ", on " + StationLine + "."
                        : "Register: " + StationLine + ". Cashier logins are off."
        : "Nobody signed in on " + StationLine + ". Enter signs in.";

    /// <summary>This PC's station name, with its register's default name after it when the
    /// two differ.</summary>
    public string StationLine
    {
        get
        {
            var station = _s.Settings.Station;
            // RegisterRecord, not Settings.Devices: a register with parts but no cash-drawer or
            // printer devices is still named for what it is (spec/sale/register-naming.md).
            var label = RegisterRecord.DefaultName(station.RegisterNumber);
            // Register number 0 has no default name to add, so only the station name shows.
            return station.RegisterNumber > 0
                && !string.Equals(station.StationName, label, StringComparison.OrdinalIgnoreCase)
                ? $"{station.StationName} ({label})"
                : station.StationName;
        }
    }

    public string SubtotalText => Money.Format(_invoice.Totals.Subtotal);
    public string StoreDiscountText =>
        _invoice.Totals.StoreDiscount + _invoice.Totals.CashDiscount != 0
            ? "-" + Money.Format(_invoice.Totals.StoreDiscount + _invoice.Totals.CashDiscount)
            : string.Empty;

    /// <summary>The discount heading the price - "Store 10%", or "Store $ off" for a dollar
    /// amount, the cash one named as its own when it has folded in ('Store 10% + cash 2%').</summary>
    public string StoreDiscountLabel
    {
        get
        {
            // Any dollar amount wins over the percent in the label, even when both are set.
            var store = _invoice.StoreDiscountAmount != 0
                ? "Store $ off"
                : $"Store {NumberText.Percent(_invoice.StoreDiscountPercent)}%";
            // When both run, the cashier's extra rides behind the store's.
            if (_invoice.CashDiscount is not { } extra || _invoice.Totals.CashDiscount == 0)
                return store;
            var cash = NumberText.Percent(extra.Terms.Percent);
            // Cash without a store amount reads 'Cash 2%' on its own, not '+ cash'.
            return _invoice.Totals.StoreDiscount != 0 ? store + " + cash " + cash + "%" : "Cash " + cash + "%";
        }
    }

    public bool HasStoreDiscount => _invoice.Totals.StoreDiscount != 0 || _invoice.Totals.CashDiscount != 0;

    public string TaxText => Money.Format(_invoice.Totals.Tax);

    /// <summary>What the running tax is made of, read off the sale's own files: 'Tax
    /// 7.725% (Kansas+Sedgwick+Wichita)', 'Tax 8.8% (this sale)' for a typed
    /// rate, 'Tax exempt' while the card overrides it, 'No sales tax' where the
    /// state has none.</summary>
    public string TaxLabel =>
        _invoice.TaxSetup.Profile.NoSalesTax ? "No sales tax"
        : _invoice.TaxExempt ? "Tax exempt"
        : "Tax " + NumberText.Percent(_invoice.TaxRatePercent) + "%" + TaxWhere();

    string TaxWhere()
    {
        // A typed rate names no places, since the location rates no longer make up the figure.
        if (_invoice.RateOverride != null) return " (this sale)";
        var setup = _invoice.TaxSetup;
        var parts = setup.LocationRates
            .Where(r => r.Percent != 0 && r.AuthorityId != "SALES")
            .Select(r => setup.Profile.Authorities.FirstOrDefault(a => a.Id == r.AuthorityId)?.Level == TaxAuthorityLevel.State ? r.AuthorityId
                : r.AuthorityName.EndsWith(" County", StringComparison.Ordinal) ? r.AuthorityName[..^" County".Length]
                : r.AuthorityName)
            .ToList();
        return parts.Count == 0 ? string.Empty : " (" + string.Join("+", parts) + ")";
    }
    public string TotalText => Money.Format(_invoice.Totals.Total);
    public string ItemCountText => _invoice.Totals.ItemCount == 1 ? "1 item" : string.Create(CultureInfo.InvariantCulture, $"{_invoice.Totals.ItemCount} items");
    public bool IsExempt => _invoice.TaxExempt;

    // --- Payment mode ----------------------------------------------------------------

    [ObservableProperty] public partial PaymentViewModel? Payment { get; private set; }
    public bool IsPaymentMode => Payment != null;

    // --- Status ----------------------------------------------------------------------

    public string StationText => _s.Settings.Station.StationName ?? "";

    public string ReceiptPrinterText =>
        _s.Devices.Unprinted.Count != 0
            ? DeviceStatusLine.Text("Receipt printer", _s.Devices.ReceiptPrinter) + " - " + _s.Devices.Unprinted.Describe()
            : DeviceStatusLine.Text("Receipt printer", _s.Devices.ReceiptPrinter);

    public bool ReceiptPrinterReady =>
        _s.Devices.ReceiptPrinter.Status.IsReady && _s.Devices.Unprinted.Count == 0;

    public StatusTone ReceiptPrinterTone =>
        _s.Devices.Unprinted.Count > 0 ? StatusTone.Problem : DeviceStatusLine.Tone(_s.Devices.ReceiptPrinter);

    public string TerminalText => DeviceStatusLine.Text("Card terminal", _s.Devices.PaymentTerminal);

    public bool TerminalReady => _s.Devices.PaymentTerminal.Status.IsReady;

    public StatusTone TerminalTone => DeviceStatusLine.Tone(_s.Devices.PaymentTerminal);

    /// <summary>The link to the other register(s) for the status bar - empty for a viewer
    /// and for a register that runs alone.</summary>
    public string OtherRegisterText
    {
        get
        {
            if (IsViewer) return string.Empty;
            var links = _s.LiveLinks();
            // With no live links, a register that runs alone shows nothing and any other falls
            // back to the other register's own status message.
            if (links is null) return _s.OnlyRegister ? string.Empty : _s.OtherRegister.Status.Message;
            return LinkStatusLines.StatusBar(links, _s.OnlyRegister, _s.LinkNotice?.Invoke());
        }
    }

    public string ReceiptPrinterSymbol => DeviceStatusLine.Symbol(ReceiptPrinterTone);

    public string TerminalSymbol => DeviceStatusLine.Symbol(TerminalTone);

    public StatusTone OtherRegisterTone
    {
        get
        {
            var links = _s.LiveLinks();
            // Any problem on a live link turns the tone to Problem, even while the rest are
            // reached.
            if (links != null && LinkStatusLines.AnyProblem(links)) return StatusTone.Problem;
            // Not connected is only Caution, since a register apart from the other keeps selling.
            return OtherRegisterConnected ? StatusTone.Good : StatusTone.Caution;
        }
    }

    public string OtherRegisterSymbol => StatusSymbol(OtherRegisterConnected);

    /// <summary>The status bar's mark: a tick while all is well, ! while it wants a look, a plain dot
    /// for a line with nothing to judge.</summary>
    public static string StatusSymbol(bool ok = false, bool neutral = false) => neutral ? "·" : ok ? "✓" : "!";

    public bool OtherRegisterConnected
    {
        get
        {
            var links = _s.LiveLinks();
            // A register that runs alone counts as connected, so its symbol stays a check mark.
            return links is null
                ? _s.OnlyRegister || _s.OtherRegister.Status.Connected
                : LinkStatusLines.AllReached(links);
        }
    }

    // A conflict dialog lists what crossed between the registers for an administrator to
    // keep, redo or throw away.

    /// <summary>Idle enough to interrupt - nothing mid-sale, nothing with a dialog open.</summary>
    public bool IdleForConflicts =>
        IdleForUpdate || (Counter == CounterStage.Complete
            && Payment is { IsPrinting: false } && Uncovered && !IsLockOpen && _workOpen == 0
            && _s.Dialogs.Open == 0);

    /// <summary>The counter stages where the conflicts question cannot cut into a sale.</summary>
    bool PastPayment => Counter is CounterStage.Clear or CounterStage.Complete;

    /// <summary>Wraps work to run once the sale is done: a sale still at payment is moved on to
    /// the next sale first, and the work is skipped if it does not get there.</summary>
    Func<Task> AfterSale(Func<Task> work) => async () =>
    {
        if (Payment is { } payment)
        {
            // A sale still in payment before the past-payment stages is never moved on; the
            // wrapped work is dropped rather than cutting into the sale.
            if (!PastPayment) return;
            await payment.NextSaleCommand.ExecuteAsync(null);
            // NextSale may leave the payment screen up, for example when it is refused or
            // cancelled; the work then runs only once Payment has cleared, so it never lands on
            // top of an unfinished sale.
            if (Payment != null) return;
        }
        await work();
    };

    async Task AskAboutConflictsAsync(IReadOnlyList<SyncConflict> open)
    {
        _s.Log.Write("Sync", $"{open.Count} thing(s) crossed between the registers; asking for an admin: {string.Join("; ", open.Select(c => c.LogTitle))}.");
        await SyncConflictsViewModel.AskAsync(_s);
        // The reminder is put off against the desk as it stands after the admin answered, not the
        // list that was asked about, so the conflicts still left are the ones timed.
        _conflictReminder.PutOff(_s.Conflicts?.Open() ?? Array.Empty<SyncConflict>(), _s.Clock.Now);
        // The admin may have changed records while the dialog was open, so every binding is
        // refreshed.
        RefreshAll();
    }

    /// <summary>Called once a second by the counter screen's idle timer. There is no event for
    /// a store PC's idleness to announce; the answer is read at this one-second beat.</summary>
    public void RefreshNetworkStatus()
    {
        _s.Standing.Refresh();
        // A change in the sign-in wait is a different sentence on the sign-in box, so the whole
        // screen is re-announced.
        if (IsSignInWaiting != _signInWaitingSeen) { RefreshAll(); return; }
        // The sign-in is followed before the status is refreshed, so the status line reads the
        // current cashier.
        FollowSignedIn();
        RefreshStatus();
        // The returned tasks are not awaited: the timer tick must not block, and each call guards
        // against a second dialog by itself.
        WarnOfOtherShopIfIdleAsync();

        // The "n things crossed between the registers - Ctrl+Shift+C" reminder lands here,
        // once the register is genuinely free of dialogs.
        AskAboutConflictsIfIdleAsync();
    }

    /// <summary>The conflicts question while it is up; a completed task otherwise.</summary>
    public Task ConflictsShowing => _conflictsAsking ?? Task.CompletedTask;

    /// <summary>The conflicts question for whenever the register is free of a dialog and
    /// nothing mid-sale - never while one is open.</summary>
    public Task AskAboutConflictsIfIdleAsync()
    {
        // While the conflicts question is still up, the same task comes back, so the one-second
        // beat never stacks a second dialog on the first.
        if (_conflictsAsking is { IsCompleted: false } asking) return asking;
        // Each guard returns a completed task rather than null, so callers can always await the
        // result.
        if (_s.Conflicts is not { } desk || !IdleForConflicts || !QuietForPopUp || _s.Standing.IsReadOnly)
            return Task.CompletedTask;
        IReadOnlyList<SyncConflict> open;
        // A failure to read the desk is logged and the tick passes; the next one-second beat tries
        // again, so an exception never reaches the idle timer.
        try { open = desk.Open(); }
        catch (Exception ex)
        {
            _s.Log.Write("Sync", $"The conflicts could not be worked out just now ({ex.GetType().Name}: {ex.Message}); asked again later.");
            return Task.CompletedTask;
        }
        // The reminder decides whether this set of conflicts is due to be asked about now; a set
        // that was put off stays quiet until then.
        if (!_conflictReminder.ShouldAsk(open, _s.Clock.Now)) return Task.CompletedTask;
        // The task is stored before it is returned, so ConflictsShowing and the first guard both
        // see the dialog as up from this point.
        return _conflictsAsking = AskAboutConflictsAsync(open);
    }

    // --- Ctrl+Shift+C: what crossed between the registers ----------------------------
    // Shown only while something waits.

    /// <summary>How many conflicts wait at the desk - none while read-only or paused, or
    /// when the desk cannot be read.</summary>
    int OpenConflictCount()
    {
        // Read-only and paused registers report zero, which hides the rail line and disables the
        // key through CanAnswerConflicts.
        if (_s.Conflicts is not { } desk || _s.Standing.IsReadOnly || IsPaused) return 0;
        // A desk that throws counts as nothing waiting, since this runs inside property getters
        // that must not throw.
        try { return desk.Open().Count; }
        catch (Exception) { return 0; }
    }

    /// <returns>The rail's line about what crossed between the registers - empty when nothing waits.</returns>
    public string ConflictsWaitingText
    {
        get
        {
            var count = OpenConflictCount();
            if (count <= 0) return string.Empty;
            return (count == 1 ? "1 thing" : $"{count} things")
                + $" crossed between the registers - {ConflictsKey.KeyLabel} (admin)";
        }
    }

    public IAsyncRelayCommand ConflictsCommand { get; }

    /// <summary>Ctrl+Shift+C.</summary>
    public RailAction ConflictsKey => _conflictsKey ??=
        new RailAction("Ctrl+Shift+C", "What crossed between the registers", ConflictsCommand, RailTone.Normal, false, null)
        {
            Help = "What crossed between the registers - worked on both while they were apart, or at the same moment (a gift card spent on both): asks for the admin PIN, then lists each with its answers - the screen that also opens by itself. Only while the status bar says something waits; also from Settings > Registers (Alt-C)."
        };

    /// <summary>
    /// The key opens nothing while a question is still up, while a sale sits before the
    /// past-payment stages, while something covers the screen, or while no conflict waits.
    /// </summary>
    bool CanAnswerConflicts() =>
        _conflictsAsking is not { IsCompleted: false } && PastPayment && Uncovered && OpenConflictCount() > 0;

    Task AnswerConflictsAsync()
    {
        // The guard is repeated here because the command can run without its can-execute having
        // been checked again.
        if (!CanAnswerConflicts() || _s.Conflicts is not { } desk) return Task.CompletedTask;
        IReadOnlyList<SyncConflict> open;
        try { open = desk.Open(); }
        catch (Exception ex)
        {
            _s.Log.Write("Sync", $"The conflicts could not be worked out just now ({ex.GetType().Name}: {ex.Message}); asked again later.");
            return Task.CompletedTask;
        }
        // Unlike the idle path, the reminder is not asked, so the key always opens the dialog
        // while conflicts wait.
        return _conflictsAsking = AskAboutConflictsAsync(open);
    }

    /// <summary>The other-shop warning while it is up; a completed task otherwise.</summary>
    public Task OtherShopWarningShowing => _otherShopWarning ?? Task.CompletedTask;
}
