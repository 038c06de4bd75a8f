using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core.Sync;
using JalmeTia.Data.Update;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Settings;
using JalmeTia.ViewModels.Updates;

namespace JalmeTia.ViewModels.Sale;

/// <summary>
/// The entry line's boxes and what follows them, the register's refreshes, and the handlers of
/// what the services raise.
/// </summary>
public sealed partial class SaleViewModel
{
    /// <summary>How long the register must go untouched before a heads-up pops up over it.</summary>
    public static readonly TimeSpan QuietBeforePopUp = TimeSpan.FromSeconds(30);

    // --- The entry line --------------------------------------------------------------

    [ObservableProperty] public partial string DealerCode { get; set; } = string.Empty;
    [ObservableProperty] public partial string InventoryNumberText { get; set; } = string.Empty;
    [ObservableProperty] public partial string DealerFieldText { get; set; } = string.Empty;
    [ObservableProperty] public partial string TypeCode { get; set; } = string.Empty;
    [ObservableProperty] public partial string Description { get; set; } = string.Empty;
    [ObservableProperty] public partial string QuantityText { get; set; } = "1";
    [ObservableProperty] public partial string PriceText { get; set; } = string.Empty;
    [ObservableProperty] public partial string DiscountText { get; set; } = string.Empty;

    /// <summary>The line under the entry boxes: what is missing, what is wrong, or that the line is ready.</summary>
    [ObservableProperty] public partial string EntryMessage { get; private set; } = string.Empty;

    /// <summary>What the line being typed comes to.</summary>
    [ObservableProperty] public partial string EntryAmount { get; private set; } = string.Empty;

    /// <summary>The boxes hold a line that Enter posts.</summary>
    [ObservableProperty] public partial bool CanPost { get; private set; }

    /// <summary>The last thing done, as a screen reader says it.</summary>
    [ObservableProperty] public partial string LastAnnouncement { get; private set; } = string.Empty;

    /// <summary>What is typed in the entry boxes and not posted yet; empty while they are blank.</summary>
    public string TypingText => string.Concat(DealerCode, InventoryNumberText, DealerFieldText, Description, PriceText).Trim();

    partial void OnDealerCodeChanged(string value)
    {
        FillDealerSale(false);
        OnPropertyChanged(nameof(DealerName));
        EntryChanged();
    }

    partial void OnTypeCodeChanged(string value)
    {
        OnPropertyChanged(nameof(TypeName));
        OnPropertyChanged(nameof(TypeHint));
        OnPropertyChanged(nameof(EntryTaxCategoryId));
        EntryChanged();
    }

    partial void OnDiscountTextChanged(string value)
    {
        foreach (var property in new[]
                 {
                     nameof(DiscountEntry), nameof(DiscountInDollars), nameof(EntryDiscountIsDollars), nameof(EntryDiscountIsDealerSale),
                     nameof(EntryDealerSaleText), nameof(EntryDiscountTag), nameof(DiscountHelpText),
                 })
            OnPropertyChanged(property);
        EntryChanged();
    }

    partial void OnInventoryNumberTextChanged(string value) => EntryChanged();
    partial void OnDealerFieldTextChanged(string value) => EntryChanged();
    partial void OnDescriptionChanged(string value) => EntryChanged();
    partial void OnQuantityTextChanged(string value) => EntryChanged();
    partial void OnPriceTextChanged(string value) => EntryChanged();

    /// <summary>A box changed: the status line, the amount and Save Cart follow it.</summary>
    private void EntryChanged()
    {
        RefreshEntry();
        OnPropertyChanged(nameof(TypingText));
        SaveInvoiceCommand?.NotifyCanExecuteChanged();
    }

    /// <summary>Payment opened or closed: the surfaces and keys follow.</summary>
    partial void OnPaymentChanged(PaymentViewModel? value)
    {
        OnPropertyChanged(nameof(IsPaymentMode));
        RefreshAll();
    }

    /// <summary>Whether Tab in this box is the register's to answer - a typed vendor or type to
    /// resolve, a line to post, a box the line still requires - rather than the window's own move.</summary>
    public bool TabIsTaken(EntryField field) =>
        CanPost || NextTabStop(field) is not null
        || field is EntryField.Dealer && DealerCode.Trim().Length > 0 && DealerNamedByBox() is null
        || field is EntryField.Type && TypeCode.Trim().Length > 0 && TypeNamedByBox() is null;

    /// <summary>The discount switch clicked: dollars become a percent, a percent dollars.</summary>
    private void ToggleDiscountKind() => SetDiscountKind(!DiscountInDollars);

    /// <summary>F3 with nothing it knows to look for: which list to open - vendors, item types or
    /// customers - with what was typed as its filter.</summary>
    private async Task AskWhichLookupAsync(string term)
    {
        IReadOnlyList<LookupRow> kinds =
        [
            new LookupRow("vendor", "1", "Vendors", "by code, name or booth"),
            .. TypeShown ? [new LookupRow("type", "2", "Item types", "by code or name")] : Array.Empty<LookupRow>(),
            new LookupRow("customer", "3", "Customers", "by name, tax ID or phone"),
        ];
        LookupViewModel which = new("Lookup (F3) - look up which?", (string.Empty, "Look up", string.Empty), _ => kinds, "");
        if (!await _s.Dialogs.ShowAsync(which))
        {
            FocusRequested?.Invoke(this, FocusedField ?? EntryField.Dealer);
            return;
        }
        switch (which.SelectedValue)
        {
            case "type": await LookupTypeAsync(term); break;
            case "customer": await LookupCustomerAsync(term); break;
            default: await LookupDealerAsync(term); break;
        }
    }

    // --- What may run ----------------------------------------------------------------

    /// <summary>Neither locked nor under the lock window: the keys may act.</summary>
    private bool Unlocked => !IsLocked && !IsLockOpen;

    /// <summary>The register's own screen is up - the sale, payment or the viewer - with nothing
    /// standing over it.</summary>
    private bool EntryOpen => Unlocked && Uncovered;

    private bool CanSignIn() => Unlocked && Payment is null && !IsPaused && SignIn is { CashierLogins: true };

    private bool CanSignOut() => CanSignIn() && !SignInRequired;

    private bool CanUnlock() => IsLocked;

    private bool CanJoinAgain => Unlocked && IsRemoved && _s.Restore is not null;

    private bool CanStartOverRemoved => CanJoinAgain;

    private Task JoinAgainAsync() => LeaveRemovedAsync(StartOverWay.Join);

    private Task StartOverRemovedAsync() => LeaveRemovedAsync(StartOverWay.Choices);

    private Task SettingsAsync() => ShowSettingsAsync(null);

    private Task DevicesAsync() => ShowSettingsAsync(new SettingsRequest(Devices: true));

    /// <summary>Ctrl-E where the register can only look: a completed sale to look at and print again.</summary>
    private Task FindSaleAsync() => WorkAsync(() => ReturnsWorkAsync("Find a past sale (Ctrl-E)"));

    /// <summary>The catching up let go: sales open on what it brought, as at a start.</summary>
    private async Task RestartRegisterAsync()
    {
        RenewAfterSwap();
        await StartAsync();
    }

    /// <summary>The data was set aside: the program opens again on the setup's steps.</summary>
    private void GoBackToEntry()
    {
        StartsAgain = true;
        StartedOver?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Why the rail's update note offers the update here: the version the shop needs, or
    /// what stops this register selling; nothing on a register that sells.</summary>
    private string UpdateWhy() => _s.Standing.Current switch
    {
        null => string.Empty,
        { Behind: not null } => UpdateAtHand.VersionWhy,
        _ => UpdateAtHand.ViewerWhy,
    };

    /// <summary>The update moved on: handed over to its installer, the register closes for it - at
    /// once when the counter is clear, after this sale otherwise; the bar says what is ready.</summary>
    private void OfferToClose()
    {
        if (Update.HandedOver || _s.Updates?.Step == UpdateDeskStep.HandedOver) RestartForUpdate();
        ExtraKeys = ExtraKeysNow();
        OnPropertyChanged(nameof(UpdateNeededText));
        OnPropertyChanged(nameof(ExtraKeys));
        OnPropertyChanged(nameof(ExtraButtons));
        OnPropertyChanged(nameof(RailButtons));
        OnPropertyChanged(nameof(ActiveShortcuts));
    }

    // --- What the services raise -----------------------------------------------------

    /// <summary>A roll-back arrived, or the file under the register was swapped: the store is
    /// read again and the roll-back followed, once what raised it has returned.</summary>
    private void FollowAtCounter() => OnScreenLater(() =>
    {
        RenewAfterSwap();
        FollowRestoreIfIdle();
    });

    private void OnRestoreChanged(object? sender, EventArgs e) => OnScreen(RefreshAll);

    private void OnSuspensionChanged(object? sender, EventArgs e) => OnScreen(RefreshCommands);

    private void OnDevicesChanged(object? sender, EventArgs e) => OnScreen(() =>
    {
        RefreshStatus();
        RefreshCommands();
    });

    private void OnOtherRegisterStatus(object? sender, EventArgs e) => OnScreen(RefreshStatus);

    /// <summary>Runs <paramref name="work"/> on the screen's thread: at once when already there or
    /// when there is no screen, posted otherwise.</summary>
    private void OnScreen(Action work)
    {
        if (_screen is null || SynchronizationContext.Current == _screen) work();
        else _screen.Post(_ => work(), null);
    }

    // --- Refreshing ------------------------------------------------------------------

    /// <summary>The store's section versions, one string - the rails are built again when it moves.</summary>
    private string StoreVersionsKey() => string.Join(";",
        _s.Settings.StoreVersions().OrderBy(v => v.Key, StringComparer.Ordinal).Select(v => v.Key + "=" + v.Value));

    /// <summary>The status bar read again, the backup, mail and owner-lock lines worked out afresh.</summary>
    private void RefreshStatus()
    {
        _backupStatus = null;
        _emailNotice = null;
        _ownerLockText = null;
        foreach (var property in new[]
                 {
                     nameof(StationText), nameof(ReceiptPrinterText), nameof(ReceiptPrinterReady), nameof(ReceiptPrinterTone),
                     nameof(ReceiptPrinterSymbol), nameof(TerminalText), nameof(TerminalReady), nameof(TerminalTone),
                     nameof(TerminalSymbol), nameof(OtherRegisterText), nameof(OtherRegisterTone), nameof(OtherRegisterSymbol),
                     nameof(OtherRegisterConnected), nameof(ConflictsWaitingText), nameof(IssueQueueText), nameof(IssuesWaiting),
                     nameof(IssueQueueSymbol), nameof(IssueQueueTone), nameof(BackupText), nameof(BackupWarning),
                     nameof(BackupTone), nameof(BackupSymbol), nameof(OwnerLockText), nameof(EmailNoticeText),
                     nameof(VendorChangesText), nameof(DeveloperOptionsText), nameof(ClockWarningText), nameof(TakenKeysText),
                     nameof(DrawerWarningText), nameof(DayClosedText), nameof(LicenceWarningText), nameof(LicenceWarningTone),
                     nameof(LicenceClockText), nameof(UpdateNeededText), nameof(RestoreNoticeText), nameof(InvoiceText),
                     nameof(ReadOnlyText), nameof(WayBackText), nameof(OpeningFloatDue),
                 })
            OnPropertyChanged(property);
    }

    /// <summary>Every key asked again whether it may run now.</summary>
    private void RefreshCommands()
    {
        foreach (var command in new IRelayCommand?[]
                 {
                     HelpCommand, CustomerLookupCommand, DealerLookupCommand, TypeLookupCommand, LookupCommand, EditLineCommand,
                     StoreDiscountCommand, TaxRateCommand, VoidCommand, SaleFinishedCommand, QuitCommand, SaveInvoiceCommand,
                     RecallInvoiceCommand, StoreSearchCommand, TimeClockCommand, GiftCardSaleCommand, GiftCardBalanceCommand,
                     LayawaysCommand, DealerPaymentCommand, OpeningFloatCommand, JoinAgainCommand, StartOverRemovedCommand,
                     ToggleDiscountKindCommand, ExemptInvoiceCommand, EnterCommand, TabCommand, SettingsCommand, DevicesCommand,
                     VendorAuditCommand, ReturnsCommand, ReportsCommand, ReportIssueCommand, ViewerLookupCommand, FindSaleCommand,
                     SampleModeCommand, PreviousLineCommand, NextLineCommand, SignInCommand, UnlockCommand, LockCommand,
                     CloseRegisterCommand, SignOutCommand, ConflictsCommand, _ownerLockDetails, _takenKeysDetails, _licenceDetails,
                     Update?.UpdateNowCommand,
                 })
            command?.NotifyCanExecuteChanged();
    }
}
