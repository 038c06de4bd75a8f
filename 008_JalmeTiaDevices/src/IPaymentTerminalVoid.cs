using JalmeTia.Core.Payments;

namespace JalmeTia.Devices;

/// <summary>Voids a card payment on the terminal by its reference.</summary>
public interface IPaymentTerminalVoid
{
    /// <summary>
    /// The reference names the payment on the terminal being voided.
    /// </summary>
    Task<PaymentOutcome> VoidAsync(CardPayment payment, string reference, CancellationToken cancellationToken = default);
}
