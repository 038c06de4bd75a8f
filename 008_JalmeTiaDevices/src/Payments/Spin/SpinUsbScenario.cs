namespace JalmeTia.Devices.Payments.Spin;

/// <summary>
/// The far end of the USB conversation, for the fake line.
///
/// Fixed at the moment the port is opened, not read from the terminal's settings.
/// </summary>
public enum SpinUsbScenario
{
    /// <summary>Every command answered and approved.</summary>
    Approve,

    /// <summary>A refusal.</summary>
    Decline,

    /// <summary>Approved for less, named in the answer's text.</summary>
    Partial,

    /// <summary>The answer says what fee it added, and the approval is for that much.</summary>
    FeeAdded,

    /// <summary>
    /// Nothing at all at first, then a Reset finds the command still there and the
    /// answer comes back through it.
    /// </summary>
    SilentThenFound,

    /// <summary>
    /// A packet whose length and CRC agree with its bytes, which are not the text
    /// that was sent: only the conversation can know they were not a packet.
    /// </summary>
    Garbled,

    /// <summary>Nothing listening: no reply until the wait gives up.</summary>
    CablePulled,
}
