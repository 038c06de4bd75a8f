namespace JalmeTia.Core.DealerAccounts;

/// <summary>The floor at a glance: how many booths, how they are let, and what the rented ones come to.</summary>
public sealed record BoothSummary(int Booths, int Rented, int Free, int Closed, decimal RentedRent)
{
    /// <summary>
    /// Only one booth takes the singular: 0 or 2 give "booths".
    /// </summary>
    public override string ToString() =>
        $"{Booths} booth{(Booths == 1 ? string.Empty : "s")}: {Rented} rented, {Free} free, {Closed} closed; {BoothBoard.Amount(RentedRent)}/month rented";
}
