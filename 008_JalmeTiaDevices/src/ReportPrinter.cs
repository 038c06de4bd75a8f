using JalmeTia.Core.Plugins;
using JalmeTia.Core.Receipts;
using JalmeTia.Core.Reporting;
using JalmeTia.Devices.Printing;

namespace JalmeTia.Devices;

/// <summary>A receipt printed on the office printer when the receipt
/// printer cannot print it.</summary>
public static class OfficeReceipt
{
    /// <summary>The heading of a receipt printed on the office printer.</summary>
    public const string Heading = "Receipt - receipt printer unavailable";

    /// <summary>The paper whose column count, at the receipt's text size,
    /// matches the receipt's width; the 80 mm roll when none does.</summary>
    public static ReceiptPaper PaperFor(Receipt receipt)
    {
        // Papers are tried first by one column rule, then by the other, and only then fall back to
        // the 80 mm roll, so an unmatched width still prints.
        ArgumentNullException.ThrowIfNull(receipt);
        // The plan's own size, or the reference size when it has none.
        var size = receipt.Font?.Size ?? ReceiptTextSize.Normal;
        // The first paper in ReceiptPaper.All that matches wins, so that list's order decides
        // between papers of equal width.
        return ReceiptPaper.All
            .FirstOrDefault(p => ReceiptFont.Characters(p.Characters, size, true) == receipt.Width)
            ?? ReceiptPaper.All.FirstOrDefault(p =>
                ReceiptFont.Characters(p.Characters, size, false) == receipt.Width)
            ?? ReceiptPaper.Mm80;
    }

    /// <summary>Whether the cashier is offered the office printer when a
    /// receipt does not print. On by default.</summary>
    public static readonly PluginOptionDescriptor OfferOption = new(
        "offer-office-printer",
        "If the receipt printer fails, offer the office printer",
        PluginOptionType.Toggle,
        "true",
        null,
        "When a receipt does not print, the cashier can press Alt-O to print it on the office printer instead, on a Letter page to cut out. Never automatic.");
}

/// <summary>
/// The office printer; it can also stand in for the receipt printer when asked.
/// </summary>
public interface IReportPrinter : IDevice
{
    /// <summary>
    /// Reports print only here; receipts go through PrintReceiptAsync so the reason for the
    /// fallback is named.
    /// </summary>
    Task<DeviceResult> PrintAsync(ReportDocument report, CancellationToken cancellationToken = default);

    /// <summary>Prints a receipt on this printer, naming why it was not
    /// printed on the receipt printer. Default is a failure, for printers
    /// that carry reports only.</summary>
    public Task<DeviceResult> PrintReceiptAsync(
        Receipt receipt, string reason, CancellationToken cancellationToken = default) =>
        Task.FromResult(DeviceResult.Failed(DisplayName + " cannot print receipts."));
}
