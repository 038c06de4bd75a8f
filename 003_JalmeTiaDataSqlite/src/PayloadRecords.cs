using System;
using System.Linq;
using System.Text.Json.Serialization;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Returns;
using JalmeTia.Core.Security;
using JalmeTia.Core.StoredValue;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// The approval behind a voided sale as it is written to the event row: not just the
/// <see cref="Operator"/> who approved it, but whether an admin PIN was entered and why.
/// </summary>
internal sealed record SaleVoidPayload(Operator ApprovedBy, bool AdminPinEntered, string Reason)
{
    /// <summary>
    /// A null approval gives a null payload. The operator and reason are scrubbed here, on writing
    /// only.
    /// </summary>
    public static SaleVoidPayload? From(VoidApproval? approval) => approval is null ? null :
        new SaleVoidPayload(PayloadJson.Scrub(approval.ApprovedBy), approval.AdminPinEntered, PayloadJson.Scrub(approval.Reason));

    /// <summary>
    /// This returns the scrubbed values as stored, not the text originally entered.
    /// </summary>
    public VoidApproval ToApproval() => new(ApprovedBy, AdminPinEntered, Reason);
}

/// <summary>
/// The approval behind a refund made without a receipt, as it is written to the event row. It also
/// records how the refund was paid out.
/// </summary>
internal sealed record NoReceiptPayload(Operator ApprovedBy, bool AdminPinEntered, string Reason, NoReceiptRefund RefundAs)
{
    /// <summary>
    /// Free-text record of what was searched - null whenever it's empty, so the key is left
    /// out of the JSON; reading it back turns a missing value into an empty string.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Searched { get; init; }

    /// <summary>
    /// A null approval gives a null payload, so no JSON is written. An empty Searched is turned
    /// into null before scrubbing, which keeps the key out of the row.
    /// </summary>
    public static NoReceiptPayload? From(NoReceiptApproval? approval) => approval is null ? null :
        new NoReceiptPayload(PayloadJson.Scrub(approval.ApprovedBy), approval.AdminPinEntered, PayloadJson.Scrub(approval.Reason), approval.RefundAs)
        { Searched = approval.Searched.Length == 0 ? null : PayloadJson.Scrub(approval.Searched) };

    public NoReceiptApproval ToApproval() => new(ApprovedBy, AdminPinEntered, Reason, RefundAs) { Searched = Searched ?? string.Empty };
}

/// <summary>
/// A stored-value adjustment as it is written to the event row.
///
/// <para><see cref="BroughtIn"/> is left out of the JSON while it is <c>false</c>, so rows
/// written before it existed read back as <c>false</c>.</para>
/// </summary>
internal sealed record StoredValueAdjustmentPayload(
    Guid Id, StoredValueRef Account, decimal Amount, string Note, DateTimeOffset At,
    string StationName, Operator Operator, bool AdminPinEntered)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool BroughtIn { get; init; }

    /// <summary>
    /// The adjustment's idempotency key (<see cref="StoredValueAdjustment.Key"/>), kept in the
    /// payload rather than a column of its own. Absent from rows written without one.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Key { get; init; }

    /// <summary>
    /// 1 for a payload without a key, 2 for one that carries a key.
    /// </summary>
    [JsonIgnore]
    public int Schema => Key is null ? 1 : 2;

    /// <summary>
    /// Only the label is replaced in the account copy; every other field of the reference is stored
    /// as is. Amount, Id and At are written unchanged.
    /// </summary>
    public static StoredValueAdjustmentPayload From(StoredValueAdjustment a) => new(
        a.Id, a.Account with { Label = PayloadJson.Scrub(a.Account.Label) },
        a.Amount, PayloadJson.Scrub(a.Note), a.By.At, PayloadJson.Scrub(a.By.StationName), PayloadJson.Scrub(a.By.Operator), a.By.AdminPinEntered)
    { BroughtIn = a.BroughtIn, Key = a.Key };

    /// <summary>
    /// Order is not part of the JSON, so the caller must supply it when reading the row back.
    /// BroughtIn and Key come from the payload; an absent Key stays null.
    /// </summary>
    public StoredValueAdjustment ToAdjustment(EntryOrder order) =>
        new(Id, Account, Amount, Note, new PostedBy(At, StationName, Operator, AdminPinEntered))
        { Order = order, BroughtIn = BroughtIn, Key = Key };
}
