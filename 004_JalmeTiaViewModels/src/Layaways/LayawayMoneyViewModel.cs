using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Layaways;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Receipts;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Site;
using JalmeTia.Core.Diagnostics;
using JalmeTia.Data;
using JalmeTia.Devices;
using JalmeTia.ViewModels.Feedback;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Sale;
using JalmeTia.ViewModels.Settings;

namespace JalmeTia.ViewModels.Layaways;

/// <summary>
/// Taking money on a layaway: the deposit when one opens, a later payment after that. Cash, a
/// check, or a card - sent to the terminal or typed into a separate card machine.
/// </summary>
public sealed partial class LayawayMoneyViewModel : DialogViewModel
{
    private readonly RegisterServices _s;
    private readonly Invoice? _invoice;
    private readonly FeedbackSounds _sounds;
    private CancellationTokenSource? _sending;
    private int _attempt;

    /// <summary>Opening one: the invoice being set aside and its total.</summary>
    public LayawayMoneyViewModel(RegisterServices services, Invoice invoice, FeedbackSounds? sounds = null)
        : this(services, sounds)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        _invoice = invoice;
        LayawaySettings settings = services.Settings.Store.Layaways;

        Total = invoice.Totals.Total;
        // Opening starts at the smallest deposit allowed for this total, which can be typed over.
        AmountText = Money.Format(settings.MinimumDeposit(Total));
        PickupText = DateText(Today.AddDays(settings.Days));
        Message = invoice.Customer is null
            ? "A layaway needs the customer: Esc, attach them (F3 finds them), and Alt-A again."
            : $"Deposit at least {Money.Format(settings.MinimumDeposit(Total))} ({settings.MinimumDepositPercent:0.##}%). F2 cash, F3 check, F4 card, then Alt-S.";
    }

    /// <summary>Paying one that is already open: its balance is what can be taken.</summary>
    public LayawayMoneyViewModel(RegisterServices services, Layaway layaway, FeedbackSounds? sounds = null)
        : this(services, sounds)
    {
        ArgumentNullException.ThrowIfNull(layaway);
        Layaway = layaway;
        Total = layaway.Total;
        // A layaway already overpaid shows zero to take rather than a negative amount.
        AmountText = Money.Format(Math.Max(0m, layaway.Due));
        PickupText = DateText(layaway.Opened.PickupBy);
        Message = $"{Money.Format(layaway.Due)} still to pay. F2 cash, F3 check, F4 card, then Alt-S.";
    }

    private LayawayMoneyViewModel(RegisterServices services, FeedbackSounds? sounds)
    {
        ArgumentNullException.ThrowIfNull(services);
        _s = services;
        _sounds = sounds ?? FeedbackSounds.None;
        // Alt-S stays disabled once a payment is recorded, while the terminal is asked, after a
        // NOT RECORDED slip, and while the register is read-only.
        TakeCommand = new AsyncRelayCommand(TakeAsync, () => Payment is null && !IsSending && !NotRecorded && !_s.Standing.IsReadOnly);
        ReprintSlipCommand = new AsyncRelayCommand(ReprintSlipAsync, () => NotRecorded && !IsPrinting);
        Message = string.Empty;
    }

    /// <summary>True when this is an opening; false for a payment on an existing layaway.</summary>
    public bool IsOpening => _invoice is not null;

    public override string Title => IsOpening ? "Layaway (Alt-A)" : "Layaway payment - " + Layaway!.Opened.Code;

    /// <summary>The layaway being paid: the one just opened, or the one being paid on.</summary>
    [ObservableProperty]
    public partial Layaway? Layaway { get; private set; }

    public decimal Total { get; }
    private DateOnly Today => BusinessDate.Today(_s.Clock);

    /// <summary>What this is about: the customer and the goods when opening, or the layaway's balance.</summary>
    public string Heading => Layaway is not null
        ? $"{Layaway.Opened.Code} {Layaway.Opened.Customer.Name}: {Money.Format(Layaway.Total)}, {Money.Format(Layaway.Paid)} paid, {Money.Format(Math.Max(0m, Layaway.Due))} to pay"
        : (_invoice?.Customer?.Name ?? "No customer") + ": " + Money.Format(Total);

    [ObservableProperty]
    public partial string AmountText { get; set; } = string.Empty;

    /// <summary>Opening only: the day the goods are to be picked up by (M/d/yyyy).</summary>
    [ObservableProperty]
    public partial string PickupText { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MethodText), nameof(IsCheck))]
    public partial TenderKind Method { get; set; }

    public string MethodText => Method switch
    {
        TenderKind.Card => SeparateCardMachine ? "Card (type it into the card machine)" : "Card (through the terminal)",
        TenderKind.Check => "Check",
        _ => "Cash",
    };

    /// <summary>
    /// True when this register was made to take cards on its own card machine: Alt-S then shows
    /// the amount to type into that machine and records the payment when you accept, instead of
    /// sending it to the card terminal.
    /// </summary>
    public bool SeparateCardMachine => _s.Devices.PaymentTerminal.IsSeparateMachine;

    /// <summary>True when the check number box applies.</summary>
    public bool IsCheck => Method == TenderKind.Check;

    /// <summary>The check's number, recorded with the payment.</summary>
    [ObservableProperty]
    public partial string? CheckNumber { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string Message { get; private set; }

    [ObservableProperty]
    public partial PaymentMessageKind MessageKind { get; private set; }

    /// <summary>While this register is elsewhere the payment is not taken here: record it on another register.</summary>
    private bool RemovedSaid()
    {
        ViewerCause? cause = _s.Standing.Current;
        if (cause is null) return false;

        // The register being elsewhere is checked at each Alt-S, not only when the screen opens.
        Say(cause.Describe() + " No money is taken here: take it on another register.", PaymentMessageKind.Problem);
        RefreshActions();
        return true;
    }

    /// <summary>True while the card terminal is being asked; the request can be cancelled with Esc.</summary>
    [ObservableProperty]
    public partial bool IsSending { get; private set; }

    private (Tender Tender, decimal Amount, string Partly, DateOnly Pickup)? _approved;

    /// <summary>The payment once recorded.</summary>
    [ObservableProperty]
    public partial LayawayPayment? Payment { get; private set; }

    /// <summary>The receipt or slip as last printed.</summary>
    [ObservableProperty]
    public partial string? ReceiptPreview { get; private set; } = string.Empty;

    /// <summary>True when the money was taken here but nothing could be recorded; the amount is on the NOT RECORDED slip. Esc closes.</summary>
    [ObservableProperty]
    public partial bool NotRecorded { get; private set; }

    /// <summary>The NOT RECORDED slip; reprinted by Alt-P as well.</summary>
    public JalmeTia.Core.Receipts.Receipt? Slip { get; private set; }

    /// <summary>True while that slip prints, so a second press of a key cannot print two.</summary>
    [ObservableProperty]
    public partial bool IsPrinting { get; private set; }

    /// <summary>What was wrong the moment that slip printed, shown when it has been printed.</summary>
    private string _notRecordedSaid = string.Empty;

    public IAsyncRelayCommand TakeCommand { get; }
    public IAsyncRelayCommand ReprintSlipCommand { get; }

    protected override IReadOnlyList<RailAction> BuildActions() =>
    [
        new RailAction("F2", "Cash", new RelayCommand(() => Method = TenderKind.Cash, Editable))
            { Help = "Paid in cash." },
        new RailAction("F3", "Check", new RelayCommand(() => Method = TenderKind.Check, Editable))
            { Help = "Paid by check; type its number." },
        new RailAction("F4", "Card", new RelayCommand(() => Method = TenderKind.Card, Editable))
            { Help = SeparateCardMachine
                ? "Paid by card on the separate card machine: Alt-S shows the amount to type into it; Enter when it approves, Esc if declined."
                : "Paid by card: Alt-S sends it to the card terminal." },
        new RailAction("Alt+S", IsOpening ? "Open layaway" : "Take payment", TakeCommand, RailTone.Positive)
            { Help = IsOpening
                ? "Sets the goods aside for the customer: records the deposit, prints the layaway receipt, clears the register for the next sale."
                : "Records the payment on the layaway and prints the receipt." },
        new RailAction("Enter", "Done", new RelayCommand(() => Close(true), () => Payment is not null), RailTone.Normal, false)
            { Help = "Closes the screen once the money is taken." },
        new RailAction("Alt+V", "Card attempt checked",
                new AsyncRelayCommand(OverrideCardAttemptAsync,
                    () => Payment is null && !IsSending && !NotRecorded && _s.UnresolvedCards.For(CardKey) is not null),
                RailTone.Caution, false)
            { Help = "After a card attempt the terminal could not answer: once the card terminal's last transaction shows it did not go through, lets a new attempt be sent (the admin PIN; written to the activity log)." },
        new RailAction("Alt+P", "Print slip again", ReprintSlipCommand, RailTone.Normal, false)
            { Help = "Prints the NOT RECORDED slip again, for money taken here that could not be recorded because this register was taken out of use." },
        new RailAction("Esc", "Close", new AsyncRelayCommand(EscapeAsync))
            { Help = "Cancels a card request that is waiting; otherwise closes. Nothing is recorded until Alt-S - a card approved and not yet recorded is printed on a NOT RECORDED slip first." },
    ];

    /// <summary>True while the amount and the method can still be changed.</summary>
    private bool Editable() => Payment is null && !NotRecorded && _approved is null;

    /// <summary>
    /// Esc: a card approved but not yet recorded goes on a NOT RECORDED slip, a card request that
    /// is still waiting is cancelled, and otherwise the screen closes.
    /// </summary>
    private async Task EscapeAsync()
    {
        // A card approved and not yet recorded: closing leaves it on a NOT RECORDED slip.
        if (!IsSending && _approved is { } pending)
        {
            // Cleared before the slip is written, so a second Esc or Alt-S during the await cannot
            // record or slip the same approved card twice.
            _approved = null;
            OnPropertyChanged("CardWaiting");
            var (were, who, _) = Described(pending.Tender.Amount);
            await NotRecordedAsync(
                tender: pending.Tender,
                footer: "The card was approved, but the money was not recorded before the screen was closed.",
                said: "NOT RECORDED. The card was approved, but the money was not recorded before the screen was closed.",
                line: $"{were} NOT RECORDED: the screen was closed with the card approved and not recorded",
                where: $"{who} not recorded: the screen was closed with the card approved and not recorded",
                problem: new InvalidOperationException("closed with an approved card not recorded"));
            return;
        }

        // A card request that is still waiting is cancelled; the screen stays open for its answer.
        if (IsSending)
        {
            // Cancel is asked once only: a second Esc while the terminal is still answering finds
            // the token already cancelled and does nothing more.
            if (_sending is { IsCancellationRequested: false } cancel)
            {
                Say("Cancelling on the card terminal - asking what became of the payment...", PaymentMessageKind.Busy);
                cancel.Cancel();
            }
            // The screen stays open after cancelling, because the terminal may still report the
            // card approved and that answer has to be recorded or slipped.
            return;
        }

        Close(Payment is not null);
    }

    /// <summary>
    /// The key a card attempt of this screen is tracked under: the sale being set aside when
    /// opening, or the layaway being paid.
    /// </summary>
    private object CardKey => IsOpening
        ? UnresolvedCardAttempts.SaleKey(_invoice!)
        : "layaway " + Layaway!.Opened.Code;

    /// <summary>
    /// The supervisor has checked the terminal: once its last transaction shows the card did not
    /// go through, a new attempt for this screen may be sent.
    /// </summary>
    private async Task OverrideCardAttemptAsync()
    {
        string? refusal = await _s.UnresolvedCards.OverrideAsync(_s, CardKey);
        if (refusal is not null)
        {
            Say(refusal, PaymentMessageKind.Problem);
            return;
        }

        Say("Overridden: the last card attempt is taken as not gone through (written to the activity log). Alt-S sends the card again.",
            PaymentMessageKind.Success);
        RefreshActions();
    }

    /// <summary>
    /// Alt-S: checks the amount and the pick-up day, takes the money by the chosen method, and
    /// records it on the layaway. A problem stays on screen saying what to do.
    /// </summary>
    private async Task TakeAsync()
    {
        // A card approved earlier but not recorded is recorded again without sending the card again.
        if (Payment is null && !IsSending && !NotRecorded && _approved is { } pending)
        {
            // The kept pickup day and the message prefix are reused, so the second recording says
            // and records what the first attempt would have.
            await RecordAsync(pending.Tender, pending.Amount, pending.Partly, pending.Pickup);
            return;
        }
        // Nothing more once the money is taken, while a request is out, or once it could not be recorded.
        if (Payment is not null || IsSending || NotRecorded)
        {
            return;
        }

        if (RemovedSaid()) return;

        // A check number goes through the same filter as any number typed at the register.
        if (Method == TenderKind.Check)
        {
            if (CardNumberFilter.RefusalFor(CheckNumber) is { } refused)
            {
                Say(refused, PaymentMessageKind.Problem);
                return;
            }
        }

        // The amount must parse, be non-blank, be above zero and carry no more than cents: 12.345
        // fails because it differs from its rounded value.
        if (!NumberText.TryDecimal(AmountText, out decimal amount)
            || string.IsNullOrWhiteSpace(AmountText)
            || amount <= 0m
            || amount != Money.Round(amount))
        {
            Say("Type an amount above zero, in dollars and cents.", PaymentMessageKind.Problem);
            return;
        }

        LayawayBook book = _s.LayawayBook;

        // The day the goods are due: only an opening names one. A date that is not a date is said.
        DateOnly pickupBy = default;
        if (IsOpening)
        {
            DateOnly? entered = DealerSaleRow.ParseDate(PickupText, Today);
            if (entered is null)
            {
                Say("The pick-up-by day is not a date (type 11/30/2026).", PaymentMessageKind.Problem);
                return;
            }
            pickupBy = entered.Value;

            // The opening rules (minimum deposit, pickup day, customer present) are checked before
            // any money moves, so a refusal never leaves a charged card behind.
            string? noOpening = LayawayOpened.Problem(_invoice!, amount, pickupBy, Today, book.Settings);
            if (noOpening is not null)
            {
                Say(noOpening, PaymentMessageKind.Problem);
                return;
            }
        }
        else if (amount > Layaway!.Due)
        {
            // Paying more than is due is said at once, before any money is taken.
            Say($"At most {Money.Format(Layaway.Due)} is still to pay.", PaymentMessageKind.Problem);
            return;
        }

        // What is said ahead of the recording's own message.
        string partly = string.Empty;

        // On a register with its own card machine the card is not sent to the terminal: the
        // amount is shown to be typed into that machine, and the recording is made once it says
        // the card approved. A decline records nothing.
        if (Method == TenderKind.Card && SeparateCardMachine)
        {
            IsSending = true;
            Say($"Type {Money.Format(amount)} into the card machine. Enter when it approves, Esc if it is declined.", PaymentMessageKind.Busy);
            bool confirmed;
            try
            {
                confirmed = await TerminalCharge.OnSeparateMachineAsync(_s, amount,
                    IsOpening ? "a layaway deposit" : "layaway " + Layaway!.Opened.Code);
            }
            finally
            {
                IsSending = false;
            }

            if (!confirmed)
            {
                Say("Declined on the card machine: nothing was taken. Alt-S to try again, or take cash (F2) or a check (F3).", PaymentMessageKind.Problem);
                _sounds.Play(SoundCue.CardDeclined);
                return;
            }

            _sounds.Play(SoundCue.CardApproved);
            await RecordAsync(Tender.OnSeparateMachine(amount), amount, partly, pickupBy);
            return;
        }

        // Cash and check are recorded as they are.
        if (Method != TenderKind.Card)
        {
            await RecordAsync(
                new Tender(Method, amount, Method == TenderKind.Check && !string.IsNullOrWhiteSpace(CheckNumber) ? CheckNumber.Trim() : null),
                amount, partly, pickupBy);
            return;
        }

        // A card attempt the terminal never answered is asked about before a new one is sent:
        // it may block the new attempt, or turn out to have been approved already.
        PaymentOutcome? delegated = null;
        string delegatedMessage = string.Empty;
        CardFeeCharge? sentCharge = null;
        // An earlier unanswered attempt for the same sale or layaway is asked about first; sending
        // a new charge on top of it could charge the customer twice.
        if (Method == TenderKind.Card && _s.UnresolvedCards.For(CardKey) is not null)
        {
            IsSending = true;
            Say("Asking the card terminal what became of the last card attempt...", PaymentMessageKind.Busy);
            UnresolvedCardAttempts.Gate afterInquiry;
            try
            {
                afterInquiry = await _s.UnresolvedCards.BeforeNewAttemptAsync(_s, CardKey);
            }
            finally
            {
                IsSending = false;
            }

            if (afterInquiry is UnresolvedCardAttempts.Gate.Blocked blocked)
            {
                Say(blocked.Message, PaymentMessageKind.Problem);
                _sounds.Play(SoundCue.Error);
                RefreshActions();
                return;
            }

            // A recovered approval stands in for a new charge: no card is sent, and the fee charge
            // known from the earlier attempt is booked if there was one.
            if (afterInquiry is UnresolvedCardAttempts.Gate.Recovered recovered)
            {
                delegated = new PaymentOutcome.Approved(recovered.Payment);
                delegatedMessage = recovered.Said + " ";
                sentCharge = recovered.Sent
                             ?? CardFeeCharge.None(recovered.Payment.Amount, "Card fee");
            }
        }

        string baseId = string.Empty;
        PaymentOutcome outcome;
        if (delegated is not null)
        {
            outcome = delegated;
        }
        else
        {
            // What the register would charge for this card, before it is sent.
            IsSending = true;
            try
            {
                sentCharge = await TerminalCharge.AskAsync(_s, amount, false);
            }
            finally
            {
                IsSending = false;
            }

            // A null charge means nothing was sent, so no attempt is remembered and Alt-S may
            // simply send again.
            if (sentCharge is null)
            {
                Say("Nothing was sent to the card terminal. Alt-S to send it again, or take cash (F2) or a check (F3).", PaymentMessageKind.Info);
                return;
            }

            // Sent under an identifier of this attempt, so a late answer to an earlier attempt
            // is not taken as this one's.
            _attempt++;
            // For example, the third attempt at 14:05:09 is sent as LA-140509-3.
            baseId = FormattableString.Invariant($"LA-{_s.Clock.Now:HHmmss}-{_attempt}");
            _sending = new CancellationTokenSource();
            IsSending = true;
            Say($"Sent {Money.Format(sentCharge.Total)}{TerminalCharge.WithFeeSaid(sentCharge)} to the card terminal... (Esc cancels)", PaymentMessageKind.Busy);
            try
            {
                outcome = await TerminalCharge.ChargeAsync(_s, sentCharge, baseId, _sending.Token);
            }
            finally
            {
                IsSending = false;
                _sending.Dispose();
                _sending = null;
            }
        }

        // A refusal here means this register may not take money at all, unlike a decline, so the
        // message points to another register.
        if (outcome is PaymentOutcome.Refused)
        {
            Say(outcome.Message + " No money is taken here: take it on another register.", PaymentMessageKind.Problem);
            _sounds.Play(SoundCue.Error);
            RefreshActions();
            return;
        }

        // The card may have approved; the attempt is remembered until it is known.
        if (outcome is PaymentOutcome.Unknown unknown)
        {
            // The total actually sent, fee included, is remembered with the attempt's identifier,
            // so a later inquiry can match the terminal's answer to this attempt.
            _s.UnresolvedCards.Remember(CardKey, unknown, sentCharge!.Total, baseId, sentCharge);
            RefreshActions();
        }

        // A decline and an unknown answer both stop here; only an approval goes on to be recorded.
        if (outcome is not PaymentOutcome.Approved approved)
        {
            Say(outcome is PaymentOutcome.Unknown uncertain ? uncertain.Message : outcome.Message + " Nothing was charged.",
                PaymentMessageKind.Problem);
            _sounds.Play(SoundCue.Error);
            return;
        }

        // The fee charged with the card is booked on its payment.
        sentCharge ??= CardFeeCharge.None(amount, "Card fee");
        CardPayment card = sentCharge.Book(approved.Payment);
        partly = delegatedMessage
                 + (approved.Note is not null && TerminalCharge.Differs(sentCharge, card) is null ? approved.Note + " " : string.Empty)
                 + TerminalCharge.FeeBooked(card).TrimStart()
                 + (card.Fee > 0m ? " " : string.Empty);

        string? mismatch = TerminalCharge.Differs(sentCharge, card);
        if (mismatch is not null)
        {
            // The terminal approved a different amount than it was asked. If the layaway cannot
            // take that amount, the money goes on a NOT RECORDED slip; otherwise the approved
            // amount is recorded.
            decimal goods = card.Goods;
            // The approved goods amount is checked against the same rules as the typed amount,
            // because the terminal may approve more or less than it was asked.
            string? cannot = IsOpening
                ? LayawayOpened.Problem(_invoice!, goods, pickupBy, Today, book.Settings)
                : goods > Layaway!.Due ? "at most " + Money.Format(Layaway.Due) + " is still to pay" : null;
            if (cannot is not null)
            {
                string problem = TerminalCharge.CannotCredit(amount, card, cannot);
                var (were, who, _) = Described(goods);
                await NotRecordedAsync(
                    tender: new Tender(TenderKind.Card, goods, null, card),
                    footer: problem,
                    said: $"NOT RECORDED. {problem}",
                    line: $"{were} NOT RECORDED: the terminal approved an amount the layaway cannot take - {problem}",
                    where: $"{who} not recorded: the card terminal approved an amount the layaway cannot take",
                    problem: new InvalidOperationException(cannot));
                return;
            }

            // An approved amount the layaway can take replaces the typed one, so the record
            // matches what the card was charged.
            amount = goods;
            partly += mismatch + " ";
        }

        Tender tendered = new Tender(TenderKind.Card, amount, null, card);
        await RecordAsync(tendered, amount, partly, pickupBy);
    }

    private async Task RecordAsync(Tender tender, decimal amount, string partly, DateOnly pickup)
    {
        LayawayBook book = _s.LayawayBook;
        PostedBy postedBy = _s.PostedBy(null);

        try
        {
            if (IsOpening)
            {
                Layaway = book.Open(_invoice!, tender, pickup, postedBy, _s.Authorization.CurrentOperator.AsCashier());
                // An opening records its deposit as the layaway's first payment, so that payment
                // is the one just taken.
                Payment = Layaway.Payments[0];
            }
            else
            {
                (Layaway, Payment) = book.Pay(Layaway!.Opened.Id, tender, postedBy);
            }
            // Only a successful recording clears a kept card; each failure below decides for
            // itself whether to keep it.
            _approved = null;
            OnPropertyChanged("CardWaiting");
        }
        // The register was taken out of use: nothing is recorded here, and the money goes on
        // a NOT RECORDED slip.
        catch (RegisterRetiredException refused)
        {
            _approved = null;
            OnPropertyChanged("CardWaiting");
            await NotRecordedAsync(tender, refused);
            return;
        }
        // Another register took a payment on the layaway at the same moment, and this one would
        // pay more than is due. The balance is read again; a card goes on a NOT RECORDED slip,
        // cash or check is entered again or given back.
        catch (LayawayOverpaidException shortfall)
        {
            // On an opening the layaway is not yet known, so it is left as it was; a payment reads
            // the layaway again so the heading shows the current balance.
            Layaway = IsOpening ? Layaway : book.Find(Layaway!.Opened.Id);
            OnPropertyChanged(nameof(Heading));
            _approved = null;
            OnPropertyChanged("CardWaiting");
            // A card cannot be entered again without charging it twice, so it goes on the slip;
            // cash or check is still in hand and can be retyped or given back.
            if (tender.Kind == TenderKind.Card)
            {
                var (were, who, location) = Described(tender.Amount);
                await NotRecordedAsync(
                    tender,
                    footer: shortfall.Message,
                    said: $"NOT RECORDED. {shortfall.Message}",
                    line: $"{were} NOT RECORDED: a payment landed from another register at the same moment - {shortfall.Message}",
                    where: $"{who} not recorded: a payment landed from another register at the same moment",
                    problem: shortfall);
                return;
            }

            // A balance left over is shown as the amount to type; none left means the money is
            // handed back.
            Say(shortfall.Message
                    + (shortfall.Due > 0m ? " Enter the amount again: " + Money.Format(shortfall.Due) + "." : " Give the money back. Enter or Esc closes."),
                PaymentMessageKind.Problem);
            _sounds.Play(SoundCue.Error);
            _s.Log.Write("Sale", $"layaway {shortfall.Code}: {Money.Format(tender.Amount)} not recorded - {shortfall.Message}", false);
            return;
        }
        // The register is behind and the recording failed. An approved card is kept so that
        // Alt-S records it again without sending the card again.
        catch (RegisterBehindException unsure)
        {
            // Only a card is kept: cash and check are simply entered again, and nothing is charged
            // twice by doing so.
            if (tender.Kind == TenderKind.Card)
            {
                _approved = (tender, amount, partly, pickup);
                OnPropertyChanged("CardWaiting");
                RefreshActions();
            }
            Say(tender.Kind == TenderKind.Card
                    ? unsure.Message + " The card was approved: Enter records it again (the card is not sent again)."
                    : unsure.Message + " Enter records it again.",
                PaymentMessageKind.Problem);
            _sounds.Play(SoundCue.Error);
            _s.Log.Write("Sale", $"layaway: {Money.Format(tender.Amount)} not recorded" + (tender.Kind == TenderKind.Card ? " yet, the card approved and kept" : string.Empty) + $" - {unsure.Message}", false);
            return;
        }

        OnPropertyChanged(nameof(Heading));
        _s.Log.Write("Sale", $"layaway {Layaway!.Opened.Code}: {Money.Format(amount)} {tender.Kind.ToString().ToLowerInvariant()}", null);

        string taken = IsOpening
            ? $"Layaway {Layaway.Opened.Code} opened: {Money.Format(Layaway.Due)} to pay by {Layaway.Opened.PickupBy.ToString("d MMM", CultureInfo.InvariantCulture)}. Enter or Esc closes."
            : Layaway.Due <= 0m
                ? "Paid in full. Complete it (F5 on the layaway) when the customer takes the goods. Enter or Esc closes."
                : "Payment taken: " + Money.Format(Layaway.Due) + " still to pay. Enter or Esc closes.";
        Say(partly + taken, PaymentMessageKind.Success);
        _sounds.Play(SoundCue.SaleComplete);

        // A cash payment opens the drawer it goes to, like any cash payment here.
        if (tender.Kind == TenderKind.Cash)
        {
            await SafeDrawer.OpenAsync(_s.Devices.CashDrawer,
                new DrawerRequest("layaway payment", Layaway!.Opened.Code));
        }

        // The receipt carries what the layaway will not share with the goods receipt: what it
        // cost, what is still to pay, that it is a layaway, and the day the goods are due.
        Receipt receipt = LayawayReceipt.Build(Layaway!, Payment!, _s.Settings.Store, _s.Devices.ReceiptPrinter.CharactersPerLine);
        ReceiptPreview = _s.AsPrinted(receipt);
        // A print failure does not undo the recording; the money stays recorded and the screen
        // says the receipt is missing.
        DeviceResult printed = await _s.Devices.ReceiptPrinter.PrintAsync(receipt);
        _s.Log.Write("Receipt printer", "receipt " + receipt.Name + ": " + printed.Message, printed.Succeeded);
        if (!printed.Succeeded)
        {
            Say("The money is recorded, but the receipt did not print: " + printed.Message, PaymentMessageKind.Problem);
        }
    }

    /// <summary>
    /// The register was taken out of use before the money could be recorded: the money taken
    /// goes on a NOT RECORDED slip with what to do about it.
    /// </summary>
    private async Task NotRecordedAsync(Tender tender, RegisterRetiredException refused)
    {
        string taken = NotRecordedSlip.Taken(tender, "the layaway");
        // A card is already charged, so the advice is never to run it again; cash and check stayed
        // in hand because the drawer never opened.
        string further = tender.Kind == TenderKind.Card
            ? "Do not charge the card again. Where another register takes cards on the separate card machine, take it there by card and press Enter at the amount without running the card; otherwise give the slip to the office."
            : "The drawer did not open: take the money on another register, with the cash or check.";
        var (were, who, location) = Described(tender.Amount);
        await NotRecordedAsync(
            tender,
            footer: "This register was taken out of use before the money could be recorded. " + further,
            said: $"{NotRecordedMoney.NotRecorded(refused, were)} Taken: {taken}. {further}",
            line: $"{were} NOT RECORDED: the register was taken out of use mid-payment - taken: {taken}",
            where: $"{who} not recorded: this register was taken out of use during the payment",
            problem: refused);
    }

    /// <summary>
    /// The first two values name what was paid on in messages and the log; the lines describe the
    /// layaway for the slip.
    /// </summary>
    private (string Were, string Who, IReadOnlyList<string> Location) Described(decimal paid)
    {
        (string were, string who, List<string> location) = IsOpening
            ? ("layaway", "Layaway deposit", Opening())
            : ("layaway payment",
                "Layaway payment",
                [
                    Layaway!.Opened.Code + " " + Layaway.Opened.Customer.Name,
                    "Paid: " + Money.Format(paid),
                ]);
        return (were, who, location);
    }

    private async Task NotRecordedAsync(Tender tender, string footer, string said, string line, string where, Exception problem)
    {
        // The slip names what the money was for: the layaway being opened, or the one paid on.
        var (were, who, place) = Described(tender.Amount);
        Slip = NotRecordedSlip.Build(who, place,
            "Payment taken:",
            [NotRecordedSlip.Taken(tender, "the layaway")],
            footer, _s.Settings.Store, _s.Settings.Station.StationName, _s.Clock.Now,
            _s.Devices.ReceiptPrinter.CharactersPerLine);
        ReceiptPreview = _s.AsPrinted(Slip);
        // Setting this disables Alt-S and the method keys, so nothing more can be taken on this
        // screen once money is on a slip.
        NotRecorded = true;
        _notRecordedSaid = said;
        Say(said, PaymentMessageKind.Problem);
        _sounds.Play(SoundCue.Error);

        // Logged first, then printed.
        NotRecordedMoney.Record(_s, "Sale", line, where, said, problem);
        await PrintSlipAsync();
    }

    /// <summary>What an opening set aside, for a notice that has to say which layaway it was.</summary>
    private List<string> Opening()
    {
        var lines = new List<string> { (_invoice!.Customer?.Name ?? "No customer") + ": " + Money.Format(Total) };
        lines.AddRange(_invoice.Lines.Select(l => $"{l.DealerCode} {l.Description} {Money.Format(l.Amount)}"));
        return lines;
    }

    private Task ReprintSlipAsync()
    {
        return PrintSlipAsync();
    }

    private async Task PrintSlipAsync()
    {
        // A copy is taken so the check and the print use the same slip.
        Receipt? slip = Slip;
        if (slip is null)
        {
            return;
        }

        // Alt-P is disabled while this is true, so a held key cannot print two slips at once.
        IsPrinting = true;
        try
        {
            string note = (await NotRecordedMoney.PrintAsync(_s, slip)).Item1;
            Say(_notRecordedSaid + " " + note + " Esc closes.", PaymentMessageKind.Problem);
        }
        finally
        {
            IsPrinting = false;
        }
    }

    private static string DateText(DateOnly day) => day.ToString("M/d/yyyy", CultureInfo.InvariantCulture);

    private void Say(string message, PaymentMessageKind kind)
    {
        Message = message;
        MessageKind = kind;
    }

    /// <summary>
    /// Each of these changes which keys apply, so the actions are rebuilt whenever one changes.
    /// </summary>
    partial void OnIsSendingChanged(bool value) => RefreshActions();
    partial void OnPaymentChanged(LayawayPayment? value) => RefreshActions();
    partial void OnNotRecordedChanged(bool value) => RefreshActions();
    partial void OnIsPrintingChanged(bool value) => RefreshActions();
}
