using JalmeTia.Core.Payments;
using JalmeTia.Core.Returns;
using JalmeTia.Core.Sales;

namespace JalmeTia.Core.Reporting;

/// <summary>
/// A void of a sale as a line on the till close: the opposite of what the till took — goods
/// back and the tender paid back — under its own invoice number, pointing at the sale it takes back.
/// </summary>
/// <param name="Invoice">The void's own invoice number.</param>
/// <param name="Sale">The sale it backs out.</param>
/// <param name="At">When it ran.</param>
/// <param name="Goods">What it took off the till for the goods — negative.</param>
/// <param name="Refund">The money it paid back — negative.</param>
/// <param name="PaidBack">How the money was paid back, tender by tender, as text.</param>
public sealed record SaleVoidTaken(
    InvoiceNumber Invoice, InvoiceNumber Sale, DateTimeOffset At, string StationName, decimal Goods, decimal Refund,
    string PaidBack, VoidApproval Approval)
{
    /// <summary>
    /// One entry for each voided sale among the given sales, oldest first.
    /// </summary>
    public static IReadOnlyList<SaleVoidTaken> Of(IEnumerable<CompletedSale> sales)
    {
        // A null sequence throws at once; an empty one gives an empty list.
        ArgumentNullException.ThrowIfNull(sales);

        var taken = new List<SaleVoidTaken>();
        // Only sales carrying a Void become entries; each one's Void is the approval, and its
        // ReturnOf is read with a null-forgiving access, so a voided sale must point back at the
        // sale it takes back. Ties in CompletedAt keep their incoming order, since OrderBy is
        // stable.
        taken.AddRange(sales
            .Where(s => s.Void is not null)
            .OrderBy(s => s.CompletedAt)
            .Select(s => new SaleVoidTaken(
                s.Number, s.ReturnOf!.Value, s.CompletedAt, s.StationName,
                // The goods back, at the amounts their lines were charged.
                -s.Lines.Sum(l => l.Amount),
                // The money back, across every tender.
                -s.Totals.Total, s.Tenders.Count == 0
                    ? "nothing to give back" : string.Join(", ", s.Tenders.Select(t => $"{(t.Kind == TenderKind.Cash ? "cash" : t.Label)} {Money.Format(-t.Amount)}")),
                // The approval recorded on the sale's void.
                s.Void)));
        // The result is wrapped rather than returned as the bare List.
        return new EquatableList<SaleVoidTaken>(taken);
    }
}
