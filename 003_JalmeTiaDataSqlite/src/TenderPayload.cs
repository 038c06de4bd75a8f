/*
 * Converts a Tender to a JSON-serializable record and back, passing the check number through
 * PayloadJson.ScrubOrNull and the card through CardPayload on the way in.
 */
using System.Text.Json.Serialization;
using JalmeTia.Core.Payments;
using JalmeTia.Core.StoredValue;

namespace JalmeTia.Data.Sqlite;

/// <summary>JSON shape of a <see cref="Tender"/> inside receipt_json.</summary>
internal sealed record TenderPayload(
    TenderKind Kind,
    decimal Amount,
    string? CheckNumber,
    CardPayload? Card,
    string? RefundOf)
{
    /// <summary>
    /// Omitted from the JSON when null, so a missing property reads back as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public StoredValueRef? StoredValue { get; init; }

    /// <summary>
    /// Written only when true, so a missing property reads back as false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool SeparateMachine { get; init; }

    public static TenderPayload From(Tender tender)
        => new(tender.Kind, tender.Amount, PayloadJson.ScrubOrNull(tender.CheckNumber), tender.Card is { } c ? CardPayload.From(c) : null, tender.RefundOf)
        {
            StoredValue = tender.StoredValue,
            SeparateMachine = tender.SeparateMachine
        };

    /// <summary>
    /// CheckNumber here is the scrubbed value from From, not the tender's original.
    /// </summary>
    public Tender ToTender() => new(Kind, Amount, CheckNumber, Card?.ToCard()) { RefundOf = RefundOf, StoredValue = StoredValue, SeparateMachine = SeparateMachine };
}
