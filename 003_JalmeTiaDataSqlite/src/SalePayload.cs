using System.Collections.Immutable;
using JalmeTia.Core.Sales;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// A finished sale as it sits inside the journal's payload column.
/// </summary>
internal sealed record SalePayload(
    int Register,
    int Sequence,
    DateTimeOffset CompletedAt,
    string StationName,
    IReadOnlyList<LinePayload> Lines,
    JalmeTia.Core.Sales.Customer? Customer,
    decimal StoreDiscountPercent,
    bool TaxExempt,
    InvoiceTotals Totals,
    IReadOnlyList<TenderPayload> Tenders,
    decimal ChangeDue,
    JalmeTia.Core.Security.Operator? Cashier,
    InvoiceNumber? ReturnOf)
{
    /// <summary>
    /// Builds the payload from a finished sale. Station name, customer, cashier, discount approval
    /// and cash discount terms name pass through Scrub before storage. An empty gift card list
    /// becomes null so the element is left out and does not on its own push the schema to 2.
    /// </summary>
    public static SalePayload From(CompletedSale sale) => new(
        sale.Number.Register, sale.Number.Sequence, sale.CompletedAt,
        JalmeTia.Data.Sqlite.PayloadJson.Scrub(sale.StationName),
        sale.Lines.Select(LinePayload.From).ToImmutableArray(),
        JalmeTia.Data.Sqlite.PayloadJson.Scrub(sale.Customer),
        sale.StoreDiscountPercent, sale.TaxExempt, sale.Totals,
        sale.Tenders.Select(TenderPayload.From).ToImmutableArray(),
        sale.ChangeDue, JalmeTia.Data.Sqlite.PayloadJson.Scrub(sale.Cashier), sale.ReturnOf)
    {
        GiftCards = sale.GiftCards.Count == 0 ? null : sale.GiftCards,
        LayawayOf = sale.LayawayOf,
        NoReceipt = NoReceiptPayload.From(sale.NoReceipt),
        Void = SaleVoidPayload.From(sale.Void),
        CardsBack = SaleVoidPayload.From(sale.CardsBack),
        StoreDiscountAmount = sale.StoreDiscountAmount,
        StoreDiscountApproval = JalmeTia.Data.Sqlite.DiscountApprovalPayload.Scrub(sale.StoreDiscountApproval),
        CashDiscount = sale.CashDiscount is { } cd
            ? cd with { Terms = cd.Terms with { Name = JalmeTia.Data.Sqlite.PayloadJson.Scrub(cd.Terms.Name) } }
            : null,
    };

    /// <summary>
    /// Null on every sale that has no cash discount; omitted from the journal payload then.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition =
        System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public JalmeTia.Core.Payments.CashDiscountGiven? CashDiscount { get; init; }

    /// <summary>
    /// Zero on every sale without a store discount amount; omitted from the payload then.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition =
        System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public decimal StoreDiscountAmount { get; init; }

    /// <summary>
    /// Null on every sale without a discount approval; omitted from the journal payload then.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition =
        System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public JalmeTia.Core.Sales.DiscountApproval? StoreDiscountApproval { get; init; }

    /// <summary>
    /// Null on every sale with no gift card, omitted from the payload then.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition =
        System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<JalmeTia.Core.StoredValue.GiftCardSale>? GiftCards { get; init; }

    /// <summary>
    /// The layaway the sale came from; null otherwise and omitted from the payload then.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition =
        System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public Guid? LayawayOf { get; init; }

    /// <summary>
    /// Null on every sale that wasn't completed without a receipt; omitted from the payload then.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition =
        System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public NoReceiptPayload? NoReceipt { get; init; }

    /// <summary>
    /// Null on every sale that wasn't voided, omitted from the payload then.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition =
        System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public SaleVoidPayload? Void { get; init; }

    /// <summary>
    /// Cards handed back on a voided sale; null otherwise and omitted from the payload then. Its
    /// presence alone raises the schema to 9.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition =
        System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public SaleVoidPayload? CardsBack { get; init; }

    /// <summary>
    /// The lowest payload version that knows every optional element this sale carries; a sale
    /// that carries none of them is version 1.
    /// </summary>
    public int Schema =>
        CardsBack is not null ? 9
        : Void is not null ? 8
        : CashDiscount is not null || Totals.CashDiscount != 0m
          || Lines.Any(l => l.CashDiscount != 0m) ? 7
        : GiftCards?.Any(c => c.Reload) == true ? 6
        : StoreDiscountAmount != 0m
          || Lines.Any(l => l.DiscountOff != 0m) ? 5
        : NoReceipt is not null ? 4
        : Tenders.Any(t => t.SeparateMachine) ? 3
        : GiftCards is { Count: > 0 }
          || LayawayOf is not null
          || Tenders.Any(t => t.StoredValue is not null || t.Kind is not (
              JalmeTia.Core.Payments.TenderKind.Cash or JalmeTia.Core.Payments.TenderKind.Check
              or JalmeTia.Core.Payments.TenderKind.Card)) ? 2
        : 1;

    /// <summary>
    /// Rebuilds the sale from the stored payload. Optional parts omitted on write come back as
    /// null, except gift cards, which come back as an empty list so readers never see null there.
    /// </summary>
    public JalmeTia.Core.Sales.CompletedSale ToSale() => new(
        new InvoiceNumber(Register, Sequence), CompletedAt, StationName,
        Lines.Select(l => l.ToLine()).ToImmutableArray(),
        Customer, StoreDiscountPercent, TaxExempt, Totals,
        Tenders.Select(t => t.ToTender()).ToImmutableArray(), ChangeDue, Cashier)
    {
        // ReturnOf is set again here because the sale's constructor takes no return reference.
        ReturnOf = ReturnOf,
        GiftCards = GiftCards ?? [],
        LayawayOf = LayawayOf,
        NoReceipt = NoReceipt?.ToApproval(),
        Void = Void?.ToApproval(),
        CardsBack = CardsBack?.ToApproval(),
        StoreDiscountAmount = StoreDiscountAmount,
        StoreDiscountApproval = StoreDiscountApproval,
        CashDiscount = CashDiscountRead(),
    };

    /// <summary>
    /// The cash discount as stored, or none when it reports a problem; the problem is logged.
    /// </summary>
    private JalmeTia.Core.Payments.CashDiscountGiven? CashDiscountRead()
    {
        // A cash discount that reports a problem is logged and dropped rather than thrown, so one
        // damaged discount never stops the rest of the sale from being read back.
        if (CashDiscount?.Problem is { } problem)
        {
            // The message names the sale as register-sequence, for example "sale 3-1042", so the
            // dropped discount can be traced in the journal.
            JalmeTia.Data.Sqlite.LogReaders.LeftOut($"The cash discount on sale {Register}-{Sequence}", "read as none", problem);
            return null;
        }
        // Reached when there is no cash discount or it reports no problem; a null discount stays
        // null.
        return CashDiscount;
    }
}
