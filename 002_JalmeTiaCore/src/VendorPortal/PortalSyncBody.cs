namespace JalmeTia.Core.VendorPortal;

/// <summary>
/// The wire body a sync sends. What the portal marks applied comes back as
/// <see cref="PortalSyncAnswer.DecisionsDone"/>.
/// </summary>
public sealed record PortalSyncBody(string AsOf, PortalRegister Register, PortalSwitch Portal)
{
	/// <summary>
	/// The shop's zone, sent so the portal knows what today is.
	/// </summary>
	public string? TimeZone { get; init; }

	/// <summary>
	/// Members of the mall roster this sync reports; null leaves the list out of the body.
	/// </summary>
	public IReadOnlyList<PortalRosterEntry>? Roster { get; init; }

	/// <summary>
	/// Vendors created or changed since the anchor.
	/// </summary>
	public IReadOnlyList<PortalVendor>? Vendors { get; init; }

	/// <summary>
	/// Blocks on vendors, keyed like the state's block catalog.
	/// </summary>
	public IReadOnlyList<PortalBlock>? Blocks { get; init; }

	/// <summary>
	/// Ids of vendors whose history is now fully sent.
	/// </summary>
	public IReadOnlyList<Guid>? HistoryComplete { get; init; }

	/// <summary>
	/// Standing marks from the office with no open cycle to carry them.
	/// </summary>
	public IReadOnlyList<PortalDecision>? Decisions { get; init; }

	/// <summary>
	/// Decision names already seen applied in an earlier answer's DecisionsDone.
	/// </summary>
	public IReadOnlyList<string>? Applied { get; init; }
}
