using JalmeTia.Core.Sales;

namespace JalmeTia.Core.Tax;

/// <summary>Works out, for one set of lines, the tax on each line, the tax by authority, and the total.</summary>
public static class TaxCalculator
{
    /// <param name="storeDiscountPercent">A discount that covers every line, whole amounts alike (a percentage).</param>
    /// <param name="storeDiscountAmount">The same discount as a dollar amount, from a coupon; takes the place of <paramref name="storeDiscountPercent"/> when given.</param>
    /// <param name="rateOverride">A rate from the register that is used as it is, for the invoice where it is given.</param>
    /// <param name="invoiceExempt">A sale the register has the tax off, tax-exempt: nothing is charged.</param>
    public static InvoiceTotals Calculate(
        TaxSetup setup, IEnumerable<InvoiceLine> lines, decimal storeDiscountPercent,
        decimal? rateOverride, bool invoiceExempt, decimal storeDiscountAmount = 0m, decimal cashDiscount = 0m)
    {
        ArgumentNullException.ThrowIfNull(setup);
        ArgumentNullException.ThrowIfNull(lines);

        var profile = setup.Profile;
        var results = new List<TaxLineResult>();
        var sold = new HashSet<Guid>(); // only what sold bears a share of the cash discount
        decimal subtotal = 0, goodsTotal = 0;
        int itemCount = 0;

        foreach (var line in lines)
        {
            subtotal += line.Amount;
            itemCount += line.Quantity;
            results.Add(TreatLine(setup, line, rateOverride, invoiceExempt));

            if (line.Quantity > 0)
            {
                sold.Add(line.Id);
                goodsTotal += line.Amount;
            }
        }

        // A negative subtotal gives a limit of zero, so a dollar discount can only be given when
        // the subtotal is positive.
        if (storeDiscountAmount < 0 || storeDiscountAmount > Math.Max(0, subtotal))
        {
            throw new ArgumentOutOfRangeException(nameof(storeDiscountAmount),
                "A dollar store discount is never more than the goods.");
        }

        // A nonzero dollar amount wins, and the percent is then ignored entirely.
        var discount = storeDiscountAmount != 0 ? storeDiscountAmount : Money.Percent(subtotal, storeDiscountPercent);

        // The zero check lets a zero cash discount through even when the store discount leaves
        // less than nothing.
        if (cashDiscount < 0 || cashDiscount != Money.Round(cashDiscount) || (cashDiscount != 0 && cashDiscount > subtotal - discount))
        {
            throw new ArgumentOutOfRangeException(nameof(cashDiscount),
                "A cash discount is whole cents, never more than the goods left after the store discount.");
        }

        var taxed = results.Where(l => l.IsTaxed).ToList();
        var perLine = profile.Rounding == TaxRounding.PerLine;
        var groups = perLine ? null : Groups(taxed);

        // The discounts come off before the taxes; each taxed line or group
        // bears a share in proportion to its size.
        var against = perLine
            ? taxed.Select(l => l.Amount).ToList()
            : groups!.Select(g => g.Amount).ToList();

        // In this list a taxed line that did not sell counts as zero, so it lines up index for
        // index with the list above while leaving returns out.
        var goodsUnits = perLine
            ? taxed.Select(l => sold.Contains(l.LineId) ? l.Amount : 0m).ToList()
            : groups!.Select(g => taxed.Where(l => sold.Contains(l.LineId) && Key(l.Rates) == Key(g.Rates)).Sum(l => l.Amount)).ToList();

        // The last slot holds the untaxed rest of the subtotal, so the whole discount is shared
        // out and the untaxed lines take their part. The shares indexed by taxed line or group
        // therefore never add up to the full discount.
        var storeShares = ShareOut(discount, subtotal, against.Append(subtotal - against.Sum()).ToArray());
        // The cash discount is shared only over lines with a positive quantity, so return lines
        // (zero or negative quantity) take none of it.
        var cashShares = ShareOut(cashDiscount, goodsTotal, goodsUnits.Append(goodsTotal - goodsUnits.Sum()).ToArray());
        var shares = storeShares.Select((share, i) => share + cashShares[i]).ToArray();

        var (authorities, withTax) = perLine
            ? PerLine(taxed, results, shares, setup)
            : (PerInvoice(taxed, shares, setup), results);

        var storeTotal = against.Select((part, i) => part - shares[i]).Sum();
        var taxTotal = authorities.Sum(a => a.Tax);

        var exempt = profile.NoSalesTax || invoiceExempt;
        var detail = new TaxResult(
            profile.Id, profile.Name, setup.LocationName, profile.Rounding, profile.NoSalesTax, rateOverride, withTax, authorities,
            storeTotal, subtotal - discount - cashDiscount - storeTotal, taxTotal, profile.ReceiptNote);

        return new InvoiceTotals(
            subtotal,
            discount,
            storeTotal, // wire value: the taxed goods after their share of the discounts
            exempt ? 0m : rateOverride ?? setup.LocationRatePercent,
            taxTotal,
            subtotal - discount - cashDiscount + taxTotal,
            itemCount)
        {
            TaxDetail = detail,
            CashDiscount = cashDiscount
        };
    }

    /// <summary>Why one line is taxed or not, and at which rates.</summary>
    private static TaxLineResult TreatLine(TaxSetup setup, InvoiceLine line, decimal? rateOverride, bool invoiceExempt)
    {
        var category = setup.Category(line.TaxCategoryId);

        TaxLineResult Result(TaxReason why, string text, IReadOnlyList<AppliedRate> applied) =>
            new(line.Id, category.Id, category.Name, why, text, line.Amount, applied, null);

        // The checks run in this order, and the first one that matches names the reason. A profile
        // with no sales tax outranks an exempt invoice, and both outrank the item's own flag.
        if (setup.Profile.NoSalesTax)
        {
            return Result(TaxReason.NoSalesTax, "no sales tax in " + setup.Profile.Name, []);
        }

        if (invoiceExempt)
        {
            return Result(TaxReason.InvoiceExempt, "tax-exempt sale", []);
        }

        if (!line.Taxable)
        {
            return Result(TaxReason.MarkedNotTaxable, "marked not taxable", []);
        }

        var (reason, note, rates) = setup.Treat(category.Id, new TaxLineFacts(line.Quantity, line.UnitPrice, line.Amount));

        // A rate set for the invoice stands in for the profile's rates on a taxed line.
        if (rateOverride is { } invoiceRate && reason is TaxReason.Taxable or TaxReason.OwnRate)
        {
            rates = [new AppliedRate("INVOICE-RATE", "Rate set for this invoice", invoiceRate)];
        }

        return Result(reason, note, rates);
    }

    /// <summary>A store discount, coupon, on a line: its part of the invoice discount, for that line on its own.</summary>
    public static Func<decimal, decimal> StoreShare(decimal percent, decimal amount, decimal goods) =>
        amount != 0m && goods != 0m
            ? part => Money.Round(part * amount / goods)
            : amount != 0m
                ? _ => 0m
                : part => Money.Percent(part, percent);

    /// <summary>Each line's share of the store discount, for that line alone.</summary>
    internal static decimal[] ShareOut(decimal storeDiscount, decimal goods, IReadOnlyList<decimal> parts)
    {
        // If there is no discount, or nothing to share it over, the result is all zeros, one for
        // each part. This keeps the index-wise sums with the other share arrays working.
        if (storeDiscount == 0 || goods == 0)
        {
            return new decimal[parts.Count];
        }

        return Apportion(storeDiscount, parts.Select(p => p * storeDiscount / goods).ToArray());
    }

    private static string Key(IReadOnlyList<AppliedRate> rates) =>
        string.Join('|', rates.Select(r => $"{r.AuthorityId}:{r.Percent}"));

    private static List<(IReadOnlyList<AppliedRate> Rates, decimal Amount)> Groups(IEnumerable<TaxLineResult> taxed)
    {
        var groups = new List<(IReadOnlyList<AppliedRate> Rates, decimal Amount)>();

        foreach (var line in taxed)
        {
            // Groups are kept in the order each rate set first appears. PerInvoice calls this
            // again with the same taxed lines, so its indexes match the shares made from the
            // groups built earlier.
            var at = groups.FindIndex(g => Key(g.Rates) == Key(line.Rates));

            if (at < 0)
            {
                groups.Add((line.Rates, line.Amount));
                continue;
            }

            groups[at] = (groups[at].Rates, groups[at].Amount + line.Amount);
        }

        return groups;
    }

    /// <summary>CA-style: tax on the combined amount at each rate, totalled by authority.</summary>
    private static List<AuthorityTax> PerInvoice(List<TaxLineResult> taxed, decimal[] shares, TaxSetup setup)
    {
        var byAuthority = new List<(AppliedRate Rate, decimal Amount)>();

        foreach (var (group, index) in Groups(taxed).Select((g, i) => (g, i)))
        {
            var (rates, gross) = group;
            var discounted = gross - shares[index];

            foreach (var rate in rates)
            {
                // This compares whole rates, so the same authority at two percents is totalled in
                // two separate entries.
                var at = byAuthority.FindIndex(e => e.Rate == rate);

                if (at < 0)
                {
                    byAuthority.Add((rate, discounted));
                    continue;
                }

                byAuthority[at] = (rate, byAuthority[at].Amount + discounted);
            }
        }

        var exact = byAuthority.Select(e => e.Amount * e.Rate.Percent / 100).ToArray();

        decimal[] taxes;

        if (setup.Profile.Rounding == TaxRounding.BracketTable)
        {
            taxes = byAuthority.Select((e, i) =>
                setup.Profile.BracketTable(e.Rate.AuthorityId, e.Rate.Percent)?.TaxOn(e.Amount)
                ?? Money.Round(exact[i])).ToArray();
        }
        else
        {
            // Rounding happens once, on the invoice's exact tax, and is then spread over the
            // authorities. Each authority's rounded tax can be off by a cent, but the total is
            // not.
            taxes = Apportion(Money.Round(exact.Sum()), exact);
        }

        return Order(setup, byAuthority.Select((e, i) =>
            new AuthorityTax(e.Rate.AuthorityId, e.Rate.AuthorityName, e.Rate.Percent, e.Amount, taxes[i])));
    }

    /// <summary>CO-style: each line's share of the discount off it, then its own tax, totalled by authority.</summary>
    private static (List<AuthorityTax> Authorities, List<TaxLineResult> Lines) PerLine(
        List<TaxLineResult> taxed, List<TaxLineResult> all, decimal[] shares, TaxSetup setup)
    {
        var byAuthority = new List<AuthorityTax>();
        var withTax = new Dictionary<Guid, decimal>();

        foreach (var (line, n) in taxed.Select((l, i) => (l, i)))
        {
            var lineBase = line.Amount - shares[n];
            var exact = line.Rates.Select(r => lineBase * r.Percent / 100).ToArray();
            // Within one line the rounding is done once over all its rates, so the line's tax is a
            // whole number of cents.
            var taxes = Apportion(Money.Round(exact.Sum()), exact);
            withTax[line.LineId] = taxes.Sum();

            for (var i = 0; i < line.Rates.Count; i++)
            {
                var rate = line.Rates[i];
                var at = byAuthority.FindIndex(t => t.AuthorityId == rate.AuthorityId && t.Percent == rate.Percent);

                if (at < 0)
                {
                    byAuthority.Add(new AuthorityTax(rate.AuthorityId, rate.AuthorityName, rate.Percent, lineBase, taxes[i]));
                    continue;
                }

                var existing = byAuthority[at];
                byAuthority[at] = existing with { TaxableAmount = existing.TaxableAmount + lineBase, Tax = existing.Tax + taxes[i] };
            }
        }

        var lines = all.Select(l => withTax.TryGetValue(l.LineId, out var tax) ? l with { Tax = tax } : l).ToList();

        return (Order(setup, byAuthority), lines);
    }

    /// <summary>Rounds exact parts to whole cents that add up to the total.</summary>
    internal static decimal[] Apportion(decimal total, decimal[] exact)
    {
        var rounded = exact.Select(Money.Round).ToArray();

        if (rounded.Length > 0)
        {
            var largest = Array.IndexOf(exact, exact.MaxBy(Math.Abs));
            // Any rounding drift lands on the part with the largest absolute exact value, so the
            // rounded parts always sum to the total. For example, a total of 0.10 split as 0.0333,
            // 0.0333 and 0.0334 rounds to 0.03 each, and the 0.01 left over goes to the third
            // part.
            rounded[largest] += total - rounded.Sum();
        }

        return rounded;
    }

    private static List<AuthorityTax> Order(TaxSetup setup, IEnumerable<AuthorityTax> taxes) =>
        taxes.OrderBy(t => setup.Profile.Authorities.ToList().FindIndex(a => a.Id == t.AuthorityId) is var i && i >= 0 ? i : int.MaxValue)
            .ThenBy(t => t.Percent).ToList();
}
