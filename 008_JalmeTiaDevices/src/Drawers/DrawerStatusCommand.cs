namespace JalmeTia.Devices.Drawers;

/// <summary>The command a drawer's status is asked with.</summary>
public enum DrawerStatusCommand
{
    /// <summary>
    /// None means the drawer's status is never asked.
    /// </summary>
    None,
    DleEot,
    GsR,
}
