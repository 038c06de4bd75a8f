namespace JalmeTia.Devices.Drawers;

/// <summary>
/// What a drawer plugin needs from the machine, and only that: the device name stays
/// with the caller.
/// </summary>
public interface IDrawerPorts
{
    /// <summary>
    /// Names of the serial ports this machine has.
    /// </summary>
    IReadOnlyList<string> SerialPorts();

    Task WriteSerialAsync(SerialLine line, byte[] bytes, CancellationToken cancellationToken);

    /// <summary>
    /// Hold a modem line high for <paramref name="length"/> and rest it low again.
    /// </summary>
    Task PulseSerialAsync(SerialLine line, SerialSignal signal, TimeSpan length, CancellationToken cancellationToken);

    IReadOnlyList<HidDeviceInfo> HidDevices();

    /// <summary>
    /// Send decides whether the report goes by interrupt or by control transfer.
    /// </summary>
    Task WriteHidAsync(ushort vendorId, ushort productId, byte[] report, HidSend send, CancellationToken cancellationToken);

    /// <summary>
    /// One write per call; no connection is kept open between calls.
    /// </summary>
    Task WriteNetworkAsync(string host, int port, byte[] bytes, CancellationToken cancellationToken);

    /// <summary>
    /// The opensOn signal may be null when the drawer has no open line to read.
    /// </summary>
    Task<SerialLineState> ReadSerialLinesAsync(SerialLine line, SerialSignal? opensOn, CancellationToken cancellationToken);

    Task<byte[]> ReadHidAsync(ushort vendorId, ushort productId, byte reportId, CancellationToken cancellationToken);

    /// <summary>
    /// Sends the query and reads a reply of exactly replyLength bytes.
    /// </summary>
    Task<byte[]> QueryNetworkAsync(string host, int port, byte[] query, int replyLength, CancellationToken cancellationToken);
}
