namespace JalmeTia.Core.Reporting;

/// <summary>A vendor audit entry together with how its printed line reads.</summary>
public sealed record OneVendorLine(VendorAuditEntry Entry, LineReading Reads);
