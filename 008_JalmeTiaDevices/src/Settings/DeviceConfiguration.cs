namespace JalmeTia.Devices.Settings
{
    /// <summary>
    /// What is plugged into the back of this particular till.
    /// </summary>
    public sealed record DeviceConfiguration(
        ReceiptPrinterSettings ReceiptPrinter,
        CashDrawerSettings CashDrawer,
        ReportPrinterSettings ReportPrinter,
        PaymentTerminalSettings PaymentTerminal,
        CheckPrinterSettings? CheckPrinter = null)
    {
        /// <summary>
        /// The printer checks go to — the one chosen, or, when there is none, the one
        /// derived from the office printer reports are already set to print to.
        /// </summary>
        public CheckPrinterSettings? Checks => CheckPrinter
            ?? CheckPrinterSettings.LikeOfficePrinter(ReportPrinter);

        /// <summary>
        /// Nothing chosen yet. Every kind identifies nothing and plugs into no port,
        /// the receipt printer prints through the Windows driver, and the drawer is
        /// kicked through the receipt printer.
        /// </summary>
        public static DeviceConfiguration NotSetUp { get; } = new(
            ReceiptPrinter: new ReceiptPrinterSettings(
                "", JalmeTia.Core.Plugins.PluginOptions.Empty, null, ReceiptPrintPath.WindowsDriver),
            CashDrawer: new CashDrawerSettings(
                "", JalmeTia.Core.Plugins.PluginOptions.Empty, DrawerOpenMethod.ReceiptPrinterKick, null),
            ReportPrinter: new ReportPrinterSettings("", JalmeTia.Core.Plugins.PluginOptions.Empty, null),
            PaymentTerminal: new PaymentTerminalSettings("", JalmeTia.Core.Plugins.PluginOptions.Empty));
    }
}
