using System.Text.Json.Serialization;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// The wire shape of one rentable spot — a <see cref="Booth"/> plus its <see cref="Tenancies"/>
/// chain. A booth's tenancy chain is its lease history, so it ships as the payload's child collection.
///
/// <para><b>Codes are normalised</b> (<see cref="Booth.Code"/> and every
/// <see cref="BoothTenancy.DealerCode"/>) both in <see cref="From"/> and in <see cref="ToRecord"/>.</para>
/// </summary>
internal sealed record BoothPayload(
    Guid Id,
    string Code,
    decimal MonthlyRent,
    string? Description,
    bool Active,
    IReadOnlyList<BoothRentalPayload> Tenancies) : IAuthoredPayload
{
    /// <summary>The operator who authored the change.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Operator? By { get; init; }

    /// <summary>Whether an admin PIN was entered for the change.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool AdminPinEntered { get; init; }

    /// <summary>Ships a booth AND its full tenancy chain.</summary>
    public static BoothPayload From(BoothRecord r) => new(
        r.Booth.Id, Booth.NormaliseCode(r.Booth.Code), r.Booth.MonthlyRent,
        PayloadJson.ScrubOrNull(r.Booth.Description), r.Booth.Active,
        r.Tenancies.Select(t => new BoothRentalPayload(
            t.Id, Dealer.NormaliseCode(t.DealerCode), t.MoveIn, t.MoveOut)).ToList());

    /// <summary>Rebuilds the domain record with codes normalised; a missing tenancy list yields an
    /// empty chain.</summary>
    public BoothRecord ToRecord() => new(
        new Booth(Id, Booth.NormaliseCode(Code), MonthlyRent, Description, Active),
        (Tenancies ?? []).Select(t => new BoothTenancy(
            t.Id, Id, Dealer.NormaliseCode(t.DealerCode), t.MoveIn, t.MoveOut)).ToList());
}

/// <summary>One tenancy on the wire — a lease period verbatim.</summary>
internal sealed record BoothRentalPayload(
    Guid Id,
    string DealerCode,
    DateOnly MoveIn,
    DateOnly? MoveOut);
