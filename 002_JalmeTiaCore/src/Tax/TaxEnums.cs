/*
 * Enumerations for how sales tax is set up, applied and rounded. All but TaxReason carry a
 * JsonConverter, so System.Text.Json writes them by member name; TaxReason falls back to its
 * number.
 */
using System.Text.Json.Serialization;

namespace JalmeTia.Core.Tax;

/// <summary>
/// Because values are stored by name, renaming a member stops earlier JSON from reading back, while
/// reordering members does not.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<TaxAuthorityLevel>))]
public enum TaxAuthorityLevel
{
    State,
    Local
}

[JsonConverter(typeof(JsonStringEnumConverter<TaxDataStatus>))]
public enum TaxDataStatus
{
    Confirmed,
    Verify
}

/// <summary>Why a line was taxed the way it was.</summary>
public enum TaxReason
{
    Taxable,
    OwnRate,
    CategoryExempt,
    ConditionExempt,
    MarkedNotTaxable,
    InvoiceExempt,
    NoSalesTax
}

[JsonConverter(typeof(JsonStringEnumConverter<TaxRounding>))]
public enum TaxRounding
{
    PerInvoice,
    PerLine,
    BracketTable
}

[JsonConverter(typeof(JsonStringEnumConverter<TaxStampReason>))]
public enum TaxStampReason
{
    Chosen,
    FromUpdate,
    SetUp,
    FirstStamp
}

[JsonConverter(typeof(JsonStringEnumConverter<TaxTreatment>))]
public enum TaxTreatment
{
    Taxable,
    Exempt,
    OwnRate
}

[JsonConverter(typeof(JsonStringEnumConverter<ThresholdSide>))]
public enum ThresholdSide
{
    Below,
    AtOrAbove
}
