namespace JalmeTia.Core.Tax;

/// <summary>One taxing authority's tax on a line, at its effective percentage.</summary>
public sealed record AppliedRate(string AuthorityId, string AuthorityName, decimal Percent);

/// <summary>The tax on one receipt line: what it is taxed on and every rate applied to it.</summary>
public sealed record TaxLineResult(
    Guid LineId,
    string CategoryId,
    string CategoryName,
    TaxReason Reason,
    string ReasonText,
    decimal Amount,
    IReadOnlyList<AppliedRate> Rates,
    decimal? Tax)
{
    /// <summary>
    /// Only Taxable and OwnRate count as taxed; every other reason is treated as untaxed, whatever
    /// Tax holds.
    /// </summary>
    public bool IsTaxed => Reason is TaxReason.Taxable or TaxReason.OwnRate;
}

/// <summary>A taxing authority's receipt block: its rates, taxable base, and tax.</summary>
public sealed record AuthorityTax(string AuthorityId, string AuthorityName, decimal Percent, decimal TaxableAmount, decimal Tax);
