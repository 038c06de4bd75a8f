namespace JalmeTia.Devices.Fakes;

/// <summary>
/// What the next request comes back as. A knob on the fake, not a method on the
/// terminal -- the app asks for a payment and takes an answer, whichever arrived.
/// </summary>
public enum FakeTerminalBehaviour
{
    /// <summary>
    /// Each value decides how the fake's next request comes back.
    /// </summary>
    Approve,
    Decline,
    Cancel,
    Offline,
    Unknown,
}
