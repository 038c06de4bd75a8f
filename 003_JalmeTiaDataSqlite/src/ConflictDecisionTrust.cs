namespace JalmeTia.Data.Sqlite;

using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sync;

/// <summary>
/// Is a conflict decision one a lagging till's picture can be sent away on? Only when it
/// carries an admin approval that checks out.
/// </summary>
public static class ConflictDecisionTrust
{
    /// <returns>the verdict, and the refusal reason when it is not <see cref="ChangeVerdict.Stands"/>.</returns>
    public static (ChangeVerdict Verdict, string Reason) Check(
        ConflictDecision decision,
        EntryOrder at,
        Func<string, EntryOrder, RegisterUser> userAt,
        Func<string, RegisterUser> userNow)
    {
        ArgumentNullException.ThrowIfNull(decision);

        // An admin approval is checked for who approved, when, and what they approved.
        if (!string.IsNullOrWhiteSpace(decision.AdminApproval))
            return RegisterChangeTrust.AdminApproval(
                decision.By.Operator.Id, decision.By.Operator.Name,
                "conflict-approval", decision.SignedContent(), decision.AdminApproval,
                at, userAt, userNow, "the answer");

        // With no approval, or one that is only whitespace, the decision is always refused.
        return (ChangeVerdict.Refused,
            "it carries no admin approval");
    }
}
