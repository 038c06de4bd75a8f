/*
 * Defines a closed set of immutable effect values. An abstract record holds nested sealed records,
 * and each one carries the data for one kind of outcome. A shared None instance stands for no
 * outcome, and a ChangesUser flag picks out the three user-related variants.
 */
namespace JalmeTia.Core.Sync;

using JalmeTia.Core.StoredValue;
using JalmeTia.Core.VendorPortal;

public abstract record ConflictEffect
{
	/// <summary>
	/// This is a single shared Nothing instance. Records compare by value, so any new Nothing()
	/// also equals it.
	/// </summary>
	public static ConflictEffect None { get; } = new Nothing();

	/// <summary>
	/// True only for KeepUser, RenameUser and SettleUserDispute. Any further user-related variant
	/// must be added here to be counted.
	/// </summary>
	public bool ChangesUser => this is KeepUser or RenameUser or SettleUserDispute;

	public sealed record Nothing() : ConflictEffect();

	public sealed record AdjustBalance(StoredValueRef Account, decimal Amount) : ConflictEffect;

	public sealed record ChargeVendor(string DealerCode, decimal Amount) : ConflictEffect;

	/// <summary>
	/// Book is nullable, so a check number can be given without a book.
	/// </summary>
	public sealed record VoidCheck(long Number, Guid? Book) : ConflictEffect;

	public sealed record ReversePosting(Guid PostingId) : ConflictEffect;

	public sealed record TurnOffItemType(Guid TypeId) : ConflictEffect;

	public sealed record TakeOffLoad(StoredValueRef Account, decimal Amount) : ConflictEffect;

	public sealed record UseOtherEdit(string RecordKey, string Group, Guid OtherEntry) : ConflictEffect;

	public sealed record KeepEdit(string RecordKey, string Group) : ConflictEffect;

	public sealed record PutBackVendorDetails(
		Guid VendorId,
		VendorDetails Before,
		VendorDetails Applied) : ConflictEffect;

	public sealed record KeepUser(string UserId, Guid Version) : ConflictEffect;

	public sealed record RenameUser(string UserId, string Name, Guid Version) : ConflictEffect;

	public sealed record SettleUserDispute(string Listed, string Counterpart, bool Take) : ConflictEffect;
}
