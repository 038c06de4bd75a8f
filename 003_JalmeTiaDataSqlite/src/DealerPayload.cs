/*
 * Carries a dealer entry's content: From copies a Dealer into this record, and ToDealer rebuilds a
 * Dealer from it. On the way in, From drops a business or tax part whose IsEmpty is true, and
 * normalises options. ToDealer normalises options again on the way out. Optional members are left
 * out of the JSON while null, so an entry carries only what the dealer had set.
 */
using System.Text.Json.Serialization;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;

namespace JalmeTia.Data.Sqlite;

/// What a dealer entry carries: the dealer as saved, and who saved it.
internal sealed record DealerPayload(
    Guid Id,
    string Code,
    string Name,
    string? Booth,
    bool Active,
    decimal? CommissionPercent) : IAuthoredPayload
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Operator? By { get; init; }

    /// <summary>
    /// Written only when true, since false is the bool default; an entry without the member reads
    /// back as false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool AdminPinEntered { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AddressLine1 { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AddressLine2 { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? City { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? State { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Zip { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Phone { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Email { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Notes { get; init; }

    /// <summary>
    /// From leaves this null when the dealer's business IsEmpty, so an empty business part is never
    /// written and ToDealer passes null for it.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DealerBusinessPayload? Business { get; init; }

    /// <summary>
    /// Null in the same way as Business when the dealer's tax part IsEmpty; ToDealer then passes
    /// null for the tax part.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DealerTaxPayload? Tax { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DealerOptions? Options { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Aliases { get; init; }

    /// <summary>
    /// From never sets By or AdminPinEntered, so they stay null and false until a caller supplies
    /// them in an object initialiser.
    /// </summary>
    public static DealerPayload From(Dealer dealer) => new(
        dealer.Id, dealer.Code, dealer.Name, dealer.Booth, dealer.Active,
        dealer.CommissionPercent)
    {
        AddressLine1 = dealer.AddressLine1,
        AddressLine2 = dealer.AddressLine2,
        City = dealer.City,
        State = dealer.State,
        Zip = dealer.Zip,
        Phone = dealer.Phone,
        Email = dealer.Email,
        Notes = dealer.Notes,
        Business = dealer.Business is { IsEmpty: false } y
            ? DealerBusinessPayload.From(y) : null,
        Tax = dealer.Tax is { IsEmpty: false } t
            ? DealerTaxPayload.From(t) : null,
        Options = dealer.Options?.Normalised(),
        Aliases = dealer.Aliases?.Names,
    };

    /// Rebuilds the dealer the entry saved.
    public Dealer ToDealer() => new(
        Code, Name, Booth, Active, CommissionPercent,
        AddressLine1, AddressLine2, City, State, Zip,
        Phone, Email, Notes, Business?.ToBusiness(), Tax?.ToTax())
    { Id = Id, Options = Options?.Normalised(),
      Aliases = AliasList.Of(Aliases, []) };
}
