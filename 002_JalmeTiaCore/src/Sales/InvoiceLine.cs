using System.Globalization;

namespace JalmeTia.Core.Sales;

/// <summary>One line of an invoice: an item being sold, or a return of an earlier sale.</summary>
/// <remarks>
/// <para>There is no separate return flavour of a line. A return line is an ordinary line
/// whose quantity is negative.</para>
/// </remarks>
public sealed record InvoiceLine
{
    /// <summary>The Dealer field's width on a posted line.</summary>
    public const int DealerFieldMaxLength = 40;

    /// <summary>The Inventory # field's entry limit.</summary>
    public const int InventoryNumberMaxLength = 20;

    /// <summary>The largest quantity of one item that is taken without a second look; anything
    /// bigger is flagged by <see cref="IsLargeQuantity"/>.</summary>
    public const int LargeQuantityThreshold = 5;

    /// <summary>The reason a line cannot be taken without a vendor code.</summary>
    public const string VendorNeeded = "A vendor code is needed.";

    /// <summary>The line's identity, assigned at construction.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    private InvoiceLine(string dealerCode, string typeCode, string description,
        int quantity, decimal unitPrice, decimal discountPercent, bool taxable, string? taxCategoryId,
        decimal? amount = null, decimal discountOff = 0m)
    {
        DealerCode = dealerCode;
        TypeCode = typeCode;
        Description = description;
        Quantity = quantity;
        UnitPrice = unitPrice;
        DiscountPercent = discountPercent;
        DiscountOff = discountOff;
        Taxable = taxable;
        TaxCategoryId = taxCategoryId;
        // Only a freshly built line computes its amount here. Restore, Voided and ReturnOf pass an
        // amount in, so a stored or derived amount is never recomputed. Passing quantity as
        // ofQuantity applies the whole dollar discount to the whole line.
        Amount = amount ?? CalculateAmount(quantity, unitPrice, discountPercent, discountOff, quantity);
    }

    /// <summary>The vendor (dealer) who supplied the item.</summary>
    public string DealerCode { get; }

    /// <summary>The unit's type code, upper-cased; null when none was given.</summary>
    public string? TypeCode { get; init; }

    /// <summary>What is sold.</summary>
    public string Description { get; init; }

    /// <summary>A negative quantity is a return of goods.</summary>
    public int Quantity { get; }

    public decimal UnitPrice { get; }

    /// <summary>The line's discount as a percentage, 0–100.
    /// A line carries one discount: a percent (this field) or dollars off (<see cref="DiscountOff"/>),
    /// never both — <see cref="Create"/> refuses the combination.</summary>
    public decimal DiscountPercent { get; }

    /// <summary>The line's discount as dollars off the whole line — zero when the line's discount
    /// is a percent or none at all. Whole cents.</summary>
    public decimal DiscountOff { get; }

    /// <summary>The confirmed discount's approval, if any.</summary>
    public DiscountApproval? DiscountApproval { get; init; }

    /// <summary>Whether the discount is dollars off rather than a percent.</summary>
    public bool HasDollarDiscount => DiscountOff != 0m;

    public bool Taxable { get; init; }

    /// <summary>The tax category assigned to the line; null for the default.</summary>
    public string? TaxCategoryId { get; init; }

    /// <summary>What the line costs, in whole cents.</summary>
    public decimal Amount { get; }

    /// <summary>The dealer's sale percent carried by the line, if any.</summary>
    public decimal? DealerSalePercent { get; init; }

    /// <summary>Set on a return line: the id of the original sale line being returned.</summary>
    public Guid? ReturnsLineId { get; init; }

    /// <summary>The Dealer # field, at most <see cref="DealerFieldMaxLength"/> characters.</summary>
    public string? DealerField { get; init; }

    /// <summary>The dealer's inventory # for the unit on the line, at most
    /// <see cref="InventoryNumberMaxLength"/> characters.</summary>
    public string? InventoryNumber { get; init; }

    /// <summary>The normalised Inventory # container — blank to none, at most
    /// <see cref="InventoryNumberMaxLength"/> characters.</summary>
    /// <exception cref="ArgumentException">The text is longer than
    /// <see cref="InventoryNumberMaxLength"/>.</exception>
    public static string? NormaliseInventoryNumber(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        var normalised = text.Trim();
        if (normalised.Length > InventoryNumberMaxLength)
        {
            throw new ArgumentException($"The Inventory # holds at most {InventoryNumberMaxLength} characters.", nameof(text));
        }
        return normalised;
    }

    /// <summary>The normalised Dealer # container — blank to none, at most
    /// <see cref="DealerFieldMaxLength"/> characters.</summary>
    /// <exception cref="ArgumentException">The text is longer than
    /// <see cref="DealerFieldMaxLength"/>.</exception>
    public static string? NormaliseDealerField(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        var normalised = text.Trim();
        if (normalised.Length > DealerFieldMaxLength)
        {
            throw new ArgumentException($"The Dealer field holds at most {DealerFieldMaxLength} characters.", nameof(text));
        }
        return normalised;
    }

    /// <summary>The cash-payment share of this line, in whole cents; zero unless one was recorded.</summary>
    public decimal CashDiscount { get; init; }

    /// <summary>Whether the line's current percent is its dealer sale percent.</summary>
    public bool DiscountIsDealerSale =>
        DealerSalePercent is decimal sale && sale != 0m && sale == DiscountPercent;

    /// <summary>Whether the line carries a dealer sale percent that differs from its current percent.</summary>
    public bool DealerSaleOverridden =>
        DealerSalePercent is decimal sale && sale != DiscountPercent;

    /// <summary>What the quantity at its unit price totals before any discount, in whole
    /// cents. Distinct from <see cref="Amount"/>, which is what the line <i>costs</i>.</summary>
    public decimal ListAmount => CalculateAmount(Quantity, UnitPrice, 0m);

    /// <summary>The discount as the screen prints it: a percent with up to two places and the
    /// invariant point, or for dollars off what the line saved: "10.00 off".</summary>
    public string DiscountText =>
        HasDollarDiscount
            ? Money.Format(Math.Abs(DiscountAmount)) + " off"
            : DiscountPercent == 0m
                ? string.Empty
                : DiscountPercent.ToString("0.##", CultureInfo.InvariantCulture) + "%";

    /// <summary>What the discount took off the line, in whole cents: list total less charged
    /// amount.</summary>
    public decimal DiscountAmount => ListAmount - Amount;

    /// <summary>Whether the quantity, sale or return, is above <see cref="LargeQuantityThreshold"/>.</summary>
    public bool IsLargeQuantity => Math.Abs(Quantity) > LargeQuantityThreshold;

    /// <summary><c>quantity × unitPrice × (100 − discount%) ÷ 100</c>, rounded to whole cents.</summary>
    public static decimal CalculateAmount(int quantity, decimal unitPrice, decimal discountPercent) =>
        Money.Round(quantity * unitPrice * (100m - discountPercent) / 100m);

    /// <summary>The percent computation less the line's dollar discount spread over
    /// <paramref name="ofQuantity"/> units and rounded once.</summary>
    public static decimal CalculateAmount(int quantity, decimal unitPrice, decimal discountPercent,
        decimal discountOff, int ofQuantity)
    {
        // With no dollar discount this is the plain percent formula. A zero quantity costs
        // nothing, so there is nothing to spread.
        if (discountOff == 0m || quantity == 0)
        {
            return CalculateAmount(quantity, unitPrice, discountPercent);
        }
        // The dollar discount is spread in proportion before any rounding. For example, 10.00 off
        // a line of 3 gives 3.333… for 1 unit and 10.00 for all 3.
        var perLine = discountOff * quantity / ofQuantity;
        // Rounding happens once, after the spread share is taken off. For 3 at 5.00 with 10.00
        // off, the line costs 15.00 − 10.00 = 5.00.
        return Money.Round(quantity * unitPrice * (100m - discountPercent) / 100m - perLine);
    }

    /// <summary>The only way to build a sale line: hold the keyboard rules, then compute the
    /// amount, so an <see cref="InvoiceLine"/> that exists is one the screen could have produced.</summary>
    /// <exception cref="ArgumentException">The input fails <see cref="Validate"/>.</exception>
    public static InvoiceLine Create(string dealerCode, string? typeCode, string description,
        int quantity, decimal unitPrice, decimal discountPercent = 0m, bool taxable = true,
        string? taxCategoryId = null, decimal discountOff = 0m)
    {
        // The general input checks run first, so their message wins over any dollar-discount
        // message.
        var problem = Validate(dealerCode, description, quantity, unitPrice, discountPercent)
            ?? DiscountProblem(quantity, unitPrice, discountPercent, discountOff);
        if (problem is not null)
        {
            throw new ArgumentException(problem);
        }

        // Codes are stored trimmed: the type code is also upper-cased, and a blank type code or
        // tax category becomes null.
        return new InvoiceLine(
            Dealer.NormaliseCode(dealerCode),
            string.IsNullOrWhiteSpace(typeCode) ? null : typeCode.Trim().ToUpperInvariant(),
            description.Trim(), quantity, unitPrice, discountPercent, taxable,
            string.IsNullOrWhiteSpace(taxCategoryId) ? null : taxCategoryId.Trim(), discountOff: discountOff);
    }

    /// <summary>The first thing wrong with a dollar discount, or <c>null</c> when it is acceptable:
    /// whole cents, not below zero, not beside a percent, only on goods sold, and no more than
    /// the line's list total.</summary>
    public static string? DiscountProblem(int quantity, decimal unitPrice, decimal discountPercent, decimal discountOff)
    {
        if (discountOff == 0m)
        {
            return null;
        }
        if (discountOff < 0m)
        {
            return "A dollar discount cannot be below zero.";
        }
        // A dollar discount with a fraction of a cent is refused rather than rounded.
        if (discountOff != Money.Round(discountOff))
        {
            return "A dollar discount must be whole cents.";
        }
        if (discountPercent != 0m)
        {
            return "A line takes a percent or a dollar discount, not both.";
        }
        // Return lines take no dollar discount of their own. Voided and ReturnOf copy the sold
        // line's DiscountOff without coming through here.
        if (quantity <= 0)
        {
            return "A dollar discount is for goods sold, not goods coming back.";
        }
        // This is compared against the undiscounted total. A zero unit price therefore refuses any
        // dollar discount.
        var listTotal = CalculateAmount(quantity, unitPrice, 0m);
        return discountOff > listTotal
            ? $"A dollar discount cannot be more than the line: at most {Money.Format(listTotal)}."
            : null;
    }

    /// <summary>The first thing wrong with raw line input, or <c>null</c> when the input is acceptable.</summary>
    public static string? Validate(string dealerCode, string description, int quantity, decimal unitPrice, decimal discountPercent)
    {
        if (string.IsNullOrWhiteSpace(dealerCode))
        {
            return VendorNeeded;
        }
        if (string.IsNullOrWhiteSpace(description))
        {
            return "A description is needed.";
        }
        return NumbersProblem(quantity, unitPrice, discountPercent);
    }

    /// <summary>The first thing wrong with raw item numbers, without the checks
    /// <see cref="Validate"/> adds for the dealer and description.</summary>
    public static string? NumbersProblem(int quantity, decimal unitPrice, decimal discountPercent)
    {
        // A zero quantity would be neither a sale nor a return.
        if (quantity == 0)
        {
            return "Quantity cannot be zero.";
        }
        // A refund is shown by the quantity's sign, never by the price's.
        if (unitPrice < 0)
        {
            return "Price cannot be negative; use a negative quantity for a return.";
        }
        if (unitPrice != Money.Round(unitPrice))
        {
            return "Price must be whole cents.";
        }
        // At 100 the line costs nothing; above 100 the amount would turn negative on a sale.
        if (discountPercent is < 0 or > 100)
        {
            return "Discount must be between 0 and 100 percent.";
        }
        return null;
    }

    /// <summary>Rebuilds a line from stored data, keeping the recorded amount as stored.</summary>
    public static InvoiceLine Restore(Guid id, string dealerCode, string? typeCode, string description,
        int quantity, decimal unitPrice, decimal discountPercent, bool taxable,
        string? taxCategoryId, decimal amount, decimal? dealerSalePercent, Guid? returnsLineId,
        string? dealerField = null, decimal discountOff = 0m, DiscountApproval? discountApproval = null,
        string? inventoryNumber = null, decimal cashDiscount = 0m)
    {
        // The keyboard rules still hold on stored content: a quantity of zero, a negative price
        // or a discount out of range cannot have been recorded by the screen.
        var problem = Validate(dealerCode, description, quantity, unitPrice, discountPercent);
        if (problem is not null)
        {
            throw new ArgumentException(problem);
        }
        // The stored amount is trusted as recorded but must still be whole cents.
        if (amount != Money.Round(amount))
        {
            throw new ArgumentException("A recorded amount is whole cents.");
        }
        // These are the dollar-discount rules that can be checked without recomputing the amount.
        if (discountOff < 0m || discountOff != Money.Round(discountOff) || discountOff != 0m && discountPercent != 0m)
        {
            throw new ArgumentException("A recorded dollar discount is whole cents above zero, never beside a percent.");
        }
        // The cash share is compared by size, so it works on return lines where both values are
        // negative.
        if (cashDiscount != Money.Round(cashDiscount) || Math.Abs(cashDiscount) > Math.Abs(amount))
        {
            throw new ArgumentException("A recorded cash discount share is whole cents, never more than the line.");
        }

        // Passing the recorded amount keeps it exactly as stored, even if the formula would now
        // give a different cent.
        return new InvoiceLine(dealerCode, typeCode, description, quantity, unitPrice,
            discountPercent, taxable, taxCategoryId, amount, discountOff)
        {
            Id = id,
            DealerSalePercent = dealerSalePercent,
            ReturnsLineId = returnsLineId,
            DealerField = NormaliseDealerField(dealerField),
            DiscountApproval = discountApproval,
            InventoryNumber = NormaliseInventoryNumber(inventoryNumber),
            CashDiscount = cashDiscount,
        };
    }

    /// <summary>A return of the whole line, its amount and cash share negated exactly.</summary>
    public InvoiceLine Voided(string? dealerCode = null, string? description = null) => new(
        dealerCode is null ? DealerCode : Dealer.NormaliseCode(dealerCode),
        TypeCode,
        string.IsNullOrWhiteSpace(description) ? Description : description.Trim(),
        -Quantity, UnitPrice, DiscountPercent, Taxable, TaxCategoryId, -Amount, DiscountOff)
    {
        ReturnsLineId = Id,
        DealerSalePercent = DealerSalePercent,
        DealerField = DealerField,
        InventoryNumber = InventoryNumber,
        DiscountApproval = DiscountApproval,
        CashDiscount = -CashDiscount,
    };

    /// <summary>A return of <paramref name="quantity"/> of this (sold) line, after
    /// <paramref name="alreadyReturned"/> units have already come back. The refund is the
    /// difference of the running totals, so partial returns add up to the whole line.</summary>
    public InvoiceLine ReturnOf(int quantity, int alreadyReturned,
        string? dealerCode = null, string? description = null)
    {
        // Returns are taken only from a positive-quantity line, because the running totals below
        // divide by Quantity.
        if (Quantity <= 0)
        {
            throw new InvalidOperationException("Only a sold line can be returned.");
        }
        ArgumentOutOfRangeException.ThrowIfNegative(alreadyReturned);
        ArgumentOutOfRangeException.ThrowIfLessThan(quantity, 1);
        // The returned units may never exceed what remains unreturned, so the running total never
        // passes the line's full amount.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(quantity, Quantity - alreadyReturned);
        // The refund is the difference of the running totals before and after this return.
        var runningReturn = CalculateAmount(alreadyReturned + quantity, UnitPrice, DiscountPercent, DiscountOff, Quantity)
            - CalculateAmount(alreadyReturned, UnitPrice, DiscountPercent, DiscountOff, Quantity);
        // With 3 at 5.00 and 10.00 off, returning one unit at a time refunds 1.67, then 1.66, then
        // 1.67. That sums to exactly the line's 5.00.
        return new InvoiceLine(
            dealerCode is null ? DealerCode : Dealer.NormaliseCode(dealerCode),
            TypeCode,
            string.IsNullOrWhiteSpace(description) ? Description : description.Trim(),
            -quantity, UnitPrice, DiscountPercent, Taxable, TaxCategoryId,
            -runningReturn, DiscountOff)
        {
            ReturnsLineId = Id,
            DealerSalePercent = DealerSalePercent,
            DealerField = DealerField,
            InventoryNumber = InventoryNumber,
            DiscountApproval = DiscountApproval,
            // The cash share comes back the same way, as a difference of running roundings.
            CashDiscount = CashDiscount == 0m ? 0m : -(Money.Round(CashDiscount * (alreadyReturned + quantity) / Quantity)
                - Money.Round(CashDiscount * alreadyReturned / Quantity)),
        };
    }

    /// <summary>A changed copy of the line, validated like <see cref="Create"/>, keeping the
    /// line's identity and dollar discount.</summary>
    public InvoiceLine With(string description, int quantity, decimal unitPrice, decimal discountPercent, bool taxable) =>
        With(description, quantity, unitPrice, discountPercent, taxable, DiscountOff);

    /// <summary>A changed copy of the line, validated like <see cref="Create"/>, keeping the
    /// line's identity.</summary>
    public InvoiceLine With(string description, int quantity, decimal unitPrice, decimal discountPercent, bool taxable, decimal discountOff) =>
        Keep(Create(DealerCode, TypeCode, description, quantity, unitPrice, discountPercent, taxable,
            TaxCategoryId, discountOff));

    /// <summary>
    /// A copy of the line with only the taxable flag changed, so a return line keeps its link and
    /// amount, and every line keeps its dollar discount, approval and cash share.
    /// </summary>
    public InvoiceLine WithTaxable(bool taxable) => this with { Taxable = taxable };

    /// <summary>A copy of the line with the named tax category, all else kept.</summary>
    public InvoiceLine WithTaxCategory(string? taxCategoryId) =>
        this with { TaxCategoryId = string.IsNullOrWhiteSpace(taxCategoryId) ? null : taxCategoryId.Trim() };

    /// <remarks>The approval follows the discount, not the edit: kept while the dollar discount
    /// is unchanged, dropped otherwise.</remarks>
    private InvoiceLine Keep(InvoiceLine changed) =>
        (changed with
        {
            Id = Id,
            DealerSalePercent = DealerSalePercent,
            DealerField = DealerField,
            InventoryNumber = InventoryNumber,
        }) with
        {
            DiscountApproval = changed.DiscountOff == DiscountOff ? DiscountApproval : null,
        };
}
