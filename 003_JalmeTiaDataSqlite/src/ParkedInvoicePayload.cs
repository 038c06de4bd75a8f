using System.Text.Json;
using System.Text.Json.Serialization;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Tax;

namespace JalmeTia.Data.Sqlite;

/// <summary>A parked card invoice as a snapshot: each line is a <see cref="LinePayload"/>, plus the
/// bill-level discount config, the tax settings, the rate override, the exemption flag and the
/// (scrubbed) customer. The sale, document kind and source are never saved.
///
/// <para><see cref="ToInvoice"/> rebuilds a fresh <see cref="Invoice"/> and recomputes the totals;
/// nothing derived is read back. A <see cref="RateOverride"/> is replayed after the lines through
/// <see cref="Invoice.SetTaxRate"/>, and the customer through <see cref="Invoice.SetCustomer"/>.</para>
/// </summary>
internal sealed record ParkedInvoicePayload(
    TaxSettings Tax,
    bool StoreDiscountsAllowed,
    DateTimeOffset? StartedAt,
    IReadOnlyList<LinePayload> Lines,
    Customer? Customer,
    decimal StoreDiscountPercent,
    decimal? RateOverride,
    bool TaxExempt)
{
    /// <summary>The live bill-level discount amount. Omitted from the document when zero, so documents
    /// without a discount amount serialise as before; a document without the field defaults to zero.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public decimal StoreDiscountAmount { get; init; }

    /// <summary>The authorisation for the bill-level discount amount, scrubbed through
    /// <see cref="DiscountApprovalPayload.Scrub"/> before it is stored. Omitted when <c>null</c>.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DiscountApproval? StoreDiscountApproval { get; init; }

    /// <summary>Carried unchanged by ROUND-TRIP only.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? Id { get; init; }

    /// <summary>Snapshots a live card invoice: its lines (in order), its discount config, its tax setup,
    /// and the customer slot. Sale/kind/source are deliberately omitted.</summary>
    public static ParkedInvoicePayload From(Invoice invoice)
    {
        TaxSetup tax = invoice.TaxSetup;
        TaxSettings settings = new(
            tax.Profile.Id,
            tax.Location?.Id ?? string.Empty,
            tax.Zone?.Id,
            tax.Categories.ToArray(),
            tax.DefaultCategoryId,
            tax.AllowExemptSales,
            tax.AllowUnverifiedProfile,
            tax.Stamp);
        // The list keeps the invoice's line order, and ToInvoice adds lines back in that same
        // order.
        List<LinePayload> lines = [];
        lines.AddRange(invoice.Lines.Select(LinePayload.From));
        return new ParkedInvoicePayload(
            settings,
            invoice.StoreDiscountsAllowed,
            invoice.StartedAt,
            lines,
            PayloadJson.Scrub(invoice.Customer),
            invoice.StoreDiscountPercent,
            invoice.RateOverride,
            invoice.TaxExempt)
        {
            StoreDiscountAmount = invoice.StoreDiscountAmount,
            StoreDiscountApproval = DiscountApprovalPayload.Scrub(invoice.StoreDiscountApproval),
            Id = invoice.Id,
        };
    }

    /// <summary>Rebuilds a fresh <see cref="Invoice"/>: lines added verbatim (totals recompute) with the
    /// saved start time, then the customer slot, then the store-discount config, then the replayed
    /// <see cref="RateOverride"/> and the exemption flag.</summary>
    public Invoice ToInvoice()
    {
        // The tax setup is resolved again from the stored settings; nothing derived, such as
        // totals, is read back from the document.
        // Only a saved id overrides the one a new invoice is given.
        Invoice invoice = new(TaxSetup.Resolve(Tax, null), StoreDiscountsAllowed) { Id = Id ?? Guid.NewGuid() };

        // A snapshot without a start time stamps every rebuilt line with DateTimeOffset.MinValue
        // rather than the current time, so all lines share one creation time.
        DateTimeOffset createdAt = StartedAt ?? DateTimeOffset.MinValue;
        foreach (LinePayload line in Lines)
        {
            invoice.AddLine(line.ToLine(), createdAt);
        }

        invoice.SetCustomer(Customer);
        invoice.SetStoreDiscount(StoreDiscountPercent);
        // Only a non-zero amount is replayed, so a document written without the field leaves the
        // bill-level discount as SetStoreDiscount set it.
        if (StoreDiscountAmount != 0m)
        {
            // After SetStoreDiscount; the approval travels with the amount.
            invoice.SetStoreDiscountAmount(StoreDiscountAmount, StoreDiscountApproval);
        }

        // The override is applied after the lines are added, so the rebuilt invoice ends with the
        // saved rate rather than whatever TaxSetup.Resolve produced.
        if (RateOverride is { } rate)
        {
            invoice.SetTaxRate(rate);
        }

        invoice.SetTaxExempt(TaxExempt);
        return invoice;
    }
}
