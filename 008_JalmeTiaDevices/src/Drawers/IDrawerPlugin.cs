using JalmeTia.Devices.Settings;

namespace JalmeTia.Devices.Drawers;

/// <summary>A driver for one way of opening a cash drawer.</summary>
public interface IDrawerPlugin : IDevicePlugin
{
    DrawerOpenMethod Method { get; }

    /// <summary>
    /// Whether the plugin needs a port to be chosen in the settings.
    /// </summary>
    bool UsesPort { get; }

    string Hint();

    /// <summary>
    /// Null when the settings suit this method; otherwise the text of what is wrong.
    /// </summary>
    string? Problem(CashDrawerSettings settings);
}
