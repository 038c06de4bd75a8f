using JalmeTia.Core.Corrections;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Sales;

namespace JalmeTia.Core.Reporting;

/// <summary>
/// One vendor's figures for a report period, in audit form: the commission
/// charged on the vendor's sales (from <see cref="VendorAudit"/>), the
/// vendor's lines and booths, the ledger statement over the period, and the
/// part of the charge that falls in months the ledger has settled.
/// </summary>
public sealed record OneVendorAudit(
    VendorAudit Audit,
    string DealerCode,
    string DealerName,
    IReadOnlyList<string> Booths,
    IReadOnlyList<OneVendorLine> Lines,
    DealerStatement Account,
    IReadOnlyList<BillingMonth> SettledMonths,
    decimal SettledNetDue,
    DateOnly? MonthSettledOn)
{
    /// <summary>The window either figure is about.</summary>
    public ReportPeriod Period => Audit.Period;

    /// <summary>
    /// The vendor's row — <c>null</c> when the period's sales include
    /// nothing of theirs.
    /// </summary>
    public VendorAuditRow? Row =>
        Audit.Rows.FirstOrDefault(r => Dealer.CodeComparer.Equals(r.DealerCode, DealerCode));

    /// <summary>
    /// What was charged on the vendor's sales in the period — the
    /// <see cref="VendorAuditRow.NetDue"/> of <see cref="Row"/>, or zero
    /// when the row is absent.
    /// </summary>
    public decimal NetDue => Row?.NetDue ?? decimal.Zero;

    /// <summary>
    /// What was charged on the vendor's sales in the period outside the
    /// settled months: the charge less <see cref="SettledNetDue"/>.
    /// </summary>
    public decimal UnsettledNetDue => NetDue - SettledNetDue;

    /// <summary>
    /// <see cref="UnsettledNetDue"/> less the closing balance of the
    /// vendor's ledger statement for the period.
    /// </summary>
    public decimal Standing => UnsettledNetDue - Account.Closing;

    /// <summary>
    /// The month the period is, or <c>null</c> when it is not a whole month.
    /// </summary>
    public BillingMonth? WholeMonth
    {
        // The period is a whole month only when it begins on the first day and ends on the last
        // day of the month of its start.
        get
        {
            BillingMonth month = BillingMonth.Of(Period.From);
            return Period.From == month.First && Period.To == month.Last ? month : null;
        }
    }

    /// <summary>
    /// Builds the audit. Commission and history are passed through to every VendorAudit.For call,
    /// including the one for each unsettled run.
    /// </summary>
    public static OneVendorAudit For(
        IEnumerable<CompletedSale> sales,
        IEnumerable<Dealer> dealers,
        CommissionRule commission,
        ReportPeriod period,
        IEnumerable<SaleCorrection> corrections,
        string dealerCode,
        string dealerName,
        DealerLedger ledger,
        BoothList booths,
        CommissionHistory? history = null)
    {
        ArgumentNullException.ThrowIfNull(sales);
        ArgumentNullException.ThrowIfNull(dealers);
        ArgumentNullException.ThrowIfNull(period);
        ArgumentNullException.ThrowIfNull(corrections);
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(booths);

        // Sales, corrections and dealers are materialised once, because the audit may be computed
        // again for each unsettled run and a lazy sequence would be enumerated again each time.
        IReadOnlyCollection<CompletedSale> saleList = sales as IReadOnlyCollection<CompletedSale>
            ?? sales.ToList();
        IReadOnlyCollection<SaleCorrection> correctionList = corrections as IReadOnlyCollection<SaleCorrection>
            ?? corrections.ToList();
        IReadOnlyCollection<Dealer> dealerList = dealers as IReadOnlyCollection<Dealer>
            ?? dealers.ToList();
        VendorAudit audit = VendorAudit.For(
            saleList, dealerList, commission, period, correctionList, history);

        // Built once and shared by every line, so each line is joined to its sale as that sale
        // reads after the corrections.
        LinesAsTheyReadNow now = new(saleList, correctionList);
        IReadOnlyList<OneVendorLine> lines = audit.EntriesFor(dealerCode)
            .Select(e => new OneVendorLine(e, now.Of(e.Sale, e.Line)))
            .ToList();

        // Settlement postings that stand: not a reversal and not reversed,
        // with a settlement month that parses.
        IReadOnlyList<(DateOnly On, BillingMonth Settlement)> postingBases = ledger.Postings
            .Where(p => p.Settlement is not null && p.Reverses is null
                        && !ledger.IsReversed(p.Id))
            .Select(p => (p.On, Month: BillingMonth.TryParse(
                p.Settlement!.Month, out BillingMonth stamp) ? stamp : (BillingMonth?)null))
            .Where(p => p.Month.HasValue)
            .Select(p => (p.On, p.Month!.Value))
            .ToList();

        // Distinct months settled on or before the period's end, oldest first.
        IReadOnlyList<BillingMonth> settledMonths = postingBases
            .Where(p => p.On <= period.To)
            .Select(p => p.Settlement)
            .Distinct()
            .Order()
            .ToList();

        // When the period is a whole month: the earliest posting that settled it.
        BillingMonth firstMonth = BillingMonth.Of(period.From);
        // This matches the WholeMonth rule, which applies the same test to Period.
        BillingMonth? wholeMonth = period.From == firstMonth.First && period.To == firstMonth.Last
            ? firstMonth
            : null;
        // This counts postings of any date, including ones after the period's end, so it can give
        // a date that the settled months list leaves out. It is null when no standing posting
        // settled the month.
        DateOnly? monthSettledOn = wholeMonth is { } month
            ? postingBases
                .Where(p => p.Settlement == month)
                .Select(p => (DateOnly?)p.On)
                .Min()
            : null;
        // This gives the same value as NetDue on the finished record. It is zero when the period's
        // sales hold nothing of the vendor's.
        decimal owed = audit.Rows.FirstOrDefault(r =>
            Dealer.CodeComparer.Equals(r.DealerCode, dealerCode))?.NetDue ?? 0m;

        // The charge over the runs of days outside the settled months; the
        // whole charge when no settled month touches the period.
        decimal unsettledNetDue = owed;
        // When no settled month overlaps the period, the whole charge stays unsettled and no extra
        // audits are run.
        if (settledMonths.Any(m => m.First <= period.To && m.Last >= period.From))
        {
            unsettledNetDue = 0m;
            // Each run is audited on its own and the vendor's charges are summed. For a period
            // from 15 March to 20 April with March settled, the one run is 1 to 20 April.
            foreach (ReportPeriod run in UnsettledRuns(period, settledMonths))
            {
                unsettledNetDue += (VendorAudit.For(
                        saleList, dealerList, commission, run,
                        correctionList, history).Rows.FirstOrDefault(r =>
                            Dealer.CodeComparer.Equals(r.DealerCode, dealerCode))?.NetDue ?? 0m);
            }
        }

        // The statement covers exactly the period, and Standing subtracts its closing balance from
        // the unsettled charge.
        DealerStatement account = DealerStatement.For(
            ledger, dealerName, period.From, period.To, booths);

        // The code kept on the result is the normalised form. Row and the booth lookup compare
        // codes with Dealer.CodeComparer.
        string allBoothCodes = Dealer.NormaliseCode(dealerCode);
        string allBoothsNamed = dealerName;
        // Read at the period's end: the booths as they stood then.
        IReadOnlyList<string> everyBooth = booths.Of(dealerCode, period.To)
            .Select(b => b.Code)
            .ToList();

        // The settled part is the charge less the unsettled part. With a charge of 120 and 45
        // falling in unsettled runs, 75 is settled.
        return new OneVendorAudit(
            audit, allBoothCodes, allBoothsNamed, everyBooth, lines,
            account, settledMonths, owed - unsettledNetDue, monthSettledOn);
    }

    /// <summary>
    /// The runs of consecutive days in the period whose month is not among
    /// the settled months, each as a period carrying the original label.
    /// </summary>
    private static IEnumerable<ReportPeriod> UnsettledRuns(
        ReportPeriod period,
        IReadOnlyList<BillingMonth> settled)
    {
        // A run opens on the first unsettled day and closes the day before the next settled day,
        // so each run lies wholly outside the settled months and the runs never overlap.
        DateOnly? start = null;
        for (DateOnly day = period.From; day <= period.To; day = day.AddDays(1))
        {
            bool isSettled = settled.Contains(BillingMonth.Of(day));
            if (!isSettled && start is null)
            {
                start = day;
            }
            else if (isSettled && start is { } from)
            {
                yield return new ReportPeriod(from, day.AddDays(-1), period.Label);
                start = null;
            }
        }

        // A run still open when the loop ends reaches the period's last day; without this the tail
        // of the period would be dropped.
        if (start is { } last)
        {
            yield return new ReportPeriod(last, period.To, period.Label);
        }
    }
}
