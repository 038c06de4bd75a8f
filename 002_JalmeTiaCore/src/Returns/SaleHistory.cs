using JalmeTia.Core.Corrections;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Sales;

namespace JalmeTia.Core.Returns;

/// <summary>
/// Everything the till knows about one sale and the string of returns made against it —
/// which lines are still returnable (the dealer's copy may differ from the till's), what the
/// card returns refunded and the fees they gave back, what went back to each stored-value
/// account, whether the sale has been edited. The projection the admin reads; none of it is
/// stored — it is folded from the facts. A return of a return is refused: the chain is one
/// level deep.
/// </summary>
public sealed class SaleHistory
{
    SaleHistory(
        CompletedSale original,
        IReadOnlyList<CompletedSale> returns,
        IReadOnlyList<SaleCorrection> corrections)
    {
        Original = original;
        Returns = returns;
        Corrections = corrections;

        // Return lines carry negative quantities, so the sum is negated to give a positive count
        // per original line; return lines with no original line are left out.
        var returned = returns
            .SelectMany(r => r.Lines)
            .Where(l => l.ReturnsLineId is not null)
            .GroupBy(l => l.ReturnsLineId!.Value)
            .ToDictionary(g => g.Key, g => -g.Sum(l => l.Quantity));

        var lines = new List<ReturnableLine>();
        lines.AddRange(original.Lines.Select(l => new ReturnableLine(l, SaleCorrection.DealerOf(l, corrections), returned.GetValueOrDefault(l.Id))
        {
            Description = SaleCorrection.DescriptionOf(l, corrections),
            DealerField = SaleCorrection.DealerFieldOf(l, corrections),
            InventoryNumber = SaleCorrection.InventoryNumberOf(l, corrections),
            TypeCode = SaleCorrection.TypeOf(l, corrections),
        }));

        Lines = [.. lines];

        NumberText = SaleCorrection.NumberText(original.Number, corrections);

        // Card refunds are negative amounts keyed by the reference of the payment they refund; a
        // refund of 30 shows here as 30 already refunded.
        var refunded = returns
            .SelectMany(r => r.Tenders)
            .Where(t => t.Kind == TenderKind.Card && t.RefundOf is not null)
            .GroupBy(t => t.RefundOf!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => -g.Sum(t => t.Amount), StringComparer.Ordinal);
        // Fees are summed as they stand, without negation, so their sign is whatever the return
        // tenders recorded.
        var feeBack = returns
            .SelectMany(r => r.Tenders)
            .Where(t => t.Kind == TenderKind.Card && t.RefundOf is not null && t.Card is not null)
            .GroupBy(t => t.RefundOf!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Sum(t => t.Card!.Fee), StringComparer.Ordinal);
        // Separate-machine card payments are summed into one figure because there is no processor
        // payment to refund against.
        var originalRefunded = original.Tenders
            .Where(t => t.Kind == TenderKind.Card && t.SeparateMachine)
            .Sum(t => t.Amount);

        var cards = new List<CardRefundable>();
        cards.AddRange(original.Tenders
            .Where(t => t.Kind == TenderKind.Card && t.Card is not null)
            .Select(t => new CardRefundable(t.Card!, refunded.GetValueOrDefault(t.Card!.ProcessorReference))
            {
                FeeRefunded = feeBack.GetValueOrDefault(t.Card!.ProcessorReference),
            }));
        // card taken on a separate machine: no payment to refund against, but what was
        // given back still has to be counted
        cards.AddRange(originalRefunded > 0
            ? [new CardRefundable(null, originalRefunded, refunded.GetValueOrDefault("separate-card-machine"))]
            : []);
        Cards = [.. cards];

        // Stored-value tenders in returns are grouped by account with the sign flipped, matching
        // the original tenders grouped the same way below.
        var back = returns
            .SelectMany(r => r.Tenders)
            .Where(t => t.StoredValue is not null)
            .GroupBy(t => t.StoredValue!.AccountId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => -g.Sum(t => t.Amount), StringComparer.Ordinal);
        var stored = new List<StoredValueRefundable>();
        stored.AddRange(original.Tenders
            .Where(t => t.StoredValue is not null)
            .GroupBy(t => t.StoredValue!.AccountId, StringComparer.Ordinal)
            .Select(g => new StoredValueRefundable(g.First().StoredValue!, g.Sum(t => t.Amount), back.GetValueOrDefault(g.Key))));
        StoredValue = [.. stored];
    }

    public CompletedSale Original { get; }
    public IReadOnlyList<CompletedSale> Returns { get; }

    public IReadOnlyList<SaleCorrection> Corrections { get; }
    public string NumberText { get; }
    public bool IsEdited => SaleCorrection.IsEdited(Original.Number, Corrections);

    public IReadOnlyList<ReturnableLine> Lines { get; }
    public IReadOnlyList<CardRefundable> Cards { get; }
    public IReadOnlyList<StoredValueRefundable> StoredValue { get; }

    /// <summary>Whether nothing is left to return.</summary>
    public bool FullyReturned => Lines.All(l => l.Remaining == 0);

    public ReturnableLine? Line(Guid lineId) => Lines.FirstOrDefault(l => l.Line.Id == lineId);

    /// <summary>
    /// Only returns pointing at this sale's number and corrections for this invoice are kept, in
    /// time order, so later corrections are applied last.
    /// </summary>
    public static SaleHistory Of(
        CompletedSale original,
        IEnumerable<CompletedSale> sales,
        IEnumerable<SaleCorrection> corrections)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(sales);
        ArgumentNullException.ThrowIfNull(corrections);

        // Refusing here keeps the chain one level deep, since returns are matched by the
        // original's number.
        if (original.IsReturn)
        {
            throw new ArgumentException("A return cannot itself be returned.", nameof(original));
        }

        return new(
            original,
            [.. sales.Where(s => s.ReturnOf == original.Number).OrderBy(s => s.CompletedAt)],
            [.. corrections.Where(c => c.Invoice == original.Number).OrderBy(c => c.RecordedAt)]);
    }

    /// <summary>What one transaction takes back. Zero quantities are left out.</summary>
    public ReturnPlan Plan(IReadOnlyDictionary<Guid, int> quantities)
    {
        ArgumentNullException.ThrowIfNull(quantities);

        var lines = new List<InvoiceLine>();
        foreach (var r in Lines)
        {
            // Lines missing from the map count as zero and are skipped; ids that match no line are
            // ignored.
            var quantity = quantities.GetValueOrDefault(r.Line.Id);
            if (quantity == 0) continue;
            // Negative quantities are refused along with anything beyond what is left, so a plan
            // never over-returns.
            if (quantity < 0 || quantity > r.Remaining)
            {
                throw new ArgumentException(
                    $"{r.Line.Description}: {r.Remaining} left to return, not {quantity}.",
                    nameof(quantities));
            }
            // The return line takes the corrected dealer, description and fields, not those first
            // sold.
            lines.Add(r.Line.ReturnOf(quantity, r.Returned, r.DealerCode, r.Description) with
            {
                DealerField = r.DealerField,
                InventoryNumber = r.InventoryNumber,
                TypeCode = r.TypeCode,
            });
        }

        // Tenders are worked out from the finished line list, so all lines must be checked before
        // this.
        var tenders = ReturnPlan.WorkOut(this, lines);

        return new(this, lines, tenders);
    }
}
