namespace JalmeTia.Devices.Drawers;

/// <summary>The serial output line a drawer is opened on.</summary>
public enum SerialSignal
{
    /// <summary>
    /// The output line pulsed to open the drawer.
    /// </summary>
    Dtr,
    Rts,
}
