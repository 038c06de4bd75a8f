namespace JalmeTia.Core.VendorPortal;

/// <summary>
/// Every portal reply. When <c>DecisionsDone</c> is present the decisions named
/// in it were written, and a decision missing from it was not.
/// </summary>
public sealed record PortalSyncAnswer(IReadOnlyList<string>? DecisionsDone);
