namespace JalmeTia.Devices;

/// <summary>The printers installed on this computer.</summary>
public interface IInstalledPrinters
{
    /// <summary>
    /// Printer names as Windows lists them; an empty list means none are installed.
    /// </summary>
    IReadOnlyList<string> List();
}
