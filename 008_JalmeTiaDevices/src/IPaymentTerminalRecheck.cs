namespace JalmeTia.Devices;

/// <summary>Asks the terminal what became of an attempt whose answer did not arrive.</summary>
public interface IPaymentTerminalRecheck
{
    /// <summary>
    /// Used when no answer arrived, so that a payment is not taken twice.
    /// </summary>
    Task<PaymentOutcome> RecheckAsync(PendingAttempt attempt, CancellationToken cancellationToken = default);
}
