/*
 * Wraps a cloud driver and a USB-cable driver as one payment terminal. Each sale or return gets
 * one reference and goes to the cloud first. Only when the cloud reports it could not reach the
 * terminal is the same reference sent over the cable. The references sent over the cable are kept
 * in a set under a lock, so a later recheck or void asks the route that actually carried the card.
 * Batch close and summary fall back to the cable the same way. Totals and reports come from the
 * cloud only.
 */
using JalmeTia.Devices.Printing;
using JalmeTia.Core.Payments;

namespace JalmeTia.Devices.Payments.Spin;

/// <summary>
/// A SPIn terminal with a USB-cable fallback: the cloud driver first, the cable
/// for a card the cloud could not reach, only for that (an answered decline
/// stays a decline; a card the register knows went over the cable is answered
/// over the cable).
/// </summary>
public sealed class SpinFallbackTerminal : IPaymentTerminal, IPaymentTerminalCheck,
    IPaymentTerminalRecheck, IPaymentTerminalVoid, IPaymentTerminalBatch
{
    private const string LogName = "Card terminal";

    private readonly SpinTerminal _cloud;
    private readonly SpinUsbTerminal _usb;
    private readonly Func<string> _nonce;
    private readonly DeviceLog _log;
    /// <summary>
    /// References of attempts handed to the cable, read and written only under _gate; nothing
    /// removes them, so the routing holds for the terminal's lifetime.
    /// </summary>
    private readonly HashSet<string> _overUsb = new(StringComparer.Ordinal);
    private readonly Lock _gate = new();

    internal SpinFallbackTerminal(SpinTerminal cloud, SpinUsbTerminal usb, Func<string> nonce, DeviceLog log)
    {
        _cloud = cloud;
        _usb = usb;
        _nonce = nonce;
        _log = log;
        // The terminal is ready only when both drivers are ready. A cloud fault shows as is, and a
        // cable fault shows as NotConfigured. When both are ready, the cloud message loses its
        // last character and is closed again with the port, so "...)" becomes "..., USB fallback
        // on COM3)".
        Status = !cloud.Status.IsReady || !usb.Status.IsReady ? !cloud.Status.IsReady
            ? cloud.Status : new DeviceStatus(DeviceState.NotConfigured, "not set up: " + usb.Status.Message)
            : new DeviceStatus(cloud.Status.State, cloud.Status.Message[..^1]
                + ", USB fallback on " + usb.Port + ")");
    }

    public SpinTerminal Cloud => _cloud;

    public SpinUsbTerminal Usb => _usb;

    public DeviceKind Kind => DeviceKind.PaymentTerminal;

    public string DisplayName => "Dejavoo SPIn (cloud)";

    public DeviceStatus Status { get; }

    public bool IsSimulated => _cloud.IsSimulated;

    /// <summary>
    /// Status is fixed at construction, so there is never a change to raise and handlers are
    /// ignored.
    /// </summary>
    public event EventHandler? StatusChanged
    {
        add { }
        remove { }
    }

    public Task<PaymentOutcome> RequestPaymentAsync(PaymentRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return SendAsync(sale: true, request.Amount, request.Reference, cancellationToken);
    }

    public Task<PaymentOutcome> RequestRefundAsync(RefundRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return SendAsync(sale: false, request.Amount, request.Reference, cancellationToken);
    }

    private async Task<PaymentOutcome> SendAsync(bool sale, decimal amount, string reference,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(reference);
        if (!Status.IsReady)
        {
            return new PaymentOutcome.TerminalOffline(Status.Message + "; " + SpinShared.Nothing(sale));
        }
        // One reference, built from the caller's reference and a fresh nonce, serves both routes,
        // so the cable attempt and any recheck name the same card.
        string id = SpinReference.For(reference, _nonce());
        var (outcome, offered) = await _cloud.SendOnceAsync(sale, amount, id, cancellationToken).ConfigureAwait(false);
        // A cloud answer, or a cancelled wait, ends here; only an unreached terminal goes on to
        // the cable.
        if (!offered || cancellationToken.IsCancellationRequested)
        {
            return outcome;
        }
        _log.Write(LogName, $"SPIn {(sale ? "sale" : "return")} {id}: Dejavoo's cloud could not reach the terminal - the same attempt over USB on {_usb.Port}");
        // The reference is recorded before the cable call, so a recheck after a lost cable answer
        // goes to the cable even without the fallback flag.
        lock (_gate)
        {
            _overUsb.Add(id);
        }
        var overUsb = await _usb.SendWithIdAsync(sale, amount, id, cancellationToken).ConfigureAwait(false);
        // When both routes are offline, the two details are joined. An Unknown from the cable is
        // flagged ViaFallback so its recheck returns to the cable.
        return overUsb switch
        {
            PaymentOutcome.TerminalOffline off => new PaymentOutcome.TerminalOffline(
                ((PaymentOutcome.TerminalOffline)outcome).Detail + "; and over USB: " + off.Detail),
            PaymentOutcome.Unknown { Attempt: var usbAttempt } unknown when usbAttempt is not null
                => unknown with { Attempt = usbAttempt with { ViaFallback = true } },
            _ => overUsb,
        };
    }

    public async Task<PaymentOutcome> RecheckAsync(PendingAttempt attempt,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(attempt);
        bool viaUsb;
        lock (_gate)
        {
            viaUsb = attempt.ViaFallback || _overUsb.Contains(attempt.Id);
        }
        if (viaUsb)
        {
            var answer = await _usb.RecheckAsync(attempt, cancellationToken).ConfigureAwait(false);
            // The cable's Unknown carries the caller's attempt rather than the cable's own.
            return answer is PaymentOutcome.Unknown unknownAnswer
                ? unknownAnswer with { Attempt = attempt } : answer;
        }
        PaymentOutcome outcome = await _cloud.RecheckAsync(attempt, cancellationToken).ConfigureAwait(false);
        // A final cloud answer stands. With the cable not ready, whatever the cloud said stands
        // too.
        if (outcome is PaymentOutcome.Approved or PaymentOutcome.Declined or PaymentOutcome.Cancelled
            || !_usb.Status.IsReady)
        {
            return outcome;
        }
        var overUsb = await _usb.RecheckAsync(attempt, cancellationToken).ConfigureAwait(false);
        // A cable answer replaces the cloud's unless it is Unknown. When both are Unknown, one
        // combined message names the reference.
        return overUsb is PaymentOutcome.Unknown
            ? (outcome is PaymentOutcome.Unknown
                ? new PaymentOutcome.Unknown(
                    "Dejavoo's cloud has no record of it, and the terminal over its cable could not say what "
                    + $"became of it (reference {attempt.Id})") { Attempt = attempt }
                : outcome)
            : overUsb;
    }

    public Task<PaymentOutcome> VoidAsync(CardPayment payment, string reference,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(payment);
        // The cable voids a payment only when it holds that payment and the cloud does not.
        return _usb.Holds(payment) && !_cloud.Holds(payment)
            ? _usb.VoidAsync(payment, reference, cancellationToken)
            : _cloud.VoidAsync(payment, reference, cancellationToken);
    }

    public bool HasReports => _cloud.HasReports;

    public bool HasSummary => _cloud.HasSummary;

    public async Task<(CardTerminalSummary? Summary, string Reason)> TerminalSummaryAsync(
        CancellationToken cancellationToken = default)
    {
        var (summary, said, cableless) = await _cloud.TerminalSummaryOnceAsync(cancellationToken).ConfigureAwait(false);
        // The cable is tried only when the cloud gave no summary because it could not reach the
        // terminal.
        if (summary is not null || !cableless || !_usb.Status.IsReady)
        {
            return (summary, said);
        }
        var (usbSummary, usbSaid) = await _usb.TerminalSummaryAsync(cancellationToken).ConfigureAwait(false);
        return usbSummary is null
            ? (null, said + "; and over USB: " + usbSaid)
            : (usbSummary, usbSaid);
    }

    public async Task<CardBatchClose> CloseBatchAsync(CancellationToken cancellationToken = default)
    {
        var (first, cableless) = await _cloud.CloseBatchOnceAsync(cancellationToken).ConfigureAwait(false);
        // A cable close is kept only if it succeeds, with the cloud's message appended. Otherwise
        // the cloud's result is returned.
        return first.Closed || !cableless || !_usb.Status.IsReady || cancellationToken.IsCancellationRequested
            ? first
            : await _usb.CloseBatchAsync(cancellationToken).ConfigureAwait(false) switch
            {
                { Closed: true } closed => closed with
                {
                    Message = closed.Message + " (over USB: " + first.Message + ")",
                },
                _ => first,
            };
    }

    public Task<(CardBatchTotals Totals, string Reason)> BatchTotalsAsync(DateOnly day, bool askAgain = true,
        CancellationToken cancellationToken = default)
    {
        return _cloud.BatchTotalsAsync(day, askAgain, cancellationToken);
    }

    public bool SharedByRegisters => _cloud.SharedByRegisters;

    public async Task<DeviceResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        var cloud = await _cloud.CheckAsync(cancellationToken).ConfigureAwait(false);
        // Both drivers are checked in turn, but only the cloud's result decides success; the
        // cable's message is appended either way.
        var usb = await _usb.CheckAsync(cancellationToken).ConfigureAwait(false);
        string message = cloud.Message + " USB fallback: " + usb.Message;
        return cloud.Succeeded ? DeviceResult.Ok(message) : DeviceResult.Failed(message);
    }
}
