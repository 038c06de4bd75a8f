namespace JalmeTia.Devices.Drawers;

/// <summary>Whether the drawer reads as open or closed.</summary>
public enum DrawerPosition
{
    /// <summary>
    /// Unknown covers drawers that have no sense line or gave no reading.
    /// </summary>
    Unknown,
    Open,
    Closed,
}
