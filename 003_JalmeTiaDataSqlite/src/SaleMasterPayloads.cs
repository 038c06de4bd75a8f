/*
 * Converts item types and dealer sales to and from the JSON payloads recorded for their change
 * events. Each From factory normalises the code and scrubs free text before the payload is built,
 * and each To method rebuilds the domain object, normalising the code again. Optional members are
 * left out of the JSON while they are null or false.
 */
using System.Data.Common;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;

namespace JalmeTia.Data.Sqlite;

/// <summary>Authored change payloads (shape-only, serialised as the authored event) for the sale masters.</summary>
internal sealed record ItemTypePayload(Guid Id, string Code, string Name, bool Active, string TaxCategory) : IAuthoredPayload
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Operator? By { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool AdminPinEntered { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Aliases { get; init; }

    /// <summary>
    /// Name is trimmed before scrubbing; the null-conditional leaves Aliases null, so its key is
    /// omitted, when ScrubAliases returns null.
    /// </summary>
    public static ItemTypePayload From(ItemType t) =>
        new(t.Id, ItemType.NormaliseCode(t.Code), PayloadJson.Scrub(t.Name.Trim()), t.Active, t.TaxCategory)
        { Aliases = PayloadJson.ScrubAliases(t.Aliases)?.Names };

    /// <summary>
    /// The code is normalised again on the way back, so a payload holding an unnormalised code
    /// still yields a normalised type.
    /// </summary>
    public ItemType ToType() => new(ItemType.NormaliseCode(Code), Name, Active, TaxCategory)
    {
        Id = Id,
        Aliases = AliasList.Of(Aliases, [])
    };
}

internal sealed record DealerSalePayload(Guid Id, string DealerCode, decimal Percent, DateOnly Start, DateOnly? End, string? Note)
    : IAuthoredPayload
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Operator? By { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool AdminPinEntered { get; init; }

    /// <summary>
    /// Only removal events carry this key, because false is the default and is not written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Removed { get; init; }

    /// <summary>
    /// Removed is set only when the caller passes removed as true.
    /// </summary>
    public static DealerSalePayload From(DealerSale s, bool removed = false) =>
        new(s.Id, Dealer.NormaliseCode(s.DealerCode), s.Percent, s.Start, s.End, PayloadJson.ScrubOrNull(s.Note))
        { Removed = removed };

    public DealerSale ToSale() => new(Id, Dealer.NormaliseCode(DealerCode), Percent, Start, End, Note);
}
