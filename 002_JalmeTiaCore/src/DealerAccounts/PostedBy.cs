using JalmeTia.Core.Security;

namespace JalmeTia.Core.DealerAccounts;

/// <summary>
/// What "accounting logs who, when" means in one value: the clock's answer, the station that wrote
/// it, and the sign-on behind it -- so a quarrel is answered from the record, and a charge carries
/// the right month.
/// </summary>
public sealed record PostedBy(
    System.DateTimeOffset At,
    string StationName,
    Operator Operator,
    bool AdminPinEntered = false)
{
    /// <summary>
    /// On which day -- the calendar day the posting is booked to, and by that label into which month.
    /// </summary>
    public System.DateOnly Day => BusinessDate.Of(At);
}
