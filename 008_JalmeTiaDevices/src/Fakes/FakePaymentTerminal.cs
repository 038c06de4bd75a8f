/*
 * Simulates a card terminal for tests. Payments, refunds, rechecks and voids each record what they
 * were asked, build an answer from settable behaviour properties, and log it through the device
 * output. Payments and refunds share AnswerAsync, which checks readiness, waits the configured
 * delay and picks an outcome from Behaviour. Rechecks and voids answer at once from their own
 * properties, with no readiness check and no delay. Approved payments and refunds also get a slip
 * written as a text file by Save. One counter numbers processor references across these calls, so
 * the order of calls decides which number each approval gets.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using JalmeTia.Core;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Plugins;
using JalmeTia.Devices.Payments;
using JalmeTia.Devices.Settings;

namespace JalmeTia.Devices.Fakes;

/// <summary>Simulated card-terminal answers made up as it is asked; written for tests.</summary>
public sealed class FakePaymentTerminal : FakeDevice, IPaymentTerminal, IPaymentTerminalRecheck, IPaymentTerminalVoid
{
    /// <summary>Which answer to give when a total is sent to it in a trial.</summary>
    public static readonly PluginOptionDescriptor OutcomeOption = new("outcome", "Answer with", PluginOptionType.Choice, nameof(FakeTerminalBehaviour.Approve))
    {
        Choices = Enum.GetNames<FakeTerminalBehaviour>(),
        Help = "What the simulated terminal says when a total is sent to it.",
        DeveloperOnly = true,
    };

    /// <summary>The card brand reported back in an approval.</summary>
    public static readonly PluginOptionDescriptor BrandOption = new("brand", "Card brand", PluginOptionType.Text, "Visa") { DeveloperOnly = true };

    /// <summary>The code a real terminal shows when it is paired; kept as a secret.</summary>
    public static readonly PluginOptionDescriptor PairingCodeOption = new("pairing-code", "Pairing code", PluginOptionType.Secret, string.Empty)
    {
        Help = "What a real terminal shows when it is paired. The simulated terminal only checks it can read it; it never shows or writes it.",
    };

    /// <summary>How long the simulated customer takes to pay.</summary>
    public static readonly PluginOptionDescriptor DelayOption = new("delay-ms", "Delay (ms)", PluginOptionType.Number, "800")
    {
        Help = "How long the simulated customer takes to pay.",
        DeveloperOnly = true,
    };

    /// <summary>
    /// Shared reference counter. AnswerAsync bumps it once it gets past the offline check and the
    /// delay, and an approved recheck bumps it too. A refund reuses the value AnswerAsync just set:
    /// after two approved sales, an approved refund makes it 3 and gets SIM-R000003.
    /// </summary>
    private int _sequence;
    /// <summary>
    /// Only IsPairedWith reads it; it is never logged or written to a slip.
    /// </summary>
    private readonly string? _pairingCode;

    public FakePaymentTerminal(PaymentTerminalSettings settings, SimulatedDeviceContext? context = null)
        : base(DeviceKind.PaymentTerminal, "Simulated card terminal", settings?.Options ?? PluginOptions.Empty, context)
    {
        var options = settings.Options;
        // Option text that names no FakeTerminalBehaviour value falls back to Approve rather than
        // failing construction.
        Behaviour = Enum.TryParse<FakeTerminalBehaviour>(options.Get(OutcomeOption), out var behaviour) ? behaviour : FakeTerminalBehaviour.Approve;
        Brand = options.Get(BrandOption);
        // The delay is clamped to 0–30 000 ms, so "45000" waits 30 seconds and "-5" gives no wait
        // at all.
        Delay = TimeSpan.FromMilliseconds((double)Math.Clamp(options.GetNumber(DelayOption), 0m, 30_000m));

        // An unreadable secret puts the device in Error, which also makes AnswerAsync answer
        // offline. A set code only relabels the status when the base class already reports ready.
        var pairing = options.GetSecret(PairingCodeOption, Context.Secrets);
        Pairing = pairing.State;
        _pairingCode = pairing.Value;
        if (pairing.State == SecretState.Unreadable) SetStatus(DeviceState.Error, PairingCodeOption.EnterAgainMessage + " (Settings, F12)");
        else if (pairing.State == SecretState.Set && Status.IsReady) SetStatus(DeviceState.Ready, "ready (paired)");
    }

    /// <summary>Every payment request sent to it.</summary>
    public List<PaymentRequest> Requests { get; } = new();

    /// <summary>Every attempt it was asked to recheck.</summary>
    public List<PendingAttempt> Rechecks { get; } = new();

    /// <summary>Every void it was asked for, with its reference.</summary>
    public List<(CardPayment, string)> Voids { get; } = new();

    /// <summary>Whether a pairing code was stored, missing or never set.</summary>
    public SecretState Pairing { get; }

    /// <summary>Whether the given code matches the stored pairing code, compared in constant time.</summary>
    public bool IsPairedWith(string? code) =>
        _pairingCode is not null && code is not null
        && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(_pairingCode), Encoding.UTF8.GetBytes(code));

    /// <summary>
    /// Brand and Delay start from the options but are settable, so a test can change them after
    /// construction.
    /// </summary>
    public string Brand { get; set; }
    public TimeSpan Delay { get; set; }

    /// <summary>Which answer to give to a payment request.</summary>
    public FakeTerminalBehaviour Behaviour { get; set; }

    /// <summary>If not null, approve at most this amount.</summary>
    public decimal? ApproveAtMost { get; set; }

    /// <summary>If not null, approve this amount instead of the requested one.</summary>
    public decimal? ApproveInstead { get; set; }

    /// <summary>The fee the terminal adds on top of an approved amount (default zero).</summary>
    public decimal AddsFee { get; set; }

    /// <summary>The note an approval carries.</summary>
    public string? Note { get; set; }

    /// <summary>If not null, an approval reports this type instead of the requested one.</summary>
    public CardType? ReportsType { get; set; }

    /// <summary>What a recheck answers; null leaves the answer unknown.</summary>
    public FakeTerminalBehaviour? RecheckBehaviour { get; set; }

    /// <summary>
    /// An approved recheck uses the attempt's own amount: no fee, cap or substitute amount is
    /// applied, and it takes a new sequence number. A null RecheckBehaviour, or any value other
    /// than Approve or Decline, gives Unknown with the same attempt attached, so it can be
    /// rechecked again.
    /// </summary>
    public Task<PaymentOutcome> RecheckAsync(PendingAttempt attempt, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(attempt);
        Rechecks.Add(attempt);

        PaymentOutcome outcome = RecheckBehaviour switch
        {
            FakeTerminalBehaviour.Approve => new PaymentOutcome.Approved(new CardPayment(attempt.Amount, Brand, "1234", string.Create(CultureInfo.InvariantCulture, $"SIM-{++_sequence:D6}"))) { ReportedType = ReportsType },
            FakeTerminalBehaviour.Decline => new PaymentOutcome.Declined("no record of it at the terminal (simulated); nothing was charged"),
            _ => new PaymentOutcome.Unknown("still no answer about it (simulated; reference " + attempt.Id + ")") { Attempt = attempt },
        };

        // The log line is built lazily and handed to the base class's Record.
        Record(() => Output.Log("Card terminal", $"recheck {attempt.Id}  {Money.Format(attempt.Amount)}  {outcome.Message}"));
        return Task.FromResult(outcome);
    }

    /// <summary>What the simulated terminal answers to a void.</summary>
    public FakeTerminalBehaviour VoidBehaviour { get; set; }

    /// <summary>
    /// The void is recorded before answering. Approve echoes the given payment unchanged, and every
    /// value other than Approve and Unknown, Offline and Cancel included, is answered as a refusal.
    /// </summary>
    public Task<PaymentOutcome> VoidAsync(CardPayment payment, string reference, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(payment);
        Voids.Add((payment, reference));

        PaymentOutcome outcome = VoidBehaviour switch
        {
            FakeTerminalBehaviour.Approve => new PaymentOutcome.Approved(payment),
            FakeTerminalBehaviour.Unknown => new PaymentOutcome.Unknown("the void's answer was lost (simulated; reference " + reference + ")"),
            _ => new PaymentOutcome.Declined("the void was refused (simulated)"),
        };

        Record(() => Output.Log("Card terminal", $"void {reference} {payment.ProcessorReference}  {Money.Format(payment.Amount)}  {outcome.Message}"));
        return Task.FromResult(outcome);
    }

    public List<RefundRequest> Refunds { get; } = new();

    /// <summary>A test's hook, run once before a refund's answer is made.</summary>
    public Action? OnRefund { get; set; }

    /// <summary>
    /// A refund is not added to Requests (count is false) and takes the shared counter step inside
    /// AnswerAsync. When it comes back Unknown, the attempt is built with true as its third
    /// argument.
    /// </summary>
    public async Task<PaymentOutcome> RequestRefundAsync(RefundRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        Refunds.Add(request);
        // The hook runs after the refund is recorded and before any readiness check or delay.
        OnRefund?.Invoke();
        PaymentOutcome outcome = await AnswerAsync(new PaymentRequest(request.Amount, request.Reference), cancellationToken, count: false).ConfigureAwait(false);
        if (outcome is PaymentOutcome.Approved)
        {
            // An approval is rebuilt from the refund's amount and the original card's brand and
            // last four digits. The fee, ApproveAtMost, ApproveInstead, Note and ReportsType
            // therefore never reach a refund.
            outcome = new PaymentOutcome.Approved(new CardPayment(request.Amount, request.Original.Brand, request.Original.Last4, string.Create(CultureInfo.InvariantCulture, $"SIM-R{_sequence:D6}")));
        }
        Record(() => Save(new PaymentRequest(request.Amount, request.Reference), outcome, refund: true));
        return outcome;
    }

    /// <summary>
    /// Requests are logged only after the answer, including the wait for the delay, has finished.
    /// </summary>
    public async Task<PaymentOutcome> RequestPaymentAsync(PaymentRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        PaymentOutcome outcome = await AnswerAsync(request, cancellationToken).ConfigureAwait(false);
        Record(() => Save(request, outcome));
        return outcome;
    }

    /// <summary>
    /// The note's amount is the requested one, while a slip shows the amount charged. A 10.00
    /// request with a 0.50 fee logs 10.00 but prints AMOUNT 10.50.
    /// </summary>
    private void Save(PaymentRequest request, PaymentOutcome outcome, bool refund = false)
    {
        var money = Money.Format(request.Amount);
        var result = outcome switch
        {
            PaymentOutcome.Approved a => "approved " + a.Payment.Masked + " ref " + a.Payment.ProcessorReference,
            PaymentOutcome.Declined d => "declined (" + d.Reason + ")",
            PaymentOutcome.Cancelled => "cancelled",
            PaymentOutcome.TerminalOffline o => "offline (" + o.Detail + ")",
            PaymentOutcome.Unknown u => "UNKNOWN (" + u.Detail + ")",
            _ => "unknown",
        };
        var note = $"{(refund ? "refund" : "request")} {request.Reference}  {money}  {result}";
        if (outcome is PaymentOutcome.Approved approved)
        {
            var slip = approved.Payment;
            var lines = new[]
            {
                "SIMULATED CARD TERMINAL",
                refund ? "REFUND" : "SALE",
                slip.Brand + " ****" + slip.Last4,
                "AMOUNT " + Money.Format(slip.Amount),
                "APPROVED",
                "REF " + slip.ProcessorReference,
                "POS REF " + request.Reference,
                "CUSTOMER COPY",
            };
            // Whatever WriteText returns is appended to the log note after an arrow.
            note += " -> " + Output.WriteText($"{Output.Stamp} card {(refund ? "refund slip" : "slip")} {request.Reference}", ".txt", string.Join(Environment.NewLine, lines));
        }
        Output.Log("Card terminal", note);
    }

    /// <summary>The customer is charged what they were asked for, plus whatever the fee is.</summary>
    private CardPayment Charged(decimal amount, string reference)
    {
        // A zero or negative fee is ignored, and the payment carries no fee.
        if (AddsFee <= 0m) return new CardPayment(amount, Brand, "1234", reference);
        return new CardPayment(amount + AddsFee, Brand, "1234", reference).WithTerminalFee(AddsFee);
    }

    private async Task<PaymentOutcome> AnswerAsync(PaymentRequest request, CancellationToken cancellationToken, bool count = true)
    {
        // Offline and cancelled attempts are still recorded, because this runs before any check.
        if (count) Requests.Add(request);
        // Offline answers return before the delay and the counter step, so they use up no
        // reference number.
        if (!Status.IsReady || Behaviour == FakeTerminalBehaviour.Offline)
            return new PaymentOutcome.TerminalOffline("no answer from the terminal (simulated)");

        try
        {
            // With a zero delay the token is never checked, so an already-cancelled request is
            // still answered normally.
            if (Delay > TimeSpan.Zero) await Task.Delay(Delay, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation during the wait becomes a Cancelled outcome instead of an exception.
            return new PaymentOutcome.Cancelled();
        }

        _sequence++;
        // The default arm covers Approve and any value not listed. ApproveInstead wins outright;
        // otherwise the amount is the smaller of the request and ApproveAtMost. For example, 50
        // capped at 30 charges 30, or 30 plus the fee.
        return Behaviour switch
        {
            FakeTerminalBehaviour.Decline => new PaymentOutcome.Declined("insufficient funds (simulated)"),
            FakeTerminalBehaviour.Cancel => new PaymentOutcome.Cancelled(),
            FakeTerminalBehaviour.Unknown => new PaymentOutcome.Unknown(string.Create(CultureInfo.InvariantCulture, $"the answer was lost (simulated; reference {request.Reference})"))
            {
                Attempt = new PendingAttempt(request.Reference, request.Amount, !count),
            },
            _ => new PaymentOutcome.Approved(Charged(ApproveInstead ?? Math.Min(request.Amount, ApproveAtMost ?? request.Amount), string.Create(CultureInfo.InvariantCulture, $"SIM-{_sequence:D6}")))
            {
                Note = Note,
                ReportedType = ReportsType,
            },
        };
    }
}
