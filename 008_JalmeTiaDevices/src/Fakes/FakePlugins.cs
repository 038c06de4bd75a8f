using JalmeTia.Core.Plugins;
using JalmeTia.Devices.Payments;
using JalmeTia.Devices.Printing;
using JalmeTia.Devices.Settings;

namespace JalmeTia.Devices.Fakes;

/// <summary>
/// The simulated devices as plug-ins: a receipt printer with a drawer on it, a card terminal,
/// and an office printer that also prints cheques - each writing into its own folder under the
/// context's. A developer build starts with them chosen (<see cref="Configuration"/>).
/// </summary>
public static class FakePlugins
{
    public const string ReceiptPrinterId = "simulated-receipt-printer";
    public const string CashDrawerId = "simulated-cash-drawer";
    public const string PaymentTerminalId = "simulated-card-terminal";
    public const string ReportPrinterId = "simulated-report-printer";
    public const string CheckPrinterId = "simulated-check-printer";

    /// <summary>What the simulated card terminal does: refunds, rechecks and voids from the register, keeps a
    /// partial approval and books a fee it adds.</summary>
    public static PaymentCapabilities TerminalCapabilities { get; } = new(
        RefundsFromRegister: true,
        RechecksLostAnswers: true,
        PartialApprovals: PartialApprovalRule.Kept,
        Fees: FeeRule.Booked,
        HasTest: false)
    {
        VoidsFromRegister = true,
    };

    /// <summary>The simulated plug-ins over <paramref name="context"/>.</summary>
    /// <param name="receiptPrinter">The receipt printer in use: the simulated drawer opens through it.</param>
    /// <param name="log">What the drawer does, for the Devices page's log.</param>
    public static IReadOnlyList<IDevicePlugin> All(SimulatedDeviceContext context, Func<IReceiptPrinter> receiptPrinter, DeviceLog? log = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(receiptPrinter);
        return
        [
            new DelegatePlugin<ReceiptPrinterSettings>(ReceiptPrinterId, "Simulated receipt printer", DeviceKind.ReceiptPrinter,
                [FakeDevice.FolderOption], s => new SimulatedReceiptPrinter(s, context)) { IsSimulated = true },
            new DelegatePlugin<CashDrawerSettings>(CashDrawerId, "Through the simulated receipt printer", DeviceKind.CashDrawer,
                Array.Empty<PluginOptionDescriptor>(), _ => new ReceiptPrinterDrawer(receiptPrinter, log)) { IsSimulated = true },
            new DelegatePlugin<PaymentTerminalSettings>(PaymentTerminalId, "Simulated card terminal", DeviceKind.PaymentTerminal,
                [FakeDevice.FolderOption, FakePaymentTerminal.OutcomeOption, FakePaymentTerminal.BrandOption,
                 FakePaymentTerminal.PairingCodeOption, FakePaymentTerminal.DelayOption],
                s => new FakePaymentTerminal(s, context)) { IsSimulated = true, Capabilities = TerminalCapabilities },
            new DelegatePlugin<ReportPrinterSettings>(ReportPrinterId, "Simulated office printer", DeviceKind.ReportPrinter,
                [FakeDevice.FolderOption], s => new SimulatedReportPrinter(s, context)) { IsSimulated = true },
            new DelegatePlugin<CheckPrinterSettings>(CheckPrinterId, "Simulated check printer", DeviceKind.CheckPrinter,
                [FakeDevice.FolderOption, .. CheckPrinterOptions.All], s => new SimulatedCheckPrinter(s, context)) { IsSimulated = true },
        ];
    }

    /// <summary>Every device simulated; cheques go to the simulated office printer (<see cref="CheckPrinterSettings.LikeOfficePrinter"/>).</summary>
    public static DeviceConfiguration Configuration() => new(
        new ReceiptPrinterSettings(ReceiptPrinterId, PluginOptions.Empty, "Receipt printer (simulated)", ReceiptPrintPath.WindowsDriver),
        new CashDrawerSettings(CashDrawerId, PluginOptions.Empty, DrawerOpenMethod.ReceiptPrinterKick, string.Empty),
        new ReportPrinterSettings(ReportPrinterId, PluginOptions.Empty, "Office printer (simulated)"),
        new PaymentTerminalSettings(PaymentTerminalId, PluginOptions.Empty));
}
