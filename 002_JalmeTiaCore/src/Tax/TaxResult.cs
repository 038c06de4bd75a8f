using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace JalmeTia.Core.Tax;

/// <summary>
/// An item's tax category. Exactly one applies per line. Exempt, zero-rated, and
/// out-of-scope are distinct.
/// </summary>
public enum TaxCategoryKind
{
    /// <summary>
    /// Only this kind is meant to carry tax; the other three are kept apart so each can be reported
    /// on its own.
    /// </summary>
    Taxable,
    Exempt,
    ZeroRated,
    OutOfScope,
}

/// <summary>
/// Output of <see cref="TaxCalculator.Calculate"/>. Immutable and storable.
/// </summary>
public sealed record TaxResult(
    string ProfileId,
    string ProfileName,
    string LocationName,
    TaxRounding Rounding,
    bool NoSalesTax,
    decimal? RateOverride,
    IReadOnlyList<TaxLineResult> Lines,
    IReadOnlyList<AuthorityTax> Authorities,
    decimal TaxableAmount,
    decimal NonTaxableAmount,
    decimal Tax,
    string? ReceiptNote)
{
    /// <summary>
    /// Returns null when no line has that id; with duplicate ids, the first one in Lines wins.
    /// </summary>
    public TaxLineResult? Line(Guid lineId) => Lines.FirstOrDefault(l => l.LineId == lineId);

    /// <summary>
    /// Empty result with zero amounts, no lines and no authorities, usable where nothing has been
    /// computed; its rounding is PerInvoice.
    /// </summary>
    public static readonly TaxResult None = new(
        string.Empty, string.Empty, string.Empty, TaxRounding.PerInvoice, false, null,
        [], [], 0m, 0m, 0m, null);
}

/// <summary>
/// The tax settings one location applies: the profile, its categories and what the
/// location permits.
/// </summary>
public sealed record TaxSettings(
    string ProfileId,
    string LocationId,
    string? ZoneId = null,
    IReadOnlyList<TaxCategory>? Categories = null,
    string DefaultCategoryId = "general",
    bool AllowExemptSales = false,
    bool AllowUnverifiedProfile = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    TaxProfileStamp? Stamp = null)
{
    /// <summary>
    /// Falls back to the built-in defaults only when Categories is null; an empty list stays empty,
    /// leaving no categories at all.
    /// </summary>
    public IReadOnlyList<TaxCategory> CategoryList => Categories ?? TaxCategory.Defaults;
}
