using System.Globalization;

using JalmeTia.Core;
using JalmeTia.Devices.Payments;
using JalmeTia.Core.Payments;

namespace JalmeTia.Devices;

/// <summary>A card terminal with the register's <see cref="PaymentGuard"/>
/// in front of every call that could move money, and its calls counted.</summary>
/// <remarks>The processor's batch totals are read without the guard and
/// without being counted; they move no money.</remarks>
public sealed class GuardedPaymentTerminal : IPaymentTerminal, IPaymentTerminalRecheck, IPaymentTerminalVoid, IPaymentTerminalBatch
{
    private readonly Func<PaymentGuard> _guard;
    private readonly TerminalCalls _calls;

    public GuardedPaymentTerminal(IPaymentTerminal device, Func<PaymentGuard> guard, TerminalCalls? calls = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(guard);
        // Rewrapping a guarded terminal keeps the same device and, unless calls are given, its
        // call counter, so IsWorking still sees every call in flight.
        Device = device is GuardedPaymentTerminal gp ? gp.Device : device;
        _guard = guard;
        _calls = calls ?? (device as GuardedPaymentTerminal)?._calls ?? new TerminalCalls();
    }

    public IPaymentTerminal Device { get; }

    /// <summary>Whether a call to the terminal is waiting for its card right now.</summary>
    /// <remarks><see cref="TerminalCalls.Changed"/> is raised at the edges only,
    /// so a busy desk is not polled.</remarks>
    public bool IsWorking => _calls.Any;

    public DeviceKind Kind => Device.Kind;

    public string DisplayName => Device.DisplayName;

    public DeviceStatus Status => Device.Status;

    public bool IsSimulated => Device.IsSimulated;

    public bool IsSeparateMachine => Device.IsSeparateMachine;

    public event EventHandler? StatusChanged
    {
        add => Device.StatusChanged += value;
        remove => Device.StatusChanged -= value;
    }

    public Task<PaymentOutcome> RequestPaymentAsync(
        PaymentRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A refusal is returned as a completed Refused outcome, not thrown, and the device is
        // never called.
        return Refuse("charge", request.Amount, request.Reference) is { } refusal
            ? Task.FromResult(refusal)
            : Working(() => Device.RequestPaymentAsync(request, cancellationToken));
    }

    public Task<PaymentOutcome> RequestRefundAsync(
        RefundRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        return Refuse("refund", request.Amount, request.Reference) is { } refusal
            ? Task.FromResult(refusal)
            : Working(() => Device.RequestRefundAsync(request, cancellationToken));
    }

    /// <remarks>Asks the terminal again about an earlier attempt; a terminal that
    /// cannot be asked gives an unknown outcome carrying the attempt.</remarks>
    public Task<PaymentOutcome> RecheckAsync(
        PendingAttempt attempt,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(attempt);

        // The guard is asked before checking whether the terminal can recheck, so even an
        // unaskable recheck is refused and recorded while the guard says so.
        if (Refuse("recheck", attempt.Amount, attempt.Id) is { } refusal)
        {
            return Task.FromResult(refusal);
        }

        return Device is not IPaymentTerminalRecheck recheckable
            ? Task.FromResult(NotAskable(attempt))
            : Working(() => recheckable.RecheckAsync(attempt, cancellationToken));
    }

    public Task<PaymentOutcome> VoidAsync(
        CardPayment payment,
        string reference,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(payment);

        if (Refuse("void", payment.Amount, reference) is { } refusal)
        {
            return Task.FromResult(refusal);
        }

        return Device is not IPaymentTerminalVoid voidable
            ? Task.FromResult(CannotVoid(payment))
            : Working(() => voidable.VoidAsync(payment, reference, cancellationToken));
    }

    // --- the terminal totals ---

    public bool HasReports =>
        Device is IPaymentTerminalBatch b && b.HasReports;

    public bool HasSummary =>
        Device is IPaymentTerminalBatch b && b.HasSummary;

    public Task<(CardTerminalSummary? Summary, string? Reason)> TerminalSummaryAsync(
        CancellationToken cancellationToken = default) =>
        Device is not IPaymentTerminalBatch batch
            ? Task.FromResult(((CardTerminalSummary?)null, (string?)"this card terminal gives no summary"))
            : Working(() => batch.TerminalSummaryAsync(cancellationToken));

    public bool SharedByRegisters =>
        Device is IPaymentTerminalBatch b && b.SharedByRegisters;

    public bool HasBatch => Device is IPaymentTerminalBatch;

    public Task<CardBatchClose> CloseBatchAsync(CancellationToken cancellationToken = default)
    {
        PaymentGuard guard = _guard();

        if (guard.Refusal() is { } refusal)
        {
            guard.Record("card batch close not sent to the card terminal: " + refusal);
            // A batch close is guarded but not tied to an amount, so its record line carries only
            // the refusal.
            return Task.FromResult(new CardBatchClose(false, "The card batch was not closed. " + refusal, null, null, null));
        }

        return Device is not IPaymentTerminalBatch batch
            ? Task.FromResult(new CardBatchClose(false, "This card terminal's batch is not closed from the register.", null, null, null))
            : Working(() => batch.CloseBatchAsync(cancellationToken));
    }

    private async Task<T> Working<T>(Func<Task<T>> call)
    {
        // Begin is inside try so End runs even when the call throws or is cancelled, keeping the
        // count balanced.
        try
        {
            _calls.Begin();
            return await call().ConfigureAwait(false);
        }
        finally
        {
            _calls.End();
        }
    }

    public Task<(CardBatchTotals? Totals, string? Reason)> BatchTotalsAsync(
        DateOnly day,
        bool askAgain = true,
        CancellationToken cancellationToken = default) =>
        Device is not IPaymentTerminalBatch batch
            ? Task.FromResult(((CardBatchTotals?)null, (string?)"this card terminal has no processor's batch report"))
            : batch.BatchTotalsAsync(day, askAgain, cancellationToken);

    internal static PaymentOutcome CannotVoid(CardPayment payment) => new PaymentOutcome.Declined(
        $"this card terminal cannot void from the register - void it on the terminal (reference {payment.ProcessorReference})");

    /// <summary>
    /// The unknown outcome carries the attempt so the caller can keep it and ask again later.
    /// </summary>
    internal static PaymentOutcome NotAskable(PendingAttempt attempt) => new PaymentOutcome.Unknown(
        $"this card terminal cannot be asked again about an earlier attempt (reference {attempt.Id})")
    {
        Attempt = attempt,
    };

    private PaymentOutcome? Refuse(string what, decimal amount, string reference)
    {
        PaymentGuard guard = _guard();
        string? refusal = guard.Refusal();

        if (refusal is null)
        {
            return null;
        }

        // Invariant culture keeps the record line the same whatever culture the till runs under.
        guard.Record(string.Create(CultureInfo.InvariantCulture, $"card {what} {reference} {Money.Format(amount)} not sent to the card terminal: {refusal}"));
        return new PaymentOutcome.Refused(refusal);
    }
}

/// <summary>One point's conversation with its card terminal, for the few places that
/// must know whether it is still ringing: taking the device away while the
/// shopper's card is waiting for an answer is losing the sale.</summary>
public sealed class TerminalCalls
{
    private int _count;

    public bool Any => Volatile.Read(in _count) > 0;

    /// <summary>Whether <see cref="Any"/> just changed, and in which direction.</summary>
    public event EventHandler? Changed;

    internal void Begin()
    {
        // Only the step from none to one raises Changed; overlapping calls raise nothing more.
        if (Interlocked.Increment(ref _count) == 1)
        {
            Raise();
        }
    }

    internal void End()
    {
        // Only the return to zero raises Changed, so it fires once however many calls overlapped.
        if (Interlocked.Decrement(ref _count) == 0)
        {
            Raise();
        }
    }

    private void Raise()
    {
        try
        {
            // Changed is raised on the thread making the terminal call, inside the counter update.
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A handler's failure must not break the call to the terminal.
        }
    }
}

/// <summary>How a caller reaches the plain device, and the terminal calls
/// that work on any terminal.</summary>
public static class PaymentTerminals
{
    public static IPaymentTerminal Unguarded(this IPaymentTerminal terminal)
    {
        ArgumentNullException.ThrowIfNull(terminal);
        return terminal is GuardedPaymentTerminal guarded ? guarded.Device : terminal;
    }

    /// <summary>Asks the terminal to void <paramref name="payment"/>, or says so when it cannot.</summary>
    /// <remarks>A terminal that cannot void gets a declined outcome rather than a hole
    /// in the interface.</remarks>
    public static Task<PaymentOutcome> VoidAsync(
        this IPaymentTerminal terminal,
        CardPayment payment,
        string reference,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(terminal);
        ArgumentNullException.ThrowIfNull(payment);

        // This calls the device directly without any guard; a guarded terminal passed in is
        // guarded by its own VoidAsync.
        return terminal is not IPaymentTerminalVoid voidable
            ? Task.FromResult(GuardedPaymentTerminal.CannotVoid(payment))
            : voidable.VoidAsync(payment, reference, cancellationToken);
    }

    /// <summary>Asks <b>this</b> terminal whether an earlier attempt approved, or says so
    /// when it cannot be asked.</summary>
    public static Task<PaymentOutcome> RecheckAsync(
        this IPaymentTerminal terminal,
        PendingAttempt attempt,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(terminal);
        ArgumentNullException.ThrowIfNull(attempt);

        return terminal is not IPaymentTerminalRecheck recheckable
            ? Task.FromResult(GuardedPaymentTerminal.NotAskable(attempt))
            : recheckable.RecheckAsync(attempt, cancellationToken);
    }
}
