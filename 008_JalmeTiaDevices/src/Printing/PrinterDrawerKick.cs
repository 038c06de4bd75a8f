namespace JalmeTia.Devices.Printing;

/// <summary>
/// How a printer opens the drawer, if it does.
/// </summary>
public enum PrinterDrawerKick
{
    /// <summary>The printer's own drawer kick command.</summary>
    KickCommand,
    /// <summary>The driver opens the drawer on a print command.</summary>
    DriverOpensOnPrint,
    None,
}
