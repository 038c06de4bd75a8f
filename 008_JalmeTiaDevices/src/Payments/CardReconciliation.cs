using JalmeTia.Core.Payments;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Sales;

namespace JalmeTia.Devices.Payments;

/// <summary>A card terminal's own account of what it took today — every sale and refund it
/// processed, summed.</summary>
/// <remarks>
/// Count and <see cref="Net"/> are the checksum: a vendor marking 25 sales of 30 euros
/// must read as 25 / 750, without anyone tallying the composition by hand.
/// </remarks>
/// <param name="Lines">Each record type, as the terminal reports it.</param>
public sealed record CardTerminalSummary(
    IReadOnlyList<CardTerminalSummaryLine> Lines)
{
    /// <summary>How many records the terminal took today, whatever their type.</summary>
    public int Count => Math.Min(int.MaxValue,
        Lines.Sum(l => l.Count ?? 0));

    /// <summary>What it takes today on a card, refunds it paid out back off — the number
    /// that should meet the register's own books.</summary>
    public decimal Net => Lines.Sum(l => (l.Sales ?? 0m) - (l.Returns ?? 0m));
}

/// <summary>The register's own book of card money for one day: every card payment this
/// station took, and every card refund it paid out.</summary>
/// <remarks>
/// <para>
/// <see cref="From"/> tells a sale from a refund by <c>Tender.Amount</c>'s own sign (the
/// register's books), not by the sign of <see cref="CardTransaction.Amount"/> — most
/// terminals report a refund as a positive amount too. Refunds are carried as positive
/// magnitudes; net money on the card is <see cref="Sales"/> minus <see cref="Refunds"/>.
/// </para>
/// <para>
/// <see cref="ByType"/> breaks the card money down by card type, each tender's
/// <see cref="CardTransaction.Amount"/> signed like the tender itself, so a refund counts
/// against its type. Only tenders that carry a card type are included;
/// <see cref="UntypedCount"/> is how many card tenders arrived without one, which is why
/// the per-type numbers may not add up to <see cref="Net"/>.
/// </para>
/// <para>
/// <see cref="TerminalFees"/> is taken alongside the acquirer's <see cref="Fees"/>, never
/// instead of it; both are signed like the tender they came from.
/// </para>
/// </remarks>
public sealed record RegisterCardFigures(int SaleCount, decimal Sales,
    int RefundCount, decimal Refunds, IReadOnlyDictionary<CardType, decimal> ByType,
    int UntypedCount, decimal Fees, decimal TerminalFees = 0m)
{
    /// <summary>Every card transaction the register took, sale or refund alike.</summary>
    public int Count => SaleCount + RefundCount;

    /// <summary>What the day's card business adds up to on the drawer.</summary>
    public decimal Net => Sales - Refunds;

    /// <summary>The register's card money for <paramref name="station"/> — sales, layaway
    /// payments and vendor payments alike — filtered to <paramref name="onDay"/> and to a
    /// single station, carrying only card tenders that were not run on a separate
    /// machine.</summary>
    /// <param name="layawayMoney">Payments taken toward layaways; their card tenders count
    /// exactly like a sale's.</param>
    /// <param name="station">The register station name each sale and payment carries — any
    /// id present on the day but not here is another station's business and is left out.
    /// Compared case-insensitively.</param>
    /// <param name="since">The last-close watermark: when set, only money moved after this
    /// instant counts, and the day filter still applies. Null keeps the whole-day
    /// behaviour.</param>
    public static RegisterCardFigures From(
        IEnumerable<CompletedSale> sales,
        IEnumerable<DealerPaymentTaken> vendorPayments,
        IEnumerable<LayawayPaymentTaken> layawayMoney,
        Func<DateTimeOffset, bool> onDay,
        string station,
        DateTimeOffset? since = null)
    {
        // Null checks come first because the LINQ below is lazy, so a null source would otherwise
        // fail only at ToList, far from the call. The station string is not checked; a null one
        // simply matches no record.
        ArgumentNullException.ThrowIfNull(sales);
        ArgumentNullException.ThrowIfNull(vendorPayments);
        ArgumentNullException.ThrowIfNull(layawayMoney);
        ArgumentNullException.ThrowIfNull(onDay);

        // One rule for all three sources: the day filter, then the watermark, then the station.
        // The watermark is strict, so money stamped exactly at the last close is left out and is
        // not counted twice across two closes.
        bool CountsAt(DateTimeOffset at, string name) =>
            onDay(at)
            && (since is null || at > since)
            && string.Equals(name, station, StringComparison.OrdinalIgnoreCase);
        // A sale that counts brings in all of its tenders. The card and separate-machine filter is
        // applied only after the three sources are joined.
        var onStationDay = sales
            .Where(s => CountsAt(s.CompletedAt, s.StationName))
            .SelectMany(s => s.Tenders);

        // Vendor and layaway payments each carry one tender, so Select is used here rather than
        // SelectMany.
        var vendorTakings = vendorPayments
            .Where(p => CountsAt(p.At, p.StationName))
            .Select(p => p.Tender);
        var layawayTakings = layawayMoney
            .Where(p => CountsAt(p.At, p.StationName))
            .Select(p => p.Tender);

        // Card toward a layaway balance / a vendor's takings is added right
        // alongside the sale's own money — same sign discipline (a positive amount
        // toward either counts as sale money, a negative one as money given back).
        var tenders = onStationDay
            .Concat(vendorTakings)
            .Concat(layawayTakings)
            .Where(t => t.Card is not null && !t.SeparateMachine)
            .ToList();

        // A zero-amount card tender lands with the sales, so SaleCount can be above the number of
        // sales that moved money.
        var saleTenders = tenders.Where(t => t.Amount >= 0).ToList();
        // The tender's own sign decides a refund. The card amount's sign never does, because
        // terminals often report refunds as positive.
        var refunds = tenders.Where(t => t.Amount < 0).ToList();

        // Keyed by card type; a refund counts against its type, signed like its tender.
        var byType = tenders
            .Where(t => t.Card!.CardType != CardType.Unknown)
            .GroupBy(t => t.Card!.CardType)
            .ToDictionary(g => g.Key,
                g => g.Sum(t => SignedLikeTheTender(t, t.Card!.Amount)));

        // Sales and Refunds both hold magnitudes, taken with Abs on the card amount. A refund of
        // 20 against sales of 100 gives Sales 100, Refunds 20, Net 80. An empty input gives zero
        // for every figure and an empty ByType.
        return new RegisterCardFigures(
            saleTenders.Count,
            saleTenders.Sum(t => Math.Abs(t.Card!.Amount)),
            refunds.Count,
            refunds.Sum(t => Math.Abs(t.Card!.Amount)),
            byType,
            tenders.Count(t => t.Card!.CardType == CardType.Unknown),
            // The acquirer's own cut off a sale or a refund alike, signed like
            // the tender it came from, the same discipline as ByType above.
            tenders.Sum(t => SignedLikeTheTender(t, t.Card!.Fee)),
            tenders.Sum(t => SignedLikeTheTender(t, t.Card!.TerminalFee)));
    }

    // The figure's sign tracks the tender's own sign — a refund's figure counts as money
    // taken back, never as a second lot of what it was refunding.
    internal static decimal SignedLikeTheTender(Tender t, decimal amount) =>
        t.Amount < 0 ? -Math.Abs(amount) : Math.Abs(amount);
}

/// <summary>Whether the register's own card total is accounted for by the terminal, and
/// the lines to print for the operator.
/// <paramref name="Agree"/> is nullable deliberately: <c>null</c> is no judgement at all,
/// which differs from a mismatch (<c>false</c>) and a clean result (<c>true</c>).</summary>
/// <param name="Causes">What a mismatch's named causes say to look for, one line per
/// entry; empty when there is nothing to suggest.</param>
public sealed record CardTerminalComparison(
    bool? Agree,
    string Heading,
    IReadOnlyList<string> Lines,
    IReadOnlyList<string> Causes)
{
    /// <summary>Heading + lines + causes, as one sentence.</summary>
    public string Said =>
        Heading
        + " " + string.Join("; ", Lines) + "."
        + (Causes.Count == 0
            ? string.Empty
            : " Look for: " + string.Join("; ", Causes) + ".");

    /// <summary>The report, one string per printed line.</summary>
    public IReadOnlyList<string> Printed =>
        new List<string> { Heading }
            .Concat(Lines.Select(l => "  " + l))
            .Concat(Causes.Count == 0
                ? Array.Empty<string>()
                : new List<string> { "Look for:" }
                    .Concat(Causes.Select(c => "  - " + c)))
            .ToArray();
}
