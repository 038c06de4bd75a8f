using JalmeTia.Core.Sales;

namespace JalmeTia.Data.Sqlite;

/// What a dealer entry carries of the dealer's business: the same fields as the dealer's record.
internal sealed record DealerBusinessPayload(
    string? Name,
    string? AddressLine1,
    string? AddressLine2,
    string? City,
    string? State,
    string? Zip,
    string? OtherPhone,
    string? Website)
{
    public static DealerBusinessPayload From(DealerBusiness b) =>
        new(b.Name, b.AddressLine1, b.AddressLine2, b.City, b.State, b.Zip, b.OtherPhone, b.Website);

    public DealerBusiness ToBusiness() =>
        new(Name, AddressLine1, AddressLine2, City, State, Zip, OtherPhone, Website);
}
