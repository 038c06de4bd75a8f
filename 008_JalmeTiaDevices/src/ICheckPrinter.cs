using JalmeTia.Core.Checks;

namespace JalmeTia.Devices;

/// <summary>
/// The printer a cheque is written on (TRA.PM.07).
/// </summary>
public interface ICheckPrinter : IDevice
{
    /// <summary>
    /// The cheque stock the printer is loaded with.
    /// </summary>
    CheckStock Stock { get; }

    /// <summary>
    /// Prints the given cheque pages; the result says how it went.
    /// </summary>
    Task<DeviceResult> PrintAsync(CheckPages pages, CancellationToken cancellationToken = default);
}
