namespace JalmeTia.Core.Reporting;

using JalmeTia.Core.Sales;

/// <summary>
/// A sale that came after its register's Z, paired with the Z it came after.
/// </summary>
public sealed record SoldAfterZ(CompletedSale Sale, ZReportTaken After);
