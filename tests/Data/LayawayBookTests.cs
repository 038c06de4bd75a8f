/*
 * Tests LayawayBook with layaways switched on. The helper opens a layaway for customer Pat on one
 * rocking chair, takes a cash deposit and sets the due date 30 days out. The tests then pay it,
 * complete it, cancel it and over-pay it. Due is the price less what has been paid.
 */
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Layaways;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Data;
using JalmeTia.Data.InMemory;

namespace JalmeTia.Tests.Data;

public sealed class LayawayBookTests
{
    private static readonly DateTimeOffset Now = new(2026, 3, 10, 12, 0, 0, TimeSpan.Zero);
    private static readonly PostedBy By = new(Now, "Front", Operator.Station("Front"));

    private static (LayawayBook Book, Layaway Opened) Opened(decimal price, decimal deposit)
    {
        // Layaways are switched on in a with-copy of the sample store, which the book reads
        // through its delegate.
        var store = SampleData.Store with { Layaways = new LayawaySettings(On: true) };
        var book = new LayawayBook(new InMemoryLayawayRepository(), new InMemorySaleRepository(new InvoiceNumberSequence(1, 0)), () => store);
        var invoice = new Invoice(0m);
        invoice.SetCustomer(new Customer("C1", "Pat"));
        invoice.AddLine(InvoiceLine.Create("D1", null, "Rocking chair", 1, price), Now);
        return (book, book.Open(invoice, new Tender(TenderKind.Cash, deposit), DateOnly.FromDateTime(Now.Date).AddDays(30), By, Operator.Station("Front")));
    }

    [Fact]
    public void A_layaway_opened_with_a_deposit_is_paid_off_and_then_completes_into_a_sale()
    {
        var (book, opened) = Opened(100m, 20m);
        // Price 100 less deposit 20 leaves 80 due.
        Assert.Equal(80m, opened.Due);

        // Paying exactly the 80 due brings Due to 0.
        var (paid, _) = book.Pay(opened.Opened.Id, new Tender(TenderKind.Cash, 80m), By);
        Assert.Equal(0m, paid.Due);

        // Completing turns the paid layaway into a sale whose LayawayOf points back at it, and the
        // layaway's status becomes Completed.
        var sale = book.Complete(opened.Opened.Id, By, Operator.Station("Front"));
        Assert.Equal(opened.Opened.Id, sale.LayawayOf);
        Assert.Equal(LayawayStatus.Completed, book.Find(opened.Opened.Id).Status);
    }

    [Fact]
    public void A_payment_past_the_balance_or_on_a_cancelled_layaway_is_refused_and_a_small_deposit_opens_nothing()
    {
        var (book, opened) = Opened(100m, 20m);

        var over = Assert.Throws<LayawayOverpaidException>(() => book.Pay(opened.Opened.Id, new Tender(TenderKind.Cash, 90m), By));
        // 90 was asked against 80 due, and the exception carries both amounts.
        Assert.Equal((90m, 80m), (over.Asked, over.Due));

        book.Cancel(opened.Opened.Id, "Changed their mind", By);
        // After cancelling, even 10, below the old balance, throws the same overpaid exception.
        Assert.Throws<LayawayOverpaidException>(() => book.Pay(opened.Opened.Id, new Tender(TenderKind.Cash, 10m), By));

        // A deposit of 5 on 100 is refused with InvalidOperationException, so no layaway opens.
        Assert.Throws<InvalidOperationException>(() => Opened(100m, 5m));
    }
}
