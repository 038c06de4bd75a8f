using JalmeTia.Core.Plugins;
using JalmeTia.Devices.Drawers;
using JalmeTia.Devices.Fakes;
using JalmeTia.Devices.Settings;
using JalmeTia.Devices.Payments;

namespace JalmeTia.Devices.Printing;

// The Windows printer is one printer some times two: the same queue offered
// once as a rendered receipt printer and once as a raw ESC/POS one. A printer
// has one output path, so the path is a plugin's identity.
/// <summary>The Windows printer is one printer presented twice: rendered and raw ESC/POS.</summary>
public static class WindowsPrinterPlugins
{
    /// <summary>The Windows printer as a rendered document printer.</summary>
    public const string RenderedReceiptId = "windows-printer-rendered";

    /// <summary>The Windows printer as a raw ESC/POS printer.</summary>
    public const string EscPosReceiptId = "windows-printer-escpos";

    /// <summary>The Windows report printer.</summary>
    public const string ReportId = "windows-printer";

    /// <summary>The Windows check printer.</summary>
    public const string CheckId = "windows-printer";

    /// <summary>A cash drawer opened through the receipt printer.</summary>
    public const string DrawerId = "receipt-printer-drawer";

    /// <summary>All the printer plugins the point of sale carries.</summary>
    /// <param name="system">The operating system's printers: its queues and its printing dialog.</param>
    /// <param name="receiptPrinter">The receipt printer in use (the drawer's port).</param>
    /// <param name="log">What they do, for the Devices page's log.</param>
    public static IReadOnlyList<IDevicePlugin> All(
        IPrintSystem system,
        Func<IReceiptPrinter> receiptPrinter,
        DeviceLog? log = null) =>
    [
        new ReceiptPathPlugin(
            RenderedReceiptId, "Windows printer (rendered)", ReceiptPrintPath.WindowsDriver,
            [WindowsReceiptPrinter.PaperOption, .. WindowsReceiptPrinter.KickOptions, OfficeReceipt.OfferOption],
            s => new WindowsReceiptPrinter(s, ReceiptPrintPath.WindowsDriver, system, log)),
        new ReceiptPathPlugin(
            EscPosReceiptId, "Windows printer (raw ESC/POS)", ReceiptPrintPath.RawEscPos,
            [WindowsReceiptPrinter.PaperOption, WindowsReceiptPrinter.LogoOption, .. WindowsReceiptPrinter.KickOptions, OfficeReceipt.OfferOption],
            s => new WindowsReceiptPrinter(s, ReceiptPrintPath.RawEscPos, system, log)),
        new DelegatePlugin<ReportPrinterSettings>(
            ReportId, "Windows printer", DeviceKind.ReportPrinter,
            Array.Empty<PluginOptionDescriptor>(),
            s => new WindowsReportPrinter(s, system, log)),
        new DelegatePlugin<CashDrawerSettings>(
            DrawerId, "Through the receipt printer", DeviceKind.CashDrawer,
            DrawerWatch.Options,
            _ => new ReceiptPrinterDrawer(receiptPrinter, log)),
        new DelegatePlugin<CheckPrinterSettings>(
            CheckId, "Windows printer", DeviceKind.CheckPrinter,
            CheckPrinterOptions.All,
            s => new WindowsCheckPrinter(s, system, log)),
    ];
}
