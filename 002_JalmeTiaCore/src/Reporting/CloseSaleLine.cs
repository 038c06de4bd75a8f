using JalmeTia.Core.Sales;

namespace JalmeTia.Core.Reporting;

/// <summary>
/// A completed sale or return as one line on the close of today's sales.
/// </summary>
/// <param name="Invoice">The invoice it was put through under.</param>
public sealed record CloseSaleLine(
    InvoiceNumber Invoice, DateTimeOffset At, int Items, decimal Total, string PaidBy)
{
    /// <summary>No receipt was taken for this one.</summary>
    public bool NoReceipt { get; init; }

    /// <summary>For a void, the number of the sale it backs out; null otherwise.</summary>
    public InvoiceNumber? VoidOf { get; init; }
}
