using JalmeTia.Core.Plugins;

namespace JalmeTia.Devices.Settings
{
    /// <summary>
    /// The office printer — z and x reports, and, as a rule, the place checks go too.
    /// </summary>
    public sealed record ReportPrinterSettings(
        string PluginId,
        PluginOptions Options,
        string PrinterName) : DeviceSettings(PluginId, Options)
    {
        /// <summary>
        /// The kind is tied to the record type, so the office printer reports its own kind even
        /// when checks are derived from it.
        /// </summary>
        public override DeviceKind Kind => DeviceKind.ReportPrinter;
    }
}
