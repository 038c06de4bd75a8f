namespace JalmeTia.Devices.Drawers;

/// <summary>The command that kicks the drawer open.</summary>
public enum KickCommand
{
    /// <summary>
    /// The printer command sent to kick the drawer open.
    /// </summary>
    EscP,
    DleDc4,
}
