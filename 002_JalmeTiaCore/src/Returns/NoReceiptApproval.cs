using JalmeTia.Core.Security;

namespace JalmeTia.Core.Returns;

/// <summary>
/// One person approving a return with no receipt: who approved it, whether the admin PIN was
/// entered, why there is no receipt, and how the money goes back.
/// </summary>
public sealed record NoReceiptApproval(Operator ApprovedBy, bool AdminPinEntered, string Reason,
    NoReceiptRefund RefundAs)
{
    /// <summary>
    /// Searched is empty unless set, so a Summary-style read does not meet null by default.
    /// </summary>
    private readonly string searched = string.Empty;

    /// <summary>What was looked for first, and what was found.</summary>
    public string Searched
    {
        get => searched;
        init => searched = value;
    }

    public string Summary =>
        $"approved by {ApprovedBy.Name}{(AdminPinEntered ? " (admin PIN)" : string.Empty)}, {(RefundAs == NoReceiptRefund.StoreCredit ? "store credit" : "cash back")}: {Reason}";

    /// <summary>
    /// Unlike Summary, this leaves out the reason and the refund kind and names only the approver
    /// and the PIN.
    /// </summary>
    public string ForTheLog =>
        $"approved by {ApprovedBy.Name}{(AdminPinEntered ? " (admin PIN)" : string.Empty)}";
}
