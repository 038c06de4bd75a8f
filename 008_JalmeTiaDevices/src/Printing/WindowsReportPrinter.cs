using JalmeTia.Core.Receipts;
using JalmeTia.Core.Reporting;
using JalmeTia.Devices.Settings;

namespace JalmeTia.Devices.Printing;

/// <summary>The shop's office printer - A4 reports and A4 receipts.</summary>
/// <remarks>Reports print here page by page; a receipt prints here too when the receipt printer is unavailable
/// (<see cref="PrintReceiptAsync"/>).</remarks>
public sealed class WindowsReportPrinter : WindowsPrinterDevice, IReportPrinter
{
    /// <summary>Builds one from the till's report-printer settings.</summary>
    public WindowsReportPrinter(ReportPrinterSettings settings, IPrintSystem system, DeviceLog? log = null, TimeSpan? timeout = default)
        : base(DeviceKind.ReportPrinter, "Report printer", settings?.PrinterName, system, log, timeout)
    {
    }

    /// <summary>Prints one report as paginated A4 pages - asking the printer for its state first when one is named.</summary>
    /// <remarks>A printer <b>named</b> for the report that is not installed on this computer fails at once, naming it. A printer
    /// that says it is not ready still takes the job: the report waits in its queue, and the result says it prints when the
    /// printer's problem is fixed.</remarks>
    public Task<DeviceResult> PrintAsync(ReportDocument report, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(report);
        var what = $"\"{report.Title}\"";
        // The state is read before printing because a not-ready printer still takes the job; it
        // only changes the message.
        var status = PrinterName.Length > 0 ? Refresh() : Status;
        // A named printer must be installed; otherwise the report would go to another printer.
        if (PrinterName.Length > 0 && !PrintSystem.List().Contains(PrinterName, StringComparer.OrdinalIgnoreCase))
        {
            return Task.FromResult(Failed(what, DeviceState.Offline, "is not installed on this computer"));
        }

        var pages = ReportPageLayout.Paginate(report);
        return CompleteAsync(RunAsync(what, token => PrintSystem.PrintReportAsync(Job(report.Title), pages, token), cancellationToken));

        async Task<DeviceResult> CompleteAsync(Task<DeviceResult> task)
        {
            var result = await task.ConfigureAwait(false);
            if (result.Succeeded && !status.IsReady)
            {
                // The success message alone would hide the printer's problem, so the status is set
                // back to what Refresh reported.
                SetStatus(status); // the job is queued, but the printer's own problem stays on Status
                return DeviceResult.Ok($"{report.Title} sent to {PrinterName}, which says it {status.Message}; it prints when that is fixed.");
            }

            return result.Succeeded
                ? DeviceResult.Ok($"{report.Title} printed ({pages.Pages.Count} page{(pages.Pages.Count == 1 ? "" : "s")}) on {PrinterName}.")
                : result;
        }
    }

    /// <summary>Prints one receipt as paginated type on the office printer's paper - the road a receipt takes when the
    /// receipt printer is unavailable; the spool's default printer when none is chosen.</summary>
    /// <remarks>A printer <b>named</b> for this that is not installed on this computer fails at once, naming it.</remarks>
    public Task<DeviceResult> PrintReceiptAsync(Receipt receipt, string reason, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        var what = $"receipt {receipt.Name}";

        // A named printer that is not installed fails at once, naming it, rather than the receipt going to the default printer.
        if (PrinterName.Length > 0 && !PrintSystem.List().Contains(PrinterName, StringComparer.OrdinalIgnoreCase))
        {
            return Task.FromResult(Failed(what, DeviceState.Offline, "is not installed on this computer"));
        }

        // The extra text names the office printer and the reason, so the log shows why the receipt
        // left the receipt printer.
        return RunAsync(what, token => PrintSystem.PrintReceiptOnPageAsync(Job($"Receipt {receipt.Name}"),
            receipt, OfficeReceipt.PaperFor(receipt), $"Receipt - receipt printer unavailable", token), cancellationToken,
            $"{what} on office printer {PrinterName} instead of receipt printer ({reason})");
    }
}
