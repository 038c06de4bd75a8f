namespace JalmeTia.Devices.Payments.Spin;

/// <summary>
/// What the terminal came to over USB: seven, where <see cref="SpinCategory"/>
/// has ten.
/// </summary>
public enum SpinUsbCategory
{
    /// <summary>
    /// Fewer outcomes than SpinCategory, because USB cannot report every state a SPIN terminal can
    /// come to.
    /// </summary>
    Approved,

    /// <summary>Approved for less.</summary>
    Partial,
    Declined,

    /// <summary>The person acted on the terminal.</summary>
    Cancelled,

    /// <summary>Safe to send the same transaction again.</summary>
    Busy,

    /// <summary>
    /// The command was refused; the customer was not asked anything.
    /// </summary>
    Refused,

    /// <summary>
    /// Whether the payment went through is not known; it needs a recheck before anything is
    /// retried.
    /// </summary>
    Unsure,
}
