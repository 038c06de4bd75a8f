using JalmeTia.Core.Payments;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.StoredValue;
using JalmeTia.Core.Tax;

namespace JalmeTia.Core.Returns;

/// <summary>
/// A return with no receipt behind it: one refund line, its totals, and the money that goes back.
/// </summary>
public sealed record NoReceiptReturn(InvoiceLine Line, InvoiceTotals Totals)
{
    /// <summary>The most pieces a clerk types.</summary>
    public const int MostPieces = 999;

    /// <summary>What the customer gets back.</summary>
    public decimal RefundDue => -Totals.Total;

    /// <summary>So the page can say why nothing can be written, and can have nothing of this until everything does.</summary>
    public static string Problem(Dealer vendor, ItemType type, Boolean typeTyped, bool typesOnFile, string description, int quantity,
        decimal price)
    {
        // Checks run in the order the page asks for them, and only the first problem is returned;
        // null means every field is good.
        if (vendor is null)
        {
            return "Name the vendor the goods came from: a vendor code on file (F3 finds one).";
        }
        // A type was typed but not found; this differs from the next check, where nothing was
        // typed while types exist.
        if (typeTyped && type is null)
        {
            return "That type is not on file: F4 finds one.";
        }
        if (typesOnFile && type is null)
        {
            return "Name the item type (F4 finds one).";
        }
        if (string.IsNullOrWhiteSpace(description))
        {
            return "Say what is coming back.";
        }
        if (quantity is < 1 or > MostPieces)
        {
            return $"How many are coming back: 1 to {MostPieces}.";
        }
        // The price must be positive and already at Money.Round precision, so a price such as
        // 4.999 is refused rather than rounded quietly.
        return price <= 0m || price != Money.Round(price) ? "Type what each sold for, in dollars and cents." : null;
    }

    /// <summary>The reason there is no receipt must be given, at least three characters long.</summary>
    public static string ReasonProblem(string reason)
    {
        // The reason is measured after trimming, so "  ab  " is refused.
        return !string.IsNullOrWhiteSpace(reason) && reason.Trim().Length >= 3
            ? null
            : "Say why there is no receipt - it is kept with the approval.";
    }

    /// <summary>The refund line this would be, priced before anyone is fetched to sign it, so what is approved is the same money that is then given back.</summary>
    public static NoReceiptReturn Work(TaxSetup tax, string vendorCode, ItemType type, string description, int quantity, decimal price, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(tax);
        // A tax setup with a problem stops the pricing and passes on its own message.
        if (tax.Problem is { } reason)
        {
            throw new InvalidOperationException(reason);
        }
        // Quantity is negated on the line, so 2 becomes -2; this makes the total negative and
        // RefundDue positive.
        ArgumentOutOfRangeException.ThrowIfLessThan(quantity, 1, nameof(quantity));
        var invoice = new Invoice(tax);
        invoice.AddLine(InvoiceLine.Create(vendorCode, type?.Code, description, -quantity, price, 0m,
                true, type?.TaxCategory), at);
        // The invoice holds only the line just added, so Lines[0] is that line.
        return new NoReceiptReturn(invoice.Lines[0], invoice.Totals);
    }

    /// <summary>How the money comes back: <see cref="NoReceiptRefund.StoreCredit"/> REQUIRES a customer &#x2013; store credit is a liability on the account of somebody.</summary>
    public IReadOnlyList<Tender> Refund(NoReceiptRefund how, Customer customer)
    {
        // Tenders carry -RefundDue, which is the negative total, so each tender pays the whole
        // refund out.
        return how == NoReceiptRefund.StoreCredit
            ? customer is null
                ? throw new InvalidOperationException("Store credit goes onto a customer's account: name the customer first.")
                : [new Tender(TenderKind.StoreCredit, -RefundDue) { StoredValue = StoredValueRef.ForCustomer(customer) }]
            : (IReadOnlyList<Tender>)[new Tender(TenderKind.Cash, -RefundDue)];
    }

    /// <summary>The whole thing, ready for the ledger.</summary>
    /// <remarks>
    /// <see cref="NoReceiptApproval.Reason"/> and <see cref="NoReceiptApproval.Searched"/> are kept trimmed on the sale itself.
    /// </remarks>
    public CompletedSale ToSale(InvoiceNumber number, DateTimeOffset at, string stationName, NoReceiptApproval approval, Customer customer = null, Operator cashier = null)
    {
        ArgumentNullException.ThrowIfNull(approval);
        // The reason is checked again here because the approval arrives apart from Work; a bad
        // reason throws before any sale is built.
        return ReasonProblem(approval.Reason) is { } reason ? throw new InvalidOperationException(reason) : new CompletedSale(number, at, stationName, [Line], customer, 0m, false, Totals, Refund(approval.RefundAs, customer), 0m, cashier?.AsCashier())
        {
            // The approval travels with the sale itself.
            NoReceipt = approval with
            {
                Reason = approval.Reason.Trim(),
                Searched = approval.Searched.Trim(),
            },
        };
    }
}
