/*
 * Tests gift cards over InMemorySaleRepository and StoredValueBook. Selling a card is a completed
 * sale with a gift-card line, and spending it is a GiftCard tender on a later sale. The balance
 * book reads the sales repository's completed list, so balances follow each completed sale.
 */
using JalmeTia.Core.Payments;
using JalmeTia.Core.Sales;
using JalmeTia.Core.StoredValue;
using JalmeTia.Data;
using JalmeTia.Data.InMemory;

namespace JalmeTia.Tests.Data;

public sealed class GiftCardTests
{
    private static readonly DateTimeOffset Now = new(2026, 3, 10, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The card is sold in a sale paid in full: the settlement takes the card value with nothing
    /// left over.
    /// </summary>
    private static CompletedSale SellCard(InMemorySaleRepository sales, StoredValueRef card, decimal amount)
    {
        var invoice = new Invoice(0m);
        invoice.AddGiftCard(new GiftCardSale(card, amount), Now);
        return sales.Complete(invoice, new Settlement(amount, amount, 0, null, []), Now, "Front");
    }

    [Fact]
    public void A_gift_card_sold_for_cash_is_spent_down_on_a_later_sale()
    {
        var sales = new InMemorySaleRepository(new InvoiceNumberSequence(1, 0));
        // The stored-value repository gets completed sales through a delegate, so it sees sales
        // completed after it was built.
        var book = new StoredValueBook(sales, new InMemoryStoredValueRepository(() => sales.Completed), () => SampleData.Store);
        // A freshly generated code reads with no problem.
        var (card, problem) = book.ReadGiftCard(GiftCardCode.Generate());
        Assert.Null(problem);

        SellCard(sales, card, 50m);
        Assert.Equal(50m, book.Balance(card.AccountId));

        var invoice = new Invoice(0m);
        invoice.AddLine(InvoiceLine.Create("D1", null, "Teapot", 1, 30m), Now);
        var redeem = new Tender(TenderKind.GiftCard, 30m) { StoredValue = card };
        sales.Complete(invoice, new Settlement(30m, 0, 0, null, [], [redeem]), Now.AddHours(1), "Front");

        // 50 loaded less 30 spent on the teapot leaves 20.
        Assert.Equal(20m, book.Balance(card.AccountId));
    }

    [Fact]
    public void A_card_already_activated_is_not_sold_again_as_new_and_nothing_is_recorded()
    {
        var sales = new InMemorySaleRepository(new InvoiceNumberSequence(1, 0));
        var card = GiftCardCode.Ref(GiftCardCode.Generate());
        SellCard(sales, card, 25m);

        // Selling an already active card throws with the card's label in the message. The refused
        // sale is not recorded, so only the first sale is there.
        var refused = Assert.Throws<GiftCardActiveException>(() => SellCard(sales, card, 25m));
        Assert.Contains(card.Label, refused.Message);
        Assert.Single(sales.Completed);
    }
}
