/*
 * Converts a conflict decision to and from the record stored as a log entry's payload, and tells
 * which schema version a decision's kind needs. From copies the decision's fields and passes the
 * text ones through PayloadJson.Scrub. ToDecision rebuilds the decision with an entry order the
 * caller supplies.
 */
namespace JalmeTia.Data.Sqlite;

using System.Text.Json.Serialization;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sync;

/// <summary>
/// An archived report-conflict decision as a log entry.
/// </summary>
internal sealed record ConflictDecisionPayload(
    ConflictKind Kind,
    string Subject,
    decimal Weight,
    Guid Id,
    string Conflict,
    string Choice,
    string? Note,
    DateTimeOffset At,
    string StationName,
    Operator Operator,
    bool AdminPinEntered)
{
    /// <summary>
    /// Left out of the written JSON when null, so payloads of decisions without an approval carry
    /// no such property.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AdminApproval { get; init; }

    /// <summary>
    /// Conflict kinds a later schema version added.
    /// </summary>
    public static readonly IReadOnlySet<ConflictKind> NewInSchema2 =
        new HashSet<ConflictKind> { ConflictKind.LateOpeningBalance };

    /// <summary>
    /// SchemaFor checks this set before NewInSchema2, so a kind listed in both would get 3; for
    /// example PostedTwice gives 3, LateOpeningBalance 2, and any kind in neither set gives 1.
    /// </summary>
    public static readonly IReadOnlySet<ConflictKind> NewInSchema3 = new HashSet<ConflictKind>
    {
        ConflictKind.DealerArithmetic, ConflictKind.DealerAdvance, ConflictKind.PostedTwice,
        ConflictKind.BalanceSet,
    };

    /// <summary>
    /// The schema a decision of this kind needs — 1 for everything before
    /// <see cref="ConflictKind.LateOpeningBalance"/>.
    /// </summary>
    public static int SchemaFor(ConflictKind kind)
        => NewInSchema3.Contains(kind) ? 3
            : NewInSchema2.Contains(kind) ? 2
            : 1;

    /// <summary>
    /// The note goes through ScrubOrNull rather than Scrub, so a decision without a note keeps a
    /// null note.
    /// </summary>
    public static ConflictDecisionPayload From(ConflictDecision d)
        => new(d.Kind, d.Subject, d.Weight, d.Id, PayloadJson.Scrub(d.Conflict),
            PayloadJson.Scrub(d.Choice), PayloadJson.ScrubOrNull(d.Note), d.By.At,
            PayloadJson.Scrub(d.By.StationName), PayloadJson.Scrub(d.By.Operator), d.By.AdminPinEntered)
        {
            AdminApproval = d.AdminApproval,
        };

    /// <summary>
    /// The order is not stored in the payload; it comes from the entry's place in the log, so the
    /// caller must pass it in.
    /// </summary>
    public ConflictDecision ToDecision(EntryOrder order)
        => new(Id, Kind, Subject, Weight, Conflict, Choice, Note,
            new PostedBy(At, StationName, Operator, AdminPinEntered))
        {
            Order = order,
            AdminApproval = AdminApproval,
        };
}
