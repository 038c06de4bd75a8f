namespace JalmeTia.Core.VendorPortal;

using JalmeTia.Core;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Sync;

/// <summary>
/// What the desk settles out of a pile of W-9 submissions from one vendor.
/// Decisions name the SUBMISSION, not a field or a value: a W-9
/// answer either accepts a W-9 or does not, and there is no value to merge two
/// W-9s into.
/// </summary>
public static class VendorW9Answers
{
    /// <summary>
    /// Accept's exact text is what Standing compares a desk answer's Choice against; any other
    /// Choice string counts as turning down.
    /// </summary>
    public const string Accept   = "Accept the W-9";
    public const string TurnDown = "Turn the W-9 down";

    /// <summary>
    /// Submissions that cannot both stand: the decisions on one submission
    /// holding at least one accepted AND at least one turned down. All-accepted
    /// and all-turned-down are not clashes.
    /// </summary>
    public static IEnumerable<IReadOnlyList<VendorW9Decision>> Clashes(IEnumerable<VendorW9Decision> decisions)
    {
        // The null check runs at call time even though the query itself is deferred until
        // enumerated.
        ArgumentNullException.ThrowIfNull(decisions);
        // Grouping uses the default comparer for SubmissionId, while Standing groups ordinally; a
        // single decision never forms a clash.
        return from d in decisions
               group d by d.SubmissionId into g
               where g.Any(x => x.Accepted) && g.Any(x => !x.Accepted)
               select g.ToList() as IReadOnlyList<VendorW9Decision>;
    }

    /// <summary>
    /// One decision per submission. Where the desk has answered the submission,
    /// the first decision that agrees with the heaviest answer (the earliest on
    /// a tie) stands; otherwise the first decision does.
    /// </summary>
    public static IReadOnlyList<VendorW9Decision> Standing(
        IEnumerable<VendorW9Decision> decisions,
        IEnumerable<ConflictDecision> answers)
    {
        ArgumentNullException.ThrowIfNull(decisions);
        ArgumentNullException.ThrowIfNull(answers);

        // Only W9Answer conflicts count, keyed by subject; heaviest Weight wins, lowest Order
        // breaks ties. Weights 3 (Order 2) and 3 (Order 1) pick Order 1.
        var picked = answers
            .Where(a => a.Kind == ConflictKind.W9Answer)
            .GroupBy(a => a.Subject, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(a => a.Weight)
                .ThenBy(a => a.Order).First().Choice, StringComparer.Ordinal);

        // When the picked answer has no matching decision in the group, the group's first decision
        // stands, as if unanswered.
        return decisions
            .GroupBy(d => d.SubmissionId, StringComparer.Ordinal)
            .Select(g => picked.TryGetValue(g.Key, out var choice)
                        && g.FirstOrDefault(d => d.Accepted == (choice == Accept)) is { } hit
                ? hit
                : g.First())
            .ToList();
    }
}
