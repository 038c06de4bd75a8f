namespace JalmeTia.Devices.Drawers;

/// <summary>How a HID report is sent.</summary>
public enum HidSend
{
    /// <summary>
    /// How the HID report is written to the device.
    /// </summary>
    Interrupt,
    Control,
}
