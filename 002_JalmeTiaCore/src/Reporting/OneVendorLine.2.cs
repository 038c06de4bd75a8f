using JalmeTia.Core.Pricing;

namespace JalmeTia.Core.Reporting;

/// <summary>
/// One line of <see cref="OneVendorAudit.Lines"/>: the audit's own entry for
/// the line, joined to the same line as it reads now
/// (<see cref="LinesAsTheyReadNow"/>).
/// </summary>
/// <param name="Entry">What the audit computed for the line.</param>
/// <param name="Under">The charge on the same line as it reads now.</param>
public sealed record OneVendorLine(
    VendorAuditEntry Entry,
    LineCharge Under,
    string? UnreadNote = null,
    LineCharge? Lifted = null,
    LineCharge? OwedUnder = null,
    LiftKind? Emission = null);
