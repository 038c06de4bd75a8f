namespace JalmeTia.Devices;

/// <summary>
/// Whether a terminal answers (PAY.CARD.01.5).
///
/// <para>Only that a terminal is present and answering, not that it reads a
/// card, so the check is kept apart from the command the terminal is used by.</para>
/// </summary>
public interface IPaymentTerminalCheck
{
    /// <summary>
    /// Only whether the terminal answers; no card is read.
    /// </summary>
    Task<DeviceResult> CheckAsync(CancellationToken cancellationToken = default);
}
