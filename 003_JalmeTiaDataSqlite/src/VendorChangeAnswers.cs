using JalmeTia.Core.VendorPortal;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// What the desk settles out of the answers given to the vendor portal's change requests: an
/// answer accepts a change or turns it down, and the two cannot both stand.
/// </summary>
public static class VendorChangeAnswers
{
    /// <summary>
    /// The requests answered both ways: at least one acceptance and at least one turning down,
    /// each group in the order the answers were read. A request answered one way only is no clash.
    /// </summary>
    public static IEnumerable<IReadOnlyList<VendorChangeDecision>> Clashes(IEnumerable<VendorChangeDecision> decisions)
    {
        ArgumentNullException.ThrowIfNull(decisions);
        return from d in decisions
               group d by d.RequestId into g
               where g.Any(x => x.Accepted) && g.Any(x => !x.Accepted)
               select g.ToList() as IReadOnlyList<VendorChangeDecision>;
    }
}
