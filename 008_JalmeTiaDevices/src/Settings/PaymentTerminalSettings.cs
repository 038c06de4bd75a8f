using JalmeTia.Core.Plugins;

namespace JalmeTia.Devices.Settings
{
    /// <summary>
    /// A physical terminal. Only the base fields — its link settings travel inside
    /// Options.
    /// </summary>
    public sealed record PaymentTerminalSettings(
        string PluginId,
        PluginOptions Options) : DeviceSettings(PluginId, Options)
    {
        /// <summary>
        /// The kind is tied to the record type, since the terminal's link details live only in
        /// Options.
        /// </summary>
        public override DeviceKind Kind => DeviceKind.PaymentTerminal;
    }
}
