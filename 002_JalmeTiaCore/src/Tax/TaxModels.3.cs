using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace JalmeTia.Core.Tax;

/// <summary>How the tax is rounded.</summary>
public enum TaxRounding
{
    /// <summary>Round each line, then total.</summary>
    PerLine,

    /// <summary>Total all lines, rate once, round once.</summary>
    PerInvoice,
}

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
/// Rate is optional; null means the category carries no rate of its own.
/// </summary>
public sealed record TaxCategory(string Id, string Name, TaxCategoryKind Kind, decimal? Rate = null)
{
    /// <summary>
    /// Used whenever settings give no category list. None of these ids is "general", the default
    /// DefaultCategoryId.
    /// </summary>
    public static readonly IReadOnlyList<TaxCategory> Defaults =
    [
        new TaxCategory("GT", "Taxable", TaxCategoryKind.Taxable),
        new TaxCategory("XT", "Clothing under $110", TaxCategoryKind.Exempt),
        new TaxCategory("ZR", "Zero-rated", TaxCategoryKind.ZeroRated),
        new TaxCategory("NT", "Non-taxable", TaxCategoryKind.OutOfScope),
    ];
}

/// <summary>
/// One line's computed tax.
/// </summary>
public sealed record TaxLineResult(
    Guid LineId,
    string CategoryId,
    decimal Taxable,
    decimal Tax,
    decimal Total);

/// <summary>
/// One tax authority's share of a tax result.
/// </summary>
public sealed record AuthorityTax(string AuthorityId, string AuthorityName, decimal Rate, decimal Tax);

/// <summary>
/// Output of <see cref="TaxEngine.Compute"/>. Immutable and storable.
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
