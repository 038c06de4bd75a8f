namespace JalmeTia.Devices.Payments.Spin;

/// <summary>
/// What the SPIN protocol-5 attempt needs of a port, and no more.
/// </summary>
public interface ISpinUsbPorts
{
    /// <summary>
    /// Ports that a SPIN terminal can be tried on.
    /// </summary>
    IReadOnlyList<string> PortNames();

    /// <summary>
    /// The port, opened for a conversation.
    /// </summary>
    ISpinUsbLine Open(string port);
}
