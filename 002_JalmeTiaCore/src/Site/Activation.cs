namespace JalmeTia.Core.Site;

/// <summary>
/// What GALBERIX's site said when it activated this computer: for which shop, as which register,
/// on which site and under which id there - and, with it, the licence it granted.
/// </summary>
public sealed record Activation(ActivationKind Kind, string CustomerKey, string RegisterName, string Site, string SiteRegisterId)
{
    /// <summary>Set for an activation made without GALBERIX's site, standing in for one.</summary>
    public bool StandIn { get; init; }

    /// <summary>Whether the site already licenses registers it activates.</summary>
    public bool Licensed { get; init; }

    /// <summary>The licence, seats and keys the site sent with it, if it sent them.</summary>
    public LicenceGrant? Grant { get; init; }

    /// <summary>The sentence a setup ends on.</summary>
    public string Describe() => StandIn
        ? "It runs without GALBERIX's site: it was not activated there."
        : $"It is activated on GALBERIX's site as {RegisterName}, for the shop {CustomerKey}.";
}
