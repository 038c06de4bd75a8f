using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using System.Globalization;
using System.Text.Json.Serialization;

namespace JalmeTia.Core.Layaways;

public sealed record LayawayOpened(
    Guid Id,
    DateTimeOffset At,
    string StationName,
    Security.Operator? Cashier,
    Customer Customer,
    IReadOnlyList<InvoiceLine> Lines,
    decimal StoreDiscountPercent,
    bool TaxExempt,
    InvoiceTotals Totals,
    DateOnly PickupBy)
{
    /// <summary>
    /// Kept out of the JSON.
    /// </summary>
    [JsonIgnore]
    public EntryOrder? Origin { get; init; }

    /// <summary>
    /// Kept out of the JSON, so after a round trip CountedOn falls back to Day.
    /// </summary>
    [JsonIgnore]
    public DateOnly? CountsOn { get; init; }

    /// The day this layaway belongs to in the books: the day it was taken on,
    /// or the day it counts on when one is set. Use this, not Day, wherever
    /// the two can differ.
    public DateOnly CountedOn => CountsOn ?? Day;
    public decimal StoreDiscountAmount { get; init; }
    public DiscountApproval? StoreDiscountApproval { get; init; }

    /// <summary>
    /// Only the last six hex digits of the id are used, so two layaways can share a code.
    /// </summary>
    public string Code => "LA-" + Id.ToString("N")[^6..].ToUpperInvariant();

    public DateOnly Day => BusinessDate.Of(At);

    public static LayawayOpened? From(
        Invoice invoice,
        Guid id,
        DateTimeOffset at,
        string stationName,
        Security.Operator? cashier,
        DateOnly pickupBy,
        decimal deposit,
        LayawaySettings settings)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        ArgumentNullException.ThrowIfNull(settings);

        // The same checks the screen runs beforehand, so a layaway built here can never break a
        // rule that Problem would have reported.
        var problem = Problem(invoice, deposit, pickupBy, BusinessDate.Of(at), settings);
        if (problem is not null)
            throw new InvalidOperationException(problem);

        // The lines are copied into an EquatableList, so later edits to the invoice do not reach the
        // recorded layaway.
        return new LayawayOpened(
            id, at, stationName, cashier?.AsCashier(), invoice.Customer,
            new EquatableList<InvoiceLine>(invoice.Lines.ToArray()), invoice.StoreDiscountPercent, invoice.TaxExempt, invoice.Totals, pickupBy)
        {
            StoreDiscountAmount = invoice.StoreDiscountAmount,
            StoreDiscountApproval = invoice.StoreDiscountApproval
        };
    }

    /// Why a sate cannot be set aside, in a sentence fit for the screen - or null
    /// when it can. The screen asks before it loses the cashier their work.
    public static string? Problem(Invoice invoice, decimal deposit, DateOnly pickupBy, DateOnly today, LayawaySettings settings)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        ArgumentNullException.ThrowIfNull(settings);

        var total = invoice.Totals.Total;
        if (!settings.On)
            return "Layaways are off for this company (Settings > Features).";
        if (invoice.IsEmpty || invoice.Lines.Count == 0)
            return "There are no goods on this sale to set aside.";
        if (invoice.GiftCards.Count > 0)
            return "A gift card cannot go on a layaway: sell it on a sale of its own.";
        // A sale that comes to zero or less is refused before the deposit is checked, so the
        // minimum and the upper bound only ever see a positive total.
        if (total <= 0)
            return "A layaway is for a sale that comes to more than zero.";
        if (invoice.Customer is null)
            return "A layaway needs the customer: attach them first (F3 finds them).";
        // Money.Round is applied so a deposit with fractions of a cent fails here and is not
        // silently rounded. Negative deposits fail too.
        if (deposit != Money.Round(deposit) || deposit < 0) return "The deposit is an amount in dollars and cents.";
        var minimum = settings.MinimumDeposit(total);
        if (deposit < minimum)
            return string.Create(CultureInfo.InvariantCulture, $"The deposit must be at least {Money.Format(minimum)} ({settings.MinimumDepositPercent:0.##}% of {Money.Format(total)}).");
        if (deposit > total) return "The deposit is more than the layaway comes to.";
        // A pick-up day of today is allowed. Only an earlier day is refused.
        if (pickupBy < today) return "The pick-up-by day has passed already.";
        return null;
    }
}

public sealed record LayawayPayment(Guid Id, Guid LayawayId, Payments.Tender Tender, DealerAccounts.PostedBy By)
{
    public int Register { get; init; }
    public long Seq { get; init; }
}
