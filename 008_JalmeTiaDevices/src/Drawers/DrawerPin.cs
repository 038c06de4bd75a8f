namespace JalmeTia.Devices.Drawers;

/// <summary>Which open signal the receipt printer sends out.</summary>
public enum DrawerPin
{
    /// <summary>
    /// Pin2 and Pin5 each send one signal; Both sends both.
    /// </summary>
    Pin2,
    Pin5,
    Both,
}
