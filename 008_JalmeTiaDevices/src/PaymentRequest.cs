using JalmeTia.Core.Payments;

namespace JalmeTia.Devices;

/// <summary>
/// What a payment device is asked to take: the money behind the sale and the sale's reference
/// number.
/// </summary>
public sealed record PaymentRequest(decimal Amount, string Reference);

/// <summary>
/// What a payment device is asked to give back: the money, the sale it is a return for, and the
/// payment that took the money in.
/// </summary>
/// <param name="Amount">The money given back.</param>
/// <param name="Reference">The refund's reference number.</param>
/// <param name="Original">The card payment being reversed.</param>
public sealed record RefundRequest(decimal Amount, string Reference, CardPayment Original);
