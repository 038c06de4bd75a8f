namespace JalmeTia.Devices.Printing;

/// <summary>
/// A printer's own problem - offline, out of paper, not installed - with the state it puts the
/// printer in. The message completes a sentence that starts with the printer's name.
/// </summary>
public sealed class PrinterProblemException(DeviceState state, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public DeviceState State { get; } = state;
}
