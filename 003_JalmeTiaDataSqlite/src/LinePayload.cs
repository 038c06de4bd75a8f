using System.Text.Json;
using System.Text.Json.Serialization;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Sales;
using Microsoft.Data.Sqlite;

namespace JalmeTia.Data.Sqlite;

// One line of an invoice, in the JSON the Line column carries. Not the live
// aggregate: that raises eligibility and recomputes the amount from the flags, which
// reads correctly and is still a different answer from the line a register printed.
// What was printed is the line, so the line is stored as it is.
internal sealed record LinePayload(
    Guid Id,
    string DealerCode,
    string? TypeCode,
    string Description,
    int Quantity,
    decimal UnitPrice,
    decimal DiscountPercent,
    bool Taxable,
    string? TaxCategoryId,
    decimal? DealerSalePercent,
    decimal Amount,
    Guid? ReturnsLineId)
{
    /// <summary>
    /// Optional fields leave the JSON when null or zero, so older rows without them read back with
    /// the same defaults.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DealerField { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? InventoryNumber { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public decimal DiscountOff { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DiscountApproval? DiscountApproval { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public decimal CashDiscount { get; init; }

    /// <summary>
    /// Free text is scrubbed before it is stored, while the money and flags go in exactly as they
    /// were printed.
    /// </summary>
    public static LinePayload From(InvoiceLine line) => new(
        line.Id, line.DealerCode, line.TypeCode,
        PayloadJson.Scrub(line.Description), line.Quantity, line.UnitPrice,
        line.DiscountPercent, line.Taxable, line.TaxCategoryId,
        line.DealerSalePercent, line.Amount, line.ReturnsLineId)
    {
        DealerField = line.DealerField is null ? null : PayloadJson.Scrub(line.DealerField),
        InventoryNumber = line.InventoryNumber is null ? null : PayloadJson.Scrub(line.InventoryNumber),
        DiscountOff = line.DiscountOff,
        DiscountApproval = DiscountApprovalPayload.Scrub(line.DiscountApproval),
        CashDiscount = line.CashDiscount,
    };

    public InvoiceLine ToLine() => InvoiceLine.Restore(
        Id, DealerCode, TypeCode, Description, Quantity, UnitPrice,
        DiscountPercent, Taxable, TaxCategoryId, Amount, DealerSalePercent, ReturnsLineId, DealerField,
        DiscountOff, DiscountApproval, InventoryNumber, CashDiscount);
}

internal static class DiscountApprovalPayload
{
    /// <summary>
    /// Only the approver's name is text to scrub; the rest of the approval is copied unchanged.
    /// </summary>
    public static DiscountApproval Scrub(DiscountApproval approval) => approval is null
        ? null
        : approval with { ApprovedBy = PayloadJson.Scrub(approval.ApprovedBy) };
}

// The card breakdown, with fee only when the processor reported one.
internal sealed record CardPayload(decimal Amount, string Brand, string Last4, string ProcessorReference)
{
    // The read-back takes from the file what the writer would leave out: the cash in
    // the till is the amount less the fee, which is how the row has always read, so
    // a register's row comes back as it was rung.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public decimal Fee { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public CardType CardType { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public decimal FeePercent { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FeeName { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public decimal TerminalFee { get; init; }

    /// <summary>
    /// The stored Amount is the card amount less its fee, and ToCard adds the fee back when it
    /// reads the row.
    /// </summary>
    public static CardPayload From(CardPayment card) => new(
        card.Amount - card.Fee, card.Brand, card.Last4, card.ProcessorReference)
    {
        Fee = card.Fee,
        CardType = card.CardType,
        FeePercent = card.FeePercent,
        FeeName = PayloadJson.ScrubOrNull(card.FeeName),
        TerminalFee = card.TerminalFee,
    };

    public CardPayment ToCard()
    {
        // Amount in the row is the cash part, the card amount less its fee, so this payment has no
        // fee attached; it is also what every failed rebuild falls back to.
        var plain = new CardPayment(Amount, Brand, Last4, ProcessorReference);
        // A row written with no fee, no terminal fee and no card type left all three out, so it
        // comes back as the plain payment with nothing to rebuild.
        if (Fee == 0m && TerminalFee == 0m && CardType == Core.Payments.CardType.Unknown)
        {
            return plain;
        }

        try
        {
            // The terminal fee is a part of the whole fee and may be neither negative nor larger
            // than it; for a fee of 2.50 the terminal's part runs from 0 to 2.50.
            if (TerminalFee < 0m || TerminalFee > Fee)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(TerminalFee), "The terminal's part of a fee is more than the whole fee.");
            }

            // The fee is added back to reach what the card was charged: a stored 97.50 with a fee
            // of 2.50 becomes 100.00, which reverses the subtraction in From.
            var invoiceAmount = new CardPayment(Amount + Fee, Brand, Last4, ProcessorReference);
            if (TerminalFee != 0m)
            {
                invoiceAmount = invoiceAmount.WithTerminalFee(TerminalFee);
            }

            // When the terminal fee is the whole fee and nothing else was set, WithFee is skipped
            // and only the terminal fee is applied.
            return Fee > TerminalFee || CardType != Core.Payments.CardType.Unknown || FeeName is not null
                ? invoiceAmount.WithFee(Fee, CardType, FeePercent, FeeName)
                : invoiceAmount;
        }
        catch (ArgumentException er)
        {
            // The row's own money still stands — the cash part above — so the read
            // keeps it as a register's row would have read, and the one bad number is
            // reported rather than the whole record dropped for it.
            LogReaders.LeftOut(
                $"The card fee on payment {ProcessorReference}", "read as no fee", er.Message);
            return plain;
        }
    }
}
