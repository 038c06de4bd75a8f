namespace JalmeTia.Devices.Payments.Spin;

/// <summary>What a SPIN terminal came to.</summary>
public enum SpinCategory
{
    /// <summary>
    /// All the outcomes a SPIN terminal can report, over any line.
    /// </summary>
    Approved,
    Partial,
    Declined,
    Cancelled,
    Busy,
    NotConnected,
    AuthRefused,
    Refused,
    NotFound,
    Unsure,
}
