/*
 * Walks dealer money through month end. Rent is planned for a booth, sales are audited with
 * commission, and MonthEndSettlement.For works out each dealer's deduction and check. Posted reads
 * the month back from postings, and CheckRuns plans and reprints check numbers against a
 * CheckRegister. The second test shows that a rerun over its own postings settles nothing again.
 */
using JalmeTia.Core.Checks;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;

namespace JalmeTia.Tests.Core;

public sealed class MonthEndSettlementTests
{
    private static readonly BillingMonth March = new(2026, 3);
    private static readonly Dealer[] Dealers = [new("D1", "Dana")];

    private static PostedBy On(int month, int day) =>
        new(new DateTimeOffset(2026, month, day, 12, 0, 0, TimeSpan.Zero), "Front", Operator.Station("Front"));

    /// <summary>
    /// Builds a completed one-line sale for dealer D1 at noon UTC on the given day of the month.
    /// </summary>
    private static CompletedSale Sold(decimal price, int day)
    {
        var at = new DateTimeOffset(2026, 3, day, 12, 0, 0, TimeSpan.Zero);
        var invoice = new Invoice(0m);
        invoice.AddLine(InvoiceLine.Create("D1", null, "Lamp", 1, price), at);
        return CompletedSale.From(invoice, new Settlement(price, price, 0, null, []), new InvoiceNumber(1, day), at, "Front");
    }

    [Fact]
    public void Month_end_takes_the_rent_from_the_sales_after_commission_and_pays_the_rest_by_check()
    {
        var booth = new Booth(Guid.NewGuid(), "B7", 300m);
        var booths = new BoothList([booth], [new BoothTenancy(Guid.NewGuid(), booth.Id, "D1", new DateOnly(2026, 1, 1))]);
        var settings = new DealerAccountSettings();
        var rent = RentRun.Plan(March, booths, [], settings, On(3, 1), Guid.NewGuid);
        // Two sales of 600 and 400 give gross sales of 1000. Commission at 10 takes 100, leaving
        // 900 net due.
        var audit = VendorAudit.For([Sold(600m, 10), Sold(400m, 20)], Dealers, new CommissionRule(10m),
            new ReportPeriod(March.First, March.Last, "March"));

        var run = MonthEndSettlement.For(March, audit, Dealers, booths, rent, settings, On(4, 1), Guid.NewGuid);

        var row = Assert.Single(run.Dealers);
        Assert.Null(run.Problem);
        Assert.Equal((1000m, 100m, 900m), (row.Sales.GrossSales, row.Sales.Commission, row.Sales.NetDue));
        // The 300 rent owed is deducted from the 900 net, so the check is 600 and the balance ends
        // at 0.
        Assert.Equal((300m, 300m, 600m, 0m), (row.BalanceBefore, row.Deduction, row.Check, row.BalanceAfter));
        Assert.Equal(1, row.Part);

        // Once posted, the month reads back the same, and owes one check.
        var posted = MonthEndSettlement.Posted(March, [.. rent, .. run.Postings], Dealers);
        var back = Assert.Single(posted.Dealers);
        Assert.Equal((300m, 600m, 0m, 1), (back.BalanceBefore, back.Check, back.BalanceAfter, back.Part));

        var context = new CheckContext(On(4, 1), "Mall", Guid.NewGuid);
        // Numbering starts at 1001 on an empty register, so the single 600 check takes 1001. Once
        // the plan's entries are added to the register, Due reports that check as printed.
        var plan = CheckRuns.PrintAll(posted, CheckRegister.Empty, 1001, context);
        var printed = Assert.Single(plan.ToPrint);
        Assert.Equal((1001L, 600m), (printed.Number, printed.Amount));
        var due = Assert.Single(CheckRuns.Due(posted, CheckRegister.Empty.With(plan.Entries)));
        Assert.True(due.Printed);
    }

    [Fact]
    public void A_rerun_with_nothing_new_settles_nothing_and_a_reprint_keeps_the_number()
    {
        var booths = BoothList.Empty;
        var settings = new DealerAccountSettings();
        var audit = VendorAudit.For([Sold(200m, 5)], Dealers, new CommissionRule(10m), new ReportPeriod(March.First, March.Last, "March"));
        var first = MonthEndSettlement.For(March, audit, Dealers, booths, [], settings, On(4, 1), Guid.NewGuid);

        // The second run gets the first run's postings as its ledger, so the dealer reads as
        // already settled and nothing new is posted.
        var again = MonthEndSettlement.For(March, audit, Dealers, booths, first.Postings, settings, On(4, 2), Guid.NewGuid);

        Assert.True(Assert.Single(again.Dealers).AlreadySettled);
        Assert.True(again.NothingToPost);

        var posted = MonthEndSettlement.Posted(March, first.Postings, Dealers);
        var context = new CheckContext(On(4, 2), "Mall", Guid.NewGuid);
        var register = CheckRegister.Empty.With(CheckRuns.PrintAll(posted, CheckRegister.Empty, 50, context).Entries);
        // Reprinting check 50 with ReprintNumbers.Same adds a single Reprinted entry and prints on
        // number 50 again, without taking a new number.
        var reprint = CheckRuns.Reprint(posted, register, 50, ReprintNumbers.Same, null, "Jammed", context);
        Assert.Equal([CheckAction.Reprinted], reprint.Entries.Select(e => e.Action));
        Assert.Equal(50, Assert.Single(reprint.ToPrint).Number);
    }
}
