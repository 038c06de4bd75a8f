namespace JalmeTia.Core.VendorPortal;

/// <summary>What the desk settles out of the decisions on vendors' change requests.</summary>
public static class VendorChangeAnswers
{
    /// <summary>
    /// Change requests whose decisions cannot both stand: at least one accepted AND at least one
    /// turned down. All-accepted and all-turned-down are not clashes.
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
