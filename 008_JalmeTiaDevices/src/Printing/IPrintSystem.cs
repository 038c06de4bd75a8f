using JalmeTia.Core.Checks;
using JalmeTia.Core.Receipts;
using JalmeTia.Core.Reporting;

namespace JalmeTia.Devices.Printing;

/// <summary>
/// The operating system's printers: its queues, their state, and the ways a job reaches one -
/// drawn by the driver, or sent as the printer's own bytes. A problem the printer reports comes
/// back as a <see cref="PrinterProblemException"/>.
/// </summary>
public interface IPrintSystem
{
    /// <summary>The queues installed on this computer; empty when there are none.</summary>
    IReadOnlyList<string> List();

    /// <summary>The queue a job with no printer named goes to; null when none is set.</summary>
    string? DefaultPrinter();

    /// <summary>The queue's state as the print system tells it.</summary>
    DeviceStatus Check(string printerName);

    /// <summary>Draws a receipt through the driver on a roll of <paramref name="paper"/>.</summary>
    Task PrintReceiptAsync(PrintJob job, Receipt receipt, ReceiptPaper paper, CancellationToken cancellationToken = default);

    /// <summary>Prints a report's pages.</summary>
    Task PrintReportAsync(PrintJob job, ReportPages pages, CancellationToken cancellationToken = default);

    /// <summary>Prints a receipt on a page of its own, under <paramref name="heading"/>.</summary>
    Task PrintReceiptOnPageAsync(PrintJob job, Receipt receipt, ReceiptPaper paper, string? heading, CancellationToken cancellationToken = default);

    /// <summary>Prints cheque pages.</summary>
    Task PrintChecksAsync(PrintJob job, CheckPages pages, CancellationToken cancellationToken = default);

    /// <summary>Sends bytes to the printer as they are.</summary>
    Task SendRawAsync(PrintJob job, byte[] bytes, CancellationToken cancellationToken = default);

    /// <summary>Sends a query and reads up to <paramref name="replyLength"/> bytes of the printer's answer.</summary>
    Task<byte[]> QueryRawAsync(PrintJob job, byte[] query, int replyLength, CancellationToken cancellationToken = default);
}
