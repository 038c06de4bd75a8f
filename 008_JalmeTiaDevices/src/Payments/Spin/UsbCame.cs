namespace JalmeTia.Devices.Payments.Spin;

/// <summary>What came of a command sent over USB.</summary>
internal enum UsbCame
{
    /// <summary>
    /// Lost means the command was sent but no answer came, so its outcome is unknown.
    /// </summary>
    Answered,
    NotSent,
    Lost,
}
