namespace JalmeTia.Devices.Payments.Spin;

/// <summary>
/// The terminal's USB port could not be opened, or dropped while in use: the cable is out, or
/// another program holds the port.
/// </summary>
public sealed class SpinUsbPortException(string message, Exception? inner = null) : Exception(message, inner);
