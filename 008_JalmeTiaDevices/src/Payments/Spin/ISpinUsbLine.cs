namespace JalmeTia.Devices.Payments.Spin;

public interface ISpinUsbLine : IDisposable
{
    /// <summary>
    /// Stale bytes are dropped so that a late reply is not read as the next one.
    /// </summary>
    void DiscardInput();

    /// <summary>
    /// Writes the whole command to the line.
    /// </summary>
    Task WriteAsync(byte[] bytes, CancellationToken cancellationToken);

    /// <summary>
    /// One read, returning how many bytes came.
    /// </summary>
    Task<int> ReadAsync(byte[] buffer, CancellationToken cancellationToken);
}
