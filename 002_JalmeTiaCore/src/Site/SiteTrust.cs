namespace JalmeTia.Core.Site;

/// <summary>What this register checks GALBERIX's signed word with: the licence keys it trusts, the
/// shop's customer key, and the seat statement it holds.</summary>
public sealed record SiteTrust(LicenceKeySet Keys, string CustomerKey)
{
    public SignedText? Seats { get; init; }
}
