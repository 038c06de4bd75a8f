namespace JalmeTia.Devices.Drawers;

/// <summary>The serial input line a drawer's position is read from.</summary>
public enum SerialSenseLine
{
    /// <summary>
    /// None means the drawer's position is not read.
    /// </summary>
    None,
    Cts,
    Dsr,
    Dcd,
}
