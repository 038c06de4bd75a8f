namespace JalmeTia.Core.Reporting;

using JalmeTia.Core.Corrections;
using JalmeTia.Core.Sales;
using JalmeTia.Core.StoredValue;
using JalmeTia.Core.Tax;

/// <summary>What a period's sales came to: the totals (the same figures the day's close settles to), each row sold under an item type and under a Tax
/// Code, and what every dealer's vendor audit is owed. Day, week, or month, measured in the store's own time (<see cref="ReportPeriod" />).</summary>
public sealed record PeriodSummary(ReportPeriod Period, DailyClose Totals, IReadOnlyList<SummaryRow> ByType, IReadOnlyList<SummaryRow> ByTaxCode, VendorAudit Vendors)
{
    /// <summary>The name a row gets when its invoice line has no Tax Code.</summary>
    public const string None = "(none)";

    /// <summary>The name a row gets when its invoice line has no item type.</summary>
    public const string NoType = "(no type)";

    /// <summary>The line amounts: gross less the dealer-sale and line discounts and the returns.</summary>
    public decimal LinesNet => Totals.Gross - Totals.DealerSaleDiscounts - Totals.LineDiscounts - Totals.Returns;

    /// <summary>How many return invoices the period holds.</summary>
    public int ReturnInvoices => Vendors.ReturnCount;

    /// <summary>How many sale invoices the period holds, returns left out.</summary>
    public int SaleInvoices => Totals.SaleCount - ReturnInvoices;

    /// <summary>The type changes recorded against the period's lines, each naming the line and the types it moved between. Money didn't move, but the lines
    /// count under another type than the sale recorded them. Oldest to newest.</summary>
    public IReadOnlyList<TypeMove> TypeMoves { get; init; } = [];

    /// <summary>Tally the settled sales for one period. Revoked is left out - the sale never happened; corrections still held back for a supervisor's say
    /// so are out too. <paramref name="typeName" /> resolves an invoice line's item type to the name its row is shown under.</summary>
    public static PeriodSummary For(IEnumerable<CompletedSale> sales, IEnumerable<VoidEntry> voids, ReportPeriod period, IEnumerable<Dealer> dealers, CommissionRule commission,
        IEnumerable<SaleCorrection>? corrections = null, IEnumerable<DealerPaymentTaken>? dealerPayments = null, IEnumerable<LayawayPaymentTaken>? layawayPayments = null,
        IEnumerable<StoredValueAdjustment>? storeCreditIssued = null, Func<string, string?>? typeName = null, CommissionHistory? history = null)
    {
        ArgumentNullException.ThrowIfNull(sales);
        ArgumentNullException.ThrowIfNull(period);
        // The sales are walked twice here and again by the close and the vendor audit, so a
        // one-shot sequence is copied once rather than enumerated four times.
        var all = sales as IReadOnlyCollection<CompletedSale> ?? [.. sales];
        // Held-back corrections are dropped before anything else sees them, so neither the type
        // rows, the moves nor the vendor audit count a change a supervisor has not yet allowed.
        var counted = corrections is null ? new List<SaleCorrection>() : [.. corrections.Where(c => !c.HeldBack)];
        var corrs = counted as IReadOnlyCollection<SaleCorrection> ?? [.. counted];
        var totals = DailyClose.Over(all, voids, period, null, dealerPayments, layawayPayments, storeCreditIssued, 0, null, null);
        var byType = new Dictionary<string, SummaryRow>(StringComparer.OrdinalIgnoreCase);
        var byTaxCode = new Dictionary<string, SummaryRow>(StringComparer.OrdinalIgnoreCase);
        var typeChanges = corrs.Where(c => c.Kind == CorrectionKind.EditDetails && c.Detail == SaleDetail.Type).ToList();
        var moves = new Dictionary<Guid, TypeMove>();
        foreach (var sale in all.Where(s => period.Covers(s.Day)))
        {
            foreach (var line in sale.Lines)
            {
                // A return line carries the corrections of the line it returns, so a type change
                // made on the sale also finds the lines that later returned it.
                var sold = line.ReturnsLineId ?? line.Id;
                // A change reached again through a second line, such as a return of the same sale
                // line, is recorded once; the first line met supplies its description.
                foreach (var change in typeChanges.Where(c => c.LineId == sold && !moves.ContainsKey(c.Id)))
                {
                    moves[change.Id] = new TypeMove(change, SaleCorrection.DescriptionOf(line, corrs));
                }

                // The type comes from the corrections, not the sale, so a re-typed line is tallied
                // under its current type. Blank and whitespace types share the empty key.
                var type = (SaleCorrection.TypeOf(line, corrs) ?? string.Empty).Trim();
                Add(byType, type, type.Length == 0 ? NoType : typeName?.Invoke(type) ?? type, line);
                var tax = sale.Totals.TaxDetail.Line(line.Id);
                // The tax the sale recorded for the line outranks the line's own Tax Code, and its
                // name outranks the code as the row's label.
                var code = tax?.CategoryId ?? line.TaxCategoryId ?? string.Empty;
                Add(byTaxCode, code, tax?.CategoryName ?? (code.Length == 0 ? None : code), line);
            }
        }

        // Each type row counts the type changes that moved lines into or out of it.
        foreach (var key in byType.Keys.ToList())
        {
            // A move counts against both its old and its new type row, so one change shows on two
            // rows; a type whose lines all moved out has no row to show it on.
            var count = moves.Values.Count(m => string.Equals(m.From, key, StringComparison.OrdinalIgnoreCase) || string.Equals(m.To, key, StringComparison.OrdinalIgnoreCase));
            byType[key] = byType[key] with { CorrectionCount = count };
        }

        return new PeriodSummary(period, totals, Sorted(byType), Sorted(byTaxCode), VendorAudit.For(all, dealers, commission, period, corrs, history))
        {
            TypeMoves = [.. moves.Values.OrderBy(m => m.Correction.RecordedAt)],
        };
    }

    private static void Add(Dictionary<string, SummaryRow> rows, string key, string name, InvoiceLine line)
    {
        // The first line seen under a key fixes the row's name; later lines with the same key in
        // different case add to that row.
        var row = rows.TryGetValue(key, out var existing) ? existing : new SummaryRow(key, name);
        rows[key] = row with
        {
            Items = row.Items + line.Quantity,
            Sold = row.Sold + (line.Quantity > 0 ? line.Amount : decimal.Zero),
            Returned = row.Returned + (line.Quantity < 0 ? line.Amount : decimal.Zero),
        };
    }

    /// <summary>The rows in key order, the empty key last.</summary>
    private static List<SummaryRow> Sorted(Dictionary<string, SummaryRow> rows) => [.. rows.Values.OrderBy(r => r.Key.Length == 0).ThenBy(r => r.Key, StringComparer.OrdinalIgnoreCase)];

    /// <inheritdoc />
    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("PeriodSummary");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }
}
