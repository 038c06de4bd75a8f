namespace JalmeTia.Devices.Drawers;

/// <summary>
/// What a serial port's three handshake lines are at. <c>true</c> is <b>raised</b>.
/// </summary>
public sealed record SerialLineState(bool Cts, bool Dsr, bool Dcd)
{
    /// <summary>Whether the named line is raised.</summary>
    public bool Raised(SerialSenseLine line) => line switch
    {
        SerialSenseLine.Cts => Cts,
        SerialSenseLine.Dsr => Dsr,
        SerialSenseLine.Dcd => Dcd,
        _ => false,
    };
}
