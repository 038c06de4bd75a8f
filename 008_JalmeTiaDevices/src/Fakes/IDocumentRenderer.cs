using JalmeTia.Core.Checks;
using JalmeTia.Core.Receipts;
using JalmeTia.Core.Reporting;

namespace JalmeTia.Devices.Fakes;

/// <summary>
/// Draws what the simulated printers are sent as the pictures a real printer would have
/// printed, so the simulated devices' folder can be looked at like paper.
/// </summary>
public interface IDocumentRenderer
{
    /// <summary>A receipt as one roll-width picture.</summary>
    RenderedDocument RenderReceipt(Receipt receipt);

    /// <summary>A report, one picture per page.</summary>
    RenderedDocument RenderReport(ReportPages pages);

    /// <summary>A receipt on a page of its own under <paramref name="heading"/>, as the office printer prints one.</summary>
    RenderedDocument RenderReceiptOnPage(Receipt receipt, string heading);

    /// <summary>Cheque pages, one picture per page.</summary>
    RenderedDocument RenderChecks(CheckPages pages);
}

/// <summary>A drawn document: each page as a PNG, and the whole as XPS where the renderer makes one.</summary>
public sealed record RenderedDocument(IReadOnlyList<byte[]> Pages, byte[]? Xps);
