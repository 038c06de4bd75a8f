using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.StoredValue;
using JalmeTia.Core.Store;
using JalmeTia.ViewModels.Display;
using JalmeTia.ViewModels.Help;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Reports;
using JalmeTia.ViewModels.Sync;
using JalmeTia.ViewModels.TimeClock;
using JalmeTia.ViewModels.Viewer;

namespace JalmeTia.ViewModels.Sale;

/// <summary>
/// The register: the sale being rung up, its key rails, and the surfaces that take its
/// place - locked, paused, the sign-in landing, the view-only viewer and payment.
/// </summary>
public sealed partial class SaleViewModel : ObservableObject
{
    // Every action the register carries, one register: the F keys and the ones without.
    private RailAction[] BuildFunctionKeys()
    {
        // The order of adding is the order on the rail and in help. F2 stays as a blank so the
        // keys after it keep their positions.
        var keys = new List<RailAction>();

        // F1 opens the help screen, listing every key and the how-tos - type any word to search.
        keys.Add(new RailAction("F1", "Help", HelpCommand)
        {
            Help = "This screen: every key and what it does, and how-tos. Type to search."
        });

        // F2 is spare.
        keys.Add(RailAction.Blank("F2"));

        // Lookup acts on whichever field has focus. A single pick acts at once, even when only one
        // kind matches.
        keys.Add(new RailAction("F3", "Lookup", LookupCommand)
        {
            Help = "Looks up what is typed in the field you are in - vendors, item types and customers at once. Any match: a list of the matches by kind to pick from, and the pick acts at once - even when one kind alone matches. Nothing typed: asks which to look up."
        });
        // Clocking in or out neither changes the sale nor signs anyone in or out.
        keys.Add(new RailAction("F4", "Time clock", TimeClockCommand)
        {
            Help = "Clock in or out: type your clock code and Enter - it clocks you in, or out if you are in, and says how long you worked this time and this pay period. The sale on screen stays as it is, and nobody is signed in or out of the register."
        });

        // Vendor and type cannot be edited on a posted line, so changing either means deleting the
        // line and entering it again.
        keys.Add(new RailAction("F5", "Edit item", EditLineCommand, RailTone.Positive)
        {
            Help = "Changes or deletes the highlighted posted line. Vendor and type cannot change: delete and re-enter."
        });
        // F6 is left out entirely when store discounts are off, rather than shown as a blank like
        // F2, so the array is one key shorter in that case.
        keys.AddRange(_s.Settings.Store.StoreDiscount == StoreDiscountMode.Off
            ? Array.Empty<RailAction>()
            : [new RailAction("F6", "Store discount", StoreDiscountCommand, RailTone.Positive)
                {
                    // The help text is shared with other places through StoreDiscountHelp.
                    Help = StoreDiscountHelp
                }]);
        // The rate applies to this invoice only. The store's setting is untouched.
        keys.Add(new RailAction("F7", "Tax rate", TaxRateCommand)
        {
            Help = "Changes the sales tax rate for this invoice only."
        });
        // A cleared cart is still recorded as cancelled, not discarded.
        keys.Add(new RailAction("F8", "Clear cart", VoidCommand, RailTone.Danger)
        {
            Help = "Clears the whole cart on screen, after asking - nothing is sold. It is kept on record as cancelled."
        });
        // SaleFinishedCommand takes a TenderChoice. The F9 key passes none, so the tender is asked
        // for.
        keys.Add(new RailAction("F9", "Checkout", SaleFinishedCommand, RailTone.Primary)
        {
            Help = "Asks how the customer is paying - 1 cash, 2 card, 3 check, 4 split - and opens payment ready for it."
        });
        // Closing signs the cashier out and returns to the landing. A cart on screen is asked
        // about first.
        keys.Add(new RailAction("F10", "Close register", CloseRegisterCommand, RailTone.Caution)
        {
            Help = "Closes the register to its landing screen, signing the cashier out - as VMM's F10 did. Enter opens it again; Ctrl-Q there quits the program. A sale in the cart is asked about first: return to it, or forfeit it (recorded as cancelled)."
        });
        return keys.ToArray();
    }

    /// <summary>The Ctrl+Q quit key, with the help text the surface gives it.</summary>
    public RailAction QuitKey(string help) => new("Ctrl+Q", "Quit", QuitCommand, RailTone.Danger) { Help = help };

    /// <summary>Closes the program, as the window's X - carried on every surface, off the rail.</summary>
    public RailAction CloseProgramKey => new("Alt+F4", "Close the program", QuitCommand,
        RailTone.Normal, ShowOnRail: false) { Help = "Closes the program, as the window's X does. With a sale on screen it asks first." };

    // The Alt-F row.
    public IReadOnlyList<RailAction> AltKeys { get; private set; } = [];

    /// <summary>
    /// The Alt row always holds nine slots, Alt+F1 to Alt+F9, in order. An action that is turned
    /// off becomes a blank in its slot, so the other keys keep their positions.
    /// </summary>
    private RailAction[] BuildAltKeys()
        => new[]
        {
            _s.Settings.Store.Layaways.On
                ? new RailAction("Alt+F1", "Layaways", LayawaysCommand, RailTone.Positive)
                {
                    Help = "The layaways: find one by code or customer, take a payment, complete it once paid, or cancel it."
                }
                : RailAction.Blank("Alt+F1"),
            new RailAction("Alt+F2", "Save Cart", SaveInvoiceCommand, RailTone.Positive)
            {
                Help = "Parks the sale with a note (the customer went to the car) so the register is free."
            },
            new RailAction("Alt+F3", "Recall Cart", RecallInvoiceCommand, RailTone.Positive)
            {
                Help = "Brings back a parked sale."
            },
            RailAction.Blank("Alt+F4"),
            new RailAction("Alt+F5", "Store search", StoreSearchCommand, RailTone.Search)
            {
                Help = StoreSearchHelp
            },
            new RailAction("Alt+F6", "Vendor payment", DealerPaymentCommand, RailTone.Positive)
            {
                Help = "A vendor pays on account (rent, charges): pick the vendor, see what they owe, take cash, a check or a card. Not a sale - no tax, not in the vendors' sales; it has its own receipt and its own line on the daily close."
            },
            _s.Settings.Store.GiftCards.On
                ? new RailAction("Alt+F7", "Gift card sale", GiftCardSaleCommand)
                {
                    Help = "Puts a gift card on the sale: a digital card (the register makes its code and prints it on a slip of its own), a physical card (scan its code), or more money onto a card already sold (F4). Not taxed, not a vendor's."
                }
                : RailAction.Blank("Alt+F7"),
            RailAction.Blank("Alt+F8"),
            _invoice.TaxSetup.AllowExemptSales
                ? new RailAction("Alt+F9", "Exempt invoice", ExemptInvoiceCommand, RailTone.Caution)
                {
                    Help = "Makes the whole invoice tax-exempt, for a customer with a tax ID."
                }
                : RailAction.Blank("Alt+F9")
        };

    /// <summary>The key line after the Alt one.</summary>
    public IReadOnlyList<RailAction> ExtraKeys { get; private set; } = [];

    /// <summary>
    /// The same Ctrl+E key and command stay in both cases. Only the label and help change when
    /// returns are off, because corrections stay available either way.
    /// </summary>
    private RailAction ReturnsKey()
        => _s.Settings.Store.AllowReturns
            ? new RailAction("Ctrl+E", "Returns / corrections", ReturnsCommand)
            {
                Help = "Finds a completed sale to take goods back from, or to correct (a line on the wrong vendor)."
            }
            : new RailAction("Ctrl+E", "Corrections", ReturnsCommand)
            {
                Help = "Finds a completed sale to correct (a line on the wrong vendor). Returns are off for this company (Settings > Features)."
            };

    /// <summary>
    /// Keys built with showOnRail false, such as the close-program key, still answer in
    /// ActiveShortcuts but get no button.
    /// </summary>
    public IEnumerable<RailAction> ExtraButtons => ExtraKeys.Where(k => k.ShowOnRail);

    /// <summary>
    /// The rail shows the F keys, then the visible extra keys. The Alt row is never on the rail.
    /// </summary>
    public IReadOnlyList<RailAction> RailButtons =>
        [.. FunctionKeys, .. ExtraButtons];

    /// <summary>The keys the open surface answers: a covering surface's own keys, payment's
    /// actions ahead of the register's, or the register's F keys, Alt row and key line.</summary>
    public IEnumerable<RailAction> ActiveShortcuts
    {
        get
        {
            switch (Mode)
            {
                case RegisterMode.Locked:
                    // While locked, only the lock's keys answer: no F keys, no quit through the
                    // register's rails.
                    return LockKeys;
                case RegisterMode.Paused:
                    // The pause surface answers its own keys and the close-program key, never the
                    // sale keys underneath.
                    return [.. Hold.Keys, CloseProgramKey];
                case RegisterMode.SignIn:
                    // The landing's (PIN while it waits for one).
                    return [.. LandingPin?.LiveKeys ?? SignInKeys, CloseProgramKey];
                case RegisterMode.Viewer:
                    return [.. Viewer.Keys, LockKey, CloseProgramKey];
                case RegisterMode.Payment:
                    // Mode is Payment only when Payment is set, so this pattern always matches
                    // there. If it does not match, the break falls through to the register's own
                    // full key set below.
                    if (Payment is { } pay)
                    {
                        // Payment's actions come first, so a key that both payment and the
                        // register define is found on payment's action first.
                        return
                        [
                            ..pay.Actions,
                            ..FunctionKeys,
                            ..AltKeys,
                            ..ExtraKeys,
                        ];
                    }

                    break;
            }

            // This set serves the Sale mode, and any case above that did not return.
            return [.. FunctionKeys, .. AltKeys, .. ExtraKeys];
        }
    }

    /// <summary>
    /// This is derived on each read, never stored. Anything bound to it, or to IsPaused and
    /// IsSignInWaiting, needs a change notification whenever the lock, the hold, the landing, the
    /// sign-in requirement, the read-only flag, the cart or the payment changes.
    /// </summary>
    public RegisterMode Mode
    {
        get
        {
            // Locked is checked first, so the PIN lock covers every other surface, even a pause or
            // a payment in progress.
            if (IsLocked)
            {
                return RegisterMode.Locked;
            }

            // A paused hold comes before the landing, so a restored hold waits on its own surface
            // even while a sign-in is owed.
            if (Hold.IsPaused)
            {
                return RegisterMode.Paused;
            }

            // An open landing always shows. A required sign-in shows it only while no payment is
            // open, so a payment already under way is never hidden behind the landing.
            if (_landing != default || (SignInRequired && Payment is null))
            {
                return RegisterMode.SignIn;
            }

            // The viewer covers the register only while the counter is idle. A read-only register
            // with a cart or a payment still shows the sale or payment surface.
            if (IsReadOnly && Counter == CounterStage.Clear)
            {
                return RegisterMode.Viewer;
            }
            // Payment is decided by whether a payment surface exists, not by the counter stage.
            return Payment is null ? RegisterMode.Sale : RegisterMode.Payment;
        }
    }

    /// <summary>Where the counter stands, whoever drew it.</summary>
    public CounterStage Counter => Payment switch
    {
        null => _invoice.IsEmpty ? CounterStage.Clear : CounterStage.Cart,
        { Phase: PaymentPhase.Asking } => CounterStage.Asking,
        { Phase: PaymentPhase.Complete } => CounterStage.Complete,
        { HasApprovedCards: true } => CounterStage.CardsTaken,
        { Phase: PaymentPhase.NotRecorded } => CounterStage.NotRecorded,
        _ => CounterStage.Paying
    };

    /// <summary>None of the surfaces that wait in their own place instead of the sale - locked,
    /// paused, the sign-in landing - covers it.</summary>
    private bool Uncovered =>
        Mode is not (RegisterMode.Locked or RegisterMode.Paused or RegisterMode.SignIn);

    /// <summary>Quitting is refused while the lock waits for the terminal, or while cards are
    /// taken or a payment is not yet recorded.</summary>
    private bool CanQuit() =>
        !LockWaitsForTerminal && Counter is not (CounterStage.CardsTaken or CounterStage.NotRecorded);

    /// <summary>
    /// F1 on the register and on the landing both use this one command.
    /// </summary>
    public IAsyncRelayCommand HelpCommand { get; }

    /// <summary>The mouse wheel's keyboard side: Ctrl held, up is bigger and down smaller -
    /// only on a surface whose keys carry the text-size command. True when something stepped.</summary>
    public bool TextSizeByWheel(bool up)
    {
        // Up means bigger. The command is whichever Display exposes for that direction.
        IRelayCommand? command = up ? Display.TextBiggerCommand : Display.TextSmallerCommand;
        // The wheel steps only when the open surface itself carries that exact command among its
        // keys, so a covering surface without the text-size keys ignores the wheel. A command that
        // cannot execute, for example at a size limit, also returns false.
        if (!ActiveShortcuts.Any(a => a.Command == command) || !command.CanExecute(null))
        {
        // Returning false leaves the wheel event for the caller to handle, for example as a
        // scroll.
        return false;
    }

        // CanExecute was checked just above, so Execute here acts.
        command.Execute(null);
        return true;
    }

    /// <summary>The input panel's own keys, as the company's line-discount mode lays them out.</summary>
    public static IReadOnlyList<HelpKey> TypingKeysFor(LineDiscountMode discount) =>
    [
        new("Enter", "Next field / post the line",
            discount == LineDiscountMode.Disabled
                ? "In the entry row, moves Vendor, Inv #, Type, Description, Price; in Price it posts the line."
                : "In the entry row, moves Vendor, Inv #, Type, Description, Price; in Price (or Disc) it posts the line."),
        new("Tab", "Post the line, or next field",
            discount == LineDiscountMode.Disabled
                ? "Posts the line once every required field is filled, whichever field is in. Otherwise moves to the next field the line requires - Inv # and the Dealer field only when the company requires them; Disc is greyed (discounts are turned off). In a list of matches, takes the highlighted one; a vendor or type typed that names two asks which, as Enter does. Shift+Tab goes back."
                : "Posts the line once every required field is filled, whichever field is in. Otherwise moves to the next field the line requires, skipping Disc - and Inv # and the Dealer field unless the company requires them. In a list of matches, takes the highlighted one; a vendor or type typed that names two asks which, as Enter does. Shift+Tab goes back."),
        .. discount switch
        {
            LineDiscountMode.Both =>
            [
                new("Shift+4 ($)", "Discount in dollars",
                    "In any box of the entry row but Description, sets Discount's % / $ switch to dollars (only Description types a $): the number becomes dollars off the whole line ($5) instead of a percent. It asks the admin PIN as the line posts."),
                new("Shift+5 (%)", "Discount in percent",
                    "In any box of the entry row but Description, sets Discount's % / $ switch back to a percent (only Description types a %); the number typed stays. Clicking the switch flips it too."),
            ],
            // The two single-kind companies keep no % / $ switch at all - there is only the one
            // way to give a discount - so there's no keypress to document here.
            LineDiscountMode.PercentOnly =>
            [
                new("Discount", "Percent only",
                    "This company gives percent discounts only: the % / $ switch is fixed on %, and dollars are refused when the line posts."),
            ],
            LineDiscountMode.DollarsOnly =>
            [
                new("Discount", "Dollars only",
                    "This company gives discounts in dollars only: the % / $ switch is fixed on $, and a percent is refused when the line posts. A vendor's own sale still fills in."),
            ],
            _ => Array.Empty<HelpKey>(),
        },
        new("'", "Repeat vendor", "In Vendor, an apostrophe puts the previous line's vendor back."),
        new("Ctrl+wheel", "Text bigger / smaller", "Holding Ctrl, the mouse wheel makes the text bigger (up) or smaller (down), a step of 25% a turn, as Alt-+ and Alt-- do."),
        new("Up / Down", "Choose a match", "While a list of matching vendors or types is open under the field, moves the highlight."),
        new("Esc", "Drop the suggestion", "In Vendor or Type, takes back what the register filled in and closes the list."),
    ];
    /// <summary>
    /// These commands are get-only, so each must be assigned in the constructor. The rails read
    /// them when they are built, and a null there would give a key with no action.
    /// </summary>
    public IAsyncRelayCommand CustomerLookupCommand { get; }
    public IAsyncRelayCommand DealerLookupCommand { get; }
    public IAsyncRelayCommand TypeLookupCommand { get; }
    public IAsyncRelayCommand EditLineCommand { get; }
    public IAsyncRelayCommand StoreDiscountCommand { get; }
    public IAsyncRelayCommand TaxRateCommand { get; }
    public IAsyncRelayCommand VoidCommand { get; }
    public IAsyncRelayCommand<TenderChoice?> SaleFinishedCommand { get; }
    public IAsyncRelayCommand QuitCommand { get; }
    public IAsyncRelayCommand SaveInvoiceCommand { get; }
    public IAsyncRelayCommand RecallInvoiceCommand { get; }
    public IAsyncRelayCommand StoreSearchCommand { get; }
    public IAsyncRelayCommand TimeClockCommand { get; }
    /// <summary>
    /// The time clock dialog is awaited before refreshing, because clocking in or out can change
    /// what the register shows. The sale itself is untouched.
    /// </summary>
    private async Task TimeClockAsync()
    {
        await _s.Dialogs.ShowAsync(new TimeClockViewModel(_s.TimeClock, _s.Settings.Station.StationName));
        // Everything is refreshed, not just one part, since the dialog may have changed several
        // bound values.
        RefreshAll();
    }
    public IAsyncRelayCommand GiftCardSaleCommand { get; }
    public IAsyncRelayCommand GiftCardBalanceCommand { get; }
    public IAsyncRelayCommand LayawaysCommand { get; }

    /// <summary>The gift cards on the sale, one a line - the receipt's own list, for the screen.</summary>
    public string GiftCardsText => string.Join(Environment.NewLine,
        _invoice.GiftCards.Select(c => c.Reload
            ? $"{c.Card.Label} {Money.Format(c.Amount)} loaded onto it (not taxed)"
            : $"{c.Card.Label} {Money.Format(c.Amount)} (not taxed)"));
    /// <summary>
    /// A vendor payment is kept apart from the sale: no tax, no vendor sales. It has its own
    /// receipt.
    /// </summary>
    public IAsyncRelayCommand DealerPaymentCommand { get; }
    /// <summary>
    /// This is paired with OpeningFloatDue, which reads whether today's float count is already
    /// recorded.
    /// </summary>
    public IAsyncRelayCommand OpeningFloatCommand { get; }

    /// <summary>The opening float count is still owed today: no float count is recorded for
    /// this register and today's drawer. Never owed on a read-only register.</summary>
    public bool OpeningFloatDue
        => !IsReadOnly && DrawerCount.LatestOf( _s.DrawerCounts.All(),
            _s.Settings.Station.RegisterNumber, _s.Settings.Station.StationName,
            BusinessDate.Today(_s.Clock), DrawerCountKind.OpeningFloat,
            RegisterNow.DrawerOf(_s, BusinessDate.Today(_s.Clock))) is null;

    /// <summary>
    /// Exempt is the one synchronous command on the Alt row. It only flips the invoice state, with
    /// no dialog to await.
    /// </summary>
    public IRelayCommand ExemptInvoiceCommand { get; }
    public IAsyncRelayCommand<EntryField> EnterCommand { get; }
    public IAsyncRelayCommand<EntryField> TabCommand { get; }
    public IAsyncRelayCommand SettingsCommand { get; }
    public IAsyncRelayCommand DevicesCommand { get; }
    public IAsyncRelayCommand VendorAuditCommand { get; }
    public IAsyncRelayCommand ReturnsCommand { get; }
    public IAsyncRelayCommand ReportsCommand { get; }
    public IAsyncRelayCommand ReportIssueCommand { get; }
    /// <summary>
    /// This backs the apostrophe key in Vendor, which puts back the previous line's vendor.
    /// </summary>
    public IRelayCommand PreviousLineCommand { get; }
    // IsLocked is the PIN lock.
    public bool IsLocked => _s.Pins.IsLocked;
    /// <summary>
    /// Hold is the source of the pause state that Mode reads.
    /// </summary>
    public RestoreHoldViewModel Hold { get; }
    /// <summary>The register waits on the paused surface for a restored hold.</summary>
    public bool IsPaused => Mode == RegisterMode.Paused;

    /// <summary>The sign-in landing is up.</summary>
    public bool IsSignInWaiting => Mode == RegisterMode.SignIn;

    /// <summary>Nobody can sign in from here: cashier logins are on and every cashier is turned
    /// off - an admin turns one back on, or cashier logins off, in Settings &gt; Security.</summary>
    public bool NobodyCanSignIn => SignIn is { CashierLogins: true } && _s.Pins.Problem is null
                                               && !_s.Pins.Cashiers.Any(u => u.Active);

    /// <summary>A sign-in is still required, and somebody on the list could give it.</summary>
    private bool SettingsWaits => SignInRequired && !NobodyCanSignIn;

    /// <summary>The landing's keys: any key to go on, F1, the ways back, F12 when nobody can
    /// sign in, quit, then the display keys.</summary>
    public IReadOnlyList<RailAction> SignInKeys =>
        [
            new RailAction("Enter", "Continue", LandingContinueCommand, RailTone.Primary,
                ShowOnRail: true, KeyLabel: "Any key")
            {
                // Any key works here, not only Enter. KeyLabel only changes what the button
                // shows, while the bound key stays Enter.
                Help = "Any key goes on: with cashier logins on, to your PIN - type it and Enter, and whoever's PIN it is signs in; otherwise the register opens."
            },
            new RailAction("F1", "Help", HelpCommand)
            {
                Help = "This screen's keys."
            },
            ..LandingWaysBack,
            ..NobodyCanSignIn
                ? [new RailAction("F12", "Settings (admin PIN)", SettingsCommand, RailTone.Caution)
                    {
                        // F12 is offered only in this state, so an admin can reach Settings
                        // without anyone signed in.
                        Help = "Nobody on the list can sign in: every user is turned off. An admin turns one back on, or cashier logins off, in Settings > Security (the admin PIN)."
                    }]
                : Array.Empty<RailAction>(),
            QuitKey("Closes the program. With a sale on screen it asks first - and cancelling that sale needs someone signed in."),
            ..DisplayKeys
        ];
    /// <summary>
    /// Hidden landing keys, such as the close-program key added in ActiveShortcuts, still answer
    /// but get no button.
    /// </summary>
    public IEnumerable<RailAction> SignInButtons => SignInKeys.Where(k => k.ShowOnRail);
}
