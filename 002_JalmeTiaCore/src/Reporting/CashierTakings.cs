/*
 * Builds one row per cashier from completed sales, counting sales and returns and summing totals
 * and tender amounts by kind; rows are immutable, so each sale replaces its cashier's row.
 */
using JalmeTia.Core.Payments;
using JalmeTia.Core.Sales;

namespace JalmeTia.Core.Reporting;

/// <summary>Per-cashier takings — who signed in during a shift, and their tender mix.</summary>
public sealed record CashierTakings(string CashierId, string Name)
{
    public const string Nobody = "No one signed in";
    public int Sales { get; init; }
    public int Returns { get; init; }
    public decimal Total { get; init; }
    public decimal Cash { get; init; }
    public decimal Check { get; init; }
    public decimal Card { get; init; }
    /// <summary>
    /// Whatever of the total was not tendered as cash, check or card; e.g. Total 100, Cash 40, Card
    /// 50 gives 10.
    /// </summary>
    public decimal Other => Total - Cash - Check - Card;

    internal static void Add(List<CashierTakings> rows, CompletedSale sale)
    {
        string? id = sale.Cashier?.Id;
        // A sale without a cashier has a null id, and ordinal Equals matches two nulls, so all
        // such sales share one "No one signed in" row.
        int i = rows.FindIndex(r => string.Equals(r.CashierId, id, StringComparison.Ordinal));
        CashierTakings r = i < 0 ? new CashierTakings(id, sale.Cashier?.Name ?? Nobody) : rows[i];
        r = r with
        {
            Sales = r.Sales + (!sale.IsReturn ? 1 : 0),
            Returns = r.Returns + (sale.IsReturn ? 1 : 0),
            Total = r.Total + sale.Totals.Total,
            Cash = r.Cash + sale.Tenders.Where(t => t.Kind == TenderKind.Cash).Sum(t => t.Amount),
            Check = r.Check + sale.Tenders.Where(t => t.Kind == TenderKind.Check).Sum(t => t.Amount),
            Card = r.Card + sale.Tenders.Where(t => t.Kind == TenderKind.Card).Sum(t => t.Amount),
        };
        // The with-expression made a new record, so it must be stored back.
        if (i < 0) rows.Add(r);
        else rows[i] = r;
    }
}
