using System.Globalization;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Returns;
using JalmeTia.Core.Sales;
using JalmeTia.Core.StoredValue;
using JalmeTia.Core.Store;
using JalmeTia.Core.Tax;

namespace JalmeTia.Core.Receipts;

/// <summary>
/// The receipt's lines, fitted to a fixed column width and built once for
/// every copy of the receipt.
/// </summary>
public static class ReceiptBuilder
{
    /// <summary>The receipt printer's width in columns.</summary>
    public const int DefaultWidth = 42;

    /// <summary>
    /// The closing line under a card fee: what went onto the card.
    /// </summary>
    public const string ChargedToCardLabel = "  Charged to card";

    /// <summary>The refund's words for the line above.</summary>
    public const string RefundedToCardLabel = "  Refunded to card";

    /// <summary>
    /// The receipt as printed: store name, its address and the text above,
    /// the invoice number, date and station, any edited, void or return
    /// banner, the customer, then one line per item with its dealer code and
    /// description and a calculation line with the amount and tax marker
    /// (<c>T</c>). Gift cards sold follow, then the subtotal, store and cash
    /// discounts, tax, gift cards and the total. Each tender comes next with
    /// its card fee and any balance left, then change, the item count and the
    /// footer. Every line fits the width. <c>Edited</c> adds an
    /// "*** EDITED ***" banner and an "E" after the invoice number.
    /// </summary>
    public static Receipt Build(
        CompletedSale sale,
        StoreSettings store,
        int width = DefaultWidth,
        IReadOnlyDictionary<string, decimal>? balancesLeft = null,
        bool edited = false)
    {
        ArgumentNullException.ThrowIfNull(sale);
        ArgumentNullException.ThrowIfNull(store);
        var lines = new List<ReceiptLine>(Lines(store.StoreName, width, string.Empty, ReceiptLineStyle.Heading));
        // Where an inserted banner or return line goes, so it lands after the
        // store header whichever builder step puts the customer block first.
        var headerLength = lines.Count;
        lines.AddRange(store.AddressLines.Select(l => new ReceiptLine(Fit(l, width), ReceiptLineStyle.Normal)));
        lines.AddRange(TextAboveLines(store, width));
        // The invoice number and date share one row when they fit, and fall
        // back to two lines when they do not.
        var invoice = $"Invoice {sale.Number}{(edited ? "E" : string.Empty)}";
        var date = sale.CompletedAt.ToString("ddd dd MMM yyyy HH:mm", CultureInfo.InvariantCulture);
        // The 1 is the single space Pair puts between the two parts.
        if (invoice.Length + 1 + date.Length <= width)
        {
            lines.Add(new ReceiptLine(Pair(invoice, date, width)));
        }
        else
        {
            lines.Add(new ReceiptLine(invoice));
            lines.Add(new ReceiptLine(Fit(date, width)));
        }
        lines.Add(new ReceiptLine(Fit(sale.StationName, width)));
        if (edited)
        {
            // Every banner is inserted at the same index, so one inserted later lands above one
            // inserted earlier. On an edited void, the VOID banner therefore sits above EDITED,
            // both directly under the store name.
            lines.Insert(headerLength, new ReceiptLine("*** EDITED ***", ReceiptLineStyle.Heading));
        }

        // A void prints its own banner only when it also names the invoice it voids. A sale with
        // Void set but no ReturnOf falls through to the no-receipt check below.
        if (sale.Void is { } voided && sale.ReturnOf is { } voidedFrom)
        {
            lines.Insert(headerLength, new ReceiptLine("*** VOID ***", ReceiptLineStyle.Heading));
            lines.Add(new ReceiptLine(Fit($"Void of invoice {voidedFrom}", width)));
            lines.Add(new ReceiptLine(Fit($"Approved by {voided.ApprovedBy.Name}", width)));
        }
        else if (sale.ReturnOf is { } returnOf)
        {
            lines.Insert(headerLength, new ReceiptLine("*** RETURN ***", ReceiptLineStyle.Heading));
            lines.AddRange(Lines($"Return of invoice {returnOf}", width, "  "));
        }
        else if (sale.NoReceipt is { } refund)
        {
            lines.Insert(headerLength, new ReceiptLine("*** RETURN ***", ReceiptLineStyle.Heading));
            lines.Add(new ReceiptLine(Fit("No receipt", width)));
            lines.Add(new ReceiptLine(Fit($"Approved by {refund.ApprovedBy.Name}", width)));
        }

        if (sale.Customer is { } customer)
        {
            lines.AddRange(Lines($"Customer: {customer.Name}", width, "  "));
        }

        lines.Add(new ReceiptLine(string.Empty, ReceiptLineStyle.Rule));
        foreach (var line in sale.Lines)
        {
            lines.Add(new ReceiptLine(Fit($"{line.DealerCode} {line.Description}", width)));
            // Invariant culture keeps the quantity's decimal separator the same on every till.
            var calculation = string.Create(CultureInfo.InvariantCulture, $"  {line.Quantity} @ {Money.Format(line.UnitPrice)}");
            // A taxed line carries a T. The tax detail decides when it has the
            // line; otherwise the line's own taxable flag does.
            var tax = (sale.Totals.TaxDetail.Line(line.Id)?.IsTaxed ?? line.Taxable) ? " T" : "  ";
            if (line.DiscountIsDealerSale)
            {
                lines.Add(new ReceiptLine(Pair(calculation, Money.Format(line.ListAmount) + tax, width)));
                // The discount as money, under the list amount.
                lines.Add(new ReceiptLine(Pair(
                    string.Create(CultureInfo.InvariantCulture, $"  {line.DealerCode} sale {line.DiscountPercent:0.##}% off"),
                    Money.Format(-line.DiscountAmount) + "  ",
                    width)));
            }
            else
            {
                // "Less N%" when a percentage is in play; on the dollar path the
                // percentage is zero, so the discount amount prints instead.
                if (line.DiscountPercent != 0)
                {
                    calculation += string.Create(CultureInfo.InvariantCulture, $" less {line.DiscountPercent:0.##}%");
                }
                else if (line.HasDollarDiscount)
                {
                    calculation += $" less {Money.Format(Math.Abs(line.DiscountAmount))}";
                }

                lines.Add(new ReceiptLine(Pair(calculation, Money.Format(line.Amount) + tax, width)));
            }
        }

        foreach (var balanceCheck in sale.GiftCards)
        {
            // A void takes the cards back off; otherwise a reload shows what
            // went onto the card and a new card shows its amount.
            if (sale.IsVoid)
            {
                lines.Add(new ReceiptLine(Pair(balanceCheck.Card.Label, Money.Format(balanceCheck.Amount) + "  ", width)));
                lines.Add(new ReceiptLine(Fit("  taken back off the card", width)));
                continue;
            }

            if (balanceCheck.Reload)
            {
                lines.Add(new ReceiptLine(Fit(balanceCheck.Card.Label, width)));
                lines.Add(new ReceiptLine(Pair("  loaded onto it", Money.Format(balanceCheck.Amount) + "  ", width)));
                // The balance after the load: what the card holds now.
                if (balancesLeft is not null && balancesLeft.TryGetValue(balanceCheck.Card.AccountId, out var loaded))
                {
                    lines.Add(new ReceiptLine(Pair("  new balance", Money.Format(loaded), width)));
                }
            }
            else
            {
                lines.Add(new ReceiptLine(Pair(balanceCheck.Card.Label, Money.Format(balanceCheck.Amount) + "  ", width)));
            }

            // Printed under every gift card that is not voided, whether it was reloaded or new.
            lines.Add(new ReceiptLine(Fit("  not taxed: tax is paid when it is spent", width)));
        }

        if (sale.LayawayOf is not null && sale.IsVoid)
        {
            lines.Add(new ReceiptLine(Fit("Layaway pick-up voided - it is open again", width)));
        }
        else if (sale.LayawayOf is not null)
        {
            lines.Add(new ReceiptLine(Fit("Layaway paid in full - the goods are yours", width)));
        }

        lines.Add(new ReceiptLine(string.Empty, ReceiptLineStyle.Rule));
        var totals = sale.Totals;
        lines.Add(new ReceiptLine(Pair("Subtotal", Money.Format(totals.Subtotal), width)));
        // The store discount as dollars, with its percentage when it was not
        // given as a dollar amount.
        if (totals.StoreDiscount != 0)
        {
            lines.Add(new ReceiptLine(Pair(sale.StoreDiscountAmount != 0 ? "Store discount" : string.Create(CultureInfo.InvariantCulture, $"Store discount {sale.StoreDiscountPercent:0.##}%"),
                Money.Format(-totals.StoreDiscount), width)));
        }

        // The cash discount comes out under the subtotal too.
        lines.AddRange(CashDiscountLines(sale, width));
        AddTax(lines, sale, width);
        // Gift cards sold on this sale are added to the bill after tax, so they
        // get a line of their own.
        if (totals.GiftCards != 0)
        {
            lines.Add(new ReceiptLine(Pair("Gift cards", Money.Format(totals.GiftCards), width)));
        }

        // A return's total is negated here, as each tender's amount is below, so the refund prints
        // with the sign flipped from the stored total. Void is tested before return, so a voided
        // sale reads VOIDED even when it is also a return.
        lines.Add(new ReceiptLine(Pair(sale.IsVoid ? "VOIDED" : sale.IsReturn ? "REFUND" : "TOTAL", Money.Format(sale.IsReturn ? -totals.Total : totals.Total), width), ReceiptLineStyle.Heading));
        foreach (var tender in sale.Tenders)
        {
            string label;
            switch (tender.Kind)
            {
                // The cases are tried in order and the first match wins. A voided card leg whose
                // reference matches RefundOf is caught here, before the separate-machine and
                // return cases that would otherwise also match it.
                case TenderKind.Card when sale.IsVoid && !tender.SeparateMachine && tender.Card?.ProcessorReference == tender.RefundOf:
                    // A voided card leg that goes back under the sale's own
                    // reference.
                    label = $"{tender.Card?.Masked} voided ref {tender.RefundOf}";
                    break;
                case TenderKind.Card when tender.SeparateMachine:
                    // A card run on its own terminal: its label says so.
                    label = tender.Label;
                    break;
                // This must come before the general card-return case below, which would print an
                // empty reference.
                case TenderKind.Card when sale.IsReturn && tender.Card is { HasReference: false } unreferenced:
                    // A card refund with no processor reference says so.
                    label = $"{unreferenced.Masked} refunded, no ref";
                    break;
                case TenderKind.Card when sale.IsReturn:
                    label = $"{tender.Card?.Masked} refund ref {tender.Card?.ProcessorReference}";
                    break;
                case TenderKind.Cash when sale.IsVoid && tender.RefundOf is not null:
                    // Cash handed back on a void says whether it stands in for
                    // a check or a card.
                    label = tender.RefundOf == "check" ? "Cash back for the check" : "Cash back for the card";
                    break;
                case TenderKind.Cash when sale.IsReturn:
                    label = "Cash back";
                    break;
                case TenderKind.Cash:
                    label = "Cash";
                    break;
                case TenderKind.Check when sale.IsVoid:
                    // A voided check payment hands the check back.
                    label = tender.CheckNumber is null ? "Check handed back" : $"Check #{tender.CheckNumber} handed back";
                    break;
                case TenderKind.Check when tender.CheckNumber is not null:
                    label = $"Check #{tender.CheckNumber}";
                    break;
                case TenderKind.Check:
                    label = "Check";
                    break;
                case TenderKind.Layaway when sale.IsVoid:
                    label = "Back onto the layaway";
                    break;
                case TenderKind.Layaway:
                    label = $"Layaway payments";
                    break;
                case TenderKind.GiftCard when sale.IsReturn:
                    // A gift card leg on a sale leaves what the bill was paid with; on a
                    // return it puts back onto one, so the line says that.
                    label = $"Back onto {tender.StoredValue?.Label}";
                    break;
                case TenderKind.StoreCredit when sale.IsReturn:
                    label = $"Back onto {tender.StoredValue?.Label}";
                    break;
                case TenderKind.GiftCard:
                case TenderKind.StoreCredit:
                    label = tender.StoredValue?.Label ?? "Stored value";
                    break;
                default:
                    label = $"{tender.Card?.Masked} ref {tender.Card?.ProcessorReference}";
                    break;
            }

            lines.Add(new ReceiptLine(Pair(label, Money.Format(sale.IsReturn ? -tender.Amount : tender.Amount), width)));
            // A cash tender that carries a card fee shows the fee on a line of
            // its own.
            if (tender.Kind == TenderKind.Cash && VoidPlan.CardFeeInCash(tender) is > 0 and var offered)
            {
                lines.Add(new ReceiptLine(Fit($"  with its card fee {Money.Format(offered)}", width)));
            }
            else
            {
                // A card tender's fee is part of what it cost the customer, so the
                // receipt shows the charge too.
                lines.AddRange(CardFeeLines(tender.Card, width, sale.IsReturn));
                // A simulated card leg is marked as such.
                lines.AddRange(CardPayment.MarkIfSimulated(tender.Card));
            }

            // The balance the card holds after this payment.
            if (tender.StoredValue is { } onCard
                && balancesLeft is not null
                && balancesLeft.TryGetValue(onCard.AccountId, out var left))
            {
                lines.Add(new ReceiptLine(Pair("  balance left", Money.Format(left), width)));
            }
        }

        if (sale.ChangeDue > 0)
        {
            lines.Add(new ReceiptLine(Pair("Change", Money.Format(sale.ChangeDue), width)));
        }

        // The count is negated on a void or return, which prints the returned items as a positive
        // number.
        lines.Add(new ReceiptLine(sale.IsVoid
            ? string.Create(CultureInfo.InvariantCulture, $"{-totals.ItemCount} items - the sale is voided")
            : sale.IsReturn ? string.Create(CultureInfo.InvariantCulture, $"{-totals.ItemCount} items returned") : string.Create(CultureInfo.InvariantCulture, $"{totals.ItemCount} items")));
        lines.Add(new ReceiptLine(string.Empty, ReceiptLineStyle.Rule));
        lines.AddRange(FooterLines(store, width));

        // The store's logo and font ride along with the receipt.
        return new Receipt(sale.Number, lines, width)
        {
            Logo = store.ReceiptLook.Logo,
            Font = store.ReceiptLook.Font,
        };
    }

    /// <summary>
    /// The store's signing-off text, one heading line per line of it,
    /// wrapped to the width.
    /// </summary>
    public static IEnumerable<ReceiptLine> FooterLines(StoreSettings store, int width = DefaultWidth)
    {
        ArgumentNullException.ThrowIfNull(store);
        var footer = store.ReceiptFooter ?? string.Empty;
        // A footer that fits on one line prints as it is, an empty one too.
        if (!footer.Contains('\n', StringComparison.Ordinal) && footer.Length <= width)
        {
            return [new ReceiptLine(footer, ReceiptLineStyle.Heading)];
        }

        return [.. ReceiptLook.LinesOf(footer).SelectMany(l => Wrap(l, width, string.Empty)).Select(l => new ReceiptLine(l, ReceiptLineStyle.Heading))];
    }

    /// <summary>
    /// The store's text above the customer block, one centred receipt line
    /// per line of it, wrapped to the width.
    /// </summary>
    public static IEnumerable<ReceiptLine> TextAboveLines(StoreSettings store, int width = DefaultWidth)
    {
        ArgumentNullException.ThrowIfNull(store);
        return [.. ReceiptLook.LinesOf(store.ReceiptLook.TextAbove).SelectMany(l => Wrap(l, width, string.Empty)).Select(l => new ReceiptLine(l, ReceiptLineStyle.Centred))];
    }

    /// <summary>
    /// The store's card fee under a tender that attracted one.
    /// <para>
    /// When both the shop and the terminal add a part, each part gets a line
    /// of its own; otherwise one line carries the whole fee under its label.
    /// The amount charged to (or refunded to) the card closes the block. On a
    /// refund each label says "back".
    /// </para>
    /// </summary>
    public static IEnumerable<ReceiptLine> CardFeeLines(CardPayment? card, int width = DefaultWidth, bool refund = false)
    {
        // Written as !(Fee > 0) so that any fee that is not positive gives no lines.
        if (card is null || !(card.Fee > 0))
        {
            return [];
        }

        var name = card.FeeName ?? "Card fee";
        var through = refund ? " back" : string.Empty;   // "Surcharge back" on a return
        (string Label, decimal Amount)[] parts = card.TerminalFee > 0 && card.ShopFee > 0
            ? [(ShopCardFees.Describe(name, card.FeePercent) + through, card.ShopFee),
               ($"{name} added by the terminal{through}", card.TerminalFee)]
            : [(card.FeeLabel + through, card.Fee)];

        var lines = new List<ReceiptLine>();
        foreach (var (label, amount) in parts)
        {
            var text = $"  {label}";
            var value = Money.Format(amount);
            // The 1 is Pair's separating space. When the label and amount do not fit together, the
            // amount goes on a line of its own in the same right-hand column.
            if (text.Length + 1 + value.Length <= width)
            {
                lines.Add(new ReceiptLine(Pair(text, value, width)));
            }
            else
            {
                // A long fee name: wrap the label, keep the amount's column.
                lines.AddRange(Wrap(text, width, "    ").Select(l => new ReceiptLine(l)));
                lines.Add(new ReceiptLine(Pair(string.Empty, value, width)));
            }
        }

        // The closing line shows the card's full amount, not the fee.
        lines.Add(new ReceiptLine(Pair(refund ? RefundedToCardLabel : ChargedToCardLabel, Money.Format(card.Amount), width)));
        return lines;
    }

    /// <summary>
    /// The cash discount's lines under the subtotal: its label beside the
    /// amount, and, when some of the bill was paid a way the terms do not
    /// cover, a note naming the tenders it came off.
    /// </summary>
    public static IEnumerable<ReceiptLine> CashDiscountLines(CompletedSale sale, int width = DefaultWidth)
    {
        ArgumentNullException.ThrowIfNull(sale);
        // No lines when either the total carries no cash discount or the sale has no cash-discount
        // terms.
        if (sale.Totals.CashDiscount == 0 || sale.CashDiscount is not { } cash)
        {
            return [];
        }

        var lines = new List<ReceiptLine>();
        var label = cash.Label;
        var value = Money.Format(-sale.Totals.CashDiscount);
        if (label.Length + 1 + value.Length <= width)
        {
            lines.Add(new ReceiptLine(Pair(label, value, width)));
        }
        else
        {
            // A long label: wrap it, keep the amount's column.
            lines.AddRange(Wrap(label, width, "  ").Select(l => new ReceiptLine(l)));
            lines.Add(new ReceiptLine(Pair(string.Empty, value, width)));
        }

        // When the discount is less than the full rate on the bill and some
        // tender is not covered by the terms, a note says which tenders it was
        // taken off. A return prints no such note.
        var tenderedPart = Money.Round((sale.Totals.Subtotal - sale.Totals.StoreDiscount) * cash.Terms.Percent / 100m);
        if (!sale.IsReturn && sale.Totals.CashDiscount < tenderedPart && sale.Tenders.Any(t => !cash.Terms.Eligible(t.Kind)))
        {
            lines.AddRange(Wrap($"  on the part paid by {cash.Terms.TendersText}", width, "    ")
                .Select(l => new ReceiptLine(l)));
        }

        return lines;
    }

    // One line when the text fits, wrapped lines when it does not.
    private static IEnumerable<ReceiptLine> Lines(string text, int width, string indent, ReceiptLineStyle style = ReceiptLineStyle.Normal)
        => text.Length <= width
            ? [new ReceiptLine(text, style)]
            : Wrap(text, width, indent).Select(l => new ReceiptLine(l, style));

    /// <summary>
    /// Breaks text onto lines of at most <paramref name="width"/> characters
    /// (the next words on an indented continuation). Words longer than the
    /// width are hard-broken; no text is lost.
    /// </summary>
    private static IEnumerable<string> Wrap(string text, int width, string indent)
    {
        width = Math.Max(1, width);
        // An indent as wide as the line is dropped. Otherwise each hard-broken remainder would be
        // at least the width again and the loop below could not shorten it.
        indent = indent.Length >= width ? string.Empty : indent;
        // A line that already opens with spaces keeps them as its lead.
        var layout = text.TrimStart();
        // The lead is whatever whitespace the text opens with, so "  Customer: x" keeps its
        // two-space indent on the first line. A lead as wide as the line is dropped so that a word
        // can still fit.
        var lead = text[..^layout.Length];
        lead = lead.Length >= width ? string.Empty : lead;
        var line = lead;
        foreach (var word in layout.Split(' '))
        {
            // While the line holds only its lead or indent, the word joins with no space, so a
            // line never opens with an extra blank.
            var combined = line.Trim().Length == 0 ? line + word : line + " " + word;
            if (combined.Length <= width)
            {
                line = combined;
                continue;
            }

            // A word that starts a fresh line takes the continuation indent. A word that overflows
            // an empty line keeps that line's lead instead.
            var piece = line.Trim().Length == 0 ? line + word : indent + word;
            if (line.Trim().Length > 0)
            {
                yield return line;
            }

            // The hard break for words longer than the width. Each cut is exactly width
            // characters, and the rest carries the indent. For example, at width 10 with indent "
            // ", a 25-character word yields 10 characters, then "  " plus the next 8, then "  "
            // plus the last 7.
            while (piece.Length > width)
            {
                yield return piece[..width];
                piece = indent + piece[width..];
            }

            line = piece;
        }

        // A line holding only whitespace is never returned, so empty or all-blank text yields no
        // lines.
        if (line.Trim().Length > 0)
        {
            yield return line;
        }
    }

    // The tax lines, then the untaxed amount with the reason for each
    // untaxed line.
    private static void AddTax(List<ReceiptLine> lines, CompletedSale sale, int width)
    {
        var totals = sale.Totals;
        var tax = totals.TaxDetail;
        // No sales tax on this bill: the receipt prints the note instead of a
        // tax line.
        if (tax.NoSalesTax)
        {
            // With no sales tax, the tax lines and untaxed breakdown are all skipped.
            lines.Add(new ReceiptLine(Fit(tax.ReceiptNote ?? "No sales tax.", width)));
            return;
        }

        // An exempt sale prints only the tax amount and skips the untaxed breakdown.
        if (sale.TaxExempt)
        {
            lines.Add(new ReceiptLine(Pair("Tax (exempt)", Money.Format(totals.Tax), width)));
            return;
        }

        // Several authorities get a line each; otherwise one line at the one
        // authority's rate, or at the bill's rate when there is none.
        if (tax.Authorities.Count > 1)
        {
            foreach (var authority in tax.Authorities)
            {
                lines.Add(new ReceiptLine(Pair(
                    string.Create(CultureInfo.InvariantCulture, $"{authority.AuthorityName} tax {authority.Percent:0.####}%"), Money.Format(authority.Tax), width)));
            }
        }
        else
        {
            // With no authority listed, the bill's overall rate is shown.
            var rate = tax.Authorities.Count == 1 ? tax.Authorities[0].Percent : totals.TaxRatePercent;
            lines.Add(new ReceiptLine(Pair(string.Create(CultureInfo.InvariantCulture, $"Tax {rate:0.####}%"), Money.Format(totals.Tax), width)));
        }

        var notTaxed = tax.Lines.Where(l => !l.IsTaxed).ToList();
        // The note needs both an untaxed line and a nonzero untaxed amount.
        if (notTaxed.Count > 0 && tax.NonTaxableAmount != 0)
        {
            lines.Add(new ReceiptLine(Pair("Not taxed", Money.Format(tax.NonTaxableAmount), width)));
            // Each reason prints once, however many lines share it.
            foreach (var why in notTaxed.Select(Why).Distinct(StringComparer.Ordinal))
            {
                lines.Add(new ReceiptLine(Fit($"  {why}", width)));
            }
        }
    }

    /// <summary>One line's reason under the Not taxed line.</summary>
    private static string Why(TaxLineResult line)
        => line.Reason == TaxReason.MarkedNotTaxable ? "marked not taxable" : $"{line.CategoryName} - exempt";

    /// <summary>Left text and right text on one line, as wide as the receipt.</summary>
    private static string Pair(string left, string right, int width)
    {
        // The right text takes its own length plus one separating space, and the left is cut and
        // padded into the rest. For example, at width 42 with "12.50" on the right, the gap is 36,
        // so the line is 36 + 1 + 5 = 42 characters. When the right text is at least as wide as
        // the receipt, the gap clamps to 1 and the line runs past the width.
        var gap = width - right.Length - 1;
        return $"{Fit(left, Math.Max(1, gap)).PadRight(Math.Max(1, gap))} {right}";
    }

    /// <summary>
    /// Cuts to the width rather than wrapping, so the end of an overlong single-line field is
    /// dropped.
    /// </summary>
    private static string Fit(string text, int width) => text.Length <= width ? text : text[..width];
}
