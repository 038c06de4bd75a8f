using System.IO.Ports;

namespace JalmeTia.Devices.Payments.Spin;

/// <summary>
/// The COM ports of this computer, where a Dejavoo terminal's USB cable shows up as a serial
/// port. A port is opened for one conversation and closed after it.
/// </summary>
public sealed class SystemSpinUsbPorts : ISpinUsbPorts
{
    public IReadOnlyList<string> PortNames() =>
        [.. SerialPort.GetPortNames().Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase)];

    public ISpinUsbLine Open(string port)
    {
        // The cable is a USB serial device: its speed is not the wire's, so the usual 115200 8N1 serves.
        var serial = new SerialPort(port, 115_200, Parity.None, 8, StopBits.One)
        {
            Handshake = Handshake.None,
            DtrEnable = true,
            RtsEnable = true,
            WriteTimeout = 5_000,
        };
        try
        {
            serial.Open();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            serial.Dispose();
            throw new SpinUsbPortException($"The port '{port}' could not be opened: {ex.Message}", ex);
        }
        return new Line(serial);
    }

    /// <summary>
    /// One open port. A read the caller gives up on is left to the port's closing, which ends
    /// it: a serial read does not always stop when asked to.
    /// </summary>
    private sealed class Line(SerialPort serial) : ISpinUsbLine
    {
        public void DiscardInput() => serial.DiscardInBuffer();

        public async Task WriteAsync(byte[] bytes, CancellationToken cancellationToken)
        {
            try
            {
                await serial.BaseStream.WriteAsync(bytes, cancellationToken).AsTask().WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or InvalidOperationException)
            {
                throw new SpinUsbPortException($"{serial.PortName}: {ex.Message}", ex);
            }
        }

        public async Task<int> ReadAsync(byte[] buffer, CancellationToken cancellationToken)
        {
            try
            {
                return await serial.BaseStream.ReadAsync(buffer, cancellationToken).AsTask().WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or InvalidOperationException)
            {
                throw new SpinUsbPortException($"{serial.PortName}: {ex.Message}", ex);
            }
        }

        public void Dispose() => serial.Dispose();
    }
}
