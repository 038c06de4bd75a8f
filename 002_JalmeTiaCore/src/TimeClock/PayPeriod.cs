namespace JalmeTia.Core.TimeClock;

/// <summary>How often the shop pays.</summary>
public enum PayPeriodLength
{
    /// <summary>
    /// EveryTwoWeeks gives 26 periods a year; TwiceAMonth gives 24.
    /// </summary>
    Weekly,
    EveryTwoWeeks,

    /// <summary>Two pay days a month.</summary>
    TwiceAMonth,

    Monthly
}

/// <summary>Who punches the clock.</summary>
public enum ClockPersonKind
{
    User,
    Vendor,
    Employee
}

/// <summary>
/// Whether the punch is in or out.
/// </summary>
public enum PunchDirection
{
    In,
    Out
}

/// <summary>Where a punch came from.</summary>
public enum PunchSource
{
    /// <summary>
    /// A punch from the clock, or one added, changed or removed by hand.
    /// </summary>
    Clock,
    Added,
    Changed,
    Removed
}
