using System.Collections.Concurrent;
using System.Text;
using JalmeTia.Core.Payments;

namespace JalmeTia.Devices.Payments.Spin;

/// <summary>
/// The Dejavoo terminal on its USB cable, spoken to in SPIn's XML (<see cref="SpinUsbRequests"/>):
/// each conversation opens the port, writes one request with its CRLF, reads the answer until its
/// closing tag and closes the port again. A card whose answer is lost or unsure is asked after by
/// its reference (a status read), then, where it is set up, by the processor's status check;
/// only then is it said to be unknown.
/// </summary>
public sealed class SpinUsbTerminal : IPaymentTerminal, IPaymentTerminalCheck, IPaymentTerminalRecheck,
    IPaymentTerminalVoid, IPaymentTerminalBatch
{
    private const string LogName = "Card terminal";

    private readonly SpinUsbPlugin _plugin;
    private readonly string _authKey;
    private readonly string _registerId;
    private readonly int _timeoutSeconds;

    /// <summary>The cards this driver took, with the reference each went by, so it can void them.</summary>
    private readonly ConcurrentDictionary<CardPayment, (string Id, string PaymentType, decimal Amount)> _held = new();

    /// <param name="timeoutSeconds">The customer's time the terminal is given, and the register waits.</param>
    internal SpinUsbTerminal(SpinUsbPlugin plugin, string port, string authKey, string registerId, int timeoutSeconds)
    {
        _plugin = plugin;
        Port = port?.Trim() ?? string.Empty;
        _authKey = authKey ?? string.Empty;
        _registerId = registerId ?? string.Empty;
        _timeoutSeconds = timeoutSeconds;
        Status = Port.Length == 0
            ? new DeviceStatus(DeviceState.NotConfigured, "no COM port is chosen for the terminal's USB cable (Settings, F12)")
            : _authKey.Length == 0
                ? new DeviceStatus(DeviceState.NotConfigured, "the terminal's Auth key is not set on this register (Settings, F12)")
                : new DeviceStatus(DeviceState.Ready, $"ready (USB on {Port})");
    }

    /// <summary>The COM port the cable is on.</summary>
    public string Port { get; }

    public DeviceKind Kind => DeviceKind.PaymentTerminal;

    public string DisplayName => SpinUsbPlugin.ChoiceLabel;

    public DeviceStatus Status { get; }

    /// <summary>Simulated when the port is the simulator's; its payments then carry the SIM- marker.</summary>
    public bool IsSimulated => _plugin.Ports is SpinUsbSimulator;

    /// <summary>Never raised: the status is fixed when the terminal is built.</summary>
    public event EventHandler? StatusChanged { add { } remove { } }

    internal IPosPaysReports? Reports { get; init; }

    internal string? ReportsError { get; init; }

    public bool SharedByRegisters { get; init; }

    public bool HasReports => Reports is not null;

    public bool HasSummary => true;

    public Task<PaymentOutcome> RequestPaymentAsync(PaymentRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return SendWithIdAsync(true, request.Amount, SpinReference.For(request.Reference, _plugin.Nonce()), cancellationToken);
    }

    public Task<PaymentOutcome> RequestRefundAsync(RefundRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return SendWithIdAsync(false, request.Amount, SpinReference.For(request.Reference, _plugin.Nonce()), cancellationToken);
    }

    /// <summary>A sale or a return under the reference <paramref name="id"/>, which a recheck asks after.</summary>
    internal async Task<PaymentOutcome> SendWithIdAsync(bool sale, decimal amount, string id, CancellationToken cancellationToken)
    {
        if (!Status.IsReady)
        {
            return new PaymentOutcome.TerminalOffline(Status.Message + "; " + SpinShared.Nothing(sale));
        }
        Say($"SPIn {(sale ? "sale" : "return")} {id} {SpinRequests.Amount(amount)} over USB on {Port}");
        var (came, answer, problem) = await ConverseAsync(
            SpinUsbRequests.Transaction(sale ? "Sale" : "Return", SpinUsbRequests.CustomerChooses, amount, id, _registerId, _authKey),
            _plugin.AnswerLimit ?? TimeSpan.FromSeconds(_timeoutSeconds), cancellationToken).ConfigureAwait(false);
        if (came == UsbCame.NotSent)
        {
            return new PaymentOutcome.TerminalOffline($"{problem}; {SpinShared.Nothing(sale)}");
        }
        // An answer about another reference is not this card's: it counts as lost.
        return came == UsbCame.Answered && answer!.IsAbout(id, required: false) && answer.Category != SpinUsbCategory.Unsure
            ? Take(sale, amount, id, answer)
            : await SettleAsync(sale, amount, id, terminalFinal: came == UsbCame.Answered, CancellationToken.None).ConfigureAwait(false);
    }

    public async Task<PaymentOutcome> RecheckAsync(PendingAttempt attempt, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(attempt);
        var outcome = await SettleAsync(!attempt.Refund, attempt.Amount, attempt.Id, terminalFinal: false, cancellationToken).ConfigureAwait(false);
        return outcome is PaymentOutcome.Unknown unknown ? unknown with { Attempt = attempt } : outcome;
    }

    /// <summary>Whether this driver took <paramref name="payment"/> (and so knows the reference to void it by).</summary>
    public bool Holds(CardPayment payment) => _held.ContainsKey(payment);

    public async Task<PaymentOutcome> VoidAsync(CardPayment payment, string reference, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(payment);
        if (!_held.TryGetValue(payment, out var held))
        {
            return new PaymentOutcome.Declined(
                $"this register did not take that card over the USB cable, so it cannot void it - void it on the terminal (reference {payment.ProcessorReference})");
        }
        Say($"SPIn void {held.Id} ({reference}) over USB on {Port}");
        var (came, answer, problem) = await ConverseAsync(
            SpinUsbRequests.Void(held.PaymentType, held.Amount, held.Id, _registerId, _authKey), _plugin.StepTimeout, cancellationToken)
            .ConfigureAwait(false);
        if (came == UsbCame.NotSent)
        {
            return new PaymentOutcome.TerminalOffline($"{problem}; nothing was voided");
        }
        if (came == UsbCame.Answered && answer!.IsSuccess)
        {
            _held.TryRemove(payment, out _);
            return new PaymentOutcome.Approved(payment);
        }
        return came == UsbCame.Answered && answer!.Category is SpinUsbCategory.Declined or SpinUsbCategory.Refused or SpinUsbCategory.Busy
            ? new PaymentOutcome.Declined($"the terminal did not void it: {Said(answer)}")
            : new PaymentOutcome.Unknown($"the terminal did not say whether it voided it (reference {held.Id})");
    }

    public async Task<(CardTerminalSummary? Summary, string Reason)> TerminalSummaryAsync(CancellationToken cancellationToken = default)
    {
        if (!Status.IsReady)
        {
            return (null, Status.Message);
        }
        var (came, answer, problem) = await ConverseAsync(SpinUsbRequests.Summary(_registerId, _authKey), _plugin.StepTimeout, cancellationToken)
            .ConfigureAwait(false);
        return came != UsbCame.Answered ? (null, problem)
            : answer!.Summary is { } summary ? (summary, "read over USB")
            : (null, $"the terminal's summary holds no totals ({Said(answer)})");
    }

    public async Task<CardBatchClose> CloseBatchAsync(CancellationToken cancellationToken = default)
    {
        if (!Status.IsReady)
        {
            return new CardBatchClose(false, "The card batch was not closed: " + Status.Message);
        }
        var (came, answer, problem) = await ConverseAsync(
            SpinUsbRequests.Settle(SpinReference.For("Batch", _plugin.Nonce()), _registerId, _authKey), _plugin.StepTimeout, cancellationToken)
            .ConfigureAwait(false);
        if (came == UsbCame.Answered && answer!.IsSuccess)
        {
            Say($"SPIn batch {answer.Batch ?? "?"} closed over USB: {answer.TransactionCount?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "?"} cards");
            return new CardBatchClose(true, $"The card batch closed{(answer.Batch is { } batch ? " (batch " + batch + ")" : string.Empty)}.",
                answer.Batch, answer.TransactionCount, answer.TotalAmount);
        }
        return new CardBatchClose(false, "The card batch was not closed: " + (came == UsbCame.Answered ? Said(answer!) : problem));
    }

    public Task<(CardBatchTotals? Totals, string Reason)> BatchTotalsAsync(DateOnly day, bool askAgain = true,
        CancellationToken cancellationToken = default) =>
        Reports is { } reports
            ? reports.BatchTotalsAsync(day, askAgain, cancellationToken)
            : Task.FromResult<(CardBatchTotals? Totals, string Reason)>((null, SpinBatchOptions.NoReports(ReportsError)));

    /// <summary>Whether the terminal answers on its cable: a status read of a reference nobody used.</summary>
    public async Task<DeviceResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        if (!Status.IsReady)
        {
            return DeviceResult.Failed(Status.Message);
        }
        var (came, _, problem) = await ConverseAsync(
            SpinUsbRequests.Status(SpinUsbRequests.CustomerChooses, SpinReference.For("Check", _plugin.Nonce()), _registerId, _authKey),
            _plugin.StepTimeout, cancellationToken).ConfigureAwait(false);
        return came == UsbCame.Answered
            ? DeviceResult.Ok($"The card terminal answers on {Port}.")
            : DeviceResult.Failed($"The card terminal did not answer: {problem}.");
    }

    /// <summary>What an answer that is not lost says the card came to.</summary>
    private PaymentOutcome Take(bool sale, decimal amount, string id, SpinUsbAnswer answer)
    {
        switch (answer.Category)
        {
            case SpinUsbCategory.Approved or SpinUsbCategory.Partial:
                var approved = answer.Category == SpinUsbCategory.Partial
                    ? answer.ApprovedAmount ?? answer.TotalAmount ?? amount
                    : answer.Amount ?? amount;
                var payment = SpinShared.Payment(answer.Brand, answer.Last4, answer.ProcessorReference, answer.AuthCode, approved, id, IsSimulated);
                var outcome = SpinShared.Approval(sale, amount, approved, answer.TotalAmount, payment, answer.PaymentType, Say);
                _held[outcome.Payment] = (id, answer.PaymentType ?? "Credit", approved);
                Say($"SPIn {id}: {outcome.Message}");
                return outcome;
            case SpinUsbCategory.Declined:
                return new PaymentOutcome.Declined(Said(answer));
            case SpinUsbCategory.Cancelled:
                return new PaymentOutcome.Cancelled();
            case SpinUsbCategory.Busy:
                return new PaymentOutcome.TerminalOffline($"the terminal is busy ({Said(answer)}); {SpinShared.Nothing(sale)}");
            default:
                return new PaymentOutcome.Refused($"The terminal refused the request: {Said(answer)}.");
        }
    }

    /// <summary>
    /// What became of an attempt whose answer is lost or unsure: the terminal's status read,
    /// up to <see cref="SpinUsbPlugin.StatusTries"/> times; then the processor's status check,
    /// where set up; else it stays unknown, with the attempt to ask after again.
    /// </summary>
    private async Task<PaymentOutcome> SettleAsync(bool sale, decimal amount, string id, bool terminalFinal, CancellationToken cancellationToken)
    {
        for (var read = 0; read < _plugin.StatusTries; read++)
        {
            if (read > 0)
            {
                await _plugin.Wait(_plugin.StatusSpacing, cancellationToken).ConfigureAwait(false);
            }
            var (came, answer, _) = await ConverseAsync(
                SpinUsbRequests.Status(SpinUsbRequests.CustomerChooses, id, _registerId, _authKey), _plugin.StepTimeout, cancellationToken)
                .ConfigureAwait(false);
            if (came != UsbCame.Answered || !answer!.IsAbout(id, required: false))
            {
                continue;
            }
            if (answer.IsSuccess)
            {
                return answer.Voided
                    ? new PaymentOutcome.Declined($"the terminal shows it voided; {SpinShared.Nothing(sale)}")
                    : Take(sale, amount, id, answer);
            }
            if (Said(answer).Contains("not found", StringComparison.OrdinalIgnoreCase))
            {
                return new PaymentOutcome.Declined($"the terminal has no record of it; {SpinShared.Nothing(sale)}");
            }
        }
        if (Reports is { } reports
            && await reports.SettleUnknownAsync(sale, amount, id, IsSimulated, terminalFinal, Say).ConfigureAwait(false) is { } settled)
        {
            return settled;
        }
        return new PaymentOutcome.Unknown($"the terminal on {Port} did not say what became of it (reference {id})")
        {
            Attempt = new PendingAttempt(id, amount, !sale),
        };
    }

    /// <summary>
    /// One conversation: the port opened, the request written, the answer read until its closing
    /// tag within <paramref name="limit"/>. Not sent: the port did not open. Lost: written, but no
    /// answer that reads came back.
    /// </summary>
    private async Task<(UsbCame Came, SpinUsbAnswer? Answer, string Problem)> ConverseAsync(string request, TimeSpan limit,
        CancellationToken cancellationToken)
    {
        ISpinUsbLine line;
        try
        {
            line = _plugin.Ports.Open(Port);
        }
        catch (SpinUsbPortException ex)
        {
            Say($"USB on {Port}: {ex.Message}");
            return (UsbCame.NotSent, null, $"the terminal's USB port {Port} could not be opened ({ex.Message})");
        }

        using (line)
        {
            var text = new StringBuilder();
            var decoder = Encoding.UTF8.GetDecoder();
            var bytes = new byte[4096];
            var chars = new char[Encoding.UTF8.GetMaxCharCount(bytes.Length)];
            using var bound = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            bound.CancelAfter(limit);
            try
            {
                // Whatever a late answer left in the port is not this request's.
                line.DiscardInput();
                await line.WriteAsync(SpinUsbRequests.Bytes(request), bound.Token).ConfigureAwait(false);
                while (!Complete(text) && text.Length <= SpinUsbAnswer.MaxLength)
                {
                    var read = await line.ReadAsync(bytes, bound.Token).ConfigureAwait(false);
                    text.Append(chars, 0, decoder.GetChars(bytes, 0, read, chars, 0));
                }
            }
            catch (OperationCanceledException)
            {
                Say($"USB on {Port}: no answer within {limit.TotalSeconds:0.#} seconds");
                return (UsbCame.Lost, null, $"the terminal did not answer on {Port}");
            }
            catch (SpinUsbPortException ex)
            {
                Say($"USB on {Port}: {ex.Message}");
                return (UsbCame.Lost, null, $"the terminal's USB port {Port} dropped ({ex.Message})");
            }
            var answer = SpinUsbAnswer.Parse(text.ToString(), _authKey);
            return answer is null
                ? (UsbCame.Lost, null, $"the terminal's answer on {Port} could not be read")
                : (UsbCame.Answered, answer, string.Empty);
        }
    }

    /// <summary>An answer ends with its closing <c>xmp</c> tag, or its closing <c>response</c> tag when it has no wrapper.</summary>
    private static bool Complete(StringBuilder text)
    {
        var end = text.ToString().TrimEnd();
        return end.EndsWith("</xmp>", StringComparison.OrdinalIgnoreCase)
            || (end.EndsWith("</response>", StringComparison.OrdinalIgnoreCase) && !end.Contains("<xmp", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The terminal's own words, already scrubbed.</summary>
    private static string Said(SpinUsbAnswer answer) => answer.Text ?? answer.TerminalMessage ?? "it gave no reason";

    private void Say(string line) => _plugin.Log.Write(LogName, line);
}
