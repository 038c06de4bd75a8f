using System;
using System.Collections.Generic;
using System.Linq;

namespace JalmeTia.Core.Tax;

/// <summary>A tax authority, identified by id, with a name and a level.</summary>
public sealed record TaxAuthority(
    string Id,
    string Name,
    TaxAuthorityLevel Level = TaxAuthorityLevel.State);

/// <summary>A single authority rate entry; the percent is optional.</summary>
public sealed record TaxRateEntry(
    string Authority,
    decimal? Percent);

/// <summary>A tax zone within a location, with its own rate entries.</summary>
public sealed record TaxZone(
    string Id,
    string Name,
    IReadOnlyList<TaxRateEntry> Rates,
    string? Note = null);

/// <summary>
/// A tax location.
/// <para>
/// <c>Rates</c> is the location-level rate block. <c>Zones</c> is this location's tax zones and
/// may be null.
/// </para>
/// </summary>
public sealed record TaxLocation(
    string Id,
    string Name,
    IReadOnlyList<TaxRateEntry> Rates,
    IReadOnlyList<TaxZone>? Zones = null,
    string? Note = null)
{
    /// <summary>This location's zones, or an empty list if none were loaded.</summary>
    public IReadOnlyList<TaxZone> ZoneList => Zones ?? Array.Empty<TaxZone>();
}

/// <summary>
/// One tax category rule: its treatment, optional rates and conditions, data status, note and source.
/// </summary>
public sealed record TaxCategoryRule(
    string Category,
    TaxTreatment Treatment,
    IReadOnlyList<TaxRateEntry>? Rates = null,
    IReadOnlyList<TaxCondition>? Conditions = null,
    TaxDataStatus Status = TaxDataStatus.Confirmed,
    string? Note = null,
    string?          Source    = null)
{
    /// <summary>This category's conditions, or an empty list if none were recorded.</summary>
    public IReadOnlyList<TaxCondition> ConditionList => Conditions ?? Array.Empty<TaxCondition>();
}

/// <summary>
/// Immutable facts for one receipt line: quantity, unit price and line amount.
/// </summary>
public sealed record TaxLineFacts(
    int Quantity,
    decimal UnitPrice,
    decimal Amount)
{
    /// <summary>Absolute unit price derived from the amount and quantity; zero when the quantity is zero.</summary>
    public decimal NetUnitPrice =>
        Quantity != 0 ? Math.Abs(Amount / Quantity) : 0m;
}
