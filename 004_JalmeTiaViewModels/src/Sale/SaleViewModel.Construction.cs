/*
 * Builds the sale register's view model from one RegisterServices bundle and wires it up. The
 * constructor starts a fresh invoice, creates the display, auto-fill and sound helpers, then every
 * command with its CanExecute predicate. It then builds the key rails from those commands and
 * subscribes to service events, most of which lead to RefreshAll. Order matters: Display must
 * exist before the sounds and display keys read it, Update before Hold and the extra rail, and
 * each command before any RailAction that takes it. The extra rail records the business day and
 * whether the float is due, so FollowFloat can tell when that rail is out of date.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using JalmeTia.Core;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Sync;
using JalmeTia.Core.Tax;
using JalmeTia.ViewModels.Dealers;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Display;
using JalmeTia.ViewModels.Reports;
using JalmeTia.ViewModels.Returns;
using JalmeTia.ViewModels.Security;
using JalmeTia.ViewModels.Settings;
using JalmeTia.ViewModels.Updates;
using JalmeTia.ViewModels.Viewer;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Appearance;
namespace JalmeTia.ViewModels.Sale
{
    /// <summary>The sale register - one window, one entry panel, its own line list. Built from RegisterServices; none of this knows about
    /// Avalonia.</summary>
    public sealed partial class SaleViewModel : ObservableObject
    {
        /// <summary>
        /// Every command, property and rail reads the services through this field; the constructor
        /// rejects null, so it is never null afterwards.
        /// </summary>
        private readonly RegisterServices _s;

        /// <summary>The sale on screen.</summary>
        private Invoice _invoice;
        private string? _lastDealerCode;
        private bool _fillingDealerSale;
        /// <summary>
        /// Marked volatile so a read on any thread sees the latest write without taking a lock.
        /// </summary>
        private volatile JalmeTia.Data.Backup.BackupStatus? _backupStatus;
        private volatile string? _emailNotice;
        private volatile string? _ownerLockText;
        /// <summary>
        /// Snapshot taken by BuildExtraKeys of the business day the extra rail was built for;
        /// FollowFloat compares it with today.
        /// </summary>
        private DateOnly _extraKeysDay;
        /// <summary>
        /// Snapshot of OpeningFloatDue when the extra rail was built; the Ctrl+O key's fifth
        /// argument is fixed at that value until the rail is rebuilt.
        /// </summary>
        private bool _extraKeysFloatDue;

        public const string StoreSearchHelp = "Finds any past sale on either register - by words from the item (a guess is fine), an amount, the invoice number, dates, the vendor, the type, how it was paid or the card's last four - to look at, print again or take a return from.";

        /// <summary>Sign-in heading shown when idle but someone is still signed in: Enter has been pressed after Sign-out and the PIN box is open.</summary>
        public const string SignInHeading = "Sign in - type your code";
        public const string SignInHowTo = "Press Enter, then type your PIN and Enter.";
        public const string NotInTheShopsRecords = "Sales this register made that never reached another register - after it was taken out of use there, or while it could not reach one - are not in the shop's records: they stay only in the file set aside (register.db.abandoned-...) and that backup. Ask Pinecrest before deleting either.";
        public const string StartOverRemovedLabel = "Start over";
        public const string JoinAgainLabel = "Be let back in";
        private Task? _conflictsAsking;
        private RailAction? _conflictsKey;
        private Task? _otherShopWarning;
        private bool _signInWaitingSeen;
        public const string OwnerLockStaleText = "Restore by sign-in: lock the key again (F12 > Backup, Alt+L)";
        public const string OwnerLockMissingText = "Restore by sign-in not set up (F12 > Backup, Alt+L)";
        private IAsyncRelayCommand? _ownerLockDetails;
        private IAsyncRelayCommand? _takenKeysDetails;
        public const string DrawerOpenMessage = "The cash drawer is open. Close it to take the next payment.";
        private IAsyncRelayCommand? _licenceDetails;
        private DateOnly? _warnedOn;
        private Task? _updateOffer;
        private UpdateClose _updateClose;
        public const string UpdateWaitingText = "Update ready: the register closes by itself to install it when this sale is finished.";

        /// <summary>How many full pages sit open on the register over it - taken and released in
        /// IDisposable scopes around the driver's awaits of them.</summary>
        private int _workOpen;

        private bool _following;

        private int _followMessages;
        public const string TypeNeeded = "Not posted: every line needs a Type, so the sales by type add up - type one, or F3 lists them.";

        private Landing _landing;
        private RailAction? _lockKey;

        private IRelayCommand? _landingContinue;
        private DateOnly? _floatAskedOn;
        private DateOnly? _dealerAccountsRunOn;
        public const string SignInHelpTitle = "Sign in";
        public const string ViewerHelpTitle = "Viewing only";
        /// <summary>
        /// Set to StoreVersionsKey() right after the rails are built, recording which store
        /// settings they reflect (for example whether gift cards were on, which decides the Ctrl+G
        /// key).
        /// </summary>
        private string? _railsBuiltFor;

        /// <summary>The screen's dispatch loop, captured where it is set up (which is the screen). Events that arrive from what the library raises on
        /// its own worker - the file watcher, a backup to the server - are taken to it before anything in this view model moves (see
        /// OnRestoreChanged). Captured rather than reached as Dispatcher.UIThread so a view model with no screen (a test, given the null
        /// dispatcher of its tests) answers where it is rather than waiting for a loop that is not there.</summary>
        private readonly SynchronizationContext? _screen = SynchronizationContext.Current;

        /// <summary>The card numbers the open sale holds: in memory while it is open (the shown list does not carry them), from what was typed at
        /// sale for a sale recalled later, and from the card file for a sale read back out of the store.</summary>
        private readonly Dictionary<string, string> _giftCardCodes = new(StringComparer.Ordinal);

        /// <summary>The lines, in the order entered - shown on the line list (EntryPanel and Invoice windows) and posted as one sale.</summary>
        public ObservableCollection<LineRowViewModel> Lines { get; } = new();

        private readonly JalmeTia.ViewModels.Sync.ConflictReminder _conflictReminder = new();

        /// <summary>
        /// Starts at MinValue, so until activity is recorded it compares as earlier than any real
        /// time.
        /// </summary>
        private DateTimeOffset _lastActivity = DateTimeOffset.MinValue;

        public SaleViewModel(RegisterServices services)
        {
            // Checked before anything else, so a null bundle throws ArgumentNullException here
            // rather than failing partway through the event subscriptions below.
            ArgumentNullException.ThrowIfNull(services);
            _s = services;
            // Assigned before the commands, whose predicates read _invoice.Totals.
            _invoice = NewInvoice();
            // Built first because Sounds reads Display.Preferences and DisplayKeys binds Display's
            // commands. The store's callback reports the signed-in cashier when a change to the
            // register's own setting is refused.
            Display = new JalmeTia.ViewModels.Display.DisplayViewModel(
                services.DisplayPreferences,
                new JalmeTia.ViewModels.Display.UserDisplayStore(
                    services.UserDisplays,
                    OperatorName => SetEntryMessage($"The signed-in cashier is {OperatorName}, whose own display setting travels with them - the register's own setting can only be changed with cashier logins off, which belongs to the admin.",
                        false)));
            // Refusals from the display are shown in the entry message with the second argument
            // true, unlike the callback above, which passes false.
            Display.ChangeRefused += (_, text) =>
                SetEntryMessage(text, true);
            // Dealer typing draws on the store's dealers, plus a booth-renter search over the same
            // services for the typed text.
            DealerTyping = new DealerAutoFill(services.Dealers, text => VendorSearch.BoothRenter(services, text));
            TypeTyping = new TypeAutoFill(services.ItemTypes);
            // The preference is read through a lambda each time, so turning sounds on or off takes
            // effect without rebuilding the helper.
            Sounds = new JalmeTia.ViewModels.Feedback.FeedbackSounds(services.SoundPlayer,
                () => Display.Preferences.Sounds);
            // Each command below pairs a body with a CanExecute predicate; the toolkit re-reads a
            // predicate only when NotifyCanExecuteChanged is raised on that command.
            HelpCommand = new AsyncRelayCommand(ShowHelpAsync);
            CustomerLookupCommand = new AsyncRelayCommand(() => LookupCustomerAsync(), InEntry);
            DealerLookupCommand = new AsyncRelayCommand(() => LookupDealerAsync(), InEntry);
            TypeLookupCommand = new AsyncRelayCommand(() => LookupTypeAsync(), InEntry);
            LookupCommand = new AsyncRelayCommand(LookupAsync, InEntry);
            EditLineCommand = new AsyncRelayCommand(EditLineAsync, () => SelectedLine is not null);
            // Enabled only when the sale has a positive taxable amount; a sale whose taxable
            // amount is 0 keeps it disabled.
            StoreDiscountCommand = new AsyncRelayCommand(StoreDiscountAsync, () => InEntry() && _invoice.Totals.TaxableAmount > 0m);
            TaxRateCommand = new AsyncRelayCommand(TaxRateAsync, InEntry);
            VoidCommand = new AsyncRelayCommand(VoidAsync, () => Unlocked && SelectedLine is not null);
            // The predicate ignores the tender choice it is given and depends only on being in
            // entry.
            SaleFinishedCommand = new AsyncRelayCommand<TenderChoice?>(SaleFinishedAsync, choice => InEntry());
            QuitCommand = new AsyncRelayCommand(QuitAsync, CanQuit);
            // Needs either typed text or at least one line; with an empty box and no lines there
            // is nothing to save.
            SaveInvoiceCommand = new AsyncRelayCommand(SaveInvoiceAsync, () => InEntry() && (TypingText.Length > 0 || Lines.Count > 0));
            RecallInvoiceCommand = new AsyncRelayCommand(RecallInvoiceAsync, () => Unlocked);
            StoreSearchCommand = new AsyncRelayCommand(AfterSale(StoreSearchAsync), () => InEntry());
            TimeClockCommand = new AsyncRelayCommand(AfterSale(TimeClockAsync), () => InEntry());
            // The gift-card and layaway predicates read the store settings each time, so a
            // settings change takes effect once the command's CanExecute is re-raised.
            GiftCardSaleCommand = new AsyncRelayCommand(ApplyGiftCardAsync, () => InEntry() && _s.Settings.Store.GiftCards.On);
            GiftCardBalanceCommand = new AsyncRelayCommand(GiftCardBalanceAsync, () => InEntry() && _s.Settings.Store.GiftCards.On);
            LayawaysCommand = new AsyncRelayCommand(AfterSale(LayawaysAsync), () => InEntry() && _s.Settings.Store.Layaways.On);
            DealerPaymentCommand = new AsyncRelayCommand(DealerPaymentAsync, () => Unlocked);
            OpeningFloatCommand = new AsyncRelayCommand(OpeningFloatAsync, () => InEntry());
            JoinAgainCommand = new AsyncRelayCommand(() => JoinAgainAsync(), () => CanJoinAgain);
            StartOverRemovedCommand = new AsyncRelayCommand(() => StartOverRemovedAsync(), () => CanStartOverRemoved);
            ToggleDiscountKindCommand = new RelayCommand(ToggleDiscountKind, () => InEntry() && _invoice.Totals.TaxableAmount > 0m);
            ExemptInvoiceCommand = new RelayCommand(ToggleExempt, () => InEntry() && Lines.Count > 0);
            // Enter/Tab do different things in different fields, so the code-behind asks the field mapping and hands the key here.
            EnterCommand = new AsyncRelayCommand<EntryField>(EnterAsync, _ => InEntry());
            TabCommand = new AsyncRelayCommand<EntryField>(TabAsync, _ => InEntry());
            SettingsCommand = new AsyncRelayCommand(AfterSale(SettingsAsync), () => Unlocked);
            DevicesCommand = new AsyncRelayCommand(AfterSale(DevicesAsync), () => Unlocked);
            // Hands the services a delegate to this view model's settings screen; the assignment
            // replaces any delegate set before.
            _s.OpenSettings = ShowSettingsAsync;
            VendorAuditCommand = new AsyncRelayCommand(AfterSale(ShowVendorAuditAsync), () => Unlocked);
            ReturnsCommand = new AsyncRelayCommand(AfterSale(ReturnsAsync), () => Unlocked);
            ReportsCommand = new AsyncRelayCommand(AfterSale(ShowReportsAsync), () => Unlocked);
            ReportIssueCommand = new AsyncRelayCommand(ReportIssueAsync, () => Unlocked);
            ViewerLookupCommand = new AsyncRelayCommand(ViewerLookupAsync, () => Unlocked);
            // Uses EntryOpen rather than InEntry, unlike the other after-sale commands.
            FindSaleCommand = new AsyncRelayCommand(() => AfterSale(() => FindSaleAsync())(), () => EntryOpen);
            SampleModeCommand = new AsyncRelayCommand(SampleModeAsync, () => EntryOpen && !_s.SampleMode);
            // Moves the highlight by one line; -1 goes up and 1 goes down.
            PreviousLineCommand = new RelayCommand(() => MoveSelection(-1), () => EntryOpen && Lines.Count > 0);
            NextLineCommand = new RelayCommand(() => MoveSelection(1), () => EntryOpen && Lines.Count > 0);
            SignInCommand = new AsyncRelayCommand(SignInAsync, CanSignIn);
            UnlockCommand = new AsyncRelayCommand(UnlockAsync, CanUnlock);
            // Must come after UnlockCommand is assigned: RailAction takes the command reference
            // when it is built, so moving this up would give it null.
            LockKeys = new[] { new RailAction("Enter", "Unlock with the admin PIN", UnlockCommand,
                RailTone.Primary, true, null) };
            LockCommand = new AsyncRelayCommand(LockAsync, () => Unlocked);
            CloseRegisterCommand = new AsyncRelayCommand(AfterSale(CloseRegisterAsync), () => EntryOpen);
            SignOutCommand = new AsyncRelayCommand(SignOutAsync, CanSignOut);
            ConflictsCommand = new AsyncRelayCommand(AnswerConflictsAsync, CanAnswerConflicts);
            // The update counts the counter as idle only in entry with no full page open
            // (_workOpen is 0).
            Update = new JalmeTia.ViewModels.Updates.UpdateAtHand(services.Updates, services.Dialogs, UpdateWhy)
            {
                CounterIdle = () => InEntry() && _workOpen == 0
            };
            // Hold takes Update, so Update has to exist first. Any change to Hold refreshes the
            // screen, and its release starts a restart without awaiting it.
            Hold = new JalmeTia.ViewModels.Sync.RestoreHoldViewModel(services, Update);
            Hold.PropertyChanged += (_, _) => RefreshAll();
            Hold.Released += (_, _) => _ = RestartRegisterAsync();
            // Restore is optional; without it, none of this block is wired.
            if (services.Restore is { } restore)
            {
                // The SQLite restore gets the same idle test as the update. Both its follow hook
                // and a swap of its database lead to FollowAtCounter.
                if (restore is JalmeTia.Data.Sqlite.DatabaseRestore databaseRestore)
                {
                    databaseRestore.CounterIdle = () => InEntry() && _workOpen == 0;
                    databaseRestore.FollowAtCounter = () => FollowAtCounter();
                    databaseRestore.Database.Swapped += () => FollowAtCounter();
                }

                restore.Changed += OnRestoreChanged;
                // Dialogs.Closed is not taken to be raised on the screen, so the refresh is posted
                // to the captured loop.
                _s.Dialogs.Closed += (_, _) => OnScreenLater(RefreshAll);
            }

            // The rails are built only after every command they bind exists.
            FunctionKeys = BuildFunctionKeys();
            AltKeys = BuildAltKeys();
            ExtraKeys = BuildExtraKeys();
            // Recorded straight after the rails are built, so it matches the settings they were
            // built from.
            _railsBuiltFor = StoreVersionsKey();
            // The viewer gets this view model; setting it aside returns the screen to entry.
            Viewer = new JalmeTia.ViewModels.Viewer.ViewerViewModel(this);
            Viewer.SetAside += (_, _) => GoBackToEntry();
            // The type and discount boxes start at their defaults.
            TypeCode = DefaultTypeCode;
            DiscountText = DiscountDefaultText;
            _s.Suspended.Changed += OnSuspensionChanged;
            _s.Devices.Changed += OnDevicesChanged;
            _s.OtherRegister.StatusChanged += OnOtherRegisterStatus;
            _s.Authorization.OperatorChanged += (_, _) => RefreshAll();
            _s.Issues.Changed += (_, _) => RefreshAll();
            _s.Health.Changed += (_, _) => RefreshAll();
            _s.TakenKeys.Changed += (_, _) => RefreshAll();
            _s.Backup.Changed += (_, _) => RefreshAll();
            // The vendor portal and mail are optional services, so they are subscribed only when
            // present.
            if (_s.VendorPortal is { } vendorPortal) vendorPortal.Changed += (_, _) => RefreshAll();
            if (_s.Mail is { } mail) mail.Changed += (_, _) => RefreshAll();
            _s.Licence.AttachScreen();
            _s.Standing.Changed += (_, _) => StandingChanged();
            if (_s.Updates is { } updates)
            {
                // Update changes are posted to the captured loop. The other RefreshAll handlers
                // run on whatever thread raises their event.
                updates.Changed += (_, _) => OnScreenLater(RefreshAll);
                updates.HandedOver += (_, _) => OfferToClose();
            }

            // Two paths offer to close: the service handing the update over, and Update's Ready
            // property changing.
            Update.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(JalmeTia.ViewModels.Updates.UpdateAtHand.Ready)) OfferToClose(); };
            // A single refresh once everything is wired, so the first screen reflects the current
            // state of every service.
            RefreshAll();
            // These checks start only when no result is held yet; the tasks are discarded rather
            // than awaited, so the constructor does not wait on them.
            if (_s.Health.Clock is null) _ = _s.Health.CheckClockAsync();
            if (_s.TakenKeys.Last is null) _ = _s.TakenKeys.CheckAsync();
            // An update already downloaded and waiting is read from the desk at once.
            _ = Update.RefreshAsync();

            _s.AutomaticJobs.ReportDuplicates();
        }

        /// <summary>
        /// Takes the day and float snapshots before building, so the snapshots and the rail agree.
        /// </summary>
        private RailAction[] BuildExtraKeys()
        {
            // Uses the business date from the services' clock rather than the system date.
            _extraKeysDay = BusinessDate.Today(_s.Clock);
            _extraKeysFloatDue = OpeningFloatDue;
            return ExtraKeysNow();
        }

        /// <summary>
        /// Rebuilds through FloatChanged when the business day has moved on or the float's due
        /// state has flipped. For example, a rail built while the float was due is rebuilt once the
        /// float is entered and OpeningFloatDue turns false.
        /// </summary>
        private void FollowFloat()
        {
            var changed = _extraKeysDay != BusinessDate.Today(_s.Clock) || _extraKeysFloatDue != OpeningFloatDue;
            if (changed) FloatChanged();
        }

        /// <summary>
        /// The list order is the rail's display order. The update key comes first, and only while
        /// Update offers one.
        /// </summary>
        private RailAction[] ExtraKeysNow()
        {
            var keys = new List<RailAction>();
            if (Update.Key is { } update) keys.Add(update);
            keys.Add(new RailAction("F11", "Reports", ReportsCommand, RailTone.Normal, true, null)
            {
                Help = "Every report on one list: vendor audit, sales tax summary, daily close (Z report), vendor accounts, the settlement and the vendor list."
            });
            keys.Add(new RailAction("F12", "Settings", SettingsCommand, RailTone.Normal, true, null)
            {
                Help = "Devices, register and store, tax, display, item types, vendor sales, features, backup, security and users - and About (the version, the licence, Pinecrest's site; no PIN)."
            });
            keys.Add(new RailAction("Ctrl+D", "Devices", DevicesCommand, RailTone.Normal, false, null)
            {
                Help = "Opens Settings on Devices - the receipt printer, cash drawer, card terminal and printers: which is set up, and what drives it. Clicking a device on the status bar does the same."
            });
            keys.Add(new RailAction("Ctrl+R", "Vendor audit", VendorAuditCommand, RailTone.Normal, false, null)
            {
                Help = "Money per vendor for a period, and what each is owed - straight from the sale screen (also F11, A)."
            });
            keys.Add(ReturnsKey());
            keys.Add(new RailAction("Ctrl+I", "Report issue(s)", ReportIssueCommand, RailTone.Normal, true, null)
            {
                Help = "The company's open issues and ideas first - add a \"me too\" (Alt-M) if yours is there, or N for a new report."
            });
            // This is the only key whose fifth argument is live state rather than a constant; it
            // is frozen at build time, which is why FollowFloat watches it.
            keys.Add(new RailAction("Ctrl+O", "Opening float", OpeningFloatCommand, RailTone.Caution, OpeningFloatDue, null)
            {
                Help = "The drawer's starting cash for today: count the drawer and type what is in it. The daily close sets it against the cash taken to show what the drawer should hold, and the count at the Z report against that. Changing it asks the admin PIN."
            });
            keys.Add(JoinAgainKey);
            keys.Add(new RailAction("Ctrl+Up", "Previous line", PreviousLineCommand, RailTone.Normal, false, null)
            {
                Help = "Highlights the posted line above (the one F5 edits)."
            });
            keys.Add(new RailAction("Ctrl+Down", "Next line", NextLineCommand, RailTone.Normal, false, null)
            {
                Help = "Highlights the posted line below."
            });
            keys.Add(LockKey);
            keys.Add(new RailAction("Alt+C", "Switch cashier", SignInCommand, RailTone.Normal, false, null)
            {
                Help = "Signs a cashier in with their PIN, or switches to another (when cashier logins are on)."
            });
            keys.Add(new RailAction("Ctrl+Shift+L", "Sign out", SignOutCommand, RailTone.Normal, false, null)
            {
                Help = "Signs the cashier out (when cashier logins are on)."
            });
            keys.Add(ConflictsKey);
            // Contributes nothing in sample mode.
            keys.AddRange(SampleModeKeys);
            keys.Add(QuitKey("Closes the register, after asking if a sale is in progress. F10 no longer quits: it sat beside F9 Checkout."));
            keys.AddRange(DisplayKeys);
            // The Ctrl+G key depends on the gift-card setting at build time, so turning gift cards
            // on or off needs a rebuild to add or drop it.
            if (_s.Settings.Store.GiftCards.On)
            {
                keys.Add(new RailAction("Ctrl+G", "Gift card balance", GiftCardBalanceCommand, RailTone.Normal, false, null)
                {
                    Help = "Scan or type a gift card's code to see what it holds, without a sale (also F11, G, then F5); F7 there prints a balance slip."
                });
            }

            return keys.ToArray();
        }

        /// <summary>
        /// Several gestures map to each command: main-row and numpad keys, and with Shift for
        /// OemPlus. Each group shares one label, such as "Ctrl-+", as its last argument. A new list
        /// is built on each read.
        /// </summary>
        public IReadOnlyList<RailAction> DisplayKeys
        {
            get
            {
                const string bigger = "Draws the whole register bigger (this register only).";
                const string smaller = "Draws the whole register smaller (this register only).";
                const string textBigger = "Makes the text bigger, a step of 25% up to 400% (the signed-in cashier's own, or this register's with cashier logins off).";
                const string textSmaller = "Makes the text smaller, a step of 25% down to 100% (the signed-in cashier's own, or this register's with cashier logins off).";
                const string reset = "Back to the automatic size, fitted to the window.";
                return
                [
                    new RailAction("Ctrl+OemPlus", "Bigger", Display.ZoomInCommand, RailTone.Normal, false, "Ctrl-+") { Help = bigger },
                    new RailAction("Ctrl+Shift+OemPlus", "Bigger", Display.ZoomInCommand, RailTone.Normal, false, "Ctrl-+") { Help = bigger },
                    new RailAction("Ctrl+Add", "Bigger", Display.ZoomInCommand, RailTone.Normal, false, "Ctrl-+") { Help = bigger },
                    new RailAction("Ctrl+OemMinus", "Smaller", Display.ZoomOutCommand, RailTone.Normal, false, "Ctrl--") { Help = smaller },
                    new RailAction("Ctrl+Subtract", "Smaller", Display.ZoomOutCommand, RailTone.Normal, false, "Ctrl--") { Help = smaller },
                    new RailAction("Alt+OemPlus", "Text bigger", Display.TextBiggerCommand, RailTone.Normal, false, "Alt-+") { Help = textBigger },
                    new RailAction("Alt+Shift+OemPlus", "Text bigger", Display.TextBiggerCommand, RailTone.Normal, false, "Alt-+") { Help = textBigger },
                    new RailAction("Alt+Add", "Text bigger", Display.TextBiggerCommand, RailTone.Normal, false, "Alt-+") { Help = textBigger },
                    new RailAction("Alt+OemMinus", "Text smaller", Display.TextSmallerCommand, RailTone.Normal, false, "Alt--") { Help = textSmaller },
                    new RailAction("Alt+Subtract", "Text smaller", Display.TextSmallerCommand, RailTone.Normal, false, "Alt--") { Help = textSmaller },
                    new RailAction("Ctrl+D0", "Display size: Auto", Display.ResetCommand, RailTone.Normal, false, "Ctrl-0") { Help = reset },
                    new RailAction("Ctrl+NumPad0", "Display size: Auto", Display.ResetCommand, RailTone.Normal, false, "Ctrl-0") { Help = reset },
                ];
            }
        }

        /// <summary>
        /// Empty while already in sample mode, so training cannot be started from inside training.
        /// </summary>
        public IReadOnlyList<RailAction> SampleModeKeys
        {
            get
            {
                if (_s.SampleMode) return Array.Empty<RailAction>();
                return
                [
                    new RailAction("Ctrl+T", "Training", SampleModeCommand, RailTone.Normal, true, null)
                    {
                        Help = "Closes the register and opens training - this shop's people and settings - or made-up sample data, to train on or try it: nothing done there is kept, and quitting it opens the register again. Only with no sale on screen."
                    },
                ];
            }
        }

        public DealerAutoFill DealerTyping { get; }
        public TypeAutoFill TypeTyping { get; }

        /// <summary>The dealer's name beside the vendor box, marked when the dealer is no longer active; empty for a code the store does not know.</summary>
        public string DealerName
        {
            get
            {
                // Looks the dealer up on every read, so the name follows the code as it is typed.
                var dealer = _s.Dealers.Find(DealerCode);
                if (dealer is null) return string.Empty;
                // An inactive dealer named "Oak Stall" shows as "Oak Stall (not active)"; an
                // active one shows the bare name.
                return dealer.Active ? dealer.Name : $"{dealer.Name} (not active)";
            }
        }

        /// <summary>
        /// Exposes the same bundle the constructor was given.
        /// </summary>
        public RegisterServices Services => _s;

        /// <summary>
        /// Built in the constructor; it reads Display's sound preference each time it plays.
        /// </summary>
        public JalmeTia.ViewModels.Feedback.FeedbackSounds Sounds { get; }

        /// <summary>How the register draws itself: text size, the screen size, and window or full screen.</summary>
        public JalmeTia.ViewModels.Display.DisplayViewModel Display { get; }

        public event EventHandler? QuitRequested;

        public event EventHandler? UpdateRestarting;

        public event EventHandler<EntryField>? FocusRequested;

        /// <summary>The entry-panel F keys in display order.</summary>
        public IReadOnlyList<RailAction> FunctionKeys { get; private set; }
    }
}
