namespace JalmeTia.Core.DealerAccounts;

/// <summary>Which booths a list shows.</summary>
public enum BoothFilterKind
{
    /// <summary>
    /// Dealer narrows the list to booths rented by one dealer.
    /// </summary>
    All,
    Free,
    Dealer
}

/// <summary>How a list of booths is ordered.</summary>
public enum BoothSort
{
    Booth,
    Dealer,
    Status
}

/// <summary>
/// A booth is free, rented to a dealer, or closed to renting.
/// </summary>
public enum BoothState
{
    Free,
    Rented,
    Closed
}
