using JalmeTia.Core.Receipts;
using JalmeTia.Core.Reporting;
using JalmeTia.Devices.Settings;

namespace JalmeTia.Devices.Fakes;

/// <summary>An office printer that prints into its folder: each report page by page, and a receipt on a page of its own.</summary>
public sealed class SimulatedReportPrinter(ReportPrinterSettings settings, SimulatedDeviceContext? context = null)
    : FakeDevice(DeviceKind.ReportPrinter, "Office printer (simulated)", settings.Options, context), IReportPrinter
{
    public Task<DeviceResult> PrintAsync(ReportDocument report, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(report);
        var pages = ReportPageLayout.Paginate(report);
        // Each page as the paper shows it: the title, its lines, and its footer.
        var text = string.Join(Environment.NewLine + "\f" + Environment.NewLine, pages.Pages.Select(page =>
            string.Join(Environment.NewLine, [page.Title, string.Empty, .. page.Lines.Select(l => l.Text), string.Empty, page.Footer])));
        return Task.FromResult(Print($"report {report.Title}", text, renderer => renderer.RenderReport(pages)));
    }

    /// <summary>A receipt the receipt printer could not print, on a page under the office printer's heading.</summary>
    public Task<DeviceResult> PrintReceiptAsync(Receipt receipt, string reason, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        Record(() => Output.Log(DisplayName, $"receipt {receipt.Name} instead of the receipt printer ({reason})"));
        return Task.FromResult(Print($"receipt {receipt.Name} on a page",
            OfficeReceipt.Heading + Environment.NewLine + Environment.NewLine + receipt.ToPlainText(),
            renderer => renderer.RenderReceiptOnPage(receipt, OfficeReceipt.Heading)));
    }
}
