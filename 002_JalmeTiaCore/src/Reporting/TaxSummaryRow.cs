namespace JalmeTia.Core.Reporting;

/// <summary>
/// Percent, taxable sales and tax are carried as given; no relation between them is checked.
/// </summary>
public sealed record TaxSummaryRow(string AuthorityId, string AuthorityName, decimal Percent, decimal TaxableSales, decimal Tax);
public sealed record NonTaxableRow(string Reason, decimal Amount);
