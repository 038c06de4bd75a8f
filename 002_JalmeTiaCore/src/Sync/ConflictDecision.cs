using System.Globalization;
using System.Runtime.CompilerServices;
using JalmeTia.Core.DealerAccounts;

namespace JalmeTia.Core.Sync;

/// <summary>
/// A decision an administrator made about one reconciled conflict: <b>who decided, where,
/// what it was, and when</b>. It is keyed by the conflict's kind and subject, so decisions
/// about DIFFERENT conflicts compose.
/// </summary>
public sealed record ConflictDecision(
    Guid Id,
    ConflictKind Kind,
    string Subject,
    decimal Weight,
    string Conflict,
    string Choice,
    string Note,
    PostedBy By)
{
    /// <summary>
    /// The binding order of this decision.
    /// </summary>
    public EntryOrder Order { get; init; }

    /// <summary>
    /// Which conflict this rules on: one conflict per kind and subject, so a statement,
    /// a document and a cash period ruling compose independently rather than fighting
    /// over one decision for everything.
    /// </summary>
    public string Key => $"{Kind}:{Subject}";

    /// <summary>
    /// The exact bytes an approval signature covers: kind, subject, weight, choice,
    /// id, decision time and the deciding operator's id, one per line, in invariant
    /// formats.
    /// </summary>
    public string SignedContent() => string.Create(CultureInfo.InvariantCulture, $"""
        conflict.decided v1
        {Kind}
        {Subject}
        {Weight}
        {Choice}
        {Id:D}
        {By.At:O}
        {By.Operator.Id}
        """);

    /// <summary>
    /// The administrative approval signature over <see cref="SignedContent"/>, if any.
    /// </summary>
    public string? AdminApproval { get; init; }

    /// <summary>
    /// One derived line for the verification view: who decided what, on which station,
    /// and when, in invariant formats.
    /// </summary>
    public string Describe() => string.Create(CultureInfo.InvariantCulture,
        $"{By.Operator.Name} decided on {By.StationName}, {By.At:d MMM} {ShopCoverage.Time(By.At)}: {Conflict} - {Choice}.");
}
