namespace JalmeTia.Core.VendorPortal;

/// <summary>
/// The folded state: the vendor with its version and link, and the document
/// catalog and blocks by their keys, in body form.
/// </summary>
public sealed record PortalStateVendor(
	Guid Id,
	string Version,
	bool Linked,
	bool HistoryComplete,
	Dictionary<string, string> Blocks,
	Dictionary<string, string> Documents);

/// <summary>
/// One row of the change log: the vendor and the fields after the change.
/// </summary>
public sealed record PortalStateChange(string Id, Guid VendorId, VendorDetails? Fields, DateTimeOffset CreatedAt)
{
	/// <summary>
	/// The vendor's fields before the change, when known.
	/// </summary>
	public VendorDetails? Base { get; init; }
}
