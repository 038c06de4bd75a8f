/*
 * Works out and records a return against one completed sale, and corrects or voids that sale from
 * the same screen. It rebuilds the sale's history from the completed sales and the recorded
 * corrections, with one watched row per line and one refund row per card the sale was paid with.
 * `Work` turns the typed counts and card amounts into a return plan and a list of negative
 * tenders. Cards come first, then gift cards, then the rest in cash or store credit. F9 settles
 * unanswered card attempts, asks for permission once, sends each card refund, works the plan out
 * again from what actually went back, and only then records the return, logs it, opens the drawer
 * and prints. The unresolved-attempt store, keyed by sale number and card, carries card refunds
 * across reopenings of the screen.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Corrections;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Receipts;
using JalmeTia.Core.Returns;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.Store;
using JalmeTia.Core.StoredValue;
using JalmeTia.Core.Tax;
using JalmeTia.Data;
using JalmeTia.Devices;
using JalmeTia.ViewModels.Feedback;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Sale;

namespace JalmeTia.ViewModels.Returns;

/// <summary>
/// A return against a sale (Ctrl-E's screen): how many of each line come back, and the money
/// given back the way it came - onto the cards the sale was paid with, back to its gift cards,
/// the rest in cash or onto the customer's store credit. The same screen corrects the sale - a
/// line on the wrong vendor, a line's details - and voids it whole where voids are on. With
/// returns off it corrects only; on a register that can only look it looks and prints.
/// </summary>
public sealed partial class ReturnViewModel : DialogViewModel
{
    private readonly RegisterServices _s;
    private readonly FeedbackSounds _sounds;
    /// <summary>
    /// The first granted permission is kept for the life of the screen, so an F9 retried after a
    /// card is declined does not ask for the PIN again.
    /// </summary>
    private AuthorizationResult? _auth;
    /// <summary>
    /// Counts tries on the card terminal from this screen; each try gets its own reference suffix,
    /// so two tries never share a reference.
    /// </summary>
    private int _attempt;

    public ReturnViewModel(RegisterServices services, CompletedSale sale, FeedbackSounds? sounds = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(sale);
        _s = services;
        _sounds = sounds ?? FeedbackSounds.None;
        Sale = sale;
        // Card attempts left open by earlier tries at a return of this sale are reconciled first.
        _s.UnresolvedCards.Reconcile(_s, Sale.Number, () => _s.Sales.Completed.Where(s => s.ReturnOf == Sale.Number));
        // Built from every completed sale and every correction; `Record` rebuilds it the same way
        // after a correction.
        History = SaleHistory.Of(Sale, _s.Sales.Completed, _s.Corrections.All());
        foreach (var line in History.Lines)
            Lines.Add(Watched(new ReturnLineViewModel(line)));
        foreach (var card in History.Cards)
        {
            // Card rows start at zero; `SuggestCards` fills them in once a count is typed.
            var refund = new CardRefundViewModel(card, 0m);
            // A refund of an earlier try at this return that went back is kept: it is not sent again.
            if (_s.UnresolvedCards.For(Key(refund)) is { ForVoid: false, Back: { } back })
                refund.WentBack(back.Payment());
            Cards.Add(refund);
        }
        ReturnCommand = new AsyncRelayCommand(ReturnAsync, () => CanReturn);
        StoreCreditCommand = new RelayCommand(() => ToStoreCredit = !ToStoreCredit, () => CanReturn && StoreCreditOpen);
        ReassignCommand = new AsyncRelayCommand(ReassignAsync, () => CanCorrect);
        EditDetailsCommand = new AsyncRelayCommand(EditDetailsAsync, () => CanCorrect);
        VoidCommand = new AsyncRelayCommand(VoidAsync, () => CanCorrect && _s.Settings.Store.SaleVoids.On);
        // Offered only before the return is recorded, while nothing is being sent, and while some
        // card has a non-void refund attempt with no answer yet.
        OverrideCommand = new AsyncRelayCommand(OverrideAsync, () => !IsSending && ReturnSale is null
            && Cards.Any(c => _s.UnresolvedCards.For(Key(c)) is { ForVoid: false, NoAnswerYet: true }));
        PrintSaleCommand = new AsyncRelayCommand(PrintSaleAsync, () => !IsPrinting);
        PrintReturnCommand = new AsyncRelayCommand(() => PrintAsync(ReturnSale!), () => ReturnSale is not null && !IsPrinting);
        // The first line that still has something left to return; when every line is back the
        // first line is picked, and null is picked when there are no lines.
        SelectedLine = Lines.FirstOrDefault(l => !l.AllBack) ?? Lines.FirstOrDefault();
        // The first matching case wins: a register that cannot sell, then a card already back,
        // then an unanswered attempt, then returns switched off. This reads `OverrideCommand`, so
        // that command must be created before this line runs.
        Message = _s.Standing.Current is { } cause ? cause.Describe() + " It can look and print here; a return or correction is made on a register that can sell."
            : HasCardsBack ? "A card of this return was given back already: F9 records the return - it cannot be left unrecorded."
            : OverrideCommand.CanExecute(null) ? "The last refund to a card had no answer from the card terminal: F9 asks it first."
            : !ReturnsOn ? "Returns are off for this company (Settings > Features): this screen corrects the sale."
            : "Type how many of each line come back, then F9.";
        // An unanswered attempt with nothing back yet still shows as Info; only a register that
        // cannot sell, or a card already refunded, shows as a problem.
        MessageKind = _s.Standing.Current is null && !HasCardsBack ? PaymentMessageKind.Info : PaymentMessageKind.Problem;
    }

    public CompletedSale Sale { get; }

    /// <summary>The sale with its returns and corrections, as it stands now.</summary>
    public SaleHistory History { get; private set; }

    public override string Title => (ReturnsOn ? "Return or correct invoice " : "Correct invoice ") + History.NumberText;

    /// <summary>
    /// Invariant culture keeps the day and month names and the number layout the same on any
    /// machine.
    /// </summary>
    public string SaleText => string.Create(CultureInfo.InvariantCulture,
        $"Sold {Sale.CompletedAt.LocalDateTime:ddd dd MMM yyyy h:mm tt} on {Sale.StationName}, total {Money.Format(Sale.Totals.Total)}. " +
        $"Paid: {Search.SaleText.Paid(Sale)}.");

    public ObservableCollection<ReturnLineViewModel> Lines { get; } = [];
    public ObservableCollection<CardRefundViewModel> Cards { get; } = [];

    [ObservableProperty] public partial ReturnLineViewModel? SelectedLine { get; set; }
    [ObservableProperty] public partial string Message { get; private set; }
    [ObservableProperty] public partial PaymentMessageKind MessageKind { get; private set; }
    [ObservableProperty] public partial bool IsSending { get; private set; }
    [ObservableProperty] public partial bool IsPrinting { get; private set; }
    [ObservableProperty] public partial CompletedSale? ReturnSale { get; private set; }
    [ObservableProperty] public partial string ReceiptPreview { get; private set; } = string.Empty;

    /// <summary>Alt-K: what is not going back to a card or a gift card goes onto the customer's store credit, not in cash.</summary>
    [ObservableProperty] public partial bool ToStoreCredit { get; private set; }

    public IAsyncRelayCommand ReturnCommand { get; }
    public IRelayCommand StoreCreditCommand { get; }
    public IAsyncRelayCommand ReassignCommand { get; }
    public IAsyncRelayCommand EditDetailsCommand { get; }
    public IAsyncRelayCommand VoidCommand { get; }
    public IAsyncRelayCommand OverrideCommand { get; }
    public IAsyncRelayCommand PrintSaleCommand { get; }
    public IAsyncRelayCommand PrintReturnCommand { get; }

    private bool ReturnsOn => _s.Settings.Store.AllowReturns;

    /// <summary>Store credit is open: the company keeps it and the sale names a customer.</summary>
    private bool StoreCreditOpen => _s.Settings.Store.AllowStoreCredit && Sale.Customer is not null;

    /// <summary>
    /// A fully returned sale still allows F9 while a card has money back, so a refund that went
    /// through can always be recorded.
    /// </summary>
    private bool CanReturn => ReturnsOn && !_s.Standing.IsReadOnly && ReturnSale is null && !IsSending
        && (HasCardsBack || !History.FullyReturned);

    /// <summary>
    /// Corrections are barred while a card is back, so the lines cannot change under a return that
    /// is half done.
    /// </summary>
    private bool CanCorrect => !_s.Standing.IsReadOnly && ReturnSale is null && !IsSending && !HasCardsBack
        && SelectedLine is not null;

    /// <summary>A card had money back on this return and the return is not recorded yet.</summary>
    public bool HasCardsBack => ReturnSale is null && Cards.Any(c => c.IsRefunded);

    /// <summary>Once a card has had its money back, the return must be recorded before the screen closes.</summary>
    public override bool CanBeDismissed => !IsSending && !HasCardsBack;

    /// <summary>What the customer gets back for what is coming back, and how it goes back.</summary>
    public string RefundText => Work() is var (plan, refunds, problem) && problem is null
        ? $"{Money.Format(plan.RefundDue)} back: " + string.Join(", ", refunds.Select(t => $"{t.Label} {Money.Format(-t.Amount)}"))
        : problem ?? string.Empty;

    protected override IReadOnlyList<RailAction> BuildActions() =>
    [
        new RailAction("F9", "Record the return", ReturnCommand, RailTone.Primary)
        {
            Help = "Gives the money back - each card on its terminal or the card machine first, then records the return, opens the drawer for the cash and prints the return slip. The admin PIN where the company asks for one. A card that does not go back stops it: nothing is recorded.",
        },
        new RailAction("Alt+K", "Store credit / cash", StoreCreditCommand)
        {
            Help = "What does not go back to a card or a gift card goes onto the customer's store credit instead of cash - press again for cash.",
        },
        new RailAction("Alt+D", "Correct the vendor", ReassignCommand)
        {
            Help = "The highlighted line was rung up under the wrong vendor: moves it to the right one (the admin PIN).",
        },
        new RailAction("Alt+E", "Edit details", EditDetailsCommand)
        {
            Help = "Corrects the highlighted line's description, inventory number, the company's own field or its type - no amount changes (the admin PIN).",
        },
        new RailAction("F8", "Void the sale", VoidCommand, RailTone.Danger)
        {
            Help = "Voids the whole sale instead: every tender goes back the way it came (the admin PIN).",
        },
        new RailAction(UnresolvedCardAttempts.OverrideKey, "Card attempt checked", OverrideCommand, RailTone.Caution, false)
        {
            Help = UnresolvedCardAttempts.OverrideHelp,
        },
        new RailAction("F7", "Print receipt again", PrintSaleCommand)
        {
            Help = "Prints the sale's receipt again, as it reads now.",
        },
        new RailAction("Alt+P", "Return slip again", PrintReturnCommand)
        {
            Help = "Prints the return slip again.",
        },
        new RailAction("Esc", "Close", new RelayCommand(() => Close(ReturnSale is not null), () => CanBeDismissed))
        {
            // Esc closes with true only when a return was recorded. It is disabled while something
            // is being sent or a card has had its money back.
            Help = "Closes the screen. Nothing is returned unless F9 finished it; once a card has had its money back, the return must be recorded.",
        },
        new RailAction("Up", "Previous line", new RelayCommand(() => Move(-1)), RailTone.Normal, false),
        new RailAction("Down", "Next line", new RelayCommand(() => Move(1)), RailTone.Normal, false),
    ];

    /// <summary>
    /// Only `RefundText` changes on a row are followed; every other property change on the row is
    /// ignored.
    /// </summary>
    private ReturnLineViewModel Watched(ReturnLineViewModel row)
    {
        // A count typed on a line moves the cards' suggested amounts and what goes back.
        row.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(ReturnLineViewModel.RefundText)) return;
            SuggestCards();
            OnPropertyChanged(nameof(RefundText));
        };
        return row;
    }

    /// <summary>
    /// Clamped at both ends. With no line selected, Down gives index -1+1 = 0, and Up gives -2,
    /// which is clamped to 0.
    /// </summary>
    private void Move(int by)
    {
        if (Lines.Count == 0) return;
        var index = SelectedLine is null ? -1 : Lines.IndexOf(SelectedLine);
        SelectedLine = Lines[Math.Clamp(index + by, 0, Lines.Count - 1)];
    }

    /// <summary>
    /// The key joins the sale number and the card's key, so a later opening of this screen finds
    /// the same card's earlier attempt.
    /// </summary>
    private static string Key(InvoiceNumber sale, CardRefundViewModel card) => UnresolvedCardAttempts.CardBackKey(sale, card.Card.Key);

    private string Key(CardRefundViewModel card) => Key(Sale.Number, card);

    /// <summary>The cards not yet refunded take what the sale's cards paid, up to what is due.</summary>
    private void SuggestCards()
    {
        // Rows already refunded keep their amounts. Other rows are overwritten on every change of
        // a count, including amounts typed by hand.
        foreach (var (card, amount) in Work().Plan.DefaultCardRefunds())
            if (Cards.FirstOrDefault(c => c.Card.Key == card.Key) is { IsRefunded: false } row)
                row.AmountText = Money.Format(amount);
    }

    /// <summary>What comes back and how the money goes back, or why it cannot be worked out.</summary>
    private (ReturnPlan Plan, IReadOnlyList<Tender> Refunds, string? Problem) Work()
    {
        // Keyed by line id; only positive counts are entered, so a plan with no counts means
        // nothing comes back.
        var counts = new Dictionary<Guid, int>();
        string? problem = null;
        foreach (var row in Lines)
        {
            // A count that cannot be taken is kept as typed and said; it counts as none.
            if (!NumberText.TryInt(string.IsNullOrWhiteSpace(row.RefundText) ? "0" : row.RefundText, out var count)
                || count < 0 || count > row.Line.Remaining)
            {
                problem ??= $"{row.Description}: {row.Line.Remaining} left to bring back, not {row.RefundText.Trim()}.";
                count = 0;
            }
            // Written even for a count that cannot be taken, so the row shows the 0 actually used.
            row.ReturnQuantity = count;
            if (count > 0) counts[row.Line.Line.Id] = count;
        }
        var plan = History.Plan(counts);
        var refunds = new List<Tender>();
        foreach (var card in Cards)
        {
            // Precedence per card: a terminal refund already made, then one made on the separate
            // machine, then a typed non-zero amount. A typed 0 adds nothing, so that share falls
            // through to gift cards and cash; text that is not a number is a problem.
            if (card.Refunded is { } back)
                refunds.Add(new Tender(TenderKind.Card, -back.Goods, null, back) { RefundOf = card.Card.Key });
            else if (card.RefundedOnMachine is { } onMachine)
                refunds.Add(Tender.RefundOnSeparateMachine(onMachine));
            else if (NumberText.TryDecimal(card.AmountText, out var amount) && amount != 0m)
                refunds.Add(new Tender(TenderKind.Card, -amount) { RefundOf = card.Card.Key, SeparateMachine = card.Card.SeparateMachine });
            else if (!NumberText.TryDecimal(card.AmountText, out _))
                problem ??= $"{card.Card.Label}: type the amount that goes back to it.";
        }
        // Tenders are negative, so the sum reduces what is due. For example, 50 due with a -30
        // card tender leaves 20 for the gift cards.
        var afterCards = plan.RefundDue + refunds.Sum(t => t.Amount);
        refunds.AddRange(plan.DefaultStoredValueRefunds(afterCards));
        // Continuing the example: gift cards taking -15 leave 5, which goes to cash or store
        // credit. Nothing is added when the rest is zero or below; the plan's own check judges any
        // overpayment.
        var rest = plan.RefundDue + refunds.Sum(t => t.Amount);
        if (rest > 0m)
            refunds.Add(ToStoreCredit && Sale.Customer is { } customer
                ? new Tender(TenderKind.StoreCredit, -rest) { StoredValue = StoredValueRef.ForCustomer(customer) }
                : new Tender(TenderKind.Cash, -rest));
        // A problem with the typing wins over the plan's own refund check.
        return (plan, refunds, problem ?? plan.RefundProblem(refunds));
    }

    private void Say(string message, PaymentMessageKind kind)
    {
        Message = message;
        MessageKind = kind;
        // Raised here as well, so the refund line is redrawn together with each message.
        OnPropertyChanged(nameof(RefundText));
    }

    private void Refused(string message)
    {
        Say(message, PaymentMessageKind.Problem);
        _sounds.Play(SoundCue.Error);
        RefreshActions();
    }

    private async Task ReturnAsync()
    {
        // Checked again because the state can have changed since the key was enabled.
        if (!CanReturn) return;
        // A give-back the void screen left unanswered is finished there.
        if (Cards.FirstOrDefault(c => !c.IsRefunded && _s.UnresolvedCards.For(Key(c)) is { ForVoid: true }) is { } fromVoid)
        {
            Refused($"A give-back of {fromVoid.Card.Label} on the void screen is not finished: finish it there first (F8). Nothing was sent from here.");
            return;
        }
        // Asks the terminal about earlier unanswered refunds before anything new is sent, so a
        // refund that did go through is not sent a second time.
        if (!await SettleUnansweredAsync()) return;
        // Worked out after settling, so cards recovered there count as already back.
        var (plan, planned, problem) = Work();
        if (problem is not null) { Refused(problem); return; }
        // New work is refused on a register that can no longer sell, unless a card already went back.
        if (!HasCardsBack && _s.Standing.ForNewWork is { } refusedHere) { Refused(refusedHere.Describe(null)); return; }
        // Asked only once per screen; a declined card followed by F9 reuses `_auth`.
        if (_auth is null)
        {
            var auth = await _s.Authorization.RequireAsync(Permission.Refund,
                $"Return on invoice {Sale.Number}: {Money.Format(plan.RefundDue)} back");
            if (!auth.Granted) { Refused(auth.Refusal ?? "Not allowed."); return; }
            _auth = auth;
        }
        // Every card goes back FIRST, so the return only ever records refunds that went through.
        foreach (var card in Cards.Where(c => !c.IsRefunded))
        {
            // The plan's card tender for this card, negated to a positive amount; a card typed as
            // 0 is skipped.
            var amount = -planned.Where(t => t.Kind == TenderKind.Card && t.RefundOf == card.Card.Key).Sum(t => t.Amount);
            // The first card that fails stops the loop. Cards already refunded stay back, and the
            // screen cannot close until the return is recorded.
            if (amount > 0m && !await GiveBackAsync(card, amount)) return;
        }
        (plan, var refunds, problem) = Work();
        if (problem is not null) { Refused(problem); return; }
        try
        {
            // `moneyBack` tells the record whether any card, on the terminal or the machine, has
            // already had money back.
            ReturnSale = _s.Sales.CompleteReturn(plan, refunds, _s.Clock.Now, _s.Settings.Station.StationName,
                _s.Authorization.CurrentOperator, moneyBack: Cards.Any(c => c.IsRefunded));
        }
        catch (RegisterRetiredException refused)
        {
            // Adds the card-refunded warning when a card went back before recording failed.
            var said = NotRecordedMoney.NotRecorded(refused, "return") + (HasCardsBack ? " " + NotRecordedMoney.CardRefunded : string.Empty);
            NotRecordedMoney.Record(_s, "Sale", $"return of {Sale.Number} NOT RECORDED: the register was taken out of use", "Return not recorded", said, refused);
            Refused(said);
            return;
        }
        catch (InvalidOperationException notRecorded)
        {
            Refused(HasCardsBack ? notRecorded.Message + " A card was given back already: do not send it again - F9 records it once this is put right." : notRecorded.Message);
            return;
        }
        // Tells the attempt store which terminal refunds now sit on a recorded return. Machine
        // refunds carry no `Refunded` payment, so they are not passed.
        _s.UnresolvedCards.Recorded(_s, Sale.Number, Cards.Where(c => c.Refunded is not null).Select(c => c.Card.Key));
        var given = string.Join("; ", ReturnSale.Tenders.Select(t => $"{t.LogLabel} {Money.Format(-t.Amount)}"));
        // `_auth` is non-null here because the permission step either set it or returned.
        _s.Log.Write("Sale", $"return {ReturnSale.Number} of {Sale.Number}: {Money.Format(plan.RefundDue)} back ({given}), by {_auth.Operator.Name}{(_auth.AdminPinEntered ? " (admin PIN)" : string.Empty)}");
        ReceiptPreview = _s.AsPrinted(ReceiptBuilder.Build(ReturnSale, _s.Settings.Store, _s.ReceiptWidth));
        // Cash tenders are negative; negating gives the amount to hand over.
        var cash = -ReturnSale.Tenders.Where(t => t.Kind == TenderKind.Cash).Sum(t => t.Amount);
        Say($"Return {ReturnSale.Number} done: {Money.Format(plan.RefundDue)} back.{(cash > 0 ? $" Give back {Money.Format(cash)} in cash." : string.Empty)}", PaymentMessageKind.Success);
        _sounds.Play(SoundCue.SaleComplete);
        // The return is saved already: a drawer that does not open is only said.
        if (cash > 0 && await SafeDrawer.OpenAsync(_s.Devices.CashDrawer, new DrawerRequest("return", ReturnSale.Number.ToString())) is { Succeeded: false } drawer)
            Say(Message + " The drawer did not open: " + drawer.Message, PaymentMessageKind.Problem);
        // Printing comes after recording; a failed print is only reported by `PrintAsync`.
        await PrintAsync(ReturnSale);
        RefreshActions();
    }

    /// <summary>One card's refund on the card terminal, or on the separate card machine. A card that went back
    /// stays back whatever this screen then does.</summary>
    private async Task<bool> GiveBackAsync(CardRefundViewModel card, decimal amount)
    {
        // A card with no terminal charge behind it is refunded by hand on the separate machine,
        // confirmed in a dialog.
        if (card.Card.Card is not { } charged)
        {
            Say($"Give back {Money.Format(amount)} on the card machine. Enter when it has gone through, Esc if it does not.", PaymentMessageKind.Busy);
            IsSending = true;
            bool wentBack;
            // `IsSending` disables the keys and Esc while the dialog is open, and `finally` clears
            // it even when the dialog throws.
            try { wentBack = await _s.Dialogs.ShowAsync(new CardMachineViewModel(amount, true, () => _s.Clock.Now)); }
            finally { IsSending = false; }
            _s.Log.Write("Card terminal", $"return of {Sale.Number}: separate card machine {Money.Format(amount)} {(wentBack ? "went back" : "did not go back")}", wentBack);
            if (!wentBack) { Refused("The card machine did not give it back - nothing is recorded. F9 tries again; or give that part back in cash (type 0 against the card)."); return false; }
            card.WentBackOnMachine(amount);
            OnPropertyChanged(nameof(HasCardsBack));
            return true;
        }
        // Incremented before use: if `NextNumber` prints as 1042, the second terminal try on this
        // screen sends "1042-R2".
        _attempt++;
        var reference = string.Create(CultureInfo.InvariantCulture, $"{_s.Sales.NextNumber}-R{_attempt}");
        // The card's share of the fee goes back only when the store's fee settings refund fees;
        // otherwise the fee is 0.
        var fee = _s.Settings.Store.CardFees.RefundFee ? card.Card.FeeShareFor(amount) : 0m;
        var backOn = new CardFeeCharge(charged.CardType, amount, fee, charged.FeePercent, charged.FeeName ?? _s.Settings.Store.CardFees.Label);
        Say($"Refunding {Money.Format(backOn.Total)} to {card.Card.Label} on the card terminal...", PaymentMessageKind.Busy);
        IsSending = true;
        PaymentOutcome outcome;
        // `CancellationToken.None`: the screen cannot cancel a refund once it is sent.
        try { outcome = await _s.Devices.PaymentTerminal.RequestRefundAsync(new RefundRequest(backOn.Total, reference, charged), CancellationToken.None); }
        finally { IsSending = false; }
        _s.Log.Write("Card terminal", $"return of {Sale.Number}: refund {reference} {card.Card.Label}: {outcome.Message}", outcome is PaymentOutcome.Approved);
        // Approved is booked and remembered; Unknown is remembered as unanswered; any other
        // outcome is a plain decline and is not remembered.
        switch (outcome)
        {
            case PaymentOutcome.Approved refunded:
                var back = backOn.Book(refunded.Payment);
                // Remembered before anything else, so a screen opened again finds it back and does not send it again.
                _s.UnresolvedCards.RememberBack(_s, Sale.Number, card.Card, back, reference, _s.Clock.Now);
                card.WentBack(back);
                _sounds.Play(SoundCue.CardApproved);
                OnPropertyChanged(nameof(HasCardsBack));
                RefreshActions();
                return true;
            case PaymentOutcome.Unknown gap:
                // Kept as unanswered, so the next F9 asks the terminal first in
                // `SettleUnansweredAsync`, and the override key becomes available.
                _s.UnresolvedCards.RememberCardBack(_s, Sale.Number, card.Card, gap, backOn.Total, reference, backOn, _s.Clock.Now);
                Refused($"{card.Card.Label}: {outcome.Message} Nothing is recorded yet: F9 asks the card terminal again.");
                return false;
            default:
                Refused($"{card.Card.Label} was not refunded - {outcome.Message} Nothing is recorded: F9 tries again, or type 0 against the card to give that part back in cash.");
                _sounds.Play(SoundCue.CardDeclined);
                return false;
        }
    }

    /// <summary>Asks the card terminal what became of each unanswered refund of this return. False while one is still open.</summary>
    private async Task<bool> SettleUnansweredAsync()
    {
        // Only rows not yet refunded that have a non-void attempt with no answer.
        foreach (var card in Cards.Where(c => !c.IsRefunded && _s.UnresolvedCards.For(Key(c)) is { ForVoid: false, NoAnswerYet: true }))
        {
            // Never null here: the filter above matched this key.
            var open = _s.UnresolvedCards.For(Key(card))!;
            Say($"Asking the card terminal what became of the last refund to {card.Card.Label}...", PaymentMessageKind.Busy);
            IsSending = true;
            UnresolvedCardAttempts.Gate settled;
            try { settled = await _s.UnresolvedCards.BeforeNewAttemptAsync(_s, Key(card)); }
            finally { IsSending = false; }
            // A Blocked gate stops F9 entirely. Any gate that is neither Blocked nor Recovered
            // leaves the card still to send, and the loop goes on.
            if (settled is UnresolvedCardAttempts.Gate.Blocked stillOpen) { Refused($"{card.Card.Label}: {stillOpen.Message}"); return false; }
            if (settled is UnresolvedCardAttempts.Gate.Recovered back)
            {
                // A payment already booked is taken as it is. Otherwise it is booked against the
                // fee charge from the gate, else the one remembered when the refund was sent, else
                // a no-fee charge for the payment's amount.
                var payment = back.Booked ? back.Payment : (back.Sent ?? open.Sent ?? CardFeeCharge.None(back.Payment.Amount)).Book(back.Payment);
                _s.UnresolvedCards.MarkBack(_s, Key(card), payment, CardAttemptOutcome.WentThrough);
                card.WentBack(payment);
                OnPropertyChanged(nameof(HasCardsBack));
            }
        }
        return true;
    }

    private async Task OverrideAsync()
    {
        // One card per press: the first card with an unanswered non-void attempt.
        if (Cards.FirstOrDefault(c => _s.UnresolvedCards.For(Key(c)) is { ForVoid: false, NoAnswerYet: true }) is not { } card) return;
        // A non-null refusal means the attempt was not overridden and stays open.
        if (await _s.UnresolvedCards.OverrideAsync(_s, Key(card)) is { } refusal) { Refused(refusal); return; }
        Say($"Overridden: the last refund to {card.Card.Label} is taken as not gone through (written to the activity log). F9 sends it again.", PaymentMessageKind.Success);
        RefreshActions();
    }

    /// <summary>Alt-D: the highlighted line moves to the vendor it belongs to.</summary>
    private async Task ReassignAsync()
    {
        if (SelectedLine is not { } row) return;
        var form = new ReassignDealerViewModel(Sale, row.Line, _s.Dealers, _s.Clock.Now, _s.EndOfDays.Locks(),
            [.. History.Returns.Select(r => r.Day)]);
        // A cancelled form, or one with no vendor chosen, changes nothing and asks for no PIN.
        if (!await _s.Dialogs.ShowAsync(form) || form.ToDealer is not { } to) return;
        // Asked after the form, so the PIN prompt can name the vendor the line moves to.
        var auth = await _s.Authorization.RequireAsync(Permission.Correction,
            $"Invoice {Sale.Number}: {row.Description} from {row.Line.DealerCode} to {to.Code}");
        // The correction is built inside `Record`, after the permission check, so an
        // `ArgumentException` from building it is shown as a refusal.
        Record(auth, () => [SaleCorrection.ReassignDealer(Sale, row.Line.Line.Id, row.Line.DealerCode, to,
            form.Backdate, form.Reason, _s.Clock.Now, _s.Settings.Station.StationName, auth)]);
    }

    /// <summary>Alt-E: the highlighted line's details as they should have printed.</summary>
    private async Task EditDetailsAsync()
    {
        if (SelectedLine is not { } row) return;
        var fields = _s.Settings.Store.LineFields;
        var tax = TaxSetup.Resolve(_s.Settings.Store.Tax);
        var form = new EditDetailsViewModel(Sale, row.Line, fields.IsShown(LineField.Dealer), History.NumberText,
            fields.IsShown(LineField.InventoryNumber), fields.IsShown(LineField.Type), _s.ItemTypes.Find,
            tax.DefaultCategoryId, id => tax.Category(id).Name, fields.DealerName);
        if (!await _s.Dialogs.ShowAsync(form)) return;
        var auth = await _s.Authorization.RequireAsync(Permission.EditSaleDetails, $"Edit the details of a line on invoice {Sale.Number}");
        // Captured once, so every correction from one edit shares the same time, station and line.
        var (at, station, lineId) = (_s.Clock.Now, _s.Settings.Station.StationName, row.Line.Line.Id);
        // One detail correction for each changed field, plus a type correction when a new item
        // type was chosen.
        Record(auth, () =>
        [
            .. form.Changes().Select(c => SaleCorrection.EditDetail(Sale, lineId, c.Field, c.Previous, c.New, form.Reason, at, station, auth)),
            .. form.NewItemType is { } type
                ? [SaleCorrection.EditType(Sale, lineId, row.Line.TypeCode, form.TypeCode, type, tax.DefaultCategoryId, form.Reason, at, station, auth)]
                : Array.Empty<SaleCorrection>(),
        ]);
    }

    /// <summary>Records corrections the PIN allowed, then shows the sale as they leave it.</summary>
    private void Record(AuthorizationResult auth, Func<IReadOnlyList<SaleCorrection>> corrections)
    {
        if (!auth.Granted) { Refused(auth.Refusal ?? "Not allowed."); return; }
        IReadOnlyList<SaleCorrection> made;
        // A list that fails to build records nothing: no correction is recorded before the whole
        // list exists.
        try { made = corrections(); }
        catch (ArgumentException problem) { Refused(problem.Message); return; }
        // Each correction is recorded and logged in turn, each log entry naming the operator.
        foreach (var correction in made)
        {
            _s.Corrections.Record(correction);
            _s.Log.Write("Sale", $"correction of {Sale.Number}: {correction.Summary}, by {auth.Operator.Name}{(auth.AdminPinEntered ? " (admin PIN)" : string.Empty)}");
        }
        // Rows are rebuilt from the new history and watched again. The selection is restored by
        // index, and `ElementAtOrDefault` gives null when that index no longer exists.
        History = SaleHistory.Of(Sale, _s.Sales.Completed, _s.Corrections.All());
        var selected = SelectedLine is null ? -1 : Lines.IndexOf(SelectedLine);
        Lines.Clear();
        foreach (var line in History.Lines) Lines.Add(Watched(new ReturnLineViewModel(line)));
        SelectedLine = Lines.ElementAtOrDefault(selected);
        // Raised because the title uses `History.NumberText`, which comes from the rebuilt
        // history.
        OnPropertyChanged(nameof(Title));
        Say("Corrected: " + string.Join("; ", made.Select(c => c.Summary)) + ".", PaymentMessageKind.Success);
        RefreshActions();
    }

    /// <summary>F8: the whole sale voided instead, on the void screen.</summary>
    private async Task VoidAsync()
    {
        // Closes this screen with true once the void screen reports the sale voided.
        if (await _s.Dialogs.ShowAsync(new VoidSaleViewModel(_s, Sale, _sounds))) Close(true);
    }

    private Task PrintSaleAsync()
    {
        // Prints with the corrections applied, marked as edited, when the sale has any; otherwise
        // prints the sale as it was sold.
        var edited = SaleCorrection.IsEdited(Sale.Number, History.Corrections);
        return PrintAsync(edited ? SaleCorrection.AsEdited(Sale, History.Corrections) : Sale, edited);
    }

    /// <summary>Prints a slip; a printer that fails never undoes what is recorded.</summary>
    private async Task PrintAsync(CompletedSale printed, bool edited = false)
    {
        // Disables both print keys until this print finishes, whether it succeeds or throws.
        IsPrinting = true;
        try
        {
            var result = await _s.Devices.ReceiptPrinter.PrintAsync(ReceiptBuilder.Build(printed, _s.Settings.Store, _s.ReceiptWidth, edited: edited));
            if (!result.Succeeded)
            {
                // Added to the message already shown, so the result of a recorded return stays on
                // screen.
                Say(Message + $" The slip did not print: {result.Message}", PaymentMessageKind.Problem);
                _sounds.Play(SoundCue.Error);
            }
        }
        finally { IsPrinting = false; }
    }

    partial void OnIsSendingChanged(bool value) => RefreshActions();
    partial void OnIsPrintingChanged(bool value) => RefreshActions();
    partial void OnSelectedLineChanged(ReturnLineViewModel? value) => RefreshActions();
    /// <summary>
    /// `HasCardsBack` turns false once a return is recorded, so it is raised here and the keys are
    /// asked again.
    /// </summary>
    partial void OnReturnSaleChanged(CompletedSale? value) { OnPropertyChanged(nameof(HasCardsBack)); RefreshActions(); }
    partial void OnToStoreCreditChanged(bool value) => OnPropertyChanged(nameof(RefundText));
}
