namespace JalmeTia.Data.Sqlite;

/// <summary>
/// How a peer's history relates to this one, read from the two counters.
/// </summary>
public enum ShopFork
{
    /// <summary>
    /// Both counters agree.
    /// </summary>
    Level,
    OtherAhead,
    OtherBehind,
}
