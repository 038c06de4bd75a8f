using JalmeTia.Devices.Drawers;

namespace JalmeTia.Devices.Printing;

/// <summary>A printer with a cash drawer plugged into it: it opens the drawer, and may read its switch.</summary>
public interface IPrinterDrawerKick
{
    /// <summary>Opens the drawer; the result says how it went.</summary>
    Task<DeviceResult> KickDrawerAsync(CancellationToken cancellationToken = default);

    /// <summary>How the drawer's switch is read through the printer; null when it is not.</summary>
    string? DrawerSensor { get; }

    /// <summary>Whether the drawer is open, as the printer reads it.</summary>
    Task<DrawerReading> ReadDrawerAsync(CancellationToken cancellationToken = default);
}
