using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Layaways;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;

namespace JalmeTia.Data.Sqlite;

/// <summary>The stored 'opened' fact. '<see cref="Schema"/>' counts 1 = no discount beyond the
/// store-wide percentage, 2 = a store-wide discount amount or a line-level discount is present.</summary>
internal sealed record LayawayOpenedPayload(
    Guid Id,
    DateTimeOffset At,
    string StationName,
    Operator? Cashier,
    Customer? Customer,
    IReadOnlyList<LinePayload> Lines,
    decimal StoreDiscountPercent,
    bool TaxExempt,
    InvoiceTotals Totals,
    DateOnly PickupBy)
{
    /// <summary>
    /// The station name, cashier and customer pass through PayloadJson.Scrub before storage. The
    /// discount amount and approval are set after construction, and Schema reads them, so a
    /// non-zero amount makes the record report 2.
    /// </summary>
    public static LayawayOpenedPayload From(LayawayOpened o) => new(
        o.Id, o.At, PayloadJson.Scrub(o.StationName), PayloadJson.Scrub(o.Cashier),
        PayloadJson.Scrub(o.Customer), [.. o.Lines.Select(LinePayload.From)], o.StoreDiscountPercent,
        o.TaxExempt, o.Totals, o.PickupBy)
    {
        StoreDiscountAmount = o.StoreDiscountAmount,
        StoreDiscountApproval = DiscountApprovalPayload.Scrub(o.StoreDiscountApproval),
    };

    /// <summary>2 once the store-wide discount amount or a line's mark-down is set, otherwise 1.</summary>
    public int Schema => StoreDiscountAmount != 0 || Lines.Any(l => l.DiscountOff != 0) ? 2 : 1;

    /// <summary>Left out of the stored shape while it is zero.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public decimal StoreDiscountAmount { get; init; }

    /// <summary>The approval behind the store-wide discount; left out of the stored shape when null.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public DiscountApproval? StoreDiscountApproval { get; init; }

    /// <summary>
    /// Stored lines are turned back into domain lines one for one, keeping their order.
    /// </summary>
    public LayawayOpened ToOpened() => new(
        Id, At, StationName, Cashier, Customer, [.. Lines.Select(l => l.ToLine())],
        StoreDiscountPercent, TaxExempt, Totals, PickupBy)
    {
        // These are init-only, not positional, so they must be copied here. A record stored
        // without them reads back as zero and null, which matches a schema-1 record.
        StoreDiscountAmount = StoreDiscountAmount,
        StoreDiscountApproval = StoreDiscountApproval,
    };
}

/// <summary>One payment toward a layaway. '<see cref="Schema"/>' counts 1 = an ordinary payment,
/// 2 = the tender was taken on a separate machine.</summary>
internal sealed record LayawayPaymentPayload(
    Guid Id,
    Guid LayawayId,
    TenderPayload Tender,
    DateTimeOffset At,
    string StationName,
    Operator Operator,
    bool AdminPinEntered)
{
    /// <summary>
    /// PostedBy is flattened into top-level fields here. ToPayment rebuilds it from the same four
    /// values.
    /// </summary>
    public static LayawayPaymentPayload From(LayawayPayment p) => new(
        p.Id, p.LayawayId, TenderPayload.From(p.Tender),
        p.By.At, PayloadJson.Scrub(p.By.StationName), PayloadJson.Scrub(p.By.Operator), p.By.AdminPinEntered);

    /// <summary>
    /// A separate-machine tender raises the version to 2, so older devices refuse the payment
    /// instead of reading it as ordinary.
    /// </summary>
    public int Schema => Tender.SeparateMachine ? 2 : 1;

    public LayawayPayment ToPayment() => new(
        Id, LayawayId, Tender.ToTender(),
        new PostedBy(At, StationName, Operator, AdminPinEntered));
}
