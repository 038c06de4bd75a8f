/*
 * Tests that an invoice works out sales tax from its lines, either at one flat rate or through a
 * tax profile of category rules, and reports a reason for each line. They also test that editing a
 * voided return line keeps what ties it to the sale. Each test builds its own invoice and reads
 * the figures back through Totals and its per-line TaxDetail.
 */
using JalmeTia.Core.Sales;
using JalmeTia.Core.Tax;

namespace JalmeTia.Tests.Core;

public sealed class SaleTaxTests
{
    /// <summary>
    /// A fixed time with a fixed offset is passed to every AddLine call, so results never depend on
    /// the real clock or time zone.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 3, 3, 10, 0, 0, TimeSpan.FromHours(-5));

    [Fact]
    public void A_flat_rate_sale_is_taxed_on_its_taxable_lines_only()
    {
        // A flat rate of 6 applies to each taxable line. Here the chair's 100 gives 6.00 of tax,
        // the book's 2 × 25 = 50 is left untaxed, and the total is 100 + 50 + 6 = 156.
        var invoice = new Invoice(6m);
        invoice.AddLine(InvoiceLine.Create("D1", null, "Oak chair", 1, 100m), Now);
        invoice.AddLine(InvoiceLine.Create("D2", null, "Used book", 2, 25m, taxable: false), Now);

        var totals = invoice.Totals;

        Assert.Equal(6.00m, totals.Tax);
        Assert.Equal(156.00m, totals.Total);
        // Line looks up the detail by the line's Id. The index 1 relies on Lines keeping the order
        // the lines were added in.
        var book = totals.TaxDetail.Line(invoice.Lines[1].Id)!;
        Assert.Equal(TaxReason.MarkedNotTaxable, book.Reason);
        Assert.False(book.IsTaxed);
    }

    [Fact]
    public void A_profile_exempts_clothing_under_its_threshold_and_taxes_prepared_food_at_its_own_rate()
    {
        var profile = new TaxProfile("T", "Test state", true, null,
            [new TaxAuthority("ST", "State")],
            [new TaxLocation("HERE", "Here", [new TaxRateEntry("ST", 6m)])],
            [
                new TaxCategoryRule("clothing", TaxTreatment.Taxable,
                    Conditions: [new UnitPriceThreshold(110m, ThresholdSide.Below, TaxTreatment.Exempt)]),
                new TaxCategoryRule("food-prepared", TaxTreatment.OwnRate, [new TaxRateEntry("ST", 8m)]),
            ]);
        // Problem is null only when the settings name a profile and location that the setup can
        // use, so a rule typo shows up here rather than as a wrong total.
        var setup = TaxSetup.With(new TaxSettings("T", "HERE"), profile);
        Assert.Null(setup.Problem);

        var invoice = new Invoice(setup);
        var shirts = InvoiceLine.Create("D1", null, "Shirts", 2, 50m, taxCategoryId: "clothing");
        var coat = InvoiceLine.Create("D1", null, "Coat", 1, 120m, taxCategoryId: "clothing");
        var pie = InvoiceLine.Create("D2", null, "Pie", 1, 10m, taxCategoryId: "food-prepared");
        foreach (var line in new[] { shirts, coat, pie })
            invoice.AddLine(line, Now);

        var totals = invoice.Totals;

        // 120 at 6% and 10 at 8%; the shirts at 50 each are under the threshold.
        Assert.Equal(8.00m, totals.Tax);
        // Each shirt's unit price of 50 is below the 110 threshold, so the condition's Exempt wins
        // over the category's Taxable. The coat at 120 is not below it and stays taxed.
        Assert.Equal(TaxReason.ConditionExempt, totals.TaxDetail.Line(shirts.Id)!.Reason);
        Assert.True(totals.TaxDetail.Line(coat.Id)!.IsTaxed);
        Assert.True(totals.TaxDetail.Line(pie.Id)!.IsTaxed);
        // The taxable amount counts only taxed lines: 120 + 10 = 130. The shirts' 100 is left out.
        Assert.Equal(130m, totals.TaxableAmount);
    }

    [Fact]
    public void Changing_the_tax_category_of_a_return_line_keeps_its_link_to_the_sale_and_its_cash_share()
    {
        // The sale carries a cash discount of 2. The voided copy is expected to carry it negated,
        // as −2.
        var sold = InvoiceLine.Create("D1", null, "Lamp", 1, 40m) with { CashDiscount = 2m };
        var back = sold.Voided();

        // Changing the category must rebuild the line without losing ReturnsLineId or the negated
        // cash share.
        var changed = back.WithTaxCategory("clothing");

        Assert.Equal("clothing", changed.TaxCategoryId);
        Assert.Equal(sold.Id, changed.ReturnsLineId);
        Assert.Equal(-2m, changed.CashDiscount);
    }

    [Fact]
    public void Marking_a_voided_line_with_dollars_off_untaxed_keeps_the_dollar_discount_and_amount()
    {
        var sold = InvoiceLine.Create("D1", null, "Chair", 1, 50m, discountOff: 10m);
        var back = sold.Voided();

        // The sale was 50 with 10 off, so 40. The return keeps DiscountOff at a positive 10 while
        // its Amount is −40.
        var untaxed = back.WithTaxable(false);

        Assert.False(untaxed.Taxable);
        Assert.Equal(10m, untaxed.DiscountOff);
        Assert.Equal(-40m, untaxed.Amount);
    }
}

public sealed class BuiltinTaxProfileTests
{
    [Fact]
    public void The_shipped_profile_loads_and_taxes_a_sample_shop_sale()
    {
        // The settings name a profile that ships with the program, so this test fails if that
        // bundled profile stops loading or changes its rates for the named location.
        var setup = TaxSetup.Resolve(new TaxSettings("US-PA", "PA-LEBANON"));
        Assert.Null(setup.Problem);

        var invoice = new Invoice(setup);
        var now = new DateTimeOffset(2026, 3, 3, 10, 0, 0, TimeSpan.FromHours(-5));
        invoice.AddLine(InvoiceLine.Create("D1", null, "Lamp", 1, 40m), now);
        invoice.AddLine(InvoiceLine.Create("D1", null, "Coat", 1, 60m, taxCategoryId: "clothing"), now);

        Assert.Equal(2.40m, invoice.Totals.Tax);
    }
}
