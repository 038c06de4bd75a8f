using System;
using System.Collections.Generic;
using System.Linq;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Returns;
using JalmeTia.Core.Sales;

namespace JalmeTia.Core.Reporting;

/// <summary>
/// A return that paid back the tender of a voided sale (PAY-fw14): the return's own
/// number, the sale it took back, when and where it was taken, the money refunded,
/// the tenders it was paid back in and the approval that allowed it.
/// </summary>
public sealed record CardsBackTaken(InvoiceNumber Invoice, InvoiceNumber Sale, DateTimeOffset At, string StationName,
    decimal Refund, string PaidBack, VoidApproval Approval)
{
    /// <summary>
    /// The sales that carry a <see cref="CompletedSale.CardsBack"/> approval, in the order they
    /// were completed; every other sale and return is left out.
    /// </summary>
    public static IReadOnlyList<CardsBackTaken> Of(IEnumerable<CompletedSale> sales)
    {
        ArgumentNullException.ThrowIfNull(sales);
        var rows = new List<CardsBackTaken>();
        rows.AddRange(sales
            .Where(s => s.CardsBack is not null)
            .OrderBy(s => s.CompletedAt)
            .Select(s => new CardsBackTaken(s.Number, s.ReturnOf!.Value, s.CompletedAt, s.StationName, -s.Totals.Total,
                string.Join(", ", s.Tenders.Select(t => $"{t.Label} {Money.Format(-t.Amount)}")),
                s.CardsBack)));
        return rows.AsReadOnly();
    }
}

/// <summary>
/// A return taken with no receipt (PRG-ft7): a sale that carries a
/// <see cref="CompletedSale.NoReceipt"/> approval. The goods figure is the
/// returned lines' amount and the refund the sale's total, both turned positive;
/// the items name each returned line with its quantity.
/// </summary>
public sealed record NoReceiptReturnTaken(InvoiceNumber Invoice, DateTimeOffset At, string StationName,
    decimal Goods, decimal Refund, string Items, NoReceiptApproval Approval)
{
    /// <summary>
    /// The no-receipt returns, in the order they were completed.
    /// </summary>
    public static IReadOnlyList<NoReceiptReturnTaken> Of(IEnumerable<CompletedSale> sales)
    {
        ArgumentNullException.ThrowIfNull(sales);
        var rows = new List<NoReceiptReturnTaken>();
        rows.AddRange(sales
            .Where(s => s.NoReceipt is not null)
            .OrderBy(s => s.CompletedAt)
            .Select(s => new NoReceiptReturnTaken(s.Number, s.CompletedAt, s.StationName,
                -s.Lines.Sum(l => l.Amount), -s.Totals.Total,
                string.Join("; ", s.Lines.Select(l => $"{l.DealerCode} {l.Description} x{Math.Abs(l.Quantity)}")),
                s.NoReceipt)));
        return rows.AsReadOnly();
    }
}

/// <summary>
/// A dollar discount taken — on one item, or the store's discount off the whole
/// sale (PRG-ft8) — or the store's discount a return handed back.
/// </summary>
public sealed record DollarDiscountTaken(InvoiceNumber Invoice, DateTimeOffset At, string StationName,
    string What, decimal Amount, DiscountApproval? Approval)
{
    /// <summary>
    /// The label of the store's discount off the whole sale.
    /// </summary>
    public const string WholeSale = "the whole sale (store)";

    /// <summary>
    /// The dollar discounts taken — a line's, and a whole sale's — in the order the sales were completed.
    /// </summary>
    public static IReadOnlyList<DollarDiscountTaken> Of(IEnumerable<CompletedSale> sales)
    {
        ArgumentNullException.ThrowIfNull(sales);
        var rows = new List<DollarDiscountTaken>();
        // Only sales flagged with a dollar discount are visited; order is by completion time, ties
        // keeping input order since OrderBy is stable.
        foreach (var sale in sales.Where(s => s.HasDollarDiscount).OrderBy(s => s.CompletedAt))
        {
            if (sale.IsReturn)
            {
                // A return only reports the store's discount it handed back, and only where it handed
                // any back; line discounts travel with the return's own lines.
                if (sale.StoreDiscountAmount is not 0m && sale.Totals.StoreDiscount is not 0m)
                    rows.Add(new DollarDiscountTaken(sale.Number, sale.CompletedAt, sale.StationName,
                        GivenBack(sale.ReturnOf), sale.Totals.StoreDiscount, null));
                // A return that carries a dollar discount never adds line rows; it adds at most
                // one store-discount row, and only when both the discount amount and the totals'
                // store discount are non-zero.
                continue;
            }

            // Only lines with a positive quantity are listed, so a returned line inside an
            // ordinary sale adds no discount row.
            foreach (var l in sale.Lines.Where(l => l.HasDollarDiscount && l.Quantity > 0))
                rows.Add(new DollarDiscountTaken(sale.Number, sale.CompletedAt, sale.StationName,
                    l.DealerCode + " " + l.Description, l.DiscountAmount, l.DiscountApproval));
            // The row takes its amount from the totals' store discount, while the check looks at
            // the store discount amount; the two are separate fields.
            if (sale.StoreDiscountAmount is not 0m)
                rows.Add(new DollarDiscountTaken(sale.Number, sale.CompletedAt, sale.StationName,
                    WholeSale, sale.Totals.StoreDiscount, sale.StoreDiscountApproval));
        }

        // Unlike the other lists this returns the mutable list itself rather than a read-only
        // wrapper.
        return rows;
    }

    /// <summary>
    /// The label of the store's discount as a return gave it back, naming the sale taken back
    /// where the return names one.
    /// </summary>
    public static string GivenBack(InvoiceNumber? returnOf) =>
        returnOf is not { } original
            ? "the store's share given back (return)"
            : $"the store's share given back (return of {original})";

    /// <summary>
    /// Whether the amount is negative, i.e. the store's discount was handed back by a return.
    /// </summary>
    public bool IsGivenBack => Amount < 0m;
}
