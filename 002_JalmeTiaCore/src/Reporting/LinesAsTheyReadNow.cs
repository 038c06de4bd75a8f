using JalmeTia.Core.Corrections;
using JalmeTia.Core.Sales;

namespace JalmeTia.Core.Reporting;

/// <summary>
/// One line of a sale as the reports print it now - its invoice, dealer, inventory number, type and description.
/// </summary>
/// <param name="Invoice">Which sale the line sold in - the one the report groups it under</param>
/// <param name="Vendor">Where the money goes</param>
/// <param name="InventoryNumber">The label, <c>null</c> for a dealer who doesn't use them</param>
/// <param name="Type">The line's category</param>
/// <param name="Description">As it reads now</param>
/// <param name="Corrections">Every fix made to it - the back of a report shows them</param>
public sealed record LineReading(
    string Invoice,
    string Vendor,
    string? InventoryNumber,
    string Type,
    string Description,
    IReadOnlyList<SaleCorrection> Corrections);

/// <summary>
/// The sales reports' corrected reading of every line - dealer, inventory number, category and description as
/// they read <b>now</b>. A return's lines read as the lines they return, and its corrections are carried by the
/// sale it returns.
/// </summary>
public sealed class LinesAsTheyReadNow
{
    private readonly IReadOnlyCollection<SaleCorrection> _fixes;
    private readonly ILookup<InvoiceNumber, SaleCorrection> _byInvoice;
    private readonly Dictionary<Guid, InvoiceLine> _sold = [];

    /// <inheritdoc cref="LinesAsTheyReadNow"/>
    /// <param name="sales">Every completed sale - the lines returns refer to are looked up among the others</param>
    /// <param name="corrections">Every recorded fix</param>
    public LinesAsTheyReadNow(
        IEnumerable<CompletedSale> sales,
        IEnumerable<SaleCorrection> corrections)
    {
        ArgumentNullException.ThrowIfNull(sales);
        ArgumentNullException.ThrowIfNull(corrections);
        // Held-back corrections are dropped here, so they change neither the line readings nor the
        // invoice number text.
        _fixes = [.. corrections.Where(c => !c.HeldBack)];
        _byInvoice = _fixes.ToLookup(c => c.Invoice);
        // Only non-return lines are indexed, so a return line resolves to the line it sold as; the
        // first sale with a given line id wins.
        foreach (InvoiceLine line in sales.Where(s => !s.IsReturn).SelectMany(s => s.Lines))
        {
            _sold.TryAdd(line.Id, line);
        }
    }

    /// <summary>One line, as it reads now, with the corrections that made it so</summary>
    /// <param name="sale">Whose report the line is printed on - a return follows its original</param>
    /// <param name="line">The line, as the sale keeps it</param>
    public LineReading Of(CompletedSale sale, InvoiceLine line)
    {
        ArgumentNullException.ThrowIfNull(sale);
        ArgumentNullException.ThrowIfNull(line);

        // A return reads its original's corrections, because corrections are recorded against the
        // sale they fix.
        List<SaleCorrection> corrections = [.. _byInvoice[sale.ReturnOf ?? sale.Number]];
        // A return line whose original is not among the sales falls back to reading itself.
        InvoiceLine sold = line.ReturnsLineId is { } id && _sold.TryGetValue(id, out InvoiceLine? original)
            ? original
            : line;

        // A return prints its own number; only a sale's number text can be changed by corrections.
        string invoice = sale.IsReturn
            ? sale.Number.ToString()
            : SaleCorrection.NumberText(sale.Number, _fixes);
        return new LineReading(invoice,
                               SaleCorrection.DealerOf(sold, corrections),
                               SaleCorrection.InventoryNumberOf(sold, corrections)
                               ?? line.InventoryNumber,
                               SaleCorrection.TypeOf(sold, corrections),
                               SaleCorrection.DescriptionOf(sold, corrections),
                               [.. corrections.Where(c => c.LineId == sold.Id).OrderBy(c => c.RecordedAt)]);
    }
}
