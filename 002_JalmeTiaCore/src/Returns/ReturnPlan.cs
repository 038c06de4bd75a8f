using System.Linq;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.StoredValue;
using JalmeTia.Core.Tax;

namespace JalmeTia.Core.Returns;

/// <summary>
/// What the cashier is handing back, before any of it is a sale.
/// </summary>
/// <remarks>
/// The return carries the original sale's customer, store discount and tax exemption, which
/// <see cref="ToSale"/> copies onto the return sale. The totals are worked out from the
/// original's own figures, so a return that takes everything back reverses the original to
/// the cent.
/// </remarks>
public sealed record ReturnPlan(
    SaleHistory History,
    IReadOnlyList<InvoiceLine> Lines,
    InvoiceTotals Totals)
{
    /// <summary>The invoice being returned to.</summary>
    public CompletedSale Original => this.History.Original;

    /// <summary>The customer gets this much back, and <see cref="Totals"/> says so as a negative.</summary>
    public decimal RefundDue => -this.Totals.Total;

    /// <summary>True when nothing is being returned.</summary>
    public bool IsEmpty => this.Lines.Count == 0;

    /// <summary>
    /// The default refund: what went on the card when the sale was paid, up to what is due,
    /// cards taken in the order the sale listed them.
    /// </summary>
    public IReadOnlyList<(CardRefundable Card, decimal Amount)> DefaultCardRefunds()
    {
        var remaining = this.RefundDue;
        var refunds = new List<(CardRefundable Card, decimal Amount)>();
        foreach (var card in this.History.Cards)
        {
            // A card with a negative refundable counts as zero. Every card gets an entry, even at
            // zero, so the cashier sees each original card; the stored-value refunds below skip
            // zero amounts instead.
            var amount = Math.Min(remaining, Math.Max(0m, card.Refundable));
            refunds.Add((card, amount));
            remaining -= amount;
        }

        return refunds;
    }

    /// <summary>
    /// The default stored-value refunds after the card amounts: what the sale paid from store
    /// accounts, up to what is still due, in the order the sale lists the accounts. Each is
    /// tendered back onto the account it came from.
    /// </summary>
    public IReadOnlyList<Tender> DefaultStoredValueRefunds(decimal afterCards)
    {
        var remaining = afterCards;
        var refunds = new List<Tender>();
        foreach (var amount in this.History.StoredValue)
        {
            var refund = Math.Min(remaining, Math.Max(0m, amount.Refundable));
            if (refund <= 0m)
            {
                continue;
            }

            refunds.Add(new Tender(
                amount.Account.Kind == StoredValueKind.StoreCredit ? TenderKind.StoreCredit : TenderKind.GiftCard,
                -refund)
            {
                StoredValue = amount.Account,
            });
            remaining -= refund;
        }

        return refunds;
    }

    /// <summary>What is wrong with the refund the cashier has chosen, or null when it can be given.</summary>
    /// <remarks>
    /// Refunds are whole-cent amounts given back, never by check or layaway. A gift card refund
    /// goes back onto a gift card the sale was paid with, up to what it can take back; store
    /// credit goes onto the account of the sale's customer; a card refund goes back to a card
    /// the sale was paid with, on the same machine, up to what it can take back. Together the
    /// refunds give back exactly what is due.
    /// </remarks>
    public string? RefundProblem(IReadOnlyList<Tender> refunds)
    {
        ArgumentNullException.ThrowIfNull(refunds);
        if (this.IsEmpty)
        {
            return "Choose what is coming back first.";
        }

        // Refunds are recorded as negative amounts, so a positive amount, or any fraction of a
        // cent, is rejected.
        if (refunds.Any(t => (t.Amount > 0m)
            || (t.Amount != Money.Round(t.Amount))))
        {
            return "Refunds are whole-cent amounts given back.";
        }

        if (refunds.Any(t => t.Kind is TenderKind.Check or TenderKind.Layaway))
        {
            return "Refunds are given in cash, back to the card or gift card, or as store credit - not by check.";
        }

        // Gift card refunds are grouped per account so that several tenders onto one card are
        // checked against its refundable limit together. A tender with no account groups under an
        // empty key.
        foreach (var group in refunds.Where(t => t.Kind == TenderKind.GiftCard).GroupBy(t => t.StoredValue?.AccountId ?? string.Empty))
        {
            var account = this.History.StoredValue.FirstOrDefault(a => a.Account.AccountId == group.Key);
            if (account is null)
            {
                return "A gift card refund goes back onto a gift card the sale was paid with.";
            }

            if (-group.Sum(t => t.Amount) is var account_back && account_back > account.Refundable)
            {
                return $"{account.Account.Label} can have at most {Money.Format(account.Refundable)} back.";
            }
        }

        if (refunds.Any(t => t.Kind == TenderKind.StoreCredit))
        {
            if (this.Original.Customer is null || refunds.Where(t => t.Kind == TenderKind.StoreCredit)
                .Any(t => t.StoredValue?.AccountId != StoredValueRef
                    .ForCustomer(this.Original.Customer).AccountId))
            {
                return "Store credit goes onto the account of the sale's customer, and this sale has none.";
            }
        }

        foreach (var group in refunds.Where(t => t.Kind == TenderKind.Card).GroupBy(t => t.RefundOf ?? string.Empty))
        {
            var card = this.History.Cards.FirstOrDefault(c => c.Key == group.Key);
            // A card refund must match the original card's key and also its SeparateMachine
            // setting, so money goes back through the same terminal path.
            if (card is null || group.Any(t => t.SeparateMachine != card.SeparateMachine))
            {
                return "A card refund must go back to a card the sale was paid with.";
            }

            if (-group.Sum(t => t.Amount) is var back && back > card.Refundable)
            {
                return $"{card.Label} can have at most {Money.Format(card.Refundable)} back.";
            }
        }

        // The refunds must equal RefundDue exactly, so a plan that would under- or over-refund is
        // caught here, and ToSale cannot go ahead with it.
        if (-refunds.Sum(t => t.Amount) is var given && given != this.RefundDue)
        {
            return given < this.RefundDue
                ? $"{Money.Format(this.RefundDue - given)} still to give back."
                : $"That gives back {Money.Format(given - this.RefundDue)} too much.";
        }

        return null;
    }

    /// <summary>
    /// The return as a completed sale, paid with the refunds given.
    /// </summary>
    /// <param name="number">The number it receives.</param>
    /// <param name="at">When it happens.</param>
    /// <param name="stationName">Where it is rung.</param>
    /// <param name="refunds">What is given back.</param>
    /// <param name="cashier">The operator who took it, if any.</param>
    public CompletedSale ToSale(InvoiceNumber number, DateTimeOffset at, string stationName, IReadOnlyList<Tender> refunds, Operator? cashier = null)
    {
        // ToSale runs the same check, so no return sale is built from refunds that RefundProblem
        // would reject.
        if (this.RefundProblem(refunds) is { } problem)
        {
            throw new InvalidOperationException(problem);
        }

        return new CompletedSale(number, at, stationName, Lines,
            this.Original.Customer, this.Original.StoreDiscountPercent, this.Original.TaxExempt,
            this.Totals, new EquatableList<Tender>(
                refunds.Where(t => t.Amount != 0m).ToList()), 0m, cashier?.AsCashier())
        {
            ReturnOf = this.Original.Number,
            StoreDiscountAmount = this.Original.StoreDiscountAmount,
            CashDiscount = this.Original.CashDiscount,
        };
    }

    // ----- The arithmetic --------------------------------------------------------------------

    /// <summary>
    /// What the return comes to: the original invoice's store discount, cash discount, taxable
    /// amount and authority taxes, scaled to what is coming back and less what earlier returns
    /// already took off.
    /// </summary>
    /// <remarks>
    /// When every line a figure covers has come back, the figure is the original's reversed;
    /// otherwise it is worked out from the amounts given back. Lines of the original with a
    /// negative quantity are left out of what was sold.
    /// </remarks>
    internal static InvoiceTotals WorkOut(SaleHistory history, IReadOnlyList<InvoiceLine> lines)
    {
        if (lines.Count == 0)
        {
            return InvoiceTotals.Empty;
        }

        // Lines of the original with a negative quantity were themselves returns; they stay out of
        // what counts as sold and out of the FullyBack check.
        bool IsReturnLine(Guid id) => history.Line(id).Line.Quantity < 0;
        decimal Sold(IEnumerable<Guid> ids) => ids.Where(id => !IsReturnLine(id)).Sum(id => history.Line(id).Line.Amount);
        decimal SoldCash(IEnumerable<Guid> ids) => ids.Where(id => !IsReturnLine(id)).Sum(id => history.Line(id).Line.CashDiscount);

        var totals = history.Original.Totals;
        var sold = totals.TaxDetail;
        var share = Tax.TaxCalculator.StoreShare(history.Original.StoreDiscountPercent,
            history.Original.StoreDiscountAmount,
            Sold(history.Lines.Select(l => l.Line.Id)));
        var backed = history.Returns;

        // How much of each original line has come back, this return included, and what the
        // store has paid out for it.
        var backQuantity = history.Lines.ToDictionary(l => l.Line.Id, l => l.Returned);
        var backAmount = backed.SelectMany(r => r.Lines)
            .Where(l => l.ReturnsLineId is not null)
            .GroupBy(l => l.ReturnsLineId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Amount));
        foreach (var returned in lines)
        {
            // Every line in a return plan points at an original line; a line without ReturnsLineId
            // would throw here.
            var id = returned.ReturnsLineId!.Value;
            backQuantity[id] -= returned.Quantity;
            backAmount[id] = backAmount.GetValueOrDefault(id) + returned.Amount;
        }

        // Cash discount is summed over every return of each line, earlier ones and this one, so
        // that the figure below can subtract what earlier returns already booked and leave only
        // this return's share.
        var cashBack = backed.SelectMany(r => r.Lines).Concat(lines)
            .Where(l => l.ReturnsLineId is not null)
            .GroupBy(l => l.ReturnsLineId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.CashDiscount));

        bool FullyBack(IEnumerable<Guid> ids) => ids.Where(id => !IsReturnLine(id)).All(id => backQuantity[id] == history.Line(id).Line.Quantity);
        decimal BackAmount(IEnumerable<Guid> ids) => ids.Sum(id => backAmount.GetValueOrDefault(id));
        decimal CashBack(IEnumerable<Guid> ids) => ids.Sum(id => cashBack.GetValueOrDefault(id));
        decimal AfterShare(decimal total) => total - share(total);
        decimal BackNet(IReadOnlyCollection<Guid> ids) => AfterShare(BackAmount(ids)) - CashBack(ids);
        decimal SoldNet(IReadOnlyCollection<Guid> ids) => AfterShare(Sold(ids)) - SoldCash(ids);

        var lineIds = history.Lines.Select(l => l.Line.Id).ToList();
        var amount = lines.Sum(l => l.Amount);
        // If the original itself held return lines (negative quantity), its recorded store
        // discount covered those too, so the discount is recomputed from the sold lines alone;
        // otherwise the original's own figure is used as it stands.
        var soldDiscount = lineIds.Any(IsReturnLine) ? share(Sold(lineIds)) : totals.StoreDiscount;
        // Once every sold line is back, the whole original discount is reversed to the cent rather
        // than recomputed, so rounding over several partial returns cannot leave a stray cent. A
        // partial return is capped at the sold discount, and earlier returns' discounts are taken
        // off.
        var storeDiscount = (FullyBack(lineIds) ? -soldDiscount : -Math.Min(soldDiscount, share(-BackAmount(lineIds))))
            - backed.Sum(r => r.Totals.StoreDiscount);
        var cashDiscount = CashBack(lineIds) - backed.Sum(r => r.Totals.CashDiscount);

        // Without a tax profile the invoice had one sales tax over its taxable lines; with one,
        // each authority covers the taxed lines it was charged on.
        var authorityTaxes = new List<(AuthorityTax Authority, List<Guid> Lines)>();
        List<Guid> taxedLines;
        // An empty profile id means the sale had no per-authority detail, so the single sales tax
        // is treated as one authority covering the taxable lines. The "?" id is only a placeholder
        // that earlier returns can match on.
        if (sold.ProfileId.Length == 0)
        {
            taxedLines = history.Original.Lines.Where(l => l.Taxable).Select(l => l.Id).ToList();
            if (totals.Tax != 0m)
            {
                // The placeholder authority is added only when tax was charged; with zero tax
                // there is nothing to reverse.
                authorityTaxes.Add((new AuthorityTax("?", "Sales tax",
                    totals.TaxRatePercent, totals.TaxableAmount, totals.Tax), taxedLines));
            }
        }
        else
        {
            taxedLines = sold.Lines.Where(l => l.IsTaxed).Select(l => l.LineId).ToList();
            foreach (var authority in sold.Authorities)
            {
                authorityTaxes.Add((authority, sold.Lines
                    .Where(l => l.IsTaxed && l.Rates.Any(r => r.AuthorityId == authority.AuthorityId && r.Percent == authority.Percent))
                    .Select(l => l.LineId).ToList()));
            }
        }

        // Same three cases as the store discount: partial returns use the net amount given back, a
        // full return of an original that had return lines uses the recomputed sold net, and a
        // plain full return reverses the original's taxable amount exactly.
        var taxableAmount = (!FullyBack(taxedLines) ? BackNet(taxedLines)
            : taxedLines.Any(IsReturnLine) ? -SoldNet(taxedLines) : -totals.TaxableAmount)
            - backed.Sum(r => r.Totals.TaxableAmount);

        var authorities = new List<AuthorityTax>();
        foreach (var (authority, ids) in authorityTaxes)
        {
            var taxable = ids.Any(IsReturnLine) ? SoldNet(ids) : authority.TaxableAmount;
            var tax = ids.Any(IsReturnLine) ? Money.Round(taxable * authority.Percent / 100m) : authority.Tax;
            decimal backTaxable;
            decimal backTax;
            if (FullyBack(ids))
            {
                backTaxable = -taxable;
                backTax = -tax;
            }
            else
            {
                backTaxable = BackNet(ids);
                // Partial tax is rounded from the net amount coming back, then capped at the
                // authority's tax on the sale. For example, if 9.99 of 10.00 tax is already back
                // and rounding this part gives 0.02, the cap and the subtraction of earlier
                // returns keep the total back at 10.00.
                backTax = -Math.Min(tax, Money.Round(-backTaxable * authority.Percent / 100m));
            }

            // Earlier returns are matched on authority id and percent both, the same key used to
            // find the lines an authority taxed, so a rate change under one authority is counted
            // on its own.
            var earlier = backed.SelectMany(r => r.Totals.TaxDetail.Authorities)
                .Where(a => a.AuthorityId == authority.AuthorityId && a.Percent == authority.Percent).ToList();
            var returned = authority with
            {
                TaxableAmount = backTaxable - earlier.Sum(a => a.TaxableAmount),
                Tax = backTax - earlier.Sum(a => a.Tax),
            };
            // An authority that nets to zero on this return is left out, so a fully returned
            // authority does not show up again as an empty entry on later returns.
            if (returned.TaxableAmount != 0m || returned.Tax != 0m)
            {
                authorities.Add(returned);
            }
        }

        var taxTotal = authorities.Sum(a => a.Tax);
        var resultLines = lines.Select(l =>
        {
            var original = sold.Line(l.ReturnsLineId!.Value);
            if (original is null)
            {
                // A line missing from the tax detail is marked Taxable if it counted as taxed
                // and MarkedNotTaxable if not, so each returned line still gets a result line.
                return new TaxLineResult(l.Id, string.Empty, string.Empty,
                    taxedLines.Contains(l.ReturnsLineId!.Value) ? TaxReason.Taxable : TaxReason.MarkedNotTaxable,
                    string.Empty, l.Amount, Array.Empty<AppliedRate>(), null);
            }

            // The original line's tax result is kept with this return's line id and amount;
            // per-line tax is cleared because tax here is only worked out per authority.
            return original with { LineId = l.Id, Amount = l.Amount, Tax = null };
        }).ToList();

        var taxDetail = sold with
        {
            Lines = resultLines,
            Authorities = authorities,
            TaxableAmount = taxableAmount,
            NonTaxableAmount = amount - storeDiscount - cashDiscount - taxableAmount,
            Tax = taxTotal,
        };

        return new InvoiceTotals(amount, storeDiscount, taxableAmount,
            totals.TaxRatePercent, taxTotal,
            amount - storeDiscount - cashDiscount + taxTotal,
            lines.Sum(l => l.Quantity)) { TaxDetail = taxDetail, CashDiscount = cashDiscount };
    }
}
