/*
 * Voids a completed sale in a dialog: every tender is reversed and goods and gift cards are taken
 * back. The constructor reconciles open card attempts, builds a VoidPlan from the sale's history
 * and restores each card's state from earlier tries. F9 runs VoidAsync, which checks the register
 * standing, return-screen attempts, unanswered attempts, the void rules, the reason and the admin
 * authorization. It then gives each unsettled card back one at a time, and CompleteAsync records
 * the void, opens the drawer and prints. If the void rules stop the void after a card already went
 * back, RecordCardsBackOnlyAsync records only that money; if the register is taken out of use,
 * RefusedAsync prints a not-recorded slip. Setting VoidSale, CardsBackSale or NotRecorded ends the
 * dialog's work and disables every action command except the reprint.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Receipts;
using JalmeTia.Core.Returns;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
using JalmeTia.Core.StoredValue;
using JalmeTia.Core.Sync;
using JalmeTia.Data;
using JalmeTia.Devices;
using JalmeTia.ViewModels.Feedback;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Sale;

namespace JalmeTia.ViewModels.Returns;

/// <summary>
/// Voiding a whole sale: its goods and gift cards taken back and every tender reversed the way it came in - cash out
/// of the drawer, cards voided or refunded on the card terminal or given back on the separate card machine, the check
/// handed back or paid in cash, layaway and other tenders put back.
/// </summary>
public sealed partial class VoidSaleViewModel : DialogViewModel
{
    /// <summary>
    /// Register-wide services: the sales store, unresolved card attempts, devices, clock, settings,
    /// activity log, dialogs and authorization all come through this one object.
    /// </summary>
    private readonly RegisterServices _s;
    private readonly FeedbackSounds _sounds;
    /// <summary>
    /// Authorization granted by F9 (VoidAsync or RecordCardsBackOnlyAsync) and reused on later F9
    /// presses, so a retry after a card went back does not ask the PIN again; Alt-R, Alt-C and
    /// Alt-H ask their own each time and leave this alone.
    /// </summary>
    private AuthorizationResult? _auth;
    /// <summary>
    /// The void's start instant: the earliest remembered attempt time from earlier tries, or the
    /// instant F9 passed its last check. When a card is already back, the void rules are judged at
    /// this instant, and it is stored with each card attempt and the recorded void.
    /// </summary>
    private DateTimeOffset? _startedAt;
    /// <summary>
    /// Per-dialog attempt counter that makes each terminal reference distinct, e.g. with next
    /// number 1200 the first attempt is "1200-V1" and the second "1200-V2".
    /// </summary>
    private int _attempt;

    /// <summary>
    /// Order matters: attempts left by returns are reconciled before the plan is built, and card
    /// states are restored before the commands and the opening message are worked out from them.
    /// </summary>
    public VoidSaleViewModel(RegisterServices services, CompletedSale sale, FeedbackSounds? sounds = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(sale);
        _s = services;
        // Without a sound source the dialog still runs, using FeedbackSounds.None.
        _sounds = sounds ?? FeedbackSounds.None;
        Sale = sale;
        // Card attempts left open by returns of this sale are reconciled first.
        _s.UnresolvedCards.Reconcile(_s, Sale.Number, () => _s.Sales.Completed.Where(s => s.ReturnOf == Sale.Number));
        // The plan comes from the history of this sale, its later sales and its corrections, read
        // after the reconciliation above.
        Plan = SaleVoid.Plan(History());
        // One card row per card tender in the plan, keyed by the sale number plus the card's key
        // so an attempt remembered by an earlier dialog is found again.
        foreach (var back in Plan.Cards)
        {
            var card = new VoidCardViewModel(back);
            var open = _s.UnresolvedCards.For(UnresolvedCardAttempts.CardBackKey(Sale.Number, back.Key));
            // A card attempt of an earlier try at this void: gone back already, or still without an answer.
            if (open is { ForVoid: true })
            {
                if (open.Back is { } to) card.WentBack(to.Payment(), open.TerminalVoid);
                else card.GotNoAnswer();
                // Keeps the earliest attempt time as the void's start, so a void reopened later is
                // still judged at the instant its first card was sent.
                if (open.At is { } at && (_startedAt is null || at < _startedAt))
                    _startedAt = at;
            }
            Cards.Add(card);
        }
        // F9 stays available on a read-only register only when a card is already back, so that
        // money can still be finished or written up.
        VoidCommand = new AsyncRelayCommand(VoidAsync, () => VoidSale is null && !IsSending && !NotRecorded && CardsBackSale is null
            && (HasCardsBack || !_s.Standing.IsReadOnly));
        // Reprint is offered only once something exists to print: the recorded void, the
        // card-money-only record or the not-recorded slip.
        ReprintCommand = new AsyncRelayCommand(PrintAsync, () => (VoidSale is not null || NotRecorded || CardsBackSale is not null) && !IsPrinting);
        CardShownBackCommand = new AsyncRelayCommand(CardShownBackAsync, () => VoidSale is null && !IsSending && !NotRecorded && CardsBackSale is null && Cards.Any(ShownBackOffered));
        CardInCashCommand = new AsyncRelayCommand(CardInCashAsync, () => VoidSale is null && !IsSending && !NotRecorded && CardsBackSale is null && Cards.Any(InCashOffered));
        CheckInCashCommand = new AsyncRelayCommand(CheckInCashAsync,
            () => VoidSale is null && !IsSending && !NotRecorded && CardsBackSale is null && HasCheck);
        // Precedence of the opening message: a card already back, then an unanswered attempt, then
        // a void-rule problem, then an attempt held elsewhere; empty when none applies.
        Message = Cards.Any(c => c.IsBack) ? "A card of this void was found given back already: F9 records the void (the admin PIN) - it cannot be left unrecorded."
            : Cards.Any(c => c.HadNoAnswer) ? "The last attempt to give a card back had no answer from the card terminal: F9 asks it first. Alt-R records the card as given back once the terminal shows that; Alt-V once it shows it did not go through."
            : SaleVoid.Problem(History(), _s.Clock.Now, _s.Settings.Store.SaleVoids) ??
            UnresolvedCardAttempts.ElsewhereRefusal(_s, Sale.Number) ??
            string.Empty;
        // Any non-empty opening message is shown as a problem.
        MessageKind = Message.Length > 0 ? PaymentMessageKind.Problem : PaymentMessageKind.Info;
    }

    public CompletedSale Sale { get; }
    public VoidPlan Plan { get; private set; }

    public override string Title => $"Void invoice {Sale.Number}";

    /// <summary>
    /// Invariant culture keeps the date and numbers in the same form on every register.
    /// </summary>
    public string SaleText => string.Create(CultureInfo.InvariantCulture,
        $"Sold {Sale.CompletedAt.LocalDateTime:ddd dd MMM yyyy h:mm tt} on {Sale.StationName}, total {Money.Format(Sale.Totals.Total)}. " +
        $"Paid: {Search.SaleText.Paid(Sale)}.");

    /// <summary>
    /// Plan lines and gift cards carry the taken-back values, which are negated for display, e.g. a
    /// line with quantity -2 and amount -19.98 shows as "x2 19.98".
    /// </summary>
    public IReadOnlyList<string> GoodsLines => [.. Plan.Lines.Select(l =>
            $"{l.DealerCode} {l.Description} x{-l.Quantity} {Money.Format(-l.Amount)}"),
        .. Plan.GiftCards.Select(c =>
            $"{c.Card.Label} {Money.Format(-c.Amount)} - taken back off the card")];

    /// <summary>Every tender reversed, then the way each card goes back.</summary>
    public IReadOnlyList<string> BackLines => [.. Plan.Reversals.Select(t => t.Kind switch
        {
            TenderKind.Cash => $"Cash {Money.Format(-t.Amount)} - out of the drawer",
            TenderKind.Check => CheckInCash ? $"{t.Label} {Money.Format(-t.Amount)} - given back in cash instead (Alt-H hands the check back)"
                : CheckFromAnEarlierDay
                ? $"{t.Label} {Money.Format(-t.Amount)} - hand the check back; it was taken on {Sale.CompletedAt.LocalDateTime:ddd dd MMM} and may be in that day's deposit: Alt-H gives cash instead"
                : $"{t.Label} {Money.Format(-t.Amount)} - hand the check back",
            TenderKind.Layaway => $"Layaway payments {Money.Format(-t.Amount)} - back on the layaway, which is open again",
            _ => $"{t.Label} {Money.Format(-t.Amount)} - put back onto it",
        }),
        .. Cards.Select(c => c.InCash ? $"{c.Label} - given back in cash"
            : c.Card.SeparateMachine ? $"{c.Label} - give it back on the card machine"
            : $"{c.Label} - {(Voids ? "voided" : "refunded")} on the card terminal")];

    /// <summary>
    /// The total going back to the customer, taken from the plan as it stands.
    /// </summary>
    public string RefundText => Money.Format(Plan.RefundDue);

    /// <summary>
    /// Reason typed by the cashier; SaleVoid.ReasonProblem checks it before any authorization, and
    /// it is trimmed into the VoidApproval.
    /// </summary>
    [ObservableProperty] private string _reason = string.Empty;
    [ObservableProperty] public partial string Message { get; private set; }
    [ObservableProperty] public partial PaymentMessageKind MessageKind { get; private set; }
    /// <summary>
    /// True while the card terminal, the card machine dialog or a terminal query is awaited; it
    /// disables the commands and blocks Esc, and its change hook refreshes the actions.
    /// </summary>
    [ObservableProperty] public partial bool IsSending { get; private set; }
    [ObservableProperty] public partial bool IsPrinting { get; private set; }
    /// <summary>
    /// Set only when CompleteVoid returns; from then on the action commands are off, HasCardsBack
    /// is false and Esc closes with true.
    /// </summary>
    [ObservableProperty] public partial CompletedSale? VoidSale { get; private set; }
    /// <summary>
    /// Text of the slip as it would print, shown on screen after a void, a card-money-only record
    /// or a not-recorded slip.
    /// </summary>
    [ObservableProperty] public partial string ReceiptPreview { get; private set; } = string.Empty;
    // Set when the register was taken out of use under the void: the slip to print, and that nothing more goes
    // out of this one - the ticket gets voided on another register.
    [ObservableProperty] public partial bool NotRecorded { get; private set; }
    /// <summary>
    /// Built only in RefusedAsync, and only when some card money already went back.
    /// </summary>
    public Receipt? Slip { get; private set; }
    /// <summary>
    /// Kept so PrintAsync can repeat the not-recorded message with the printer's note added.
    /// </summary>
    private string _notRecordedSaid = string.Empty;
    // The record of only the card money that came back, when the void itself could not go on.
    [ObservableProperty] public partial CompletedSale? CardsBackSale { get; private set; }
    /// <summary>
    /// True only while card money went back on the terminal and nothing has been recorded yet; it
    /// blocks Esc, lets F9 through on a read-only register and sends VoidAsync down the card-kept
    /// branch.
    /// </summary>
    public bool HasCardsBack => Cards.Any(c => c.IsBack) && VoidSale is null && !NotRecorded && CardsBackSale is null;
    /// <summary>
    /// One row per card tender of the plan, filled once in the constructor.
    /// </summary>
    public ObservableCollection<VoidCardViewModel> Cards { get; } = [];
    public IAsyncRelayCommand VoidCommand { get; }
    public IAsyncRelayCommand ReprintCommand { get; }
    public IAsyncRelayCommand CardShownBackCommand { get; }
    public IAsyncRelayCommand CardInCashCommand { get; }
    public IAsyncRelayCommand CheckInCashCommand { get; }
    /// <summary>
    /// Toggled by Alt-H; Shown turns the check tender into cash when CompleteAsync builds the
    /// tenders.
    /// </summary>
    [ObservableProperty] public partial bool CheckInCash { get; private set; }

    /// <summary>
    /// True when any reversal in the plan is a check tender.
    /// </summary>
    public bool HasCheck => Plan.Reversals.Any(t => t.Kind == TenderKind.Check);

    /// <summary>A check taken on an earlier business day may already be in that day's deposit.</summary>
    private bool CheckFromAnEarlierDay => HasCheck && Sale.Day < BusinessDate.Of(_s.Clock.Now);

    /// <summary>A check given back in cash is recorded as cash.</summary>
    private Tender Shown(Tender t) => t.Kind == TenderKind.Check && CheckInCash
        ? VoidPlan.InCash("check", -t.Amount) : t;

    /// <summary>
    /// A card on the separate machine is never offered here: its outcome is the cashier's answer in
    /// the card machine dialog, not something the terminal shows.
    /// </summary>
    private static bool ShownBackOffered(VoidCardViewModel c) => (c.HadNoAnswer || c.VoidRefused) &&
        !c.IsSettled && !c.Card.SeparateMachine;

    /// <summary>Offered after a failed attempt, while no attempt on the card is left unresolved.</summary>
    private bool InCashOffered(VoidCardViewModel c) =>
        c.AttemptFailed && c.Status == VoidCardStatus.Open &&
        _s.UnresolvedCards.For(Key(c)) is null;

    /// <summary>
    /// Esc is refused while anything is being sent and once card money went back without a record,
    /// so that money cannot be left unrecorded.
    /// </summary>
    public override bool CanBeDismissed => !IsSending && !HasCardsBack;
    /// <summary>
    /// Voids are used only when the terminal, unwrapped by PaymentTerminals.Unguarded, implements
    /// IPaymentTerminalVoid; otherwise every card goes back as a refund.
    /// </summary>
    private bool Voids => PaymentTerminals.Unguarded(_s.Devices.PaymentTerminal) is IPaymentTerminalVoid;

    /// <summary>
    /// The actions are rebuilt through RefreshActions, which re-evaluates each command's
    /// can-execute check against the current state.
    /// </summary>
    protected override IReadOnlyList<RailAction> BuildActions() =>
    [
        new RailAction("F9", "Void the sale", VoidCommand, RailTone.Danger)
        {
            Help = "Asks the admin PIN, gives every card back on its terminal, then records the void - the whole sale undone, posted today - opens the drawer for the cash and prints the void slip. A card that does not go back stops it: nothing is recorded.",
        },
        new RailAction("Alt+P", "Void slip again", ReprintCommand)
        {
            Help = "Prints the void slip again.",
        },
        new RailAction("Alt+R", "Card shown given back", CardShownBackCommand, RailTone.Caution)
        {
            Help = "After a card attempt the terminal did not answer, or a void it refused: once the card terminal shows the sale voided or refunded, records that card as given back (the admin PIN; written to the activity log) - nothing more is sent to it.",
        },
        new RailAction("Alt+C", "Card's part in cash", CardInCashCommand, RailTone.Caution)
        {
            Help = "A card that cannot be given back on its terminal or the card machine: its part goes back in cash instead, from the drawer (the admin PIN; written to the activity log), so the void can be finished. Not while an attempt on it waits for an answer.",
        },
        new RailAction("Alt+H", "Check back in cash", CheckInCashCommand)
        {
            Help = "The customer's check goes back in cash instead of being handed back - for a check that went into an earlier deposit. Press again to hand it back.",
        },
        new RailAction("Alt+V", "Card attempt checked", new AsyncRelayCommand(OverrideAsync,
            () => !IsSending && VoidSale is null && !NotRecorded && CardsBackSale is null &&
            (Cards.Any(c => (_s.UnresolvedCards.For(Key(c)) is { } o) && o.ForVoid && o.NoAnswerYet) ||
             UnresolvedCardAttempts.HeldElsewhere(_s, Sale.Number).Count > 0)), RailTone.Caution, false)
        {
            // Alt-V is enabled only for a void attempt of this dialog's cards still waiting for an
            // answer, or for an attempt another register holds on this sale; unlike the others,
            // its command is made here and not kept in a property.
            Help = "After a card attempt the terminal could not answer: once the card terminal's last transaction shows it did not go through, lets a new attempt be sent (the admin PIN; written to the activity log).",
        },
        new RailAction("Esc", "Close", new RelayCommand(() => Close(VoidSale is not null), () => CanBeDismissed))
        {
            Help = "Closes the void. Nothing is recorded unless F9 finished it; once a card has had its money back, the void must be finished.",
        },
    ];

    /// <summary>
    /// Rebuilt on every call from the current completed sales and corrections, so it sees returns
    /// or corrections recorded since the dialog opened.
    /// </summary>
    private SaleHistory History() => SaleHistory.Of(Sale, _s.Sales.Completed, _s.Corrections.All());

    /// <summary>
    /// The same key form the constructor uses, so lookups match attempts remembered by earlier
    /// dialogs.
    /// </summary>
    private string Key(VoidCardViewModel card) => UnresolvedCardAttempts.CardBackKey(Sale.Number, card.Card.Key);

    /// <summary>
    /// Sets the text and its kind together so the view never shows one without the other.
    /// </summary>
    private void Say(string message, PaymentMessageKind kind)
    {
        Message = message;
        MessageKind = kind;
    }

    /// <summary>
    /// Every refusal path goes through here: problem message, error sound and refreshed command
    /// states.
    /// </summary>
    private void Refused(string message)
    {
        Say(message, PaymentMessageKind.Problem);
        _sounds.Play(SoundCue.Error);
        RefreshActions();
    }

    /// <summary>
    /// Order of F9: register standing, attempts left by the return screen, unanswered attempts of
    /// this void, the rules, reason and PIN, the start instant, then the cards one by one, then the
    /// record. Any refusal returns before a card is sent.
    /// </summary>
    private async Task VoidAsync()
    {
        // Guards against a second run after an outcome exists or while one is in flight.
        if (VoidSale is not null || CardsBackSale is not null || IsSending || NotRecorded) return;
        // A register taken out of use stops here; RemovedAsync writes up any card money that
        // already went back.
        if (await RemovedAsync()) return;
        // A card attempt the return screen left unresolved is finished there first.
        if (Cards.FirstOrDefault(c => !c.IsSettled && _s.UnresolvedCards.For(Key(c)) is { ForVoid: false })
            is { } fromReturn)
        {
            // Read again to choose between the "went through" and the "no answer" wording.
            var open = _s.UnresolvedCards.For(Key(fromReturn));
            Refused(open?.Back is not null
                ? $"A refund of {fromReturn.Card.Label} on the return screen went through and the return was not recorded: finish it there first (Ctrl-E, F9 records it). Nothing was sent from here."
                : $"A refund of {fromReturn.Card.Label} on the return screen had no answer from the card terminal: finish it there first (Ctrl-E, F9 asks the terminal). Nothing was sent from here.");
            return;
        }
        // An unanswered attempt of an earlier try at this void is asked about first.
        if (!await SettleUnansweredAsync()) return;
        // Two branches: with no card back the plan and every rule is checked afresh; with a card
        // back only the void rules are checked, at the start instant.
        if (!HasCardsBack)
        {
            var history = History();
            // Rebuilt so returns recorded meanwhile are left out of what goes back.
            Plan = SaleVoid.Plan(history);
            OnPropertyChanged(nameof(GoodsLines));
            var refusal = SaleVoid.Problem(history, _s.Clock.Now, _s.Settings.Store.SaleVoids);
            // The gift card check runs only when the void rules pass; with no gift cards in the
            // plan it gets an empty move list rather than reading the stored value book.
            if (refusal is null)
                refusal = SaleVoid.GiftCardProblem(Sale, Plan.GiftCards.Count == 0
                    ? Array.Empty<JalmeTia.Core.StoredValue.StoredValueMove>()
                    : _s.StoredValueBook.Moves());
            // Then a hold on this invoice by a conflict and a card attempt another register holds;
            // the first refusal found stops F9.
            refusal ??= _s.HeldByConflict(HoldKind.Invoice, Sale.Number.ToString()) ?? UnresolvedCardAttempts.ElsewhereRefusal(_s, Sale.Number);
            if (refusal is not null) { Refused(refusal); return; }
        }
        else
        {
            // A card already given back keeps its part of this void alone where the rest cannot go on.
            var history = History();
            // Judged at the void's start rather than now, so a rule limit crossed while the card
            // went back does not block recording it.
            var stopped = SaleVoid.Problem(history, _startedAt ?? _s.Clock.Now, _s.Settings.Store.SaleVoids);
            // The void cannot go on, but the money that came back must still be recorded.
            if (stopped is not null) { await RecordCardsBackOnlyAsync(stopped); return; }
        }
        // Reason before the PIN, so the admin is not asked for a void that would be refused
        // anyway.
        var reason = SaleVoid.ReasonProblem(Reason);
        if (reason is not null) { Refused(reason); return; }
        if (_auth is null)
        {
            var auth = await _s.Authorization.RequireAsync(Permission.VoidSale,
                $"Void invoice {Sale.Number}: {Money.Format(Plan.RefundDue)} back, every tender the way it came");
            if (!auth.Granted) { Refused(auth.Refusal ?? "Not allowed."); return; }
            _auth = auth;
        }
        // The void's start instant, taken once after its last check.
        if (_startedAt is null)
        {
            // The PIN prompt can take time, so the rules are checked once more at the instant that
            // becomes the start; with a card already back this recheck is skipped.
            if (!HasCardsBack)
            {
                var latest = SaleVoid.Problem(History(), _s.Clock.Now, _s.Settings.Store.SaleVoids);
                if (latest is not null) { Refused(latest); return; }
            }
            _startedAt = _s.Clock.Now;
        }
        // Every card is given back FIRST, so the receipt only ever records refunds that went through.
        foreach (var card in Cards.Where(c => !c.IsSettled))
        {
            // Checked between cards so a register retired mid-loop writes up what went back and
            // sends nothing more.
            if (await RemovedAsync()) return;
            if (!await GiveBackAsync(card)) return;
        }
        // Reached only when every card row is settled.
        await CompleteAsync(_auth);
    }

    /// <summary>One card's refund or void on the card terminal, or its refund on the separate card machine. A card
    /// that went back stays back whatever this register then does.</summary>
    private async Task<bool> GiveBackAsync(VoidCardViewModel card)
    {
        // A card attempt held elsewhere on this sale stops the void, unless a card has already gone back.
        if (!HasCardsBack && UnresolvedCardAttempts.ElsewhereRefusal(_s, Sale.Number) is { } elsewhere)
        {
            Refused(elsewhere);
            return false;
        }
        // A separate machine is never driven from here; the cashier confirms it in its own dialog.
        if (card.Card.SeparateMachine)
            return await BackOnMachineAsync(card);
        // An open attempt on this card must be resolved through F9's query, Alt-R or Alt-V before
        // anything new is sent.
        if (_s.UnresolvedCards.For(Key(card)) is not null)
        {
            Refused($"{card.Card.Label}: The last card attempt is still unresolved - check the card terminal's last transaction. If it went through, void it on the terminal first; once it shows nothing went through, Alt-V overrides this with the admin PIN.");
            return false;
        }
        var charged = card.Card.Card;
        // A void where the terminal can void and has not refused it; a refund otherwise.
        var voids = Voids && !card.VoidRefused;
        // Raised before the reference is built, so even a failed attempt uses up its number.
        _attempt++;
        // Built from the number the sales store would give next plus the attempt counter.
        var ticketRef = string.Create(CultureInfo.InvariantCulture, $"{_s.Sales.NextNumber}-V{_attempt}");
        // A refund carries the card fee not yet refunded.
        var backOn = new CardFeeCharge(charged.CardType, card.Card.Paid, card.Card.Fee - card.Card.FeeRefunded,
            charged.FeePercent, charged.FeeName ?? _s.Settings.Store.CardFees.Label);
        // A void shows the original charged amount; a refund shows the fee charge's total. For
        // example, a card paid 100.00 with a 3.00 fee of which 1.00 was refunded builds a charge
        // carrying a 2.00 fee.
        Say($"{(voids ? "Voiding" : "Refunding")} {Money.Format(voids ? charged.Amount : backOn.Total)} on {card.Card.Label} on the card terminal...", PaymentMessageKind.Busy);
        // Cleared in finally so a thrown terminal error cannot leave the dialog stuck in sending.
        IsSending = true;
        PaymentOutcome outcome;
        try
        {
            outcome = voids
                ? await PaymentTerminals.VoidAsync(_s.Devices.PaymentTerminal, charged, ticketRef, CancellationToken.None)
                : await _s.Devices.PaymentTerminal.RequestRefundAsync(new RefundRequest(backOn.Total, ticketRef, charged), CancellationToken.None);
        }
        finally { IsSending = false; }
        // Logged before the outcome is handled; only an approval is flagged as success.
        _s.Log.Write("Card terminal", string.Create(CultureInfo.InvariantCulture,
            $"void of {Sale.Number}: {(voids ? "void" : "refund")} {ticketRef} {card.Card.Label} (ref {charged.ProcessorReference}): {outcome.Message}"),
            outcome is PaymentOutcome.Approved);
        switch (outcome)
        {
            case PaymentOutcome.Approved refunded:
                // A void gives back the original charge; a refund books the terminal's returned
                // payment against the fee charge sent.
                var backIs = voids ? charged : backOn.Book(refunded.Payment);
                // Remembered as back, marked as for a void, before the row changes, so if nothing
                // more happens here the next dialog restores the card as given back.
                _s.UnresolvedCards.RememberBack(_s, Sale.Number, card.Card, backIs, ticketRef, _startedAt ?? _s.Clock.Now, true, voids);
                card.WentBack(backIs, voids);
                _sounds.Play(SoundCue.CardApproved);
                OnPropertyChanged(nameof(HasCardsBack));
                RefreshActions();
                return true;
            // No answer: the attempt is remembered with its amount and, for a refund, the fee
            // charge, so the next F9 asks the terminal about it before sending anything.
            case PaymentOutcome.Unknown gap:
                card.GotNoAnswer();
                _s.UnresolvedCards.RememberCardBack(_s, Sale.Number, card.Card, gap,
                    voids ? charged.Amount : backOn.Total, ticketRef, voids ? null : backOn, _startedAt ?? _s.Clock.Now, true, voids);
                Refused($"{card.Card.Label}: {outcome.Message} Nothing is recorded yet. Check the card terminal: F9 asks it again; once it shows the sale voided or refunded, Alt-R records the card as given back.");
                return false;
            case PaymentOutcome.Refused:
                // With a card already given back, a register taken out of use writes up what went back instead.
                if (HasCardsBack && await RemovedAsync()) return false;
                Refused($"{outcome.Message} Nothing is recorded: void the sale on another register.");
                return false;
            // Unreachable terminal: the row is marked failed, and the wording points to Alt-R
            // after an earlier unanswered attempt, otherwise to Alt-C.
            case PaymentOutcome.TerminalOffline:
                card.Failed();
                Refused($"The card terminal could not be reached - {outcome.Message} Nothing is recorded. F9 tries again" +
                    (card.HadNoAnswer ? "; an earlier attempt had no answer: check the terminal, Alt-R once it shows the money back." : "; Alt-C gives its part back in cash instead."));
                _sounds.Play(SoundCue.CardDeclined);
                return false;
            // Any other outcome. The first refused void flips the card to refund, because voids is
            // Voids && !VoidRefused on the next F9; a refused refund only marks the card failed.
            default:
                // A void the terminal would not take: F9 then offers the refund.
                if (voids && !card.HadNoAnswer)
                {
                    card.VoidWasRefused();
                    Refused($"The card terminal would not void {card.Card.Label}. Nothing is recorded. If the terminal shows the sale voided or refunded already, Alt-R records it as given back; otherwise F9 refunds the whole payment to the card - do not void it on the terminal as well. If the refund does not go through either, Alt-C then gives it back in cash.");
                    _sounds.Play(SoundCue.CardDeclined);
                    return false;
                }
                card.Failed();
                Refused($"{card.Card.Label} was not given back - {outcome.Message} Nothing is recorded: the sale is not voided while its card " +
                    (card.HadNoAnswer ? "is not back. An earlier attempt had no answer: check the card terminal - once it shows the money back, Alt-R records it." : "is not back. F9 tries again; Alt-C gives its part back in cash instead."));
                _sounds.Play(SoundCue.CardDeclined);
                return false;
        }
    }

    /// <summary>True when this register was taken out of use; what was given back is then written up.</summary>
    private async Task<bool> RemovedAsync()
    {
        // A non-null standing cause means the register was taken out of use.
        if (_s.Standing.Current is not { } cause) return false;
        await RefusedAsync(new RegisterRetiredException(cause));
        return true;
    }

    /// <summary>The register was taken out of use under the void: nothing is recorded here. What already went back
    /// on a card is printed on a slip for the office.</summary>
    private async Task RefusedAsync(RegisterRetiredException refused)
    {
        const string doNotRefundAgain = "Do not refund the card again: no register can record a card refunded on another, so give the slip to the office.";
        // Money that went back, terminal and separate machine alike, becomes the slip's lines;
        // cash, check, gift card and store credit never appear because nothing of those has moved
        // yet.
        var given = Cards.Where(c => c.Back is not null).Select(c => VoidPlan.CardBack(c.Card, c.Back!))
            .Concat(Cards.Where(c => c.BackOnMachine).Select(c => Tender.RefundOnSeparateMachine(c.Card.Paid)))
            .Select(NotRecordedSlip.Refunded).ToList();
        // With nothing given back there is no slip and NotRecorded stays false: the cashier just
        // voids elsewhere.
        if (given.Count == 0)
        {
            Refused(refused.Cause.Describe(null) + " Nothing was recorded and nothing given back here: void the sale on another register.");
            return;
        }
        // The slip lists the goods and the amount due, then what actually went back, sized to the
        // printer's line width.
        Slip = NotRecordedSlip.Build($"Void of invoice {Sale.Number}",
            [.. GoodsLines, "To give back: " + Money.Format(Plan.RefundDue)],
            "Given back:", given,
            "This register was taken out of use before the void could be recorded. Nothing else was given back. " + doNotRefundAgain,
            _s.Settings.Store, _s.Settings.Station.StationName, _s.Clock.Now, _s.Devices.ReceiptPrinter.CharactersPerLine);
        ReceiptPreview = _s.AsPrinted(Slip);
        // Ends the dialog's work: the change hook turns off every action command except the
        // reprint.
        NotRecorded = true;
        var said = $"{NotRecordedMoney.NotRecorded(refused, "void")} Given back: {string.Join("; ", given)}. " +
            $"Nothing else was given back - no cash, check, gift card or store credit. {doNotRefundAgain}";
        _notRecordedSaid = said;
        Refused(said);
        // Written to the activity log with its own wording as well as the on-screen message.
        NotRecordedMoney.Record(_s, "Sale",
            $"void of {Sale.Number} NOT RECORDED: the register was taken out of use mid-void - given back: {string.Join("; ", given)}",
            "Void not recorded: this register was taken out of use while a card was given back", said, refused);
        // Printed at once; a print failure is reported by PrintAsync without undoing anything.
        await PrintAsync();
    }

    /// <summary>Records the void once every card is back, opens the drawer for the cash and prints the slip.</summary>
    private async Task CompleteAsync(AuthorizationResult auth)
    {
        // Check tenders pass through Shown, so Alt-H turns them into cash here.
        var tenders = Plan.Reversals.Select(Shown).ToList(); // every card tender, its money already given back
        // Card money recorded as it actually went back: the terminal's result, the separate
        // machine, or cash from the drawer for cards moved by Alt-C.
        tenders.AddRange(Cards.Where(c => c.Back is not null).Select(c => VoidPlan.CardBack(c.Card, c.Back!)));
        tenders.AddRange(Cards.Where(c => c.BackOnMachine).Select(c => Tender.RefundOnSeparateMachine(c.Card.Paid)));
        tenders.AddRange(Cards.Where(c => c.InCash).Select(c => VoidPlan.InCash(c.Card)));
        // The reason is trimmed so stray spaces do not reach the record.
        var approval = new VoidApproval(auth.Operator, auth.AdminPinEntered, Reason.Trim());
        // Captured before recording, because setting VoidSale turns HasCardsBack false.
        var partial = HasCardsBack;
        try
        {
            // Throws without saving on the caught exceptions below; VoidSale is set only on
            // success.
            VoidSale = _s.Sales.CompleteVoid(Plan, tenders, approval, _s.Clock.Now, _s.Settings.Station.StationName, _s.Authorization.CurrentOperator, _startedAt, partial);
        }
        catch (RegisterRetiredException refused)
        {
            // Retired during the record itself: written up like a retirement before the cards.
            await RefusedAsync(refused);
            return;
        }
        catch (RegisterBehindException totalsBehind)
        {
            // Nothing was saved and nothing else went through: the retry works again once this register has updated.
            _s.Log.Write("Sale", $"void of {Sale.Number}: not recorded - {totalsBehind.Message}", false);
            // The card already back stays back, so a retry records it without sending to the
            // terminal again.
            Refused(totalsBehind.Message + (HasCardsBack
                ? " The card was given back already and is kept: void again to record it - nothing is sent to the terminal again."
                : " Void again to record it."));
            return;
        }
        catch (InvalidOperationException notRecorded)
        {
            // Any other refusal by the sales store; with a card back the cashier is told not to
            // resend it.
            Refused(HasCardsBack
                ? notRecorded.Message + " The card was given back already: do not send it again - write down what is shown and give it to the office."
                : notRecorded.Message);
            return;
        }
        // Clears the remembered attempts of the cards now recorded, so later dialogs do not
        // restore them.
        _s.UnresolvedCards.Recorded(_s, Sale.Number, Cards.Where(c => c.Back is not null).Select(c => c.Card.Key));
        // With a card already given back the void is recorded anyway; what no longer fits - the void rules or a gift
        // card taken back twice - is reported for the conflict screen.
        var giftConflict = partial
            ? SaleVoid.Problem(SaleHistory.Of(Sale, _s.Sales.Completed.Where(x => x.Number != VoidSale.Number), _s.Corrections.All()),
                  _startedAt ?? _s.Clock.Now, _s.Settings.Store.SaleVoids)
              ?? SaleVoid.GiftCardProblem(Sale, Plan.GiftCards.Count == 0
                  ? Array.Empty<JalmeTia.Core.StoredValue.StoredValueMove>()
                  : StoredValueLedger.Moves(_s.Sales.Completed.Where(x => x.Number != VoidSale.Number), _s.StoredValueBook.Adjustments()))
            : null;
        // The gift card and void-rule recheck above leaves the new void out of the sales, so it is
        // not counted against itself.
        var lines = string.Join("; ", VoidSale.Tenders.Select(t => $"{t.LogLabel} {Money.Format(-t.Amount)}"));
        _s.Log.Write("Sale", string.Create(CultureInfo.InvariantCulture,
            $"void {VoidSale.Number} of {Sale.Number}: {Money.Format(Plan.RefundDue)} back ({lines}), {approval.ForTheLog}"));
        ReceiptPreview = _s.AsPrinted(ReceiptBuilder.Build(VoidSale, _s.Settings.Store, _s.Devices.ReceiptPrinter.CharactersPerLine));
        // Void tenders are negative, so the cash out is the negated sum of cash tenders, e.g.
        // -20.00 and -15.00 give 35.00.
        var draw = -VoidSale.Tenders.Where(t => t.Kind == TenderKind.Cash).Sum(t => t.Amount);
        var handBack = VoidSale.Tenders.Any(t => t.Kind == TenderKind.Check) ? " Hand the customer's check back." : string.Empty;
        // Shown only for a partial void that the recheck found in conflict; the message then
        // switches to the problem kind.
        var racedAway = giftConflict is null ? string.Empty
            : $" Recorded although {giftConflict.TrimEnd('.')} - the card had its money back already; what crossed is on the conflict screen for an admin.";
        Say($"Void {VoidSale.Number} done: invoice {Sale.Number} is voided, {Money.Format(Plan.RefundDue)} back.{(draw > 0 ? $" Give back {Money.Format(draw)} in cash." : string.Empty)}{handBack}{racedAway}",
            giftConflict is null ? PaymentMessageKind.Success : PaymentMessageKind.Problem);
        _sounds.Play(SoundCue.SaleComplete);
        // The drawer opens only when cash goes out; a drawer failure is added to the message and
        // the recorded void stands.
        if (draw > 0 &&
            await SafeDrawer.OpenAsync(_s.Devices.CashDrawer, new DrawerRequest("void", VoidSale.Number.ToString())) is { Succeeded: false } drawerOutcome)
        {
            Say(Message + $" The drawer did not open: {drawerOutcome.Message}", PaymentMessageKind.Problem);
        }
        // Printing comes after the record and the drawer, so a printer fault cannot block either.
        await PrintAsync();
        RefreshActions();
    }

    /// <summary>A card went back but the void can no longer go on: only the card money that came back is recorded,
    /// without the goods.</summary>
    private async Task RecordCardsBackOnlyAsync(string stopped)
    {
        // Same order as F9: the reason first, then the PIN, reusing one already given.
        var reason = SaleVoid.ReasonProblem(Reason);
        if (reason is not null)
        {
            Refused($"The void cannot go on ({stopped.TrimEnd('.')}) - the card that came back is recorded alone. {reason}");
            return;
        }
        if (_auth is null)
        {
            var auth = await _s.Authorization.RequireAsync(Permission.VoidSale,
                $"Record the card money that came back on invoice {Sale.Number} - the void cannot go on: {stopped}");
            if (!auth.Granted) { Refused(auth.Refusal ?? "Not allowed."); return; }
            _auth = auth;
        }
        // Only card money that went back, on the terminal or the separate machine; no goods and no
        // other tenders.
        var tenders = Cards.Where(c => c.Back is not null).Select(c => VoidPlan.CardBack(c.Card, c.Back!))
            .Concat(Cards.Where(c => c.BackOnMachine).Select(c => Tender.RefundOnSeparateMachine(c.Card.Paid))).ToList();
        try
        {
            // Recorded against the original sale; CardsBackSale is set only on success.
            CardsBackSale = _s.Sales.CompleteCardsBack(Sale, tenders, _s.Clock.Now,
                _s.Settings.Station.StationName, new VoidApproval(_auth.Operator, _auth.AdminPinEntered, Reason.Trim()),
                _s.Authorization.CurrentOperator);
        }
        catch (RegisterRetiredException refused)
        {
            await RefusedAsync(refused);
            return;
        }
        catch (Exception refusedHere) when (refusedHere is InvalidOperationException or ArgumentException)
        {
            // Not recorded: the card was given back already, so nothing is sent to any terminal again.
            Refused($"{refusedHere.Message} The card was given back already: do not send it again - write down what is shown and give it to the office.");
            return;
        }
        // As after a full void, the remembered attempts of these cards are cleared once recorded.
        _s.UnresolvedCards.Recorded(_s, Sale.Number, Cards.Where(c => c.Back is not null).Select(c => c.Card.Key));
        var lines = string.Join("; ", CardsBackSale.Tenders.Select(t => $"{t.LogLabel} {Money.Format(-t.Amount)}"));
        _s.Log.Write("Sale", string.Create(CultureInfo.InvariantCulture,
            $"void of {Sale.Number} could not go on ({stopped}): only the card money that came back recorded, " +
            $"{CardsBackSale.Number} ({lines}), no goods, {_auth.Operator.Name}{(_auth.AdminPinEntered ? " (admin PIN)" : string.Empty)}"));
        // The same receipt builder as a void, applied to the card-money-only record.
        ReceiptPreview = _s.AsPrinted(ReceiptBuilder.Build(CardsBackSale, _s.Settings.Store, _s.Devices.ReceiptPrinter.CharactersPerLine));
        Say($"The void could not go on: {stopped.TrimEnd('.')}. Nothing else was given back. Recorded only what came back on the card: {CardsBackSale.Number}, {lines} - no goods. " +
            "If the card has now had more back than it paid, the conflict screen shows it for an admin.",
            PaymentMessageKind.Problem);
        _sounds.Play(SoundCue.Error);
        await PrintAsync();
        RefreshActions();
    }

    /// <summary>The card's money goes back on the separate card machine; the cashier answers Enter once it has gone
    /// through there, Esc if it has not. Nothing is sent from here.</summary>
    private async Task<bool> BackOnMachineAsync(VoidCardViewModel card)
    {
        // Nothing is sent: the cashier gives the money back on the machine and answers in the
        // dialog.
        Say($"Give back {Money.Format(card.Card.Paid)} on the card machine. Enter when it has gone through, Esc if it does not.", PaymentMessageKind.Busy);
        // Marked as sending while the dialog is open, so F9 and Esc here stay off.
        IsSending = true;
        bool wentBack;
        try
        {
            // The dialog also gets the plan's refund due, but only when it differs from this
            // card's amount.
            wentBack = await _s.Dialogs.ShowAsync(new CardMachineViewModel(card.Card.Paid, true,
                () => _s.Clock.Now,
                card.Card.Paid != Plan.RefundDue ? Plan.RefundDue : null));
        }
        finally { IsSending = false; }
        // The cashier's answer is logged as the outcome; Enter counts as success.
        _s.Log.Write("Card terminal", $"void of {Sale.Number}: separate card machine {Money.Format(card.Card.Paid)} {(wentBack ? "went back (the cashier pressed Enter)" : "did not go back (the cashier pressed Esc)")}", wentBack);
        // Esc leaves the card failed, which makes it eligible for Alt-C.
        if (!wentBack)
        {
            card.Failed();
            Refused("The card machine did not give it back - nothing is recorded. F9 tries again; Alt-C gives its part back in cash instead.");
            return false;
        }
        // Settled on the machine; RefusedAsync and CompleteAsync both pick it up as a
        // separate-machine refund.
        card.WentBackOnMachine();
        _sounds.Play(SoundCue.CardApproved);
        OnPropertyChanged(nameof(HasCardsBack));
        RefreshActions();
        return true;
    }

    private async Task CardShownBackAsync()
    {
        // Acts on the first eligible card only; each press settles one.
        var card = Cards.FirstOrDefault(ShownBackOffered);
        if (card is null) return;
        // Authorization is asked each time and never stored in _auth.
        var auth = await _s.Authorization.RequireAsync(Permission.VoidSale,
            $"Record {card.Card.Label} as given back on invoice {Sale.Number}: the card terminal shows it voided or refunded");
        if (!auth.Granted) { Refused(auth.Refusal ?? "Not allowed."); return; }
        var charged = card.Card.Card;
        var unknown = _s.UnresolvedCards.For(Key(card));
        CardPayment outcome;
        // A remembered terminal void takes back the original charge as it was.
        if (unknown is { TerminalVoid: true })
            outcome = charged;
        else
        {
            // Otherwise the fee charge that was sent, or one rebuilt from the fee not yet refunded
            // when no attempt is remembered.
            var sent = unknown?.Sent ?? new CardFeeCharge(charged.CardType, card.Card.Paid,
                card.Card.Fee - card.Card.FeeRefunded, charged.FeePercent,
                charged.FeeName ?? _s.Settings.Store.CardFees.Label);
            // Booked without a processor reference, as the terminal gave none here.
            outcome = sent.Book(CardPayment.WithoutReference(sent.Total, charged));
        }
        // The remembered attempt is marked as back, shown by the cashier, before the row changes.
        _s.UnresolvedCards.MarkBack(_s, Key(card), outcome, CardAttemptOutcome.ShownBack);
        card.WentBack(outcome, unknown is { TerminalVoid: true });
        // Logged with success false, as the terminal gave no answer here.
        _s.Log.Write("Card terminal", $"void of {Sale.Number}: {card.Card.Label} recorded as given back by {auth.Operator.Name}{(auth.AdminPinEntered ? " (admin PIN)" : string.Empty)} - " +
            "checked on the card terminal", false);
        OnPropertyChanged(nameof(HasCardsBack));
        Say($"{card.Card.Label} is recorded as given back. F9 finishes the void.", PaymentMessageKind.Success);
        RefreshActions();
    }

    private async Task OverrideAsync()
    {
        // This dialog's own unanswered void attempts come first; only without one is another
        // register's hold overridden.
        if (Cards.FirstOrDefault(c => (_s.UnresolvedCards.For(Key(c)) is { } o) && o.ForVoid && o.NoAnswerYet) is not { } card)
        {
            // An attempt another register holds on this sale is overridden there.
            if (UnresolvedCardAttempts.HeldElsewhere(_s, Sale.Number).Count > 0)
            {
                // A non-null result means the other register's attempt could not be overridden
                // from here.
                var unreachable = await UnresolvedCardAttempts.OverrideElsewhereAsync(_s, Sale.Number);
                if (unreachable is not null) { Refused(unreachable); return; }
                // Shows any refusal still left on this sale, otherwise the success text.
                Say(UnresolvedCardAttempts.ElsewhereRefusal(_s, Sale.Number)
                    ?? "Overridden: the other register's attempt is taken as not gone through (written to the activity log). F9 voids the sale.", PaymentMessageKind.Success);
                RefreshActions();
            }
            return;
        }
        // The unresolved-attempt store may refuse the override; the card is left as it was then.
        var refusal = await _s.UnresolvedCards.OverrideAsync(_s, Key(card));
        if (refusal is not null) { Refused(refusal); return; }
        // Cleared so the next F9 sends the card again.
        card.NothingMoved();
        Say($"Overridden: the last attempt on {card.Card.Label} is taken as not gone through (written to the activity log). F9 sends it again.", PaymentMessageKind.Success);
        RefreshActions();
    }

    /// <summary>Asks the card terminal what became of each unanswered attempt of this void. False when one is still
    /// open.</summary>
    private async Task<bool> SettleUnansweredAsync()
    {
        // Only unsettled cards with a remembered void attempt are asked; return-screen attempts
        // were stopped earlier in VoidAsync.
        foreach (var card in Cards.Where(c => !c.IsSettled && _s.UnresolvedCards.For(Key(c)) is { ForVoid: true }))
        {
            var open = _s.UnresolvedCards.For(Key(card));
            // Keeps the earliest attempt time as the void's start.
            _startedAt = (open!.At is { } t && (_startedAt is null || t < _startedAt)) ? t : _startedAt;
            Say($"Asking the card terminal what became of the last attempt on {card.Card.Label}...", PaymentMessageKind.Busy);
            IsSending = true;
            UnresolvedCardAttempts.Gate settled;
            // Asks the terminal about the last attempt; IsSending is cleared in finally even if
            // this throws.
            try { settled = await _s.UnresolvedCards.BeforeNewAttemptAsync(_s, Key(card), false); }
            finally { IsSending = false; }
            // Still unresolved: F9 stops here and nothing new is sent.
            if (settled is UnresolvedCardAttempts.Gate.Blocked stillOpen)
            {
                Refused($"{card.Card.Label}: {stillOpen.Message} Alt-R records it as given back once the terminal shows that.");
                return false;
            }
            if (settled is UnresolvedCardAttempts.Gate.Recovered { } back)
            {
                // Outcome precedence: a payment already booked, then the original charge for a
                // terminal void, then the fee charge sent (this answer's, else the remembered one,
                // else no fee) booked against the payment.
                var outcome = back.Booked ? back.Payment
                    : open.TerminalVoid ? card.Card.Card
                    : (back.Sent ?? open.Sent ?? CardFeeCharge.None(back.Payment.Amount, "Card fee")).Book(back.Payment);
                // Recorded as having gone through, as answered by the terminal, before the row
                // changes.
                _s.UnresolvedCards.MarkBack(_s, Key(card), outcome, CardAttemptOutcome.WentThrough);
                card.WentBack(outcome, open.TerminalVoid);
                _sounds.Play(SoundCue.CardApproved);
                OnPropertyChanged(nameof(HasCardsBack));
                RefreshActions();
                continue;
            }
            // Any other gate result clears the card's attempt state so it can be sent again.
            card.NothingMoved();
        }
        return true;
    }

    /// <summary>
    /// Each press toggles between cash and handing the check back, and each press asks
    /// authorization.
    /// </summary>
    private async Task CheckInCashAsync()
    {
        // Handing the check back or giving cash instead: either change takes the admin PIN.
        var auth = await _s.Authorization.RequireAsync(Permission.VoidSale,
            CheckInCash ? $"Hand the customer's check back on the void of invoice {Sale.Number}, not cash"
                        : $"Give the customer's check back in cash on the void of invoice {Sale.Number}");
        if (!auth.Granted) { Refused(auth.Refusal ?? "Not allowed."); return; }
        // Only the flag changes here; the tender is swapped when CompleteAsync builds the tenders.
        CheckInCash = !CheckInCash;
        _s.Log.Write("Sale", $"void of {Sale.Number}: the check {(CheckInCash ? "to go back in cash" : "to be handed back")}, by {auth.Operator.Name}" +
            (auth.AdminPinEntered ? " (admin PIN)" : string.Empty), false);
        // BackLines is recomputed so the screen shows the check's new way back.
        OnPropertyChanged(nameof(BackLines));
        RefreshActions();
    }

    /// <summary>A card's part of the sale goes back in cash instead - for one that could not be given back on its
    /// terminal or the card machine: from this register's drawer, with the admin PIN, so the void can be finished.</summary>
    private async Task CardInCashAsync()
    {
        // Only the first card eligible for cash is moved per press.
        if (Cards.FirstOrDefault(InCashOffered) is not { } card) return;
        // The in-cash tender is negative, so its negation is the amount handed over.
        var money = -VoidPlan.InCash(card.Card).Amount;
        var auth = await _s.Authorization.RequireAsync(Permission.VoidSale,
            $"Give back {card.Card.Label}'s {Money.Format(money)} in cash on the void of invoice {Sale.Number}");
        if (!auth.Granted) { Refused(auth.Refusal ?? "Not allowed."); return; }
        // The row is settled in cash; CompleteAsync adds it as a cash tender and the drawer opens
        // for it.
        card.GoesBackInCash();
        _s.Log.Write("Sale", $"void of {Sale.Number}: {card.Card.Label}'s {Money.Format(money)} to go back in cash, by {auth.Operator.Name}" +
            (auth.AdminPinEntered ? " (admin PIN)" : string.Empty) + " - the card could not be given back", false);
        OnPropertyChanged(nameof(BackLines));
        Say($"{card.Card.Label}'s {Money.Format(money)} goes back in cash. F9 finishes the void.", PaymentMessageKind.Info);
        RefreshActions();
    }

    /// <summary>Prints the slip - the void, the card-money-only record, or the slip of a void that could not be
    /// recorded.</summary>
    private async Task PrintAsync()
    {
        // IsPrinting is cleared in finally, and its hook refreshes the reprint action.
        IsPrinting = true;
        try
        {
            // A broken printer must not roll back or block the saved void or refund.
            if (NotRecorded && Slip is { } unrecorded)
            {
                // Only the note from the print result is used; it is appended to the kept message.
                var note = (await NotRecordedMoney.PrintAsync(_s, unrecorded)).Item1;
                Say(_notRecordedSaid + " " + note + " Esc closes.", PaymentMessageKind.Problem);
                return;
            }
            // A recorded void is printed in preference to a card-money-only record; with neither
            // there is nothing to print.
            if ((VoidSale ?? CardsBackSale) is not { } printed) return;
            var result = await _s.Devices.ReceiptPrinter.PrintAsync(ReceiptBuilder.Build(printed, _s.Settings.Store,
                _s.Devices.ReceiptPrinter.CharactersPerLine));
            // A failed print only changes the message; the saved record is unaffected and Alt-P
            // retries.
            if (!result.Succeeded)
            {
                Say(Message + $" The void slip did not print: {result.Message} Alt-P tries again.", PaymentMessageKind.Problem);
                _sounds.Play(SoundCue.Error);
            }
        }
        finally { IsPrinting = false; }
    }

    /// <summary>
    /// Sending and printing states feed the can-execute checks, so the actions are refreshed on
    /// each change.
    /// </summary>
    partial void OnIsSendingChanged(bool value) => RefreshActions();
    partial void OnIsPrintingChanged(bool value) => RefreshActions();
    /// <summary>
    /// HasCardsBack depends on VoidSale, CardsBackSale and NotRecorded, so each change re-announces
    /// it along with the actions.
    /// </summary>
    partial void OnVoidSaleChanged(CompletedSale? value) { OnPropertyChanged(nameof(HasCardsBack)); RefreshActions(); }
    partial void OnCardsBackSaleChanged(CompletedSale? value) { OnPropertyChanged(nameof(HasCardsBack)); RefreshActions(); }
    partial void OnNotRecordedChanged(bool value) { OnPropertyChanged(nameof(HasCardsBack)); RefreshActions(); }
}
