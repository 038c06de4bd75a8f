using JalmeTia.Core.Payments;
using JalmeTia.ViewModels;
using JalmeTia.ViewModels.Returns;
using JalmeTia.ViewModels.Sale;
using JalmeTia.ViewModels.Search;

namespace JalmeTia.Tests.ViewModels;

public sealed class SaleTests
{
    /// <summary>The sample register as the program's sample start builds it, open at the entry line.</summary>
    private static async Task<(RegisterServices Services, SaleViewModel Sale)> OpenSampleAsync(DialogScript dialogs)
    {
        var services = SampleSession.Compose(dialogs, SampleSession.NewFolder());
        var sale = new SaleViewModel(services);
        await sale.BootAsync();
        Assert.True(sale.IsSignInWaiting);
        Assert.True(sale.LandingAnyKey());
        Assert.Equal(RegisterMode.Sale, sale.Mode);
        return (services, sale);
    }

    private static async Task PostAsync(SaleViewModel sale, string dealer, string type, string description, string price)
    {
        sale.DealerCode = dealer;
        sale.TypeCode = type;
        sale.Description = description;
        sale.PriceText = price;
        Assert.True(sale.CanPost, sale.EntryMessage);
        await sale.PostLineAsync();
    }

    [Fact]
    public async Task Two_vendors_rung_up_and_paid_in_cash_are_one_sale_in_the_sales_book()
    {
        var dialogs = new DialogScript();
        var (s, sale) = await OpenSampleAsync(dialogs);

        await PostAsync(sale, "ALJE0", "ART", "Blue Bunny figurine", "49.95");
        await PostAsync(sale, "CARO1", "TOYS", "Blocks, play set", "24.99");
        Assert.Equal(2, sale.Lines.Count);
        Assert.Equal(string.Empty, sale.DealerCode);

        // F9 with cash: the customer hands over the total, Alt-S completes.
        await sale.SaleFinishedCommand.ExecuteAsync(TenderChoice.Cash);
        var payment = Assert.IsType<PaymentViewModel>(sale.Payment);
        var total = sale.Invoice.Totals.Total;
        payment.CashText = JalmeTia.Core.Money.Format(total);
        await payment.CompleteCommand.ExecuteAsync(null);
        var done = Assert.IsType<JalmeTia.Core.Sales.CompletedSale>(payment.Sale);

        var kept = Assert.Single(s.Sales.Completed, c => c.Number == done.Number);
        Assert.Equal(["ALJE0", "CARO1"], kept.Lines.Select(l => l.DealerCode));
        Assert.Equal(total, kept.Totals.Total);
        Assert.Contains(kept.Tenders, t => t.Kind == TenderKind.Cash);
        // The store search finds it by its number.
        var search = new StoreSearchViewModel(s) { InvoiceText = done.Number.ToString() };
        Assert.Equal(done.Number, Assert.Single(search.Rows).Hit.Sale.Number);

        // Enter on the finished sale: the next one starts empty.
        await payment.NextSaleCommand.ExecuteAsync(null);
        Assert.Null(sale.Payment);
        Assert.True(sale.Invoice.IsEmpty);
    }

    [Fact]
    public async Task A_return_with_the_receipt_gives_the_line_back_in_cash_and_records_a_return_of_the_sale()
    {
        var dialogs = new DialogScript();
        var (s, _) = await OpenSampleAsync(dialogs);
        var sold = DialogScript.CashSale(s, "ALJE0", 49.95m);

        var screen = new ReturnViewModel(s, sold);
        var line = Assert.Single(screen.Lines);
        // More than was sold is kept as typed, said, and refused.
        line.RefundText = "2";
        Assert.StartsWith("Figurine: 1 left to bring back", screen.RefundText, StringComparison.Ordinal);
        await screen.ReturnCommand.ExecuteAsync(null);
        Assert.Null(screen.ReturnSale);

        line.RefundText = "1";
        await screen.ReturnCommand.ExecuteAsync(null);

        var back = Assert.IsType<JalmeTia.Core.Sales.CompletedSale>(screen.ReturnSale);
        Assert.Equal(sold.Number, back.ReturnOf);
        Assert.Equal(-sold.Totals.Total, back.Totals.Total);
        Assert.Equal(-sold.Totals.Total, Assert.Single(back.Tenders).Amount);
        // Nothing is left of the sale to bring back.
        Assert.False(new ReturnViewModel(s, sold).ReturnCommand.CanExecute(null));
    }
}
