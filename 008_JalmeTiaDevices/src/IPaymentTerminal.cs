using JalmeTia.Core.Payments;

namespace JalmeTia.Devices;

/// <summary>
/// The card terminal. Takes a complete, exact payment and reports what
/// happened. An ambiguous answer is an <see cref="PaymentOutcome.Unknown"/>, not a decline.
/// </summary>
public interface IPaymentTerminal : IDevice
{
    /// <summary>
    /// Implementations report every failure as an outcome; a lost or ambiguous answer must come
    /// back as Unknown, never Declined, or a paid sale could be retried.
    /// </summary>
    Task<PaymentOutcome> RequestPaymentAsync(
        PaymentRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// True when the pad is a device apart from the register. Default is false.
    /// </summary>
    bool IsSeparateMachine => false;

    /// <summary>
    /// Card refund - credits a card tender back onto the card. Default declines,
    /// so a terminal that cannot refund says so.
    /// </summary>
    Task<PaymentOutcome> RequestRefundAsync(
        RefundRequest request, CancellationToken cancellationToken = default) =>
        Task.FromResult<PaymentOutcome>(
            new PaymentOutcome.Declined("this card terminal cannot refund from the register"));
}

/// <summary>
/// A transaction sent to a card terminal whose outcome is not yet known:
/// its id, the amount, and whether it was a refund.
/// </summary>
public sealed record PendingAttempt(string Id, decimal Amount, bool Refund)
{
    /// <summary>Whether the transaction ran through a fallback device.</summary>
    public bool ViaFallback { get; init; }
}
