using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Receipts;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
using JalmeTia.Data;
using JalmeTia.Devices;
using JalmeTia.ViewModels.Feedback;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Sale;

namespace JalmeTia.ViewModels.DealerAccounts;

/// <summary>
/// <b>Alt-F6</b>: takes a payment on a vendor's account, in cash, by check or by card.
/// </summary>
public sealed partial class DealerPaymentViewModel : DialogViewModel
{
    private readonly RegisterServices _s;
    private readonly FeedbackSounds _sounds;

    /// <summary>The card request waiting on the terminal, cancelled by Esc.</summary>
    private CancellationTokenSource? _sending;

    /// <summary>A card approved whose payment is not recorded yet (Alt-S records it without sending the card again).</summary>
    private (Tender Tender, decimal Amount, string Partly, AuthorizationResult Auth)? _approved;

    public DealerPaymentViewModel(RegisterServices services, Dealer dealer, FeedbackSounds? sounds = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(dealer);
        _s = services;
        _sounds = sounds ?? FeedbackSounds.None;
        Dealer = dealer;

        DealerLedger ledger = services.DealerBook.Ledger(dealer.Code);
        Balance = ledger.Balance;
        OpenCharges = Open(ledger, services.DealerBook.TermsOf(dealer.Code));

        TakeCommand = new AsyncRelayCommand(TakeAsync, CanTake);
        ReprintCommand = new AsyncRelayCommand(PrintAsync, () => (Posting is not null || NotRecorded) && !IsPrinting);
        AmountText = Balance > 0m ? Core.Money.Format(Balance) : string.Empty;
        Message = Balance > 0m
            ? "The amount owed is filled in; change it for a part payment. F2 cash, F3 check, F4 card, then Alt-S."
            : "Nothing is owed. A payment now is a credit on the account. F2 cash, F3 check, F4 card, then Alt-S.";
    }

    public override string Title => "Vendor payment (Alt-F6)";

    public Dealer Dealer { get; }

    public string DealerText => Dealer.Code + " " + Dealer.Name;

    /// <summary>The vendor's account balance, read again once the payment is taken.</summary>
    public decimal Balance { get; private set; }

    public string BalanceText => DealerAccountText.Balance(Balance);

    /// <summary>The note on the card approval and its fee, put in front of the message once the payment is taken.</summary>
    private string _cardNote = string.Empty;

    /// <summary>The terminal's note on the approval, when it gave one.</summary>
    private string _approvalNote = string.Empty;

    /// <summary>
    /// <b>Alt-V</b>: after a card attempt the terminal could not answer, lets a new attempt be sent once it is
    /// confirmed the card was not charged.
    /// </summary>
    private async Task OverrideCardAttemptAsync()
    {
        string? refused = await _s.UnresolvedCards.OverrideAsync(_s, CardKey);
        if (refused is not null)
        {
            Say(refused, PaymentMessageKind.Problem);
            return;
        }
        Say("Overridden: the last card attempt is taken as not gone through (written to the activity log). Alt-S sends the card again.", PaymentMessageKind.Success);
        RefreshActions();
    }

    /// <summary>The vendor's open charges, oldest first (empty when the account is settled up).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOpenCharges))]
    public partial IReadOnlyList<string> OpenCharges { get; private set; }

    public bool HasOpenCharges => OpenCharges.Count > 0;

    private static IReadOnlyList<string> Open(DealerLedger ledger, VendorTerms terms) =>
        [.. ledger.OpenCharges(terms).Select(c => string.Create(CultureInfo.InvariantCulture, $"{c.Posting.On:d MMM}  {c.Line.Description}  {Core.Money.Format(c.Open)}"))];

    /// <summary>The payment as typed, in dollars and cents (filled in with the amount owed).</summary>
    [ObservableProperty]
    private string _amountText = string.Empty;

    /// <summary>The payment methods (<em>F2</em> cash, <em>F3</em> check, <em>F4</em> card).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MethodText), nameof(IsCheck))]
    private TenderKind _method = TenderKind.Cash;

    public string MethodText => Method switch
    {
        TenderKind.Check => "Check",
        TenderKind.Card => SeparateCardMachine ? "Card (type it into the card machine)" : "Card (through the terminal)",
        _ => "Cash",
    };

    public bool SeparateCardMachine => _s.Devices.PaymentTerminal.IsSeparateMachine;

    public bool IsCheck => Method == TenderKind.Check;

    [ObservableProperty]
    private string _checkNumber = string.Empty;

    [ObservableProperty]
    public partial string Message { get; private set; }

    [ObservableProperty]
    public partial PaymentMessageKind MessageKind { get; private set; }

    [ObservableProperty]
    public partial bool IsSending { get; private set; }

    [ObservableProperty]
    public partial bool IsPrinting { get; private set; }

    /// <summary>The posted payment lines once taken - the printed receipt.</summary>
    [ObservableProperty]
    public partial AccountPosting? Posting { get; private set; }

    [ObservableProperty]
    public partial string ReceiptPreview { get; private set; } = string.Empty;

    /// <summary>A payment this register could not record: only its NOT RECORDED slip can be printed again.</summary>
    [ObservableProperty]
    public partial bool NotRecorded { get; private set; }

    /// <summary>The NOT RECORDED slip, kept so it can be printed again.</summary>
    public Receipt? Slip { get; private set; }

    public IAsyncRelayCommand TakeCommand { get; }

    public IAsyncRelayCommand ReprintCommand { get; }

    protected override IReadOnlyList<RailAction> BuildActions() =>
    [
        new("F2", "Cash", new RelayCommand(() => Method = TenderKind.Cash, Editable))
        {
            Help = "The vendor pays in cash.",
        },
        new("F3", "Check", new RelayCommand(() => Method = TenderKind.Check, Editable))
        {
            Help = "The vendor pays by check; type its number.",
        },
        new("F4", "Card", new RelayCommand(() => Method = TenderKind.Card, Editable))
        {
            Help = SeparateCardMachine
                ? "The vendor pays by card on the separate card machine: Alt-S shows the amount to type into it, as for a sale; Enter when it approves."
                : "The vendor pays by card: Alt-S sends the amount to the card terminal, as for a sale.",
        },
        new("Alt+S", "Take payment", TakeCommand, RailTone.Positive)
        {
            Help = "Records the payment on the vendor's account (a card first goes to the terminal), opens the drawer for cash and prints the receipt.",
        },
        new("Alt+V", "Card attempt checked", new AsyncRelayCommand(OverrideCardAttemptAsync,
                () => Editable() && _s.UnresolvedCards.For(CardKey) is not null), RailTone.Caution, false)
        {
            Help = "After a card attempt the terminal could not answer: once the card terminal's last transaction shows it did not go through, lets a new attempt be sent (the admin PIN; written to the activity log).",
        },
        new("Alt+P", "Print receipt again", ReprintCommand, RailTone.Normal)
        {
            Help = "Prints the vendor payment receipt again - or, for a payment this register could not record because it was taken out of use, the NOT RECORDED slip.",
        },
        new("Enter", "Done", new RelayCommand(() => Close(true), () => Posting is not null), RailTone.Normal, false)
        {
            Help = "Closes the screen once the payment is taken.",
        },
        new("Esc", "Close", new AsyncRelayCommand(EscapeAsync), RailTone.Normal)
        {
            Help = "Cancels a card request that is waiting; otherwise closes. Nothing is recorded until Alt-S - a card approved and not yet recorded is printed on a NOT RECORDED slip first.",
        },
    ];

    private bool Editable() => Posting is null && !IsSending && !NotRecorded && _approved is null;

    /// <summary>
    /// With a card already approved and held, Alt-S only has to record it, so the read-only
    /// standing and the amount as typed are no longer checked: the held amount is used, not the
    /// text box.
    /// </summary>
    private bool CanTake() => _approved is not null
        ? Posting is null && !IsSending && !NotRecorded
        : Editable() && !_s.Standing.IsReadOnly && Amount() is > 0m;

    /// <summary>The typed amount, when it is a number already rounded to the cent.</summary>
    private decimal? Amount() =>
        NumberText.TryDecimal(AmountText, out decimal value)
        && value == Core.Money.Round(value) && !string.IsNullOrWhiteSpace(AmountText) ? value : null;

    /// <summary>
    /// <b>Leaves the screen</b>, with a card approved but not yet recorded answered for first: it is printed on a
    /// NOT RECORDED slip.
    /// </summary>
    private async Task EscapeAsync()
    {
        // A held approval is answered for before the screen closes: the hold is dropped first, so
        // a second Esc while the slip prints closes the screen instead of making another slip.
        if (!IsSending && _approved is { } held)
        {
            _approved = null;
            OnPropertyChanged("CardWaiting");
            await NotRecordedAsync(held.Tender, "The card was approved, but the payment was not recorded before the screen was closed.",
                "The card was approved, but the payment was not recorded before the screen was closed.",
                "the screen was closed with the card approved and not recorded",
                "Vendor payment not recorded: the screen was closed with the card approved and not recorded",
                new InvalidOperationException("closed with an approved card not recorded"));
            return;
        }
        // While a card request is out, Esc only cancels it and never closes the screen; the
        // terminal is still asked what became of the payment, and the outcome comes back through
        // ChargeCardAsync.
        if (IsSending)
        {
            var request = _sending;
            // A second Esc while the cancel is still in flight does nothing more than the first
            // did.
            if (request is not null && !request.IsCancellationRequested)
            {
                Say("Cancelling on the card terminal - asking what became of the payment...", PaymentMessageKind.Busy);
                request.Cancel();
            }
            return;
        }
        Close(Posting is not null);
    }

    private async Task TakeAsync()
    {
        if (NotRecorded)
        {
            return;
        }
        // A held approval is recorded as it stands: the method, check number and amount typed
        // since are ignored, and the manager is not asked again.
        if (_approved is { } held)
        {
            await RecordAsync(held.Tender, held.Amount, held.Partly, held.Auth);
            return;
        }
        // Checked before the manager prompt, so no sign-off is asked for on a register already
        // taken out of use.
        if (RemovedSaid())
        {
            return;
        }
        if (Method == TenderKind.Check && CardNumberFilter.RefusalFor(CheckNumber) is { } checkRefusal)
        {
            Say(checkRefusal, PaymentMessageKind.Problem);
            return;
        }
        // CanTake is checked again here because the command can run before its CanExecute is
        // refreshed, for example from a key press.
        if (!CanTake() || Amount() is not { } amount)
        {
            Say("Type an amount above zero, in dollars and cents.", PaymentMessageKind.Problem);
            return;
        }

        // A manager signs off a vendor payment.
        AuthorizationResult auth = await _s.Authorization.RequireAsync(Permission.DealerPayment,
            "Vendor payment of " + Core.Money.Format(amount) + " from " + Dealer.Code);
        if (!auth.Granted)
        {
            Say(auth.Refusal ?? "Not allowed.", PaymentMessageKind.Problem);
            return;
        }
        // Checked again after the sign-off, because the register can be taken out of use while the
        // manager prompt is open.
        if (RemovedSaid())
        {
            return;
        }

        string partly = string.Empty;
        Tender tender;
        if (Method == TenderKind.Card && SeparateCardMachine)
        {
            // <b>The card machine is separate from this till</b>: the amount is shown to type into it, a decline
            // keeps the screen on it for a retry, and only Enter at the amount books the payment.
            IsSending = true;
            Say("Type " + Core.Money.Format(amount) + " into the card machine. Enter when it approves, Esc if it is declined.", PaymentMessageKind.Busy);
            bool approved;
            try
            {
                approved = await TerminalCharge.OnSeparateMachineAsync(_s, amount, "vendor payment " + Dealer.Code);
            }
            finally
            {
                IsSending = false;
            }
            if (!approved)
            {
                Say("Declined on the card machine: nothing was taken. Alt-S to try again, or take cash (F2) or a check (F3).", PaymentMessageKind.Problem);
                _sounds.Play(SoundCue.CardDeclined);
                return;
            }
            _sounds.Play(SoundCue.CardApproved);
            tender = Tender.OnSeparateMachine(amount);
        }
        else if (Method == TenderKind.Card)
        {
            // Null means nothing was approved; ChargeCardAsync has already said why, so nothing is
            // recorded here.
            CardPayment? card = await ChargeCardAsync(amount);
            if (card is null)
            {
                return;
            }
            partly = _cardNote;
            // When the terminal approves more than was asked, the amount recorded stays at what
            // was asked. For example, with 50.00 asked and 55.00 approved, 50.00 is recorded and
            // the 5.00 is said and logged.
            if (card.Goods > amount)
            {
                // <b>The terminal approved more than was asked</b>: the payment stays at the asked amount, and the
                // difference is said and logged.
                partly += TerminalCharge.ApprovedMore(amount, card) + " ";
                _s.Log.Write("Card terminal", "vendor payment " + Dealer.Code + ": " + partly.Trim(), false);
            }
            else if (TerminalCharge.Differs(_sent ?? CardFeeCharge.None(amount), card) is { } differs)
            {
                // <b>The terminal charged other than was sent</b>: the vendor's account gets what was actually charged.
                amount = card.Goods;
                partly = (_approvalNote.Length > 0 ? partly.Replace(_approvalNote, string.Empty, StringComparison.Ordinal) : partly)
                    + differs + " ";
            }
            tender = new Tender(TenderKind.Card, amount, null, card);
        }
        else
        {
            tender = new Tender(Method, amount, Method == TenderKind.Check && !string.IsNullOrWhiteSpace(CheckNumber) ? CheckNumber.Trim() : null);
        }
        await RecordAsync(tender, amount, partly, auth);
    }

    /// <summary>Writes the payment, drops the approved-but-unrecorded hold, and carries on with what follows.</summary>
    private async Task RecordAsync(Tender tender, decimal amount, string partly, AuthorizationResult auth)
    {
        try
        {
            // Posting is set only once the write succeeds. Both failures below leave it null, so
            // the Done and Reprint buttons stay off.
            Posting = _s.DealerBook.TakePayment(Dealer.Code, tender, _s.PostedBy(auth));
            _approved = null;
            OnPropertyChanged("CardWaiting");
        }
        catch (RegisterRetiredException refused)
        {
            // <b>The register was taken out of use</b> before the payment was written: the NOT RECORDED slip.
            _approved = null;
            OnPropertyChanged("CardWaiting");
            await NotRecordedAsync(tender, refused);
            return;
        }
        catch (RegisterBehindException mismatch)
        {
            // <b>The till moved on</b>: nothing was written. An approved card is kept, so 'Alt-S again' records the
            // same payment without sending the card again.
            bool hadCard = tender.Kind == TenderKind.Card;
            // Only a card payment is held. A cash or check payment is typed and taken again, and
            // the drawer has not opened yet.
            if (hadCard)
            {
                _approved = (tender, amount, partly, auth);
                OnPropertyChanged("CardWaiting");
                RefreshActions();
            }
            Say(hadCard
                    ? mismatch.Message + " The card was approved: Alt-S records it again (the card is not sent again)."
                    : mismatch.Message + " Alt-S records it again.",
                PaymentMessageKind.Problem);
            _sounds.Play(SoundCue.Error);
            _s.Log.Write("Vendor accounts", "vendor payment " + Dealer.Code + " " + Core.Money.Format(amount)
                + ": not recorded" + (hadCard ? " yet, the card approved and kept" : string.Empty) + " - " + mismatch.Message, false);
            return;
        }

        // The balance and open charges are read back from the ledger after posting, not worked out
        // here, so the receipt shows what the book now holds.
        DealerLedger ledger = _s.DealerBook.Ledger(Dealer.Code);
        Balance = ledger.Balance;
        OpenCharges = Open(ledger, _s.DealerBook.TermsOf(Dealer.Code));
        OnPropertyChanged(nameof(BalanceText));
        _s.Log.Write("Vendor accounts", "vendor payment " + Dealer.Code + " " + Core.Money.Format(amount)
            + " " + tender.Kind.ToString().ToLowerInvariant());
        // The card note goes first, ahead of the success message, so the fee or difference is said
        // along with the payment taken.
        Say(partly + "Payment of " + Core.Money.Format(amount) + " taken. " + Dealer.Code
            + ": " + BalanceText.ToLowerInvariant() + ". Enter or Esc closes.", PaymentMessageKind.Success);
        _sounds.Play(SoundCue.SaleComplete);

        // The drawer opens only for cash. A failure to open is logged, not raised, and the receipt
        // still prints.
        if (tender.Kind == TenderKind.Cash)
        {
            DeviceResult result = await SafeDrawer.OpenAsync(_s.Devices.CashDrawer, new DrawerRequest("vendor payment", Dealer.Code));
            _s.Log.Write("Cash drawer", "vendor payment " + Dealer.Code + ": " + result.Message, result.Succeeded);
        }
        await PrintAsync();
    }

    /// <summary>The amount and fee last sent to the card terminal.</summary>
    private CardFeeCharge? _sent;

    /// <summary>The number of card attempts on this screen, part of each terminal reference.</summary>
    private int _attempt;

    /// <summary>
    /// Charges the card on the terminal - asking first about an attempt the terminal could not answer - and hands
    /// back the card payment, or <c>null</c> when the charge did not go through (the message says why).
    /// </summary>
    private async Task<CardPayment?> ChargeCardAsync(decimal amount)
    {
        _cardNote = string.Empty;
        _approvalNote = string.Empty;

        // <b>An earlier attempt the terminal could not answer</b> is asked about first: an approval it finds is handed
        // back instead of charging the card again, and an attempt still unresolved blocks a new one.
        if (_s.UnresolvedCards.For(CardKey) is not null)
        {
            IsSending = true;
            Say("Asking the card terminal what became of the last card attempt...", PaymentMessageKind.Busy);
            UnresolvedCardAttempts.Gate gate;
            try
            {
                gate = await _s.UnresolvedCards.BeforeNewAttemptAsync(_s, CardKey, keepUntilBooked: false);
            }
            finally
            {
                IsSending = false;
            }
            if (gate is UnresolvedCardAttempts.Gate.Recovered recovered)
            {
                _sounds.Play(SoundCue.CardApproved);
                // A recovered approval may have no charge remembered for it; it is then booked as
                // fee-free at the amount the terminal approved.
                _sent = recovered.Sent ?? CardFeeCharge.None(recovered.Payment.Amount);
                CardPayment recoveredCard = _sent.Book(recovered.Payment);
                _cardNote = recovered.Said + TerminalCharge.FeeBooked(recoveredCard) + " ";
                return recoveredCard;
            }
            // Any other gate result falls through, and a new charge is sent.
            if (gate is UnresolvedCardAttempts.Gate.Blocked blocked)
            {
                Say(blocked.Message, PaymentMessageKind.Problem);
                _sounds.Play(SoundCue.Error);
                RefreshActions();
                return null;
            }
        }

        // <b>The card charge is settled first</b>: nothing is sent when that is cancelled.
        IsSending = true;
        CardFeeCharge? decided;
        try
        {
            decided = await TerminalCharge.AskAsync(_s, amount);
        }
        finally
        {
            IsSending = false;
        }
        if (decided is null)
        {
            Say("Nothing was sent to the card terminal. Alt-S to send it again, or take cash (F2) or a check (F3).", PaymentMessageKind.Info);
            return null;
        }
        CardFeeCharge charge = decided;
        _sent = charge;
        // The attempt count keeps the reference unique within a second. The clock gives only
        // HHmmss, so two tries in the same second would otherwise share a reference.
        _attempt++;
        string reference = string.Create(CultureInfo.InvariantCulture, $"DP-{Dealer.Code}-{_s.Clock.Now:HHmmss}-{_attempt}");
        // The token source lives only while the request is out, so EscapeAsync can cancel it; it
        // is disposed and cleared in every case, so a later Esc never touches a disposed source.
        _sending = new CancellationTokenSource();
        IsSending = true;
        Say("Sent " + Core.Money.Format(charge.Total) + TerminalCharge.WithFeeSaid(charge) + " to the card terminal. Waiting for the vendor... (Esc cancels)", PaymentMessageKind.Busy);
        PaymentOutcome outcome;
        try
        {
            outcome = await _s.Devices.PaymentTerminal.RequestPaymentAsync(new PaymentRequest(charge.Total, reference), _sending.Token);
        }
        finally
        {
            IsSending = false;
            _sending.Dispose();
            _sending = null;
        }

        // Every outcome is logged with the reference, and it is flagged as succeeded only when
        // approved.
        _s.Log.Write("Card terminal", TerminalCharge.RequestLine(reference, charge, outcome), outcome is PaymentOutcome.Approved);
        if (outcome is PaymentOutcome.Approved approved)
        {
            _sounds.Play(SoundCue.CardApproved);
            CardPayment card = charge.Book(approved.Payment);
            _approvalNote = approved.Note is null ? string.Empty : approved.Note + " ";
            // The trailing space is added only when a fee line was written, so the note joins the
            // next message without doubled spaces.
            _cardNote = _approvalNote + TerminalCharge.FeeBooked(card).TrimStart() + (card.Fee > 0m ? " " : string.Empty);
            return card;
        }
        // A refused outcome means this register may not take cards, so the screen points to
        // another register rather than a retry.
        if (outcome is PaymentOutcome.Refused)
        {
            Say(outcome.Message + " No payment is taken here: take it on another register.", PaymentMessageKind.Problem);
            _sounds.Play(SoundCue.Error);
            RefreshActions();
            return null;
        }
        // An unknown outcome may have charged the card, so it is remembered under the vendor key.
        // The next Alt-S asks about it before sending again, and Alt-V becomes available.
        if (outcome is PaymentOutcome.Unknown unknown)
        {
            // <b>Remembered under this vendor payment's key</b>, so the next attempt asks the terminal about it first.
            _s.UnresolvedCards.Remember(CardKey, unknown, charge.Total, reference, charge);
            RefreshActions();
        }
        // Only outcomes that are neither unknown nor refused say that nothing was charged.
        Say(outcome is PaymentOutcome.Unknown ? outcome.Message : outcome.Message + " Nothing was charged. Try again, or take cash or a check.",
            PaymentMessageKind.Problem);
        _sounds.Play(outcome is PaymentOutcome.Unknown ? SoundCue.Error : SoundCue.CardDeclined);
        return null;
    }

    /// <summary>Prints the vendor payment receipt - or the NOT RECORDED slip of a payment that could not be recorded.</summary>
    private async Task PrintAsync()
    {
        // <b>A payment this register could not record prints its NOT RECORDED slip, whichever button asks.</b>
        if (NotRecorded && Slip is { } slip)
        {
            IsPrinting = true;
            try
            {
                (string said, _) = await NotRecordedMoney.PrintAsync(_s, slip);
                Say(_notRecordedSaid + " " + said + " Esc closes.", PaymentMessageKind.Problem);
            }
            finally
            {
                IsPrinting = false;
            }
            return;
        }
        if (Posting is not { } posting)
        {
            return;
        }
        IsPrinting = true;
        try
        {
            // The receipt is built with the balance just read back, so it shows the account after
            // this payment.
            Receipt receipt = DealerPaymentReceipt.Build(posting, Dealer.Name, Balance, _s.Settings.Store,
                _s.Devices.ReceiptPrinter.CharactersPerLine);
            ReceiptPreview = _s.AsPrinted(receipt);
            DeviceResult result;
            try
            {
                result = await _s.Devices.ReceiptPrinter.PrintAsync(receipt, CancellationToken.None);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                result = DeviceResult.Failed("The printer failed unexpectedly (" + ex.Message + ").");
            }
            _s.Log.Write("Receipt printer", "receipt " + receipt.Name + ": " + result.Message, result.Succeeded);
            if (!result.Succeeded)
            {
                Say("The payment is recorded, but the receipt did not print: " + result.Message + " Alt-P tries again.", PaymentMessageKind.Problem);
                _sounds.Play(SoundCue.Error);
            }
        }
        finally
        {
            IsPrinting = false;
        }
    }

    private void Say(string message, PaymentMessageKind kind)
    {
        Message = message;
        MessageKind = kind;
    }

    partial void OnAmountTextChanged(string value) => RefreshActions();

    partial void OnMethodChanged(TenderKind value) => RefreshActions();

    partial void OnIsSendingChanged(bool value) => RefreshActions();

    partial void OnIsPrintingChanged(bool value) => RefreshActions();

    partial void OnPostingChanged(AccountPosting? value) => RefreshActions();

    partial void OnNotRecordedChanged(bool value) => RefreshActions();

    private string CardKey => "vendor payment " + Dealer.Code;

    /// <summary>
    /// Returns true, and says why, when the register's standing is no longer current; in that case
    /// no payment may be started.
    /// </summary>
    private bool RemovedSaid()
    {
        ViewerCause? gone = _s.Standing.Current;
        if (gone is null)
        {
            return false;
        }
        Say(gone.Describe() + " No payment is taken here: take it on another register.", PaymentMessageKind.Problem);
        RefreshActions();
        return true;
    }

    /// <summary>
    /// <b>The register was taken out of use</b> before the payment could be recorded.
    /// </summary>
    private Task NotRecordedAsync(Tender tender, RegisterRetiredException refused) =>
        NotRecordedAsync(tender, NotRecordedMoney.NotRecorded(refused, "vendor payment"),
            "This register was taken out of use before the payment could be recorded.",
            "the register was taken out of use mid-payment",
            "Vendor payment not recorded: this register was taken out of use during the payment", refused);

    /// <summary>
    /// <b>The payment could not be recorded on this register</b>: what was taken is printed on a NOT RECORDED slip,
    /// said on screen and recorded with the problem.
    /// </summary>
    private async Task NotRecordedAsync(Tender tender, string why, string onSlip, string logged, string where, Exception problem)
    {
        string taken = Core.Receipts.NotRecordedSlip.Taken(tender, "the payment");
        // A card was already charged, so the advice is never to charge it again; cash or a check
        // was not kept, because the drawer never opened.
        string nextStep = tender.Kind == TenderKind.Card
            ? "Do not charge the card again. Where another register takes cards on the separate card machine, take it there by card and press Enter at the amount without running the card; otherwise give the slip to the office."
            : "The drawer did not open: take the payment on another register, with the cash or check.";
        Slip = Core.Receipts.NotRecordedSlip.Build("Vendor payment",
            [DealerText, "Paid on account: " + Core.Money.Format(tender.Amount)],
            "Payment taken:", [taken], onSlip + " " + nextStep,
            _s.Settings.Store, _s.Settings.Station.StationName, _s.Clock.Now,
            _s.Devices.ReceiptPrinter.CharactersPerLine);
        ReceiptPreview = _s.AsPrinted(Slip);
        // NotRecorded locks the screen: Editable and CanTake both turn false, and only the slip
        // reprint and Esc are left.
        NotRecorded = true;
        string notRecordedSaid = why + " Taken: " + taken + ". " + nextStep;
        // Kept so that a reprint of the slip says the same message again.
        _notRecordedSaid = notRecordedSaid;
        Say(notRecordedSaid, PaymentMessageKind.Problem);
        _sounds.Play(SoundCue.Error);
        NotRecordedMoney.Record(_s, "Vendor accounts",
            "vendor payment " + Dealer.Code + " NOT RECORDED: " + logged + " - taken: " + taken, where, notRecordedSaid, problem);
        await PrintAsync();
    }

    /// <summary>The NOT RECORDED message, said again when the slip is printed again.</summary>
    private string _notRecordedSaid = string.Empty;
}
