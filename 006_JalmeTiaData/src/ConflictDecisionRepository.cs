/*
 * Keeps each conflict's answer in append-only order. The in-memory store refuses an answer that an
 * earlier one already covers; otherwise it stamps the answer's place and signs it with an admin
 * approval when one is given.
 */
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sync;

namespace JalmeTia.Data;

/// <summary>A conflict's own answer. Append-only; each recorded answer gets its
/// place in the order where it is kept.</summary>
public interface IConflictDecisionRepository
{
    IReadOnlyList<ConflictDecision> All();

    /// <summary>
    /// Returns the stored copy, with its order and approval set.
    /// </summary>
    ConflictDecision Record(ConflictDecision decision, AdminApprovalSigner? approval);

    /// <summary>Whether an answer must come with an admin's approval.</summary>
    bool RequiresProof => false;
}

public sealed class InMemoryConflictDecisionRepository : IConflictDecisionRepository
{
    private readonly Lock _gate = new();
    private readonly List<ConflictDecision> _all = [];

    public IReadOnlyList<ConflictDecision> All()
    {
        lock (_gate)
        {
            return _all.ToArray();
        }
    }

    public ConflictDecision Record(ConflictDecision decision, AdminApprovalSigner? approval)
    {
        ArgumentNullException.ThrowIfNull(decision);
        lock (_gate)
        {
            // The covering check and the add share one lock, so two answers for the same key
            // cannot both pass.
            var covering = ConflictDesk.Covering(_all, decision);
            if (covering is not null)
            {
                throw new InvalidOperationException(ConflictDesk.AlreadyDecided(covering));
            }

            var recorded = decision with
            {
                Order = new EntryOrder(_all.Count + 1, 1, _all.Count + 1),
                AdminApproval = approval?.Sign("conflict-approval", decision.SignedContent()),
            };
            _all.Add(recorded);
            return recorded;
        }
    }
}
