namespace JalmeTia.Core.Layaways;

/// <summary>What happens to the money paid when a layaway is cancelled.</summary>
public enum LayawayCancelPolicy
{
    /// <summary>
    /// Refund gives the money back, StoreCredit keeps it as credit, and ForfeitFee keeps a fee.
    /// </summary>
    Refund,
    StoreCredit,
    ForfeitFee
}

/// <summary>
/// Where a layaway stands.
/// </summary>
public enum LayawayStatus
{
    Open,
    Completed,
    Cancelled
}
