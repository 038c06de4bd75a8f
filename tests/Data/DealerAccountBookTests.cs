/*
 * Drives DealerAccountBook over in-memory stores. The setup has one booth, B7, at 300 a month,
 * rented to dealer D1 since January, and deposits switched on in the store settings. One test runs
 * the March rent twice and takes a cash payment. The other checks which payments and deposit
 * returns are refused.
 */
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Data;
using JalmeTia.Data.InMemory;

namespace JalmeTia.Tests.Data;

public sealed class DealerAccountBookTests
{
    private static readonly BillingMonth March = new(2026, 3);

    /// <summary>
    /// Every posting is made by the Front station at noon on the given March day.
    /// </summary>
    private static PostedBy On(int day) =>
        new(new DateTimeOffset(2026, 3, day, 12, 0, 0, TimeSpan.Zero), "Front", Operator.Station("Front"));

    private static DealerAccountBook Book()
    {
        var booth = new Booth(Guid.NewGuid(), "B7", 300m);
        var booths = new BoothList([booth], [new BoothTenancy(Guid.NewGuid(), booth.Id, "D1", new DateOnly(2026, 1, 1))]);
        // Deposits is turned on in a with-copy of the sample store, and the book reads that copy
        // through its settings delegate.
        var store = SampleData.Store with { DealerAccounts = SampleData.Store.DealerAccounts with { Deposits = true } };
        return new DealerAccountBook(new InMemoryDealerAccountRepository(), new InMemoryBoothRepository(booths),
            new InMemorySaleRepository(new InvoiceNumberSequence(1, 0)), new InMemoryDealerRepository([new Dealer("D1", "Dana")]),
            new InMemoryCorrectionRepository(), () => store);
    }

    [Fact]
    public void The_rent_run_books_each_rented_booth_once_and_a_payment_lowers_what_is_owed()
    {
        var book = Book();

        // A second run for the same month books nothing new, so D1 owes 300, not 600.
        Assert.Single(book.ChargeRent(March, On(1)));
        Assert.Empty(book.ChargeRent(March, On(2)));
        Assert.Equal(300m, book.Ledger("D1").Balance);

        book.TakePayment("D1", new Tender(TenderKind.Cash, 120m), On(5));
        // 300 rent less 120 cash leaves 180.
        Assert.Equal(180m, book.Ledger("D1").Balance);
    }

    [Fact]
    public void A_payment_is_refused_for_an_unknown_vendor_an_unapproved_card_and_a_deposit_returned_beyond_what_is_held()
    {
        var book = Book();

        // ThrowsAny accepts any ArgumentException subtype for the unknown vendor; the card payment
        // must throw ArgumentException itself.
        Assert.ThrowsAny<ArgumentException>(() => book.TakePayment("NOBODY", new Tender(TenderKind.Cash, 10m), On(5)));
        Assert.Throws<ArgumentException>(() => book.TakePayment("D1", new Tender(TenderKind.Card, 10m), On(5)));

        book.PostDeposit("D1", AccountLineKind.DepositHeld, 50m, "Key deposit", On(5));
        Assert.Throws<InvalidOperationException>(() =>
            book.PostDeposit("D1", AccountLineKind.DepositReturned, 60m, "Moving out", On(6)));
        // The refused return of 60 against 50 held leaves one posting, with its one line still at
        // 50.
        Assert.Equal(50m, Assert.Single(book.Postings()).Lines.Single().Amount);
    }
}
