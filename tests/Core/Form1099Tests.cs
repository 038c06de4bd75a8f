/*
 * Checks Year1099.For, which totals each dealer's payouts for one calendar year from account
 * postings and decides who is due a form and who is under the threshold or exempt. Paid builds a
 * posting at noon UTC on the given day with a settlement check line, and with an advance line only
 * when advance is non-zero.
 */
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;

namespace JalmeTia.Tests.Core;

public sealed class Form1099Tests
{
    private static AccountPosting Paid(string dealer, DateOnly on, decimal check, decimal advance = 0m)
    {
        var by = new PostedBy(new DateTimeOffset(on, new TimeOnly(12, 0), TimeSpan.Zero), "Front", Operator.Station("Front"));
        List<AccountLine> lines = [new(AccountLineKind.SettlementPayout, check, "Check")];
        if (advance != 0m)
            lines.Add(new(AccountLineKind.Advance, advance, "Advance"));
        return new AccountPosting(Guid.NewGuid(), dealer, on, by, null, lines);
    }

    [Fact]
    public void A_form_is_due_from_the_years_threshold_up_and_never_for_an_exempt_vendor()
    {
        var dealers = new[]
        {
            new Dealer("A", "Ann", Tax: new DealerTaxInfo(TaxIdLastFour: "1234", SealedTaxId: "x")),
            new Dealer("B", "Bob"),
            new Dealer("C", "Cy", Tax: new DealerTaxInfo(ExemptFrom1099: true, ExemptReason: "Corporation")),
        };
        // For the 2025 year, A's 400 check plus 200 advance make 600, which the test expects to be
        // due. B's 599.99 stays under and C's 5000 is exempt. A's 1999.99 falls in the next year,
        // where it is still below that year's threshold.
        var postings = new[]
        {
            Paid("A", new DateOnly(2025, 3, 5), 400m, advance: 200m),
            Paid("B", new DateOnly(2025, 6, 5), 599.99m),
            Paid("C", new DateOnly(2025, 6, 5), 5000m),
            Paid("A", new DateOnly(2026, 1, 5), 1999.99m),
        };

        var year = Year1099.For(2025, postings, dealers, new Form1099Settings());

        Assert.Equal(["A"], year.ToFile.Select(v => v.DealerCode));
        Assert.Equal(600m, year.ToFile[0].Paid);
        Assert.StartsWith("under", year.Status(year.Vendors.Single(v => v.DealerCode == "B")));
        Assert.StartsWith("EXEMPT", year.Status(year.Vendors.Single(v => v.DealerCode == "C")));
        // From 2026 the IRS threshold is $2,000.
        Assert.Empty(Year1099.For(2026, postings, dealers, new Form1099Settings()).ToFile);
    }
}
