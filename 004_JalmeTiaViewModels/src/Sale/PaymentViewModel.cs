/*
 * Runs the payment step of a sale. The constructor prices the invoice at its card price through a
 * cash-discount plan, fills the starting tender fields and binds each rail key to a relay command
 * whose can-execute check reads the phase, the typed settlement and the register's standing. Every
 * edit to the cash, check or card text goes through Recalculate, which builds a Settlement from
 * the text and the card, machine-card and stored-value lists, updates the display strings and the
 * cash discount, and re-checks the commands. Phase goes from Taking to Asking inside an
 * AskingScope and back again, and leaves Taking only once, through End, to Complete or
 * NotRecorded. Card charges and voids are remembered in the services' unresolved-card store, so a
 * new charge first settles this sale's and earlier sales' open attempts. CompleteAsync makes one
 * Sales.Complete call, turns each exception it catches into a way to recover, then opens the
 * drawer and prints the receipt and any gift card slips.
 */
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Receipts;
using JalmeTia.Core.Sales;
using JalmeTia.Core.StoredValue;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sync;
using JalmeTia.Data;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Feedback;
using JalmeTia.ViewModels.Infrastructure;
using System.Threading;
using JalmeTia.Devices;
using JalmeTia.Devices.Drawers;
using JalmeTia.Devices.Settings;

namespace JalmeTia.ViewModels.Sale;

/// <summary>
/// The payment screen: what the sale costs, what the customer hands over, and the single write that
/// completes it.
///
/// Cash and check are booked exactly as typed. Card goes to the card terminal (or is typed into a
/// separate card machine). A card attempt the terminal did not answer is not a decline: the attempt is
/// remembered against the sale, and no new card is charged until the terminal is asked about it again
/// or the operator overrides it with the admin PIN.
/// </summary>
public sealed partial class PaymentViewModel : ObservableObject
{
    /// <summary>
    /// Shared register services: settings, devices, the sales book, logs, dialogs and the
    /// unresolved-card store.
    /// </summary>
    private readonly RegisterServices _services;
    /// <summary>
    /// The sale being paid; its cash discount and gift cards are changed here as tenders and
    /// refusals come in.
    /// </summary>
    private readonly Invoice _invoice;
    private readonly FeedbackSounds _sounds;
    /// <summary>
    /// Set only while a charge is waiting on the terminal, so Exit can cancel it; cleared before
    /// its token source is disposed.
    /// </summary>
    private CancellationTokenSource? _sending;
    /// <summary>
    /// Counts charge attempts on this page and forms the suffix of each terminal reference.
    /// </summary>
    private int _attempt;
    /// <summary>
    /// The drawer watch that FinishAsync subscribed to while the next sale waits for the drawer to
    /// shut; null when not subscribed.
    /// </summary>
    private DrawerWatch? _waitingForDrawer;
    /// <summary>
    /// Set once the page has raised Finished, so a second Enter, Esc or drawer event cannot raise
    /// it again.
    /// </summary>
    private bool _left;
    /// <summary>
    /// True while an earlier sale's unrecorded card charge may stand in the way; it keeps Alt-V
    /// enabled and is refreshed from LeftOver after each change.
    /// </summary>
    private bool _leftOver;
    private readonly IReadOnlyDictionary<string, string> _giftCardCodes;

    public const string CashMeanwhile = "Cash or another tender can be taken now: the card attempt stays remembered, and Alt-C asks the terminal about it before any new charge.";

    public const string VoidLastCardKey = "Alt+L";

    /// <summary>
    /// Counts void attempts, for the "-V" suffix of each void reference.
    /// </summary>
    private int _voids;
    /// <summary>
    /// The store's cash-discount terms, read once when the page opens.
    /// </summary>
    private readonly ShopCashDiscount _cashTerms;
    /// <summary>
    /// The sale total with no cash discount, which every path falls back to when no plan applies.
    /// </summary>
    private decimal _cardPrice;
    /// <summary>
    /// The discount plan for this invoice, or null when the plan does not apply; null sends every
    /// price calculation down the card-price path.
    /// </summary>
    private CashDiscountPlan? _cashPlan;
    /// <summary>
    /// True once the cashier has typed a card amount; while it is false, Recalculate keeps filling
    /// the card field with what is left to pay.
    /// </summary>
    private bool _cardTyped;
    /// <summary>
    /// Raised only inside SetCardAmount, so the change handler does not count a program-written
    /// amount as typed.
    /// </summary>
    private bool _settingCard;
    /// <summary>
    /// Backs the lazily built ExactCashCommand.
    /// </summary>
    private IRelayCommand? _exactCash;

    public const string TakeCardOffKey = "Alt+T";

    public const string NotOnRecord = "A card sold on the old system can be spent once its balance is brought over; until then take another tender, and tell the office.";

    /// <summary>What Alt+C says before a card terminal is set up on this register.</summary>
    public const string NoCardTerminal =
        "No card terminal is set up on this register (F12 Settings > Devices), so a card cannot be taken here. Take cash or a check instead.";

    /// <summary>The title of the dialog that offers an earlier sale's unrecorded card charge to this sale.</summary>
    public const string LeftOverTitle = "Card already charged";

    /// <summary>
    /// Set when the write refused a gift card or load outright; while set, Held blocks completion
    /// until Alt-T takes the card off.
    /// </summary>
    private bool _onlyTakeOff;

    private const string RemovedWithCardTaken = " This sale cannot be recorded here, and a card was charged for it: Alt-S prints a slip of what was taken and anything still owed, to ring the sale up on another register with the payment as already taken.";

    public const string NoCashDrawer = "No cash drawer is set up on this register (F12 Settings > Devices), so it did not open.";

    public const string NoReceiptPrinter = "No receipt printer is set up on this register (F12 Settings > Devices), so no receipt printed. The sale is complete.";

    public const string SlipsNotPrinted = "A digital gift card's slip did not print, and its code is printed nowhere else: Alt-P tries again. Once this sale is left, it cannot be printed.";

    /// <summary>
    /// Set while the leave-anyway dialog for unprinted slips is open, so FinishAsync cannot open it
    /// twice.
    /// </summary>
    private bool _finishing;

    public const string CloseTheDrawer = "Close the cash drawer: the next sale starts when it is shut.";

    /// <summary>
    /// The context the page was built on, captured so drawer events raised on another thread can be
    /// posted back to it.
    /// </summary>
    private readonly SynchronizationContext? _screen = SynchronizationContext.Current;
    /// <summary>
    /// Each card taken on this sale, paired with the reference the unresolved-card store gave it,
    /// so TakeOff can release the right record.
    /// </summary>
    private readonly List<(CardPayment card, string reference)> _taken = new();

    /// <summary>Gift cards this sale sold whose digital slip has not printed yet, by account id.</summary>
    private readonly HashSet<string> _slipsToPrint = new(StringComparer.Ordinal);

    /// <summary>
    /// Order matters here: the discount is cleared and the plan worked out before any tender text
    /// is set, because setting the text fires the change handlers, which read the plan.
    /// </summary>
    public PaymentViewModel(RegisterServices services, Invoice invoice, FeedbackSounds? sounds = null,
        TenderChoice start = TenderChoice.Split, IReadOnlyDictionary<string, string>? giftCardCodes = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(invoice);
        _services = services;
        _invoice = invoice;
        _sounds = sounds ?? FeedbackSounds.None;
        _giftCardCodes = giftCardCodes ?? new Dictionary<string, string>();
        // Clears any cash discount left on the invoice from an earlier visit to this page;
        // ShowTotals and CompleteAsync set it again from the tenders actually taken.
        invoice.SetCashDiscount(null);
        _cashTerms = services.Settings.Store.CashDiscount;
        PriceAtCardPrice();
        // The total starts at the card price and moves toward the cash price only as eligible
        // tenders are entered.
        Total = _cardPrice;

        ApplyGiftCardCommand = new RelayCommand(ApplyGiftCard, () => GiftCardsOn && Taking);
        ApplyStoreCreditCommand = new RelayCommand(ApplyStoreCredit, () => StoreCreditOn && Taking && _invoice.Customer is not null);
        // Undo works on stored value only, and only while tenders are still being taken.
        UndoStoredValueCommand = new RelayCommand(UndoStoredValue, () => StoredValue.Count > 0 && Taking);
        TakeCardOffCommand = new RelayCommand(TakeCardOff, () => RefusedCard is not null && Taking);
        SendToTerminalCommand = new AsyncRelayCommand(SendToTerminalAsync, CanSendToTerminal);
        VoidLastCardCommand = new AsyncRelayCommand(VoidLastCardAsync, CanVoidLastCard);
        // Alt-V is offered in three cases: this sale has an unanswered attempt, a void went
        // unanswered, or an earlier sale left a card charge that no sale recorded.
        OverrideCardAttemptCommand = new AsyncRelayCommand(OverrideCardAttemptAsync,
            () => Taking && (_services.UnresolvedCards.For(SaleKey) is not null || VoidUnresolved is not null || _leftOver));
        CompleteCommand = new AsyncRelayCommand(CompleteAsync, CanComplete);
        // Reprint also covers the NOT RECORDED slip; it is disabled while anything is printing, so
        // two prints cannot overlap.
        ReprintCommand = new AsyncRelayCommand(PrintReceiptAsync, () => (IsComplete || NotRecorded) && !IsPrinting);
        PrintOnOfficeCommand = new AsyncRelayCommand(PrintOnOfficeAsync, CanPrintOnOffice);
        ReturnCommand = new RelayCommand(Return, CanReturn);
        ExitCommand = new RelayCommand(Exit);
        NextSaleCommand = new AsyncRelayCommand(FinishAsync, () => IsComplete);
        // A layaway is refused once a card is approved or stored value is applied, because those
        // payments would have to go with the sale, and on a read-only register.
        LayawayCommand = new RelayCommand(RequestLayaway,
            () => LayawaysOn && Taking && !HasApprovedCards && StoredValue.Count == 0 && !_services.Standing.IsReadOnly);

        // RefreshCommands walks this list, so only the commands bound here are re-checked
        // automatically; ExactCashCommand is not here and is notified in OnPhaseChanged instead.
        Actions =
        [
            new RailAction("Alt+S", "Sale complete", CompleteCommand, RailTone.Positive, true, null)
            {
                Help = "Completes the sale when it is paid in full: the receipt prints and the drawer opens for cash. On a register taken out of use with a card already charged, it prints the NOT RECORDED slip instead - paid in full or not."
            },
            SeparateCardMachine
                ? new RailAction("Alt+C", "Card machine", SendToTerminalCommand, RailTone.Primary, true, null)
                {
                    Help = "Shows the card amount large, to type into the separate card machine: Enter when it approves, Esc if it is declined. No card details are asked for."
                }
                : new RailAction("Alt+C", "Card to terminal", SendToTerminalCommand, RailTone.Primary, true, null)
                {
                    Help = "Sends the card amount to the card terminal and waits for its answer."
                },
            new RailAction(VoidLastCardKey, "Void last card", VoidLastCardCommand, RailTone.Caution, false, null)
            {
                Help = "Voids the last card approved on this sale on the card terminal and takes it off the payment, so it can be run again - for a card run as the wrong type (credit for debit). While an earlier void has no answer yet, it asks about that card first. Greyed on a terminal that cannot void from the register: void it on the terminal by the reference shown beside the card."
            },
            new RailAction("Alt+V", "Card attempt checked", OverrideCardAttemptCommand, RailTone.Caution, false, null)
            {
                Help = "After a card attempt the terminal could not answer: once the card terminal's last transaction shows it did not go through, lets a new attempt be sent (the admin PIN; written to the activity log). After a void (Alt-L) the terminal could not answer: asks what the terminal shows - Y still charged keeps the card on the sale so it can complete, N not charged takes it off so cash can be taken (the admin PIN; logged)."
            },
            new RailAction("Alt+P", "Print receipt again", ReprintCommand, RailTone.Normal, true, null)
            {
                Help = "Prints another copy of the receipt for a completed sale - or, for a sale this register could not record, the NOT RECORDED slip again."
            },
            new RailAction("Alt+O", "Use office printer", PrintOnOfficeCommand, RailTone.Normal, true, null)
            {
                Help = "When the receipt did not print, prints it on the office printer instead, on a Letter page to cut out and hand over. Only offered when Settings allows it and an office printer is set up; never done without this key."
            },
            .. (GiftCardsOn
                ? new[]
                {
                    new RailAction("Alt+G", "Apply gift card", ApplyGiftCardCommand, RailTone.Normal, true, null)
                    {
                        Help = "Looks up the gift card code typed (or scanned) and uses what it holds, up to what is due; the rest is paid another way."
                    }
                }
                : Array.Empty<RailAction>()),
            .. (StoreCreditOn
                ? new[]
                {
                    new RailAction("Alt+K", "Apply store credit", ApplyStoreCreditCommand, RailTone.Normal, true, null)
                    {
                        Help = "Uses the customer's store credit, up to what is due. The customer must be on the sale (F3 finds them)."
                    }
                }
                : Array.Empty<RailAction>()),
            .. (GiftCardsOn || StoreCreditOn
                ? new[]
                {
                    new RailAction("Alt+U", "Undo card / credit", UndoStoredValueCommand, RailTone.Normal, true, null)
                    {
                        Help = "Takes the last gift card or store credit back off this payment, before the sale is complete."
                    }
                }
                : Array.Empty<RailAction>()),
            .. (GiftCardsOn
                ? new[]
                {
                    new RailAction(TakeCardOffKey, "Take card off", TakeCardOffCommand, RailTone.Caution, false, null)
                    {
                        Help = "When a gift card sold on this sale was sold on another register at the same moment - or a card loaded on it was changed there meanwhile - the sale is not recorded: this takes that card or load off the sale, keeping what was already taken, so the rest can complete."
                    }
                }
                : Array.Empty<RailAction>()),
            .. (LayawaysOn
                ? new[]
                {
                    new RailAction("Alt+A", "Layaway", LayawayCommand, RailTone.Normal, true, null)
                    {
                        Help = "Sets the goods aside for the customer with a deposit, instead of selling them now (VMM's key)."
                    }
                }
                : Array.Empty<RailAction>()),
            new RailAction("Alt+R", "Return to sale", ReturnCommand, RailTone.Normal, true, null)
            {
                Help = "Goes back to line entry to add or change items, or to park the sale."
            },
            new RailAction("Alt+X", "Exit (Esc)", ExitCommand, RailTone.Normal, true, null)
            {
                Help = "Leaves the payment panel."
            },
            new RailAction("Esc", "Exit", ExitCommand, RailTone.Normal, false, null)
            {
                Help = "Leaves the payment panel."
            },
            new RailAction("Enter", "Next sale", NextSaleCommand, RailTone.Normal, false, null)
            {
                Help = "After the sale is complete, starts the next one. The sale screen's own screens - F12 Settings, F11 Reports, F4 Time clock, F10 Close register, Ctrl-E, Alt-F5 - start it too, then open."
            },
        ];

        // Start is set before the tender text, because the text's change handlers run Recalculate.
        Start = start;
        CheckNumber = string.Empty;
        // Written through SetCardAmount so the card field is not marked as typed and can follow
        // the balance later.
        SetCardAmount(0);
        // Only a check start prefills the check, with the price a check pays; any other start
        // leaves it at zero.
        CheckText = Money.Format(start == TenderChoice.Check ? PriceFor(TenderKind.Check) : 0);
        // A split start prefills cash with the cash price, so the sale can be completed at once. A
        // cash start leaves cash empty so the cashier types what was handed over. Every other
        // start sets it to zero.
        CashText = start switch
        {
            TenderChoice.Cash => string.Empty,
            TenderChoice.Split => Money.Format(PriceFor(TenderKind.Cash)),
            _ => Money.Format(0),
        };
        if (start == TenderChoice.Cash)
        {
            SetCardAmount(0);
        }
        if (start == TenderChoice.GiftCard)
        {
            SetCardAmount(0);
        }
        // Runs without following the balance, so the card field stays at zero when the page opens
        // instead of being filled with what is left.
        Recalculate(followBalance: false);

        (FocusField, Message) = start switch
        {
            TenderChoice.Cash => (PaymentField.Cash,
                "Cash: type what the customer hands over (" + Money.Format(Total) + " or more), or E for the exact amount; the change is worked out. Alt-S completes."),
            TenderChoice.Card when !CardTerminalSetUp => (PaymentField.Cash, NoCardTerminal),
            TenderChoice.Card when SeparateCardMachine => (PaymentField.Card,
                "Card: type " + Money.Format(Total) + " into the card machine. Enter when it approves; Alt-C shows the amount again."),
            TenderChoice.Card => (PaymentField.Card,
                "Card: Enter or Alt-C sends " + Money.Format(Total) + " to the card terminal."),
            TenderChoice.Check => (PaymentField.CheckNumber,
                "Check for " + Money.Format(Total) + ": type the check number, then Alt-S."),
            TenderChoice.GiftCard => (PaymentField.GiftCard,
                "Gift card: scan or type its code, then Alt-G. What it does not cover is paid another way."),
            TenderChoice.Split when !CardTerminalSetUp => (PaymentField.Cash,
                "Cash is filled in with the total. Type 0 to pay by check. " + NoCardTerminal),
            _ => (PaymentField.Cash, Message),
        };
        // Marks the no-terminal message set above for a card start as a problem rather than plain
        // information.
        if (start == TenderChoice.Card && !CardTerminalSetUp)
        {
            MessageKind = PaymentMessageKind.Problem;
        }
        // A store-credit start applies the credit at once; ApplyStoreCredit itself says why when
        // no customer is attached.
        if (start == TenderChoice.StoreCredit)
        {
            ApplyStoreCredit();
        }
        // Counted once here; the settle and override paths refresh it after they change the store.
        _leftOver = LeftOver().Count > 0;
    }

    /// <summary>
    /// The key this sale's own unanswered attempt is remembered under in the unresolved-card store.
    /// </summary>
    private string SaleKey => UnresolvedCardAttempts.SaleKey(_invoice);

    /// <summary>Card charges earlier sales left unresolved on this register, other than parked ones.</summary>
    private IReadOnlyList<KeyValuePair<string, UnresolvedCardAttempts.Unresolved>> LeftOver()
        => _services.UnresolvedCards.LeftOver(_invoice.Id, () => _services.Suspended.List().Select(p => p.Invoice.Id));

    /// <summary>
    /// Every taken card is both shown in Cards and remembered in the store, which gives back the
    /// reference kept in _taken; a card on the sale can therefore be found again if the page is
    /// lost before the write.
    /// </summary>
    private void Take(CardPayment card, string reference, object? foundBy = null)
    {
        Cards.Add(card);
        _taken.Add((card, _services.UnresolvedCards.RememberTaken(_invoice, card, reference, _services.Clock.Now, foundBy)));
        OnPropertyChanged(nameof(HasApprovedCards));
    }

    /// <summary>
    /// Undoes Take: drops the card from the sale and, when Take had paired it, passes the store
    /// reference to Booked and forgets the pairing.
    /// </summary>
    private void TakeOff(CardPayment card)
    {
        Cards.Remove(card);
        var index = _taken.FindIndex(t => t.card == card);
        if (index >= 0)
        {
            _services.UnresolvedCards.Booked(_taken[index].reference);
            _taken.RemoveAt(index);
        }
        OnPropertyChanged(nameof(HasApprovedCards));
    }

    /// <summary>
    /// These flags are read from settings each time they are used, not cached.
    /// </summary>
    public bool GiftCardsOn => _services.Settings.Store.GiftCards.On;

    public bool StoreCreditOn => _services.Settings.Store.AllowStoreCredit;

    public bool LayawaysOn => _services.Settings.Store.Layaways.On;

    [ObservableProperty]
    public partial string GiftCardCode { get; set; } = string.Empty;

    /// <summary>
    /// Gift cards and store credit applied to this payment, in the order applied; Undo takes the
    /// last one off.
    /// </summary>
    public ObservableCollection<StoredValueApplied> StoredValue { get; } = new();

    public IRelayCommand ApplyGiftCardCommand { get; }

    /// <summary>Alt+V: the override when the register still holds an unresolved card attempt or void.</summary>
    public IAsyncRelayCommand OverrideCardAttemptCommand { get; }

    /// <summary>Alt+L: asks the card terminal to void the last approved card and takes it off the payment.</summary>
    public IAsyncRelayCommand VoidLastCardCommand { get; }

    /// <summary>The card whose void the terminal did not answer; the sale is held while it is set.</summary>
    public CardPayment? VoidUnresolved { get; private set; }

    /// <summary>
    /// Voiding needs a terminal that, once unwrapped by Unguarded, supports IPaymentTerminalVoid,
    /// and at least one card from that terminal; cards on a separate machine are kept in
    /// MachineCards and cannot be voided here.
    /// </summary>
    private bool CanVoidLastCard()
        => Cards.Count > 0 && Taking && !_services.Standing.IsReadOnly &&
           PaymentTerminals.Unguarded(_services.Devices.PaymentTerminal) is IPaymentTerminalVoid;

    /// <summary>
    /// The can-execute check is repeated because the method can also be reached directly.
    /// </summary>
    private async Task VoidLastCardAsync()
    {
        if (!CanVoidLastCard())
        {
            return;
        }
        // A void left unanswered is asked about again first, as long as that card is still on the
        // sale; otherwise the most recent card is voided.
        var card = VoidUnresolved is { } unresolved && Cards.Contains(unresolved)
            ? unresolved
            : Cards[Cards.Count - 1];
        // References take the next sale number plus a void count: with next number 1042, the
        // second void on this page becomes "1042-V2". The invariant culture keeps digits and
        // format the same on any locale.
        _voids++;
        var reference = string.Create(CultureInfo.InvariantCulture, $"{_services.Sales.NextNumber}-V{_voids}");
        PaymentOutcome outcome;
        // Ask moves the phase to Asking, which disables every other command; disposing the scope
        // puts it back to Taking even if the void throws.
        using (Ask(TerminalWork.Void))
        {
            Say($"Voiding {card.Masked} {Money.Format(card.Amount)} on the card terminal...", PaymentMessageKind.Busy);
            outcome = await PaymentTerminals.VoidAsync(_services.Devices.PaymentTerminal, card, reference, default);
        }
        // The third argument marks the log line as a success only for an approved void.
        _services.Log.Write("Card terminal",
            $"void {reference} {card.Masked} {Money.Format(card.Amount)} (ref {card.ProcessorReference}): {outcome.Message}",
            outcome is PaymentOutcome.Approved);
        switch (outcome)
        {
            // An approved void takes the card off and lets the card field fill with what is now
            // due, so the card can be run again.
            case PaymentOutcome.Approved:
                VoidUnresolved = null;
                TakeOff(card);
                Recalculate(followBalance: true);
                Say($"Voided: {card.Masked} {Money.Format(card.Amount)} is not charged. Alt-C sends the card again.", PaymentMessageKind.Success);
                _sounds.Play(SoundCue.CardApproved);
                break;
            // No answer: the card stays on the sale and VoidUnresolved makes Held true, so the
            // sale cannot complete until Alt-L gets an answer or Alt-V overrides.
            case PaymentOutcome.Unknown:
                VoidUnresolved = card;
                Say(outcome.Message + " The sale is held: Alt-L asks again; once the terminal shows the card still charged, Alt-V (admin PIN) keeps it on the sale and lets the sale complete.",
                    PaymentMessageKind.Problem);
                _sounds.Play(SoundCue.Error);
                break;
            // Declined or failed: the card stays charged and on the sale, and any earlier
            // unanswered void state is cleared.
            default:
                VoidUnresolved = null;
                Say($"Not voided - {outcome.Message} The card stays on the sale (reference {card.ProcessorReference}).", PaymentMessageKind.Problem);
                _sounds.Play(SoundCue.Error);
                break;
        }
        RefreshCommands();
    }

    public IRelayCommand ApplyStoreCreditCommand { get; }

    public IRelayCommand UndoStoredValueCommand { get; }

    public event EventHandler? LayawayRequested;

    /// <summary>
    /// Clears the cash discount before handing the sale to the layaway flow, so no discount goes
    /// with it.
    /// </summary>
    private void RequestLayaway()
    {
        if (LayawayCommand.CanExecute(null))
        {
            _invoice.SetCashDiscount(null);
            LayawayRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// What non-cash tenders still leave unpaid, never below zero; ExactCash is negative when
    /// cards, checks and stored value already pay more than the total.
    /// </summary>
    private decimal StillToCover => Math.Max(0, ExactCash(0));

    /// <summary>
    /// Works out the plan from the invoice as it stands; TakeCardOff calls it again after removing
    /// a gift card, because the total changes.
    /// </summary>
    private void PriceAtCardPrice()
    {
        var plan = CashDiscountPlan.For(_invoice, _cashTerms);
        _cardPrice = plan.CardTotal;
        _cashPlan = plan.Applies ? plan : null;
    }

    /// <summary>What this sale costs when it is paid with <paramref name="kind"/> tender.</summary>
    private decimal PriceFor(TenderKind kind)
    {
        // Card price when no plan applies or this tender kind is not covered by the terms.
        if (_cashPlan is not { } plan || !plan.Terms.Eligible(kind))
        {
            return _cardPrice;
        }
        // With nothing paid by an ineligible tender, the whole sale gets the discounted price.
        return plan.TotalFor(0);
    }

    /// <summary>
    /// Text that is not a number counts as zero here; Current instead treats it as no settlement at
    /// all.
    /// </summary>
    private decimal CheckTyped
        => NumberText.TryDecimal(CheckText, out var amount, 0) ? amount : 0;

    /// <summary>The non-cash tenders so far, split into those the cash discount covers and those it does not.</summary>
    private (decimal eligible, decimal ineligible) NonCash(decimal check)
    {
        // Card payments count only their Goods part, so a card fee is not treated as paying for
        // goods; machine cards are always ineligible.
        decimal eligible = 0;
        var ineligible = Cards.Sum(c => c.Goods) + MachineCards.Sum(m => m.Amount);

        // With no plan, every tender falls into the ineligible part.
        void Add(TenderKind kind, decimal amount)
        {
            if (_cashPlan?.Terms.Eligible(kind) ?? false)
            {
                eligible += amount;
                return;
            }
            ineligible += amount;
        }

        // The check counts as a tender kind the terms may or may not cover, like each applied gift
        // card or store credit.
        Add(TenderKind.Check, check);
        foreach (var applied in StoredValue)
        {
            Add(applied.Tender.Kind, applied.Tender.Amount);
        }
        return (eligible, ineligible);
    }

    /// <summary>
    /// With a plan, the total depends on how much is paid by ineligible tenders; extraIneligible
    /// lets callers include a card amount typed but not yet charged.
    /// </summary>
    private decimal TotalWith(decimal check, decimal extraIneligible = 0)
    {
        if (_cashPlan is not { } plan)
        {
            return _cardPrice;
        }
        var (eligible, ineligible) = NonCash(check);
        return plan.TotalFor(plan.NonEligibleFor(eligible, ineligible + extraIneligible));
    }

    /// <summary>
    /// Cash that pays exactly: the total for these tenders minus everything that is not cash. With
    /// no plan, a 50.00 total, a 20.00 check and a 10.00 card gives 20.00. The extra ineligible
    /// amount both raises the total and is taken off as paid.
    /// </summary>
    private decimal ExactCash(decimal extraIneligible)
    {
        var check = CheckTyped;
        return TotalWith(check, extraIneligible) - check -
               Cards.Sum(c => c.Goods) - MachineCards.Sum(c => c.Amount) - StoredValue.Sum(s => s.Tender.Amount) -
               extraIneligible;
    }

    /// <summary>True when the cash discount applies to cash, so a card amount moves the total.</summary>
    private bool CardMovesTheTotal => _cashPlan?.Terms?.OnCash ?? false;

    /// <summary>
    /// Without a total that moves, the settlement's own limit applies. Otherwise the card may take
    /// at most what the plan allows as ineligible given the eligible tenders, minus ineligible
    /// tenders already taken, and never less than zero.
    /// </summary>
    private decimal CardLimit(Settlement s)
    {
        if (!CardMovesTheTotal)
        {
            return s.CardChargeLimit;
        }
        var (eligible, ineligible) = NonCash(s.Check);
        return Math.Max(0, _cashPlan!.MostNonEligible(eligible) - ineligible);
    }

    /// <summary>
    /// The amount the card field is filled with. With no moving total it is what remains, capped by
    /// the limit: 30.00 remaining with a 25.00 limit fills 25.00. With a moving total, the typed
    /// cash counts as eligible and the card covers the ineligible rest.
    /// </summary>
    private decimal CardForTheRest(Settlement s)
    {
        if (!CardMovesTheTotal)
        {
            return Math.Min(s.Remaining, s.CardChargeLimit);
        }
        var (eligible, ineligible) = NonCash(s.Check);
        return Math.Min(Math.Max(0, _cashPlan!.NonEligibleCovering(eligible + Math.Max(0, s.Cash)) - ineligible), CardLimit(s));
    }

    /// <summary>
    /// Only called when CardMovesTheTotal is true, which needs a plan; the card limit caps the
    /// result.
    /// </summary>
    private decimal IneligibleRest(Settlement s)
    {
        var (eligible, ineligible) = NonCash(s.Check);
        return Math.Min(Math.Max(0, _cashPlan!.NonEligibleCovering(eligible) - ineligible), CardLimit(s));
    }

    /// <summary>How much a gift card or store credit of <paramref name="kind"/> may take off this sale.</summary>
    private decimal StoredValueRoom(TenderKind kind)
    {
        // With no plan, stored value may cover whatever is still unpaid.
        if (_cashPlan is not { } plan)
        {
            return StillToCover;
        }
        // An eligible kind may cover the eligible part still due, given the ineligible tenders,
        // less the eligible tenders already entered.
        if (plan.Terms.Eligible(kind))
        {
            var (eligible, ineligible) = NonCash(CheckTyped);
            return Math.Max(0, plan.EligibleDue(ineligible) - eligible);
        }
        // An ineligible kind under a moving total gets the same room a card would; when cash or
        // check is not a number, it falls back to what is still unpaid.
        if (CardMovesTheTotal && Current is { } s)
        {
            return IneligibleRest(s);
        }
        return StillToCover;
    }

    [ObservableProperty]
    public partial string CashDiscountText { get; private set; } = string.Empty;

    /// <summary>
    /// Brings the discount, total, remaining and problem text in line with the tenders, counting a
    /// typed card amount as if it were already paid.
    /// </summary>
    private void ShowTotals(Settlement? s)
    {
        if (IsComplete)
        {
            return; // the completed invoice stands on screen, unchanged by anything typed since
        }

        // Without a plan the settlement's total stands; if there is no settlement, the current
        // total is kept.
        var total = s?.Total ?? Total;
        if (_cashPlan is { } plan && s is not null)
        {
            // A typed card amount counts only while it is a positive amount within the card limit;
            // anything else is treated as zero so it cannot push the total about.
            var entered = CardMovesTheTotal && NumberText.TryDecimal(CardAmountText, out var c, 0) && c > 0
                          && c <= CardLimit(s) ? c : 0;
            var (eligible, ineligible) = NonCash(s.Check);
            var nonEligible = plan.NonEligibleFor(eligible, ineligible + entered);
            var discount = plan.DiscountFor(nonEligible);
            // The invoice carries the discount as it would stand right now, or none when it comes
            // to zero.
            _invoice.SetCashDiscount(discount == 0 ? null : new CashDiscountGiven(plan.Terms, discount));
            total = plan.TotalFor(nonEligible);
            CashDiscountText = DescribeCashDiscount(plan, nonEligible, discount);
            // Remaining is worked out again against the discounted total; when the settlement has
            // no other problem, it replaces the problem text with how much is still due.
            RemainingText = Money.Format(Math.Max(0, total - s.Paid));
            if (s.ProblemBesidesDue is null && s.Remaining > 0)
            {
                ProblemText = RemainingText + " still due.";
            }
        }
        else
        {
            CashDiscountText = string.Empty;
        }

        // Total is a plain property, so it and its text are notified only when the value actually
        // changes.
        if (total != Total)
        {
            Total = total;
            OnPropertyChanged(nameof(Total));
            OnPropertyChanged(nameof(TotalText));
        }
    }

    /// <summary>
    /// Picks one of three wordings: everything is paid by eligible tenders, some is paid by card
    /// and a discount still applies, or the discount is wiped out.
    /// </summary>
    private static string DescribeCashDiscount(CashDiscountPlan plan, decimal nonEligible, decimal discount)
    {
        var terms = plan.Terms.Label;
        var tenders = plan.Terms.TendersText;
        if (nonEligible <= 0)
        {
            return "Cash price " + Money.Format(plan.TotalFor(0)) + " (" + terms + " " + Money.Format(discount) + " off before tax), paid by " +
                tenders + ". Card price " + Money.Format(plan.CardTotal) + ".";
        }
        return discount > 0
            ? terms + " " + Money.Format(discount) + " off before tax, on the part paid by " + tenders + "; a card pays the card price."
            : "Card price " + Money.Format(plan.CardTotal) + ". Paid by " + tenders + ": " +
              Money.Format(plan.TotalFor(0)) + " (" + terms + " " + Money.Format(plan.DiscountFor(0)) +
              " off before tax).";
    }

    /// <summary>Writes the card amount without counting it as typed by the cashier.</summary>
    private void SetCardAmount(decimal amount)
    {
        // The flag keeps OnCardAmountTextChanged from marking this write as typed by the cashier.
        _settingCard = true;
        try
        {
            CardAmountText = Money.Format(amount);
            // Also clears any earlier mark that the cashier had typed an amount, so the field
            // follows the balance again.
            _cardTyped = false;
        }
        finally
        {
            _settingCard = false;
        }
    }

    /// <summary>
    /// Built on first use; it is not in Actions, so phase changes notify it directly.
    /// </summary>
    public IRelayCommand ExactCashCommand
        => _exactCash ??= new RelayCommand(CashExact, () => !IsComplete);

    /// <summary>
    /// The E key: fills cash with exactly what is left after the other tenders.
    /// </summary>
    public void CashExact()
    {
        if (IsComplete)
        {
            return;
        }
        // Only a card amount the cashier typed is taken off; an amount filled in automatically is
        // ignored. With no plan, 40.00 still to cover and 15.00 typed gives 25.00 cash.
        var card = _cardTyped && NumberText.TryDecimal(CardAmountText, out var typed, 0) ? Math.Max(0, typed) : 0;
        CashText = Money.Format(Math.Max(0, CardMovesTheTotal ? ExactCash(card) : StillToCover - card));
    }

    /// <summary>
    /// The command's check is repeated because the handler can be called directly.
    /// </summary>
    private void ApplyGiftCard()
    {
        if (!ApplyGiftCardCommand.CanExecute(null))
        {
            return;
        }
        // Only the first item of the lookup's result is used here; a null card means the code was
        // not recognised.
        var card = _services.StoredValueBook.ReadGiftCard(GiftCardCode).Item1;
        if (card is null)
        {
            Say("That is not a gift card code. Scan it again or type all of it.", PaymentMessageKind.Problem);
            return;
        }
        // The code is cleared only once it was recognised, so a mistyped code stays in the field
        // for correction.
        GiftCardCode = string.Empty;
        Apply(card, TenderKind.GiftCard);
    }

    private void ApplyStoreCredit()
    {
        // The message names the missing customer when there is none; otherwise it says store
        // credit is off.
        if (!ApplyStoreCreditCommand.CanExecute(null))
        {
            Say(_invoice.Customer is null
                    ? "Store credit belongs to a customer: attach them to the sale first (F3 finds them)."
                    : "Store credit is off.",
                PaymentMessageKind.Problem);
            return;
        }
        Apply(StoredValueRef.ForCustomer(_invoice.Customer!), TenderKind.StoreCredit);
    }

    /// <summary>
    /// Checks run in this order, and the first failure stops: already on this payment, being loaded
    /// on this same sale, held by another register, empty or overdrawn, then no room left.
    /// </summary>
    private void Apply(StoredValueRef account, TenderKind kind)
    {
        // One entry per account, so a card cannot pay twice.
        if (StoredValue.Any(v => v.Tender.StoredValue?.AccountId == account.AccountId))
        {
            Say(account.Label + " is on this payment already.", PaymentMessageKind.Problem);
            return;
        }
        if (_invoice.GiftCards.Any(c => c.Reload && c.Card.AccountId == account.AccountId))
        {
            Say(
                account.Label + " is being loaded on this sale: pay for the load another way.",
                PaymentMessageKind.Problem);
            _sounds.Play(SoundCue.Error);
            return;
        }
        // A non-null reply names whoever is holding the account.
        var heldBy = _services.HeldByConflict(HoldKind.StoredValue, account.AccountId);
        if (heldBy is not null)
        {
            Say(heldBy, PaymentMessageKind.Problem);
            _sounds.Play(SoundCue.Error);
            return;
        }
        var balance = _services.StoredValueBook.Balance(account.AccountId);
        // A zero balance on a gift card the book has no record of gets the not-on-record wording,
        // which points to bringing the balance over instead of calling it empty.
        if (balance <= 0)
        {
            Say(
                kind == TenderKind.GiftCard && !_services.StoredValueBook.OnRecord(account.AccountId)
                    ? account.Label + " is not on record here. " + NotOnRecord
                    : account.Label + " holds nothing" +
                      (balance < 0 ? " (it is overdrawn - tell the office)" : string.Empty) + ".",
                PaymentMessageKind.Problem);
            _sounds.Play(SoundCue.Error);
            return;
        }
        // Takes the smaller of the balance and the room left: with 80.00 on the card and 35.00 of
        // room, 35.00 is applied and 45.00 stays on it.
        var take = Math.Min(balance, StoredValueRoom(kind));
        if (take <= 0)
        {
            Say("Nothing is left to pay with it.", PaymentMessageKind.Problem);
            return;
        }
        // The balance left is kept with the entry so the receipt can show it.
        StoredValue.Add(new StoredValueApplied(new Tender(kind, take, null, null) { StoredValue = account }, balance - take));
        // Cash drops to what still has to be covered, which Recalculate then reads.
        CashText = Money.Format(StillToCover);
        Say(
            account.Label + ": " + Money.Format(take) + " applied, " + Money.Format(balance - take) + " left on it." +
            (StillToCover > 0 ? " " + Money.Format(StillToCover) + " still to pay another way." : " Alt-S completes the sale."),
            PaymentMessageKind.Success);
        Recalculate(followBalance: true);
    }

    /// <summary>
    /// Runs when the write finds the account holds less than was asked for. Any entry for that
    /// account is replaced by one that takes what it holds now, up to the room left, and the sale
    /// stays open for the rest.
    /// </summary>
    private void TakeOnlyWhatIsLeft(StoredValueShortException spent)
    {
        var existing = StoredValue.FirstOrDefault(s => s.Tender.StoredValue?.AccountId == spent.Account.AccountId);
        if (existing is not null)
        {
            StoredValue.Remove(existing);
        }
        // A negative balance counts as zero, so the entry is simply dropped.
        var balance = Math.Max(0, spent.Balance);
        // When no entry for the account was found, the new entry is treated as a gift card.
        var take = Math.Min(balance, StoredValueRoom(existing?.Tender.Kind ?? TenderKind.GiftCard));
        if (take > 0)
        {
            StoredValue.Add(new StoredValueApplied(
                new Tender(existing?.Tender.Kind ?? TenderKind.GiftCard, take, null, null)
                {
                    StoredValue = spent.Account
                },
                balance - take));
        }
        CashText = Money.Format(StillToCover);
        Say(
            spent.Message + " " + (take > 0 ? Money.Format(take) + " taken from it; " : "Taken off this payment; ") +
            Money.Format(StillToCover) + " still to pay another way.",
            PaymentMessageKind.Problem);
        _sounds.Play(SoundCue.Error);
        // The log records what was taken and what had been asked for, and is marked not
        // successful.
        _services.Log.Write("Sale", "sale not completed: " + spent.Account.Label +
            " spent on another register at the same moment - " + Money.Format(take) +
            " taken from it instead of " + Money.Format(spent.Asked), false);
        Recalculate(followBalance: true);
    }

    public IRelayCommand TakeCardOffCommand { get; }

    /// <summary>The gift card the write refused; only taking it off lets the sale go on.</summary>
    public StoredValueRef? RefusedCard { get; private set; }

    /// <summary>
    /// The sale stays open; the refused card is remembered so Alt-T can remove it.
    /// </summary>
    private void CardRefused(StoredValueRef card, string message)
    {
        RefusedCard = card;
        Say(message, PaymentMessageKind.Problem);
        _sounds.Play(SoundCue.Error);
        _services.Log.Write("Sale", "sale not completed: " + card.ForLog + " refused inside the write - nothing recorded", false);
        RefreshCommands();
    }

    /// <summary>
    /// The amount the invoice sells or loads onto that account, or zero when it is not on the
    /// invoice.
    /// </summary>
    private decimal LoadOnto(StoredValueRef card)
        => _invoice.GiftCards.FirstOrDefault(c => c.Card.AccountId == card.AccountId)?.Amount ?? 0;

    /// <summary>
    /// Takes a refused gift card or load off the invoice, then reprices, because the goods total
    /// has changed.
    /// </summary>
    private void TakeCardOff()
    {
        if (RefusedCard is not { } card || !Taking)
        {
            return;
        }
        var sold = _invoice.GiftCards.FirstOrDefault(c => c.Card.AccountId == card.AccountId);
        // The cash handed over is read before the reprice, so any surplus can be given back.
        var handed = NumberText.TryDecimal(CashText, out var cash, 0) ? Math.Max(0, cash) : 0;
        _invoice.RemoveGiftCard(card.AccountId);
        RefusedCard = null;
        // Clears the hold, so completion is possible again.
        _onlyTakeOff = false;
        PriceAtCardPrice();
        // Total is set directly, because the plan has just been rebuilt for the smaller invoice.
        Total = TotalWith(CheckTyped);
        OnPropertyChanged(nameof(Total));
        // Cash is cut to what is still due: 100.00 handed over with 60.00 due sets cash to 60.00
        // and says to give back 40.00.
        var kept = Math.Min(handed, StillToCover);
        CashText = Money.Format(kept);
        Recalculate(followBalance: true);
        var said = card.Label + (sold is null ? string.Empty : " (" + Money.Format(sold.Amount) + ")") +
                   " taken off this sale. Total " + Money.Format(Total) + "." +
                   (handed > kept ? " Give back " + Money.Format(handed - kept) + " of the cash handed over." : string.Empty);
        // Three wordings: an empty sale, which still points to voiding a charged card; non-cash
        // tenders now over the total, which points to voiding the last card; and the normal case.
        if (_invoice.IsEmpty)
        {
            Say(said + (HasApprovedCards
                    ? " Nothing is left on the sale, but a card was charged for it: " + VoidLastCardKey.Replace('+', '-') + " voids it."
                    : " Nothing is left on the sale: Alt-R goes back to it, to add something or void it."),
                PaymentMessageKind.Problem);
        }
        else if (Current is { NonCashOverTotal: true })
        {
            Say(said + " The card and other payments are more than the total now: " + VoidLastCardKey.Replace('+', '-') + " voids the last card.",
                PaymentMessageKind.Problem);
        }
        else
        {
            Say(said + (StillToCover > 0 ? " " + Money.Format(StillToCover) + " still to pay." : " Alt-S completes the sale."),
                PaymentMessageKind.Info);
        }
        _services.Log.Write("Sale", card.ForLog + " taken off the sale after the write refused it", null);
    }

    /// <summary>
    /// Takes the most recently applied gift card or store credit off.
    /// </summary>
    private void UndoStoredValue()
    {
        if (StoredValue.Count == 0 || !Taking)
        {
            return;
        }
        var last = StoredValue[StoredValue.Count - 1];
        StoredValue.RemoveAt(StoredValue.Count - 1);
        // Cash is reset to what now has to be covered, before recalculating.
        CashText = Money.Format(StillToCover);
        Say(last.Tender.StoredValue?.Label + " taken off this payment.", PaymentMessageKind.Info);
        Recalculate(followBalance: true);
    }

    /// <summary>What the cashier chose to pay with when the sale reached the payment page.</summary>
    public TenderChoice Start { get; }

    /// <summary>The field that takes the keyboard when the page opens.</summary>
    public PaymentField FocusField { get; }

    /// <summary>
    /// Raised once, when the page is left after completing or after a NOT RECORDED sale.
    /// </summary>
    public event EventHandler? Finished;

    /// <summary>
    /// Raised when the cashier goes back to line entry.
    /// </summary>
    public event EventHandler? Returned;

    public IReadOnlyList<RailAction> Actions { get; }

    /// <summary>
    /// Changed in the constructor, ShowTotals and TakeCardOff, which raise its notifications
    /// themselves.
    /// </summary>
    public decimal Total { get; private set; }

    public string TotalText => Money.Format(Total);

    [ObservableProperty]
    public partial string CashText { get; set; }

    [ObservableProperty]
    public partial string CheckText { get; set; }

    [ObservableProperty]
    public partial string CheckNumber { get; set; }

    [ObservableProperty]
    public partial string CardAmountText { get; set; }

    /// <summary>
    /// Terminal cards on this sale; add and remove them only through Take and TakeOff, so the
    /// unresolved-card store stays in step.
    /// </summary>
    public ObservableCollection<CardPayment> Cards { get; } = new();

    /// <summary>Cards approved on a separate card machine, by amount.</summary>
    public ObservableCollection<MachineCardPayment> MachineCards { get; } = new();

    [ObservableProperty]
    public partial string PaidText { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial string ChangeText { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial string RemainingText { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial string ProblemText { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial string Message { get; private set; } = "Cash is filled in with the total. Type 0 to pay by check or card.";

    [ObservableProperty]
    public partial PaymentMessageKind MessageKind { get; private set; }

    [ObservableProperty]
    public partial PaymentPhase Phase { get; private set; }

    /// <summary>What the card terminal is being asked while <see cref="IsSending"/>.</summary>
    public TerminalWork Asking { get; private set; }

    /// <summary>
    /// Tenders can be changed only in this phase; Ask and End both refuse to start from any other.
    /// </summary>
    private bool Taking => Phase == PaymentPhase.Taking;

    /// <summary>
    /// True while the terminal or the card-machine dialog is being asked.
    /// </summary>
    public bool IsSending => Phase == PaymentPhase.Asking;

    /// <summary>
    /// Throws unless the phase is Taking, so two terminal requests can never overlap; callers wrap
    /// the returned scope in using so Taking comes back.
    /// </summary>
    private AskingScope Ask(TerminalWork work)
    {
        if (!Taking)
        {
            throw new InvalidOperationException($"The card terminal cannot be asked ({work}) while the payment is {Phase}.");
        }
        Asking = work;
        Phase = PaymentPhase.Asking;
        return new AskingScope(this);
    }

    /// <summary>
    /// Completion is final: only Taking may end, and only in Complete or NotRecorded; after that,
    /// Ask and End both throw.
    /// </summary>
    private void End(PaymentPhase end)
    {
        if (!Taking || end is not (PaymentPhase.Complete or PaymentPhase.NotRecorded))
        {
            throw new InvalidOperationException($"The payment cannot go from {Phase} to {end}.");
        }
        Phase = end;
    }

    /// <summary>
    /// While true, reprint and office print stay disabled, through OnIsPrintingChanged.
    /// </summary>
    [ObservableProperty]
    public partial bool IsPrinting { get; private set; }

    public bool IsComplete => Phase == PaymentPhase.Complete;

    [ObservableProperty]
    public partial CompletedSale? Sale { get; private set; }

    [ObservableProperty]
    public partial string ReceiptPreview { get; private set; } = string.Empty;

    /// <summary>
    /// Covers both terminal and separate-machine cards; changes are notified by hand wherever the
    /// lists change.
    /// </summary>
    public bool HasApprovedCards => Cards.Count > 0 || MachineCards.Count > 0;

    public IAsyncRelayCommand SendToTerminalCommand { get; }

    public IAsyncRelayCommand CompleteCommand { get; }

    public IAsyncRelayCommand ReprintCommand { get; }

    /// <summary>Alt+R: back to line entry.</summary>
    public IRelayCommand ReturnCommand { get; }

    /// <summary>Alt+X or Esc: leaves the payment panel.</summary>
    public IRelayCommand ExitCommand { get; }

    /// <summary>Enter starts the next sale once this one is complete.</summary>
    public IAsyncRelayCommand NextSaleCommand { get; }

    public IRelayCommand LayawayCommand { get; }

    /// <summary>The money picture for the entries as typed; null while cash or check is not an amount.</summary>
    public Settlement? Current
    {
        // A fresh Settlement on each read, so callers see the current text and lists.
        get
        {
            // Either field failing to parse means there is no settlement; Recalculate then shows
            // the amounts problem.
            if (!NumberText.TryDecimal(CashText, out var cash, 0) || !NumberText.TryDecimal(CheckText, out var check, 0))
            {
                return null;
            }
            // The total counts the typed check, but not a typed card amount that has not been
            // charged yet.
            return new Settlement(
                TotalWith(check),
                cash,
                check,
                CheckNumber,
                [.. Cards],
                [.. StoredValue.Select(v => v.Tender)],
                [.. MachineCards.Select(m => m.Amount)]);
        }
    }

    /// <summary>
    /// Recomputes everything shown from the current entries and re-checks commands; followBalance
    /// also refills the card amount.
    /// </summary>
    private void Recalculate(bool followBalance = false)
    {
        var s = Current;
        if (s is null)
        {
            // All three amounts are cleared rather than left showing old numbers.
            PaidText = ChangeText = RemainingText = string.Empty;
            ProblemText = "Cash and check must be amounts.";
        }
        else
        {
            PaidText = Money.Format(s.Paid);
            ChangeText = Money.Format(s.ChangeDue);
            RemainingText = Money.Format(s.Remaining);
            ProblemText = s.Problem ?? string.Empty;
            // The card field follows what is left only until the cashier types into it or the sale
            // completes.
            if (followBalance && !IsComplete && !_cardTyped)
            {
                SetCardAmount(CardForTheRest(s));
            }
        }
        // ShowTotals runs last, because with a plan it replaces the remaining and problem text set
        // above with discounted values.
        ShowTotals(s);
        RefreshCommands();
    }

    /// <summary>
    /// Re-checks every rail command after anything that can change what may be done.
    /// </summary>
    private void RefreshCommands()
    {
        foreach (var action in Actions)
        {
            action.Command.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Anything other than NotConfigured counts as set up, even a terminal that is offline.
    /// </summary>
    public bool CardTerminalSetUp
        => _services.Devices.PaymentTerminal.Status.State != DeviceState.NotConfigured;

    public bool SeparateCardMachine => _services.Devices.PaymentTerminal.IsSeparateMachine;

    public string CardHint => SeparateCardMachine
        ? "Enter or Alt-C shows it to type into the card machine"
        : "Enter or Alt-C sends it to the terminal";

    /// <summary>Called once the page shows: a card sale on a separate card machine shows the amount at once.</summary>
    public async Task OpenedAsync()
    {
        // Also runs on a read-only register, so SendToTerminalAsync can say why no card is taken
        // instead of doing nothing.
        if (Start == TenderChoice.Card && SeparateCardMachine &&
            (CanSendToTerminal() || _services.Standing.IsReadOnly))
        {
            await SendToTerminalAsync();
        }
    }

    /// <summary>
    /// The amount must be positive, exact to the cent (12.345 is refused, because rounding changes
    /// it) and within the card limit for the current settlement.
    /// </summary>
    private bool CanSendToTerminal()
    {
        if (CardTerminalSetUp && Taking && !_services.Standing.IsReadOnly &&
            Current is { } s &&
            NumberText.TryDecimal(CardAmountText, out var amount, 0) && amount > 0 && amount == Money.Round(amount))
        {
            return amount <= CardLimit(s);
        }
        return false;
    }

    private async Task SendToTerminalAsync()
    {
        // A register taken out of use explains itself before anything else is checked, while the
        // sale is still open.
        if (!IsComplete && !NotRecorded && _services.Standing.Current is { } cause)
        {
            Say(cause.Describe(null) + " No card is charged here: ring the sale up on another register.", PaymentMessageKind.Problem);
            RefreshCommands();
            return;
        }
        if (!CanSendToTerminal())
        {
            return;
        }
        // Parsing cannot fail here; CanSendToTerminal has already checked the amount.
        NumberText.TryDecimal(CardAmountText, out var amount, 0);
        // A separate machine skips the unresolved-attempt checks, because nothing is sent to it
        // from here.
        if (SeparateCardMachine)
        {
            await OnCardMachineAsync(amount);
            return;
        }

        var terminal = _services.Devices.PaymentTerminal;
        // This sale's own unanswered attempt is settled first; a false result means no charge is
        // sent this time.
        if (_services.UnresolvedCards.For(SaleKey) is not null && !await LastAttemptResolvedAsync())
        {
            return;
        }
        // Earlier sales' unrecorded charges come next; one that is still open blocks the new
        // charge.
        if (!await LeftOverSettledAsync())
        {
            return;
        }

        CardFeeCharge? charge;
        // The fee choice happens under its own Ask scope, which ends before the charge scope
        // begins, so the two never nest.
        using (Ask(TerminalWork.CardType))
        {
            charge = await TerminalCharge.AskAsync(_services, amount, true);
        }
        // A null charge means nothing was sent.
        if (charge is null)
        {
            Say("Nothing was sent to the card terminal. Alt-C to send the card again, or take another tender.", PaymentMessageKind.Info);
            RefreshCommands();
            return;
        }

        // Each send gets a fresh reference made of the next sale number and the attempt count, for
        // example "1042-3", so the terminal's transactions can be told apart.
        _attempt++;
        var reference = string.Create(CultureInfo.InvariantCulture, $"{_services.Sales.NextNumber}-{_attempt}");
        PaymentOutcome outcome;
        // _sending exposes the token, so Esc in Exit can cancel the wait; it is cleared in finally
        // before the source is disposed.
        using (Ask(TerminalWork.Charge))
        using (var sending = new CancellationTokenSource())
        {
            _sending = sending;
            try
            {
                Say("Sent " + Money.Format(charge.Total) + TerminalCharge.WithFeeSaid(charge) +
                    " to the card terminal. Waiting for the customer... (Esc cancels)", PaymentMessageKind.Busy);
                outcome = await terminal.RequestPaymentAsync(new PaymentRequest(charge.Total, reference), _sending.Token);
            }
            finally
            {
                _sending = null;
            }
        }

        CardPayment? booked = null;
        switch (outcome)
        {
            // The approved payment is booked through the fee charge, which splits off any fee; the
            // card field is released to follow the balance.
            case PaymentOutcome.Approved approved:
                _cardTyped = false;
                booked = charge.Book(approved.Payment);
                Take(booked, reference);
                Say(outcome.Message + TerminalCharge.FeeBooked(booked) +
                    (CanVoidLastCard() && VoidUnresolved is null ? " Wrong card or card type? Alt-L voids it to run again." : string.Empty),
                    PaymentMessageKind.Success);
                _sounds.Play(SoundCue.CardApproved);
                break;
            // A refusal offers no retry here: the cashier is sent to another register, with the
            // slip wording when a card is already charged.
            case PaymentOutcome.Refused:
                Say(outcome.Message + (HasApprovedCards
                        ? RemovedWithCardTaken
                        : " No card is charged here: ring the sale up on another register."),
                    PaymentMessageKind.Problem);
                _sounds.Play(SoundCue.Error);
                break;
            // An unanswered charge is remembered under this sale's key with its amount and
            // reference, so the next Alt-C asks the terminal about it first.
            case PaymentOutcome.Unknown unknown:
                _services.UnresolvedCards.Remember(SaleKey, unknown, charge.Total, reference, charge, _services.Clock.Now, false, false);
                Say(outcome.Message + " " + CashMeanwhile, PaymentMessageKind.Problem);
                _sounds.Play(SoundCue.Error);
                break;
            default:
                Say(outcome.Message + " Nothing was charged. Try again, or take another tender.", PaymentMessageKind.Problem);
                _sounds.Play(SoundCue.CardDeclined);
                break;
        }
        // Every outcome is logged, and only an approval counts as a success.
        _services.Log.Write("Card terminal", TerminalCharge.RequestLine(reference, charge, outcome), outcome is PaymentOutcome.Approved);
        Recalculate(followBalance: true);
        // When the terminal approved less than was asked for goods, the shortfall is added to the
        // approval message.
        if (booked is not null && booked.Goods < charge.Goods && Current is { Remaining: > 0 } s)
        {
            Say(Message + " " + Money.Format(s.Remaining) + " is still owed - take it another way.", PaymentMessageKind.Success);
        }
        RefreshCommands();
    }

    /// <summary>
    /// Asks the card terminal what became of this sale's remembered attempt. True when a new charge may
    /// be sent; a charge found to have gone through is taken onto the sale when it fits.
    /// </summary>
    private async Task<bool> LastAttemptResolvedAsync()
    {
        // Read before the terminal is asked, so its reference can go with a recovered charge.
        var open = _services.UnresolvedCards.For(SaleKey);
        UnresolvedCardAttempts.Gate gate;
        using (Ask(TerminalWork.AskingAgain))
        {
            Say("Asking the card terminal what became of the last card attempt...", PaymentMessageKind.Busy);
            gate = await _services.UnresolvedCards.BeforeNewAttemptAsync(_services, SaleKey, true);
        }
        switch (gate)
        {
            // A charge found to have gone through is taken onto the sale when it fits the card
            // limit. The method still returns false, so no second charge is sent on the same key
            // press.
            case UnresolvedCardAttempts.Gate.Recovered recovered:
                if (Current is { } s && Found(recovered).Goods <= CardLimit(s))
                {
                    Take(Found(recovered), open?.Reference ?? "found by the terminal", SaleKey);
                    Say(recovered.Said, PaymentMessageKind.Success);
                    _sounds.Play(SoundCue.CardApproved);
                    Recalculate(followBalance: true);
                    return false;
                }
                // A found charge too big for the sale is not taken on; the cashier must void it on
                // the terminal by its reference.
                var payment = recovered.Payment;
                var said = $"The last card attempt went through after all ({payment.Masked} {Money.Format(payment.Amount)}), for more than this sale now " +
                           $"takes: nothing is recorded. Void it on the card terminal (reference {payment.ProcessorReference}), then send the card again.";
                _services.Log.Write("Card terminal", said, false);
                Say(said, PaymentMessageKind.Problem);
                _sounds.Play(SoundCue.Error);
                RefreshCommands();
                return false;
            case UnresolvedCardAttempts.Gate.Blocked blocked:
                Say(blocked.Message, PaymentMessageKind.Problem);
                _sounds.Play(SoundCue.Error);
                RefreshCommands();
                return false;
            // Any other gate result lets the new charge go ahead.
            default:
                return true;
        }
    }

    /// <summary>
    /// Settles card charges earlier sales left unresolved on this register before a new charge is sent.
    /// True when none is left in the way.
    /// </summary>
    private async Task<bool> LeftOverSettledAsync()
    {
        // Goes through each earlier sale's unrecorded charge; the first one that cannot be settled
        // stops the new charge.
        foreach (var (key, open) in LeftOver())
        {
            CardPayment found;
            // A charge that had already been taken onto an earlier sale is dropped when a
            // completed sale has since recorded it.
            if (open.Taken is { } taken)
            {
                found = taken.Payment();
                if (RecordedSince(found))
                {
                    _services.UnresolvedCards.Booked(key);
                    continue;
                }
            }
            else
            {
                // Otherwise the terminal is asked what became of the earlier attempt.
                UnresolvedCardAttempts.Gate gate;
                using (Ask(TerminalWork.AskingAgain))
                {
                    Say("Asking the card terminal what became of an earlier sale's card attempt (" + open.Said + ")...", PaymentMessageKind.Busy);
                    gate = await _services.UnresolvedCards.BeforeNewAttemptAsync(_services, key, true);
                }
                if (gate is UnresolvedCardAttempts.Gate.Blocked blocked)
                {
                    // When the block message is the standard unanswered-attempt text, it is
                    // reworded for an earlier sale; any other message is quoted after a lead-in.
                    return NotSettled((blocked.Message == "The last card attempt is still unresolved - check the card terminal's last transaction. If it went through, void it on the terminal first; once it shows nothing went through, Alt-V overrides this with the admin PIN."
                        ? "An earlier sale's card attempt (" + open.Said + ") has no answer yet, so no card is sent: check the card terminal's last transaction. If it went through, void it on the terminal first; once it shows nothing went through, Alt-V overrides this with the admin PIN."
                        : "An earlier sale's card attempt (" + open.Said + ") is not settled, so no card is sent. " + blocked.Message) +
                        " Cash or another tender can be taken now.");
                }
                // Anything neither blocked nor recovered counts as settled, and the next one is
                // checked.
                if (gate is not UnresolvedCardAttempts.Gate.Recovered recovered)
                {
                    continue;
                }
                found = Found(recovered);
            }

            var charged = $"{found.Masked} was charged {Money.Format(found.Amount)} on this register for an earlier sale, and no sale has " +
                          $"recorded it (reference {found.ProcessorReference}).";
            var thisSale = false;
            // The cashier is asked only when the charge fits this sale's card limit; the dialog
            // runs under Ask, so the other commands stay disabled meanwhile.
            if (Current is { } s && found.Goods <= CardLimit(s))
            {
                using (Ask(TerminalWork.AskingAgain))
                {
                    thisSale = await _services.Dialogs.ShowAsync(new ConfirmViewModel(LeftOverTitle,
                        charged + " Is it this customer's card, for this sale? Yes records it on this sale - nothing new is charged. No leaves it off this sale: it has to be voided on the card terminal.",
                        "Record it on this sale", false, "Not this sale's", null, null));
                }
            }
            // Recording the earlier charge here pays this sale with it, so false is returned and
            // no new charge is sent.
            if (thisSale)
            {
                Take(found, open.Reference, key);
                _services.Log.Write("Card terminal",
                    "card charged for an earlier sale (" + open.Said + ") recorded on this sale: the cashier said it is this customer's", true);
                Say(found.Masked + " " + Money.Format(found.Amount) + " is recorded on this sale - no new charge was sent.", PaymentMessageKind.Success);
                _sounds.Play(SoundCue.CardApproved);
                Recalculate(followBalance: true);
                _leftOver = LeftOver().Count > 0;
                RefreshCommands();
                return false;
            }
            // A charge not taken onto this sale blocks the new one; the wording says whether Alt-C
            // can ask the terminal again.
            return NotSettled(charged + " Nothing was sent. Void it on the card terminal; " +
                              (open.Attempt is null
                                  ? "Alt-V (the admin PIN) clears it once it is voided."
                                  : "Alt-C then asks the terminal again, or Alt-V (the admin PIN) clears it once it is voided.") +
                              " Cash or another tender can be taken now.");
        }
        // Reached only when every earlier charge was settled or skipped.
        _leftOver = false;
        return true;
    }

    /// <summary>
    /// A charge counts as recorded only if it has a processor reference and some completed sale,
    /// not a return, has a card tender with the same reference and amount.
    /// </summary>
    private bool RecordedSince(CardPayment taken)
        => taken.HasReference && _services.Sales.Completed.Any(sale =>
            !sale.ReturnOf.HasValue && sale.Tenders.Any(t =>
                t.Card is { } card &&
                string.Equals(card.ProcessorReference, taken.ProcessorReference, StringComparison.Ordinal) &&
                card.Amount == taken.Amount));

    /// <summary>
    /// Books the recovered payment through the charge that was sent, or through a no-fee charge of
    /// the payment's amount when none was kept.
    /// </summary>
    private static CardPayment Found(UnresolvedCardAttempts.Gate.Recovered recovered)
        => (recovered.Sent ?? CardFeeCharge.None(recovered.Payment.Amount, "Card fee")).Book(recovered.Payment);

    /// <summary>
    /// Handles one case per press, in this order: an unanswered void, then an earlier sale's charge
    /// when this sale has no attempt of its own, then this sale's attempt.
    /// </summary>
    private async Task OverrideCardAttemptAsync()
    {
        if (VoidUnresolved is { } card)
        {
            var check = new VoidCheckViewModel(card);
            // Nothing happens when the dialog is dismissed or gives no still-charged answer.
            if (!await _services.Dialogs.ShowAsync(check) || check.StillCharged is not { } stillCharged)
            {
                return;
            }
            // Needs the void permission; the reason text records what the cashier says the
            // terminal shows.
            var authorization = await _services.Authorization.RequireAsync(Permission.Void,
                $"Override the unresolved void of {card.Masked} {Money.Format(card.Amount)}: the card terminal shows it " +
                (stillCharged ? "still charged" : "not charged"));
            if (!authorization.Granted)
            {
                Say(authorization.Refusal ?? "Not allowed.", PaymentMessageKind.Problem);
                return;
            }
            var line = $"unresolved void of {card.Masked} {Money.Format(card.Amount)} (ref {card.ProcessorReference}) overridden by " +
                       $"{authorization.Operator.Name}{(authorization.AdminPinEntered ? " (admin PIN)" : string.Empty)}: ";
            // Cleared only after authorization, so a refusal leaves the sale held.
            VoidUnresolved = null;
            if (stillCharged)
            {
                _services.Log.Write("Card terminal", line + "checked on the card terminal, still charged - kept on the sale", false);
                Say("Overridden: the card is taken as still charged and stays on the sale (written to the activity log). Alt-S completes the sale.",
                    PaymentMessageKind.Success);
            }
            else
            {
                _services.Log.Write("Card terminal", line + "taken off the sale (the terminal shows it did not go through)", false);
                TakeOff(card);
                Recalculate(followBalance: true);
                Say($"Overridden: {card.Masked} {Money.Format(card.Amount)} is taken off the sale as not charged (written to the activity log). " +
                    $"{Money.Format(Current?.Remaining ?? 0)} to pay: type cash, or take another tender.",
                    PaymentMessageKind.Success);
            }
            RefreshCommands();
            return;
        }

        // Only the first earlier charge is cleared on each press; the rest stay counted in
        // _leftOver.
        if (_services.UnresolvedCards.For(SaleKey) is null && LeftOver() is [var earlier, ..])
        {
            var refusal = await _services.UnresolvedCards.OverrideAsync(_services, earlier.Key);
            if (refusal is not null)
            {
                Say(refusal, PaymentMessageKind.Problem);
                return;
            }
            _leftOver = LeftOver().Count > 0;
            Say("Cleared: the earlier sale's card (" + earlier.Value.Said +
                ") is taken as dealt with on the card terminal (written to the activity log). Alt-C sends the card.",
                PaymentMessageKind.Success);
            RefreshCommands();
            return;
        }

        // The store may refuse and return the reason, which is shown as it is.
        var refused = await _services.UnresolvedCards.OverrideAsync(_services, SaleKey);
        if (refused is not null)
        {
            Say(refused, PaymentMessageKind.Problem);
            return;
        }
        Say("Overridden: the last card attempt is taken as not gone through (written to the activity log). Alt-C sends the card again.",
            PaymentMessageKind.Success);
        RefreshCommands();
    }

    /// <summary>A card taken on a separate card machine: the cashier types the amount there and answers here.</summary>
    private async Task OnCardMachineAsync(decimal amount)
    {
        // The machine dialog runs under Ask, so no other payment command can run until the cashier
        // answers.
        bool approved;
        using (Ask(TerminalWork.CardMachine))
        {
            Say("Type " + Money.Format(amount) + " into the card machine. Enter when it approves, Esc if it is declined.", PaymentMessageKind.Busy);
            // The total is passed only when the card pays part of it, so the dialog can show both
            // amounts.
            approved = await _services.Dialogs.ShowAsync(new CardMachineViewModel(amount, false, () => _services.Clock.Now,
                amount == Total ? null : Total));
        }
        if (approved)
        {
            // The cashier's Enter is the only record of approval; machine cards are never sent to
            // the terminal or voided from here.
            MachineCards.Add(new MachineCardPayment(amount));
            OnPropertyChanged(nameof(HasApprovedCards));
            Recalculate(followBalance: true);
            var left = Current?.Remaining ?? 0;
            Say("Card " + Money.Format(amount) + " approved on the card machine." +
                (left > 0 ? " " + Money.Format(left) + " still to pay another way." : " Alt-S completes the sale."),
                PaymentMessageKind.Success);
            _sounds.Play(SoundCue.CardApproved);
        }
        else
        {
            Say("Declined on the card machine: nothing was taken. Alt-C to try again, or take another tender.", PaymentMessageKind.Problem);
            _sounds.Play(SoundCue.CardDeclined);
            RefreshCommands();
        }
        // Logged after either answer, naming which key the cashier pressed.
        _services.Log.Write("Card terminal", "separate card machine " + Money.Format(amount) + ": " +
            (approved ? "approved (the cashier pressed Enter)" : "declined (the cashier pressed Esc)"), approved);
    }

    /// <summary>True while an unanswered void or a refused gift card keeps the sale from completing.</summary>
    private bool Held => VoidUnresolved is not null || _onlyTakeOff;

    /// <summary>
    /// Blocked while held. Otherwise it needs a settlement that can complete on a non-empty
    /// invoice, or the slip case (&amp;&amp; binds before ||).
    /// </summary>
    private bool CanComplete()
    {
        if (Taking && !Held && Current is { } s)
        {
            return s.CanComplete && !_invoice.IsEmpty || SlipDue(s);
        }
        return false;
    }

    /// <summary>A register taken out of use with a card already charged prints the NOT RECORDED slip.</summary>
    private bool SlipDue(Settlement s)
        => _services.Standing.IsReadOnly && HasApprovedCards && s.ProblemBesidesDue is null;

    /// <summary>
    /// Makes the one write that records the sale; each exception the write can raise leaves the
    /// page open with the tenders kept.
    /// </summary>
    private async Task CompleteAsync()
    {
        if (!CanComplete() || Current is not { } settlement)
        {
            return;
        }
        // The check number must pass CardNumberFilter; a non-null refusal stops completion before
        // anything is written.
        var refusal = CardNumberFilter.RefusalFor(CheckNumber);
        if (refusal is not null)
        {
            Say(refusal, PaymentMessageKind.Problem);
            return;
        }
        // Reached only through the slip case, when the register is out of use with a card charged;
        // that goes straight to the NOT RECORDED path.
        if (!settlement.CanComplete)
        {
            if (_services.Standing.Current is { } cause)
            {
                await NotRecordedAsync(settlement, new RegisterRetiredException(cause));
            }
            return;
        }

        var station = _services.Settings.Station.StationName;
        // The discount is set from the settlement as it will be written, not from a typed card
        // amount.
        if (_cashPlan is { } plan)
        {
            var discount = plan.DiscountFor(plan.NonEligibleFor(settlement));
            _invoice.SetCashDiscount(discount == 0 ? null : new CashDiscountGiven(plan.Terms, discount));
        }
        try
        {
            // The single write; it runs at most once per successful completion, because End
            // follows it and the phase check bars another.
            Sale = _services.Sales.Complete(_invoice, settlement, _services.Clock.Now, station,
                _services.Authorization.CurrentOperator.AsCashier());
        }
        catch (RegisterRetiredException retired)
        {
            await NotRecordedAsync(settlement, retired);
            return;
        }
        catch (StoredValueShortException spent)
        {
            TakeOnlyWhatIsLeft(spent);
            return;
        }
        catch (RegisterBehindException behind)
        {
            // The register is behind: nothing is changed, so the same tenders can be sent again.
            Say(behind.Message + " What was taken stays on the payment; complete the sale again.", PaymentMessageKind.Problem);
            RefreshCommands();
            return;
        }
        catch (GiftCardActiveException active)
        {
            // An active card blocks completion until it is taken off.
            _onlyTakeOff = true;
            CardRefused(active.Card, active.Message + " " + TakeCardOffKey.Replace('+', '-') + " takes it off; what was taken stays on the payment.");
            return;
        }
        catch (GiftCardChangedException changed)
        {
            // When another holder has the account, the load must be taken off, as for an active
            // card.
            var heldBy = _services.HeldByConflict(HoldKind.StoredValue, changed.Card.AccountId);
            if (heldBy is not null)
            {
                _onlyTakeOff = true;
                CardRefused(changed.Card, $"{changed.Message} {heldBy} {TakeCardOffKey.Replace('+', '-')} removes the load from this sale; what was taken stays " +
                                          "on the payment.");
                return;
            }
            // Otherwise the load is re-added with the balance now seen, so a second Alt-S loads it
            // against the current figure; _onlyTakeOff stays false here.
            var reload = _invoice.GiftCards.FirstOrDefault(c => c.Reload && c.Card.AccountId == changed.Card.AccountId);
            if (reload is not null)
            {
                _invoice.RemoveGiftCard(reload.Card.AccountId);
                _invoice.AddGiftCard(reload with { Seen = changed.Seen }, _services.Clock.Now);
            }
            CardRefused(changed.Card,
                $"{changed.Message} Alt-S loads {Money.Format(LoadOnto(changed.Card))} onto it now; {TakeCardOffKey.Replace('+', '-')} removes the load from this sale. What was taken stays on the payment.");
            return;
        }
        catch (GiftCardRefusedException refused)
        {
            // A refused card also blocks completion until it is taken off.
            _onlyTakeOff = true;
            CardRefused(refused.Card, refused.Message + " Nothing recorded here. " + TakeCardOffKey.Replace('+', '-') + " takes it off; what was taken stays on the payment.");
            return;
        }

        // Completion is marked before any device work, so a failing drawer or printer cannot leave
        // the sale looking open.
        End(PaymentPhase.Complete);
        // Ends the unresolved-card records for this sale, as it is now recorded.
        _services.UnresolvedCards.SaleEnded(_invoice);
        _taken.Clear();
        // A slip is due only for gift cards sold on this sale whose code was handed to the page.
        _slipsToPrint.UnionWith(Sale.GiftCards.Select(c => c.Card.AccountId).Where(_giftCardCodes.ContainsKey));
        var receipt = BuildReceipt(Sale);
        ReceiptPreview = _services.AsPrinted(receipt);
        var change = Sale.ChangeDue > 0 ? " Change due " + Money.Format(Sale.ChangeDue) + "." : string.Empty;
        Say($"Sale {Sale.Number} complete.{change}", PaymentMessageKind.Success);
        _services.Log.Write("Sale", $"sale {Sale.Number} complete, {Money.Format(Sale.Totals.Total)}", null);
        // A completed sale with an attempt still unanswered is logged, so the charge can be
        // checked on the terminal.
        if (_services.UnresolvedCards.For(SaleKey) is { } unresolved)
        {
            var at = Sale.Tenders.Any(t => t.Kind == TenderKind.Cash) ? "in cash" : "with other tenders";
            _services.Log.Write("Card terminal",
                $"sale {Sale.Number} completed {at} with card attempt {unresolved.Said} unresolved - check the terminal", false);
        }
        _sounds.Play(SoundCue.SaleComplete);
        // The drawer opens only when the sale took cash.
        if (Sale.TookCash)
        {
            var drawer = await SafeDrawer.OpenAsync(_services.Devices.CashDrawer, new DrawerRequest("cash sale", Sale.Number.ToString()));
            _services.Log.Write("Cash drawer", $"cash sale {Sale.Number}: {drawer.Message}", drawer.Succeeded);
            // The missing-drawer notice is shown only the first time Notices reports it; a drawer
            // that is set up but fails is always reported.
            if (_services.Devices.CashDrawer.Status.State == DeviceState.NotConfigured)
            {
                if (_services.Notices.FirstTime(_services.Devices.CashDrawer))
                {
                    Say($"Sale {Sale.Number} complete.{change} {NoCashDrawer}", PaymentMessageKind.Problem);
                }
            }
            else if (!drawer.Succeeded)
            {
                Say($"Sale {Sale.Number} complete.{change} The drawer did not open: {drawer.Message}", PaymentMessageKind.Problem);
            }
        }
        // Printing comes last, so a printer fault cannot undo the recorded sale.
        await PrintReceiptAsync();
    }

    public bool NotRecorded => Phase == PaymentPhase.NotRecorded;

    /// <summary>The slip printed for a sale this register could not record: what was taken, and what is still owed.</summary>
    public Receipt? Slip { get; private set; }

    /// <summary>The tenders taken on a sale this register could not record, as the slip lists them.</summary>
    public IReadOnlyList<string> Taken { get; private set; } = Array.Empty<string>();

    /// <summary>Called when the register is taken out of use while this page is open.</summary>
    public void RegisterRemoved()
    {
        // Commands are re-checked first, so they reflect the read-only standing even when nothing
        // is said.
        RefreshCommands();
        if (IsComplete || NotRecorded || _services.Standing.Current is not { } cause)
        {
            return;
        }

        Say(cause.Describe(null) + (HasApprovedCards
            ? RemovedWithCardTaken
            : " This sale cannot be recorded here, and no card is charged: Alt-R goes back, and F8 clears the sale. Ring it up on another register."),
            PaymentMessageKind.Problem);
    }

    /// <summary>
    /// Ends the payment as NOT RECORDED: builds the slip, tries to park the sale locally, explains
    /// what to do, logs it and prints.
    /// </summary>
    private async Task NotRecordedAsync(Settlement settlement, RegisterRetiredException refused)
    {
        var now = _services.Clock.Now;
        var station = _services.Settings.Station.StationName;
        // What was taken, as the slip and the leave dialog list it.
        Taken = NotRecordedSlip.Taken(settlement);
        var cardCharged = NotRecordedSlip.CardCharged(settlement);
        var owed = settlement.Remaining > 0 ? " Still owed: " + Money.Format(settlement.Remaining) + "." : string.Empty;
        var taken = (Taken.Count == 0 ? "Nothing was taken." : "Taken: " + string.Join("; ", Taken) + ".") + owed;
        Slip = NotRecordedSlip.Build(_invoice, settlement, _services.Settings.Store, station, now,
            _services.Devices.ReceiptPrinter.CharactersPerLine);
        ReceiptPreview = _services.AsPrinted(Slip);
        // The phase is ended before parking, so it stays NOT RECORDED even if parking fails.
        End(PaymentPhase.NotRecorded);

        string kept;
        try
        {
            // The parked sale's note carries the time, the total and what was taken.
            _services.Suspended.Suspend(_invoice,
                $"NOT RECORDED {now.ToString("d MMM HH:mm", CultureInfo.InvariantCulture)} - {Money.Format(Total)} - {taken}", now);
            kept = "It is kept on this computer as a parked sale marked NOT RECORDED.";
            // Records are released only once the sale is parked; if parking fails they stay.
            _services.UnresolvedCards.SaleEnded(_invoice);
            _taken.Clear();
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException or IOException or DbException)
        {
            kept = "It could not be kept on this computer (" + e.Message + "): keep the slip.";
        }

        var said = $"NOT RECORDED. This register {refused.Cause.Happened} before this sale could be recorded, so " +
                   $"nothing was recorded here. {taken} Ring the sale up on another register and record the payment there as already taken" +
                   (cardCharged
                       ? " - do not charge the card again. Where that register takes cards on the separate card machine, Alt-C then Enter records the card without running it again."
                       : ".") +
                   (settlement.Cash > 0 || settlement.Check > 0
                       ? " The drawer did not open: take the cash and checks to that register."
                       : string.Empty) +
                   " " + kept + " Esc leaves this sale.";
        Say(said, PaymentMessageKind.Problem);
        _sounds.Play(SoundCue.Error);

        // The log uses its own list of what was taken, and the error report gets the message with
        // that list swapped in for the one on screen.
        var takenForLog = NotRecordedSlip.TakenForLog(settlement);
        var loggedTaken = (takenForLog.Count == 0 ? "Nothing was taken." : "Taken: " + string.Join("; ", takenForLog) + ".") + owed;
        var line = "sale NOT RECORDED (" + Money.Format(Total) + "): the register was taken out of use mid-payment - " + loggedTaken;
        _services.Log.Write("Sale", line, false);
        _services.RecordSecurity(line);
        _services.Errors?.Write("Sale not recorded: this register was taken out of use during the payment",
            said.Replace(taken, loggedTaken, StringComparison.Ordinal), refused);
        await PrintSlipAsync();
    }

    /// <summary>
    /// Prints the NOT RECORDED slip; with no printer set up, the cashier is told to write the
    /// payment down.
    /// </summary>
    private async Task PrintSlipAsync()
    {
        if (Slip is not { } slip)
        {
            return;
        }
        if (_services.Devices.ReceiptPrinter.Status.State == DeviceState.NotConfigured)
        {
            PrintStatus = "No receipt printer is set up on this register, so no slip printed: write down what was taken before you leave this sale.";
            PrintFailed = true;
            return;
        }
        IsPrinting = true;
        try
        {
            DeviceResult result;
            try
            {
                // A throwing printer is turned into a failed result, so the status and log are
                // still written; only out-of-memory escapes.
                result = await _services.Devices.ReceiptPrinter.PrintAsync(slip, default);
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                result = DeviceResult.Failed("The printer failed unexpectedly (" + e.Message + ").");
            }
            _services.Log.Write("Receipt printer", slip.Name + ": " + result.Message, result.Succeeded);
            PrintStatus = result.Succeeded
                ? "The NOT RECORDED slip printed: take it to the register that rings the sale up. Alt-P prints it again."
                : "The NOT RECORDED slip did not print: " + result.Message + " Alt-P tries again; or write down what was taken.";
            PrintFailed = !result.Succeeded;
        }
        finally
        {
            IsPrinting = false;
        }
    }

    /// <summary>
    /// Reprint for both kinds of ending: the NOT RECORDED slip, or the receipt of the completed
    /// sale.
    /// </summary>
    private async Task PrintReceiptAsync()
    {
        if (NotRecorded)
        {
            await PrintSlipAsync();
            return;
        }
        if (Sale is null)
        {
            return;
        }
        // With no printer, the receipt is logged as not printed and the status points to the
        // office printer and to any unprinted slips.
        if (_services.Devices.ReceiptPrinter.Status.State == DeviceState.NotConfigured)
        {
            _services.Log.Write("Receipt printer", $"receipt {Sale.Number}: not printed - no receipt printer is set up", false);
            PrintStatus = NoReceiptPrinter +
                          (OfficeOffered ? " Alt-O prints it on the office printer." : string.Empty) +
                          (_slipsToPrint.Count > 0 ? " " + SlipsNotPrinted : string.Empty);
            PrintFailed = true;
            return;
        }
        IsPrinting = true;
        // The receipt is built again from the sale on every print.
        var receipt = BuildReceipt(Sale);
        try
        {
            DeviceResult result;
            try
            {
                result = await _services.Devices.ReceiptPrinter.PrintAsync(receipt, default);
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                result = DeviceResult.Failed("The printer failed unexpectedly (" + e.Message + ").");
            }
            _services.Log.Write("Receipt printer", $"receipt {Sale.Number}: {result.Message}", result.Succeeded);
            PrintStatus = result.Succeeded
                ? "Receipt printed. Enter or Esc starts the next sale; Alt-P prints it again."
                : "The receipt did not print: " + result.Message + " The sale is complete. Alt-P tries again" +
                  (OfficeOffered ? "; Alt-O prints it on the office printer." : ".");
            PrintFailed = !result.Succeeded;
            if (PrintFailed)
            {
                // A failed receipt goes on the unprinted list; a printed one is taken off by its
                // number.
                _services.Devices.Unprinted.Add(receipt, result.Message, _services.Clock.Now);
                _sounds.Play(SoundCue.Error);
            }
            else
            {
                _services.Devices.Unprinted.Remove(receipt.Number);
            }
            // Gift card slips are tried even when the receipt failed; their failure is added to
            // the status rather than replacing it.
            if (!await PrintSlipsAsync(slip => _services.Devices.ReceiptPrinter.PrintAsync(slip, default)))
            {
                PrintStatus = (result.Succeeded ? "The receipt printed. " : PrintStatus + " ") + SlipsNotPrinted;
                PrintFailed = true;
                _sounds.Play(SoundCue.Error);
            }
        }
        finally
        {
            IsPrinting = false;
        }
    }

    /// <summary>
    /// Observed by the view; notified after each round of slip printing.
    /// </summary>
    public int SlipsUnprinted => _slipsToPrint.Count;

    /// <summary>Prints the digital gift card slips still due; true once none is left unprinted.</summary>
    private async Task<bool> PrintSlipsAsync(Func<Receipt, Task<DeviceResult>> print)
    {
        // No sale means nothing is due.
        if (Sale is not { } sale)
        {
            return true;
        }
        // Snapshots the due cards, because successful prints remove ids from the set during the
        // loop.
        foreach (var card in sale.GiftCards.Where(c => _slipsToPrint.Contains(c.Card.AccountId)).ToList())
        {
            // The code is always in the dictionary, because only ids found there were added at
            // completion.
            var slip = GiftCardSlip.Build(_giftCardCodes[card.Card.AccountId], card.Amount, sale.Number, sale.CompletedAt,
                _services.Settings.Store, _services.Devices.ReceiptPrinter.CharactersPerLine);
            DeviceResult result;
            try
            {
                result = await print(slip);
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                result = DeviceResult.Failed("The printer failed unexpectedly (" + e.Message + ").");
            }
            _services.Log.Write("Receipt printer", slip.Name + ": " + result.Message, result.Succeeded);
            if (result.Succeeded)
            {
                _slipsToPrint.Remove(card.Card.AccountId);
            }
        }
        OnPropertyChanged(nameof(SlipsUnprinted));
        // True only when every due slip has printed; failures stay due for the next try.
        return _slipsToPrint.Count == 0;
    }

    /// <summary>
    /// Balances left on applied stored value, overwritten by the balances the sale itself loaded
    /// onto accounts.
    /// </summary>
    private Receipt BuildReceipt(CompletedSale sale)
    {
        var balances = StoredValue.ToDictionary(s => s.Tender.StoredValue!.AccountId, s => s.BalanceLeft, StringComparer.Ordinal);
        foreach (var (account, balance) in sale.LoadedBalances)
        {
            balances[account] = balance;
        }
        return ReceiptBuilder.Build(sale, _services.Settings.Store, _services.ReceiptWidth, balances, false);
    }

    public IAsyncRelayCommand PrintOnOfficeCommand { get; }

    /// <summary>
    /// Offered only when the receipt printer's settings allow it and an office printer is set up.
    /// </summary>
    public bool OfficeOffered
        => _services.Settings.Devices.ReceiptPrinter.Options.GetBool(OfficeReceipt.OfferOption) &&
           _services.Devices.ReportPrinter.Status.State != DeviceState.NotConfigured;

    /// <summary>
    /// Only after a failed receipt on a completed sale, and never while printing.
    /// </summary>
    private bool CanPrintOnOffice() => IsComplete && PrintFailed && !IsPrinting && OfficeOffered;

    private async Task PrintOnOfficeAsync()
    {
        if (!CanPrintOnOffice() || Sale is null)
        {
            return;
        }
        // The queued unprinted receipt and its reason are used when there is one; otherwise the
        // receipt is rebuilt with a generic reason.
        var unprinted = _services.Devices.Unprinted.Items.FirstOrDefault(i => i.Receipt.Number == Sale.Number);
        var receipt = unprinted?.Receipt ?? BuildReceipt(Sale);
        var reason = unprinted?.Reason ?? "the receipt printer did not print it";
        IsPrinting = true;
        try
        {
            DeviceResult result;
            try
            {
                result = await _services.Devices.ReportPrinter.PrintReceiptAsync(receipt, reason, default);
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                result = DeviceResult.Failed("The office printer failed unexpectedly (" + e.Message + ").");
            }
            _services.Log.Write("Receipt printer",
                $"receipt {Sale.Number} on the office printer instead ({reason}): {result.Message}", result.Succeeded);
            var office = _services.Devices.ReportPrinter;
            // Slips go to the office printer only after the receipt printed there; if any fail,
            // PrintFailed stays true and the receipt stays queued, so Alt-O remains offered.
            if (result.Succeeded && !await PrintSlipsAsync(slip => office.PrintReceiptAsync(slip, reason, default)))
            {
                PrintStatus = "The receipt printed on the office printer. " + SlipsNotPrinted;
                _sounds.Play(SoundCue.Error);
                return;
            }
            // Full success clears the queue entry and the failure flag.
            if (result.Succeeded)
            {
                _services.Devices.Unprinted.Remove(receipt.Number);
                PrintFailed = false;
                PrintStatus = "Receipt printed on the office printer (" + _services.Devices.ReportPrinter.DisplayName +
                              ") - cut it out and hand it over. Enter or Esc starts the next sale.";
                return;
            }
            PrintStatus = "The receipt did not print on the office printer either: " + result.Message + " Alt-P or Alt-O tries again.";
            _sounds.Play(SoundCue.Error);
        }
        finally
        {
            IsPrinting = false;
        }
    }

    [ObservableProperty]
    public partial string PrintStatus { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial bool PrintFailed { get; private set; }

    /// <summary>
    /// Going back is allowed while taking tenders or after NOT RECORDED, and only when no card is
    /// approved.
    /// </summary>
    private bool CanReturn()
        => Phase is PaymentPhase.Taking or PaymentPhase.NotRecorded && !HasApprovedCards;

    /// <summary>
    /// The discount is cleared before going back to line entry, which can change the invoice.
    /// </summary>
    private void Return()
    {
        if (CanReturn())
        {
            _invoice.SetCashDiscount(null);
            Returned?.Invoke(this, EventArgs.Empty);
            return;
        }
        if (NotRecorded)
        {
            Say("This sale was NOT recorded: a card was charged for it. Ring it up on another register with the payment as already taken; Esc leaves it here.",
                PaymentMessageKind.Problem);
            return;
        }
        if (HasApprovedCards && !IsComplete)
        {
            Say("A card payment is already approved, so this sale has to be completed.", PaymentMessageKind.Problem);
        }
    }

    /// <summary>
    /// While the terminal is being asked, Esc cancels only a charge still waiting; every other
    /// request ignores it.
    /// </summary>
    private void Exit()
    {
        if (IsSending)
        {
            if (Asking == TerminalWork.Charge && _sending is { IsCancellationRequested: false } sending)
            {
                Say("Cancelling on the card terminal - asking what became of the payment...", PaymentMessageKind.Busy);
                sending.Cancel();
            }
            return;
        }
        // After completion Esc means next sale; after NOT RECORDED it asks first; otherwise it
        // behaves like Alt-R.
        if (IsComplete)
        {
            _ = FinishAsync();
            return;
        }
        if (NotRecorded)
        {
            _ = LeaveNotRecordedAsync();
            return;
        }
        Return();
    }

    /// <summary>
    /// Starts the next sale once the drawer allows it and any unprinted slips have been confirmed.
    /// </summary>
    private async Task FinishAsync()
    {
        // Guards against leaving twice and against re-entry while the slips dialog is open.
        if (!IsComplete || _left || _finishing)
        {
            return;
        }
        var watch = _services.Devices.DrawerWatch;
        // Subscribes once to drawer changes when the watch waits for the drawer to close, so
        // closing the drawer can start the next sale by itself.
        if (_waitingForDrawer is null && watch.WaitForClose)
        {
            _waitingForDrawer = watch;
            watch.Changed += DrawerChanged;
        }
        // While the drawer holds the next sale, nothing more happens until DrawerChanged calls
        // again.
        if (watch.HoldsNextSale)
        {
            Say(CloseTheDrawer, PaymentMessageKind.Problem);
            return;
        }
        // Unsubscribes once the drawer no longer holds the sale, so a later drawer event cannot
        // call back into this page.
        if (_waitingForDrawer is { } waiting)
        {
            waiting.Changed -= DrawerChanged;
            _waitingForDrawer = null;
        }
        // Unprinted slips need the cashier to confirm, because the code cannot be printed once the
        // page is left.
        if (_slipsToPrint.Count > 0)
        {
            _finishing = true;
            try
            {
                var confirm = new ConfirmViewModel("Leave this sale",
                    SlipsNotPrinted + " Leave it anyway? The card cannot be used without its code.",
                    "Leave it", true, "No", null, null);
                if (!await _services.Dialogs.ShowAsync(confirm))
                {
                    return;
                }
            }
            finally
            {
                _finishing = false;
            }
            _services.Log.Write("Sale", $"sale {Sale?.Number}: left with {_slipsToPrint.Count} digital gift card slip(s) not printed", false);
        }
        _left = true;
        Finished?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Confirms before leaving a NOT RECORDED sale, repeating what was taken.
    /// </summary>
    private async Task LeaveNotRecordedAsync()
    {
        var confirm = new ConfirmViewModel("Leave this sale (NOT RECORDED)",
            $"This sale of {TotalText} was NOT recorded on this register. " +
            $"{(Taken.Count == 0 ? "Nothing was taken." : "Taken: " + string.Join("; ", Taken) + ".")} " +
            "The slip has what was taken, and the sale is kept on this computer as a parked sale marked NOT RECORDED. Ring it up on another register with the payment as already taken. Leave it?",
            "Leave the sale", true, "No", null, null);
        // _left is checked after the dialog, because another path may have left the page while it
        // was open.
        if (await _services.Dialogs.ShowAsync(confirm) && !_left)
        {
            _left = true;
            Finished?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Drawer events may arrive on another thread; they are handled directly on the captured
    /// context, or posted to it.
    /// </summary>
    private void DrawerChanged(object? sender, EventArgs e)
    {
        if (_screen is null || SynchronizationContext.Current == _screen)
        {
            DrawerChangedOnScreen();
            return;
        }
        _screen.Post(_ => DrawerChangedOnScreen(), null);
    }

    private void DrawerChangedOnScreen()
    {
        // Retries leaving only once the drawer no longer holds the next sale.
        if (_waitingForDrawer is { HoldsNextSale: false })
        {
            _ = FinishAsync();
        }
    }

    /// <summary>
    /// The one place the message and its kind are set together.
    /// </summary>
    private void Say(string message, PaymentMessageKind kind)
    {
        Message = message;
        MessageKind = kind;
    }

    partial void OnCashTextChanged(string value)
    {
        // Any cash edit recomputes and lets the card field follow the balance.
        Recalculate(followBalance: true);
    }

    partial void OnCheckTextChanged(string value)
    {
        Recalculate(followBalance: true);
    }

    partial void OnCardAmountTextChanged(string value)
    {
        if (!_settingCard)
        {
            // Only an edit the cashier made counts as typed; clearing the field lets it follow the
            // balance again.
            _cardTyped = value.Length > 0;
        }
        // A card amount can move the total only under a discount that covers cash, so only then
        // are the totals shown again.
        if (CardMovesTheTotal)
        {
            ShowTotals(Current);
        }
        // Card-amount edits change whether a charge can be sent, so commands are re-checked.
        RefreshCommands();
    }

    partial void OnPhaseChanged(PaymentPhase oldValue, PaymentPhase newValue)
    {
        // Each derived flag is notified only when the change moves into or out of its phase;
        // Taking to Asking raises IsSending alone.
        foreach (var (phase, name) in new[]
                 {
                     (PaymentPhase.Asking, nameof(IsSending)),
                     (PaymentPhase.Complete, nameof(IsComplete)),
                     (PaymentPhase.NotRecorded, nameof(NotRecorded)),
                 })
        {
            if ((oldValue == phase) != (newValue == phase))
            {
                OnPropertyChanged(name);
            }
        }
        RefreshCommands();
        // ExactCashCommand is outside Actions, so it is notified here.
        ExactCashCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsPrintingChanged(bool value)
    {
        RefreshCommands();
    }

    partial void OnPrintFailedChanged(bool value)
    {
        RefreshCommands();
    }

    /// <summary>An earlier sale's card charge stands in the way: says why, and keeps the override offered.</summary>
    private bool NotSettled(string why)
    {
        // Logs and shows why, then sets _leftOver so the Alt-V override stays enabled.
        _services.Log.Write("Card terminal", why, false);
        Say(why, PaymentMessageKind.Problem);
        _sounds.Play(SoundCue.Error);
        _leftOver = true;
        RefreshCommands();
        return false;
    }

    /// <summary>Puts the payment back to taking tenders once the card terminal has been asked.</summary>
    private readonly struct AskingScope : IDisposable
    {
        /// <summary>
        /// The page whose phase the scope puts back.
        /// </summary>
        private readonly PaymentViewModel _payment;

        public AskingScope(PaymentViewModel payment)
        {
            _payment = payment;
        }

        /// <summary>
        /// Always returns to Taking, which lets End and further requests run after the terminal
        /// answers or throws.
        /// </summary>
        public void Dispose()
        {
            _payment.Asking = TerminalWork.None;
            _payment.Phase = PaymentPhase.Taking;
        }
    }
}
