using JalmeTia.Core.Plugins;

namespace JalmeTia.Devices.Settings
{
    /// <summary>
    /// The printer checks go to. When none is chosen, checks go to the office printer.
    /// </summary>
    public sealed record CheckPrinterSettings(
        string PluginId,
        PluginOptions Options,
        string PrinterName) : DeviceSettings(PluginId, Options)
    {
        /// <summary>
        /// The kind is fixed by the record type, whatever plugin id the settings carry.
        /// </summary>
        public override DeviceKind Kind => DeviceKind.CheckPrinter;

        /// <summary>
        /// Checks to the office printer, from the settings that already name it. A
        /// simulated office printer gets a simulated check printer; any other kind gets
        /// settings that identify nothing.
        /// </summary>
        public static CheckPrinterSettings LikeOfficePrinter(ReportPrinterSettings office)
        {
            // A null office printer throws here rather than quietly yielding empty check settings,
            // so Checks fails loudly on a configuration built without a report printer.
            ArgumentNullException.ThrowIfNull(office);

            // Plugin ids are matched exactly and case-sensitively. A Windows office printer lends
            // its own printer name, so checks print on the same device. An unknown id falls to the
            // empty-id result.
            return office.PluginId switch
            {
                "windows-printer" => new("windows-printer", PluginOptions.Empty, office.PrinterName),
                "simulated-report-printer" => new("simulated-check-printer", PluginOptions.Empty, "Office printer (simulated)"),
                _ => new("", PluginOptions.Empty, null),
            };
        }
    }
}
