/*
 * Records that carry layaway cancellations, voided sales and customers through JSON, converting in
 * both directions. The From methods scrub text fields before they are stored, and the To methods
 * rebuild domain objects from whatever was stored, without scrubbing again.
 */
using System.Text.Json.Serialization;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Layaways;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;

namespace JalmeTia.Data.Sqlite;
internal sealed record LayawayCancelledPayload(
    Guid Id,
    Guid LayawayId,
    LayawayCancelPolicy Policy,
    decimal Fee,
    decimal ToStoreCredit,
    string Note,
    DateTimeOffset At,
    string StationName,
    Operator Operator,
    bool AdminPinEntered)
{
    /// <summary>
    /// Flattens the PostedBy author into separate fields; only the note, station name and operator
    /// are scrubbed, while amounts and policy are copied unchanged.
    /// </summary>
    public static LayawayCancelledPayload From(LayawayCancelled c) => new(c.Id, c.LayawayId, c.Policy, c.Fee, c.ToStoreCredit, PayloadJson.Scrub(c.Note), c.By.At, PayloadJson.Scrub(c.By.StationName), PayloadJson.Scrub(c.By.Operator), c.By.AdminPinEntered);

    /// <summary>
    /// Rebuilds PostedBy from the flattened fields, so the text comes back in its scrubbed form.
    /// </summary>
    public LayawayCancelled ToCancelled() => new(Id, LayawayId, Policy, Fee, ToStoreCredit, Note, new PostedBy(At, StationName, Operator, AdminPinEntered));
}

internal sealed record VoidPayload(
    DateTimeOffset VoidedAt,
    string StationName,
    IReadOnlyList<LinePayload> Lines,
    InvoiceTotals Totals,
    Operator? Cashier,
    bool AdminPinEntered)
{
    public VoidedSale ToVoided() => new(VoidedAt, StationName, [.. Lines.Select(l => l.ToLine())], Totals, Cashier, AdminPinEntered);
}

internal sealed record CustomerPayload(string? Id, string Name, string? TaxId, string? Phone)
    : IAuthoredPayload
{
    /// <summary>
    /// Null optional fields are left out of the JSON, so a customer without a sealed tax id
    /// serializes without these keys.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SealedTaxId { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TaxIdShown { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Operator? By { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool AdminPinEntered { get; init; }

    public static CustomerPayload From(Customer customer, ChangedBy by)
    {
        Customer n = PayloadJson.Scrub(customer);
        // The tax id gets the card-only scrub applied to the original customer's value, not the
        // fully scrubbed n.TaxId.
        return new CustomerPayload(n.Id, n.Name, PayloadJson.ScrubCardsOnly(customer.TaxId), n.Phone)
        {
            SealedTaxId = customer.SealedTaxId,
            TaxIdShown = customer.SealedTaxId is null ? null : PayloadJson.ScrubCardsOnly(customer.TaxIdShown),
            By = AuthorPayload.By(by), AdminPinEntered = AuthorPayload.Pin(by)
        };
    }

    /// <summary>
    /// The author and PIN flag are not carried back onto the Customer.
    /// </summary>
    public Customer ToCustomer() => new(Id, Name, TaxId, Phone)
    {
        SealedTaxId = SealedTaxId,
        TaxIdShown = TaxIdShown
    };
}
