using JalmeTia.Core.Plugins;

namespace JalmeTia.Devices.Settings
{
    /// <summary>
    /// How to pop the cash drawer, and which port reaches it.
    /// </summary>
    public sealed record CashDrawerSettings(
        string PluginId,
        PluginOptions Options,
        DrawerOpenMethod OpenMethod,
        string Port) : DeviceSettings(PluginId, Options)
    {
        /// <summary>
        /// The kind is tied to the record type, so cash drawer settings always report a cash
        /// drawer, even with an empty plugin id.
        /// </summary>
        public override DeviceKind Kind => DeviceKind.CashDrawer;
    }
}
