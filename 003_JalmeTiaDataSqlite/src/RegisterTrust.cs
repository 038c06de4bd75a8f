using System.Globalization;

using JalmeTia.Core.Reporting;
using JalmeTia.Core.Security;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// What one register's log says about <em>another</em> register's name: a pure function of the
/// entry's own bytes, the seq it carries, and this register's copy of the list.
/// <para>
/// An entry without a signature is reported as unsigned. When this register has no list yet,
/// only a valid founding record (<see cref="IsFounding"/>) is accepted. A record for a register
/// the list does not name is accepted only if it is the founding record of the register the
/// trusted root pins (<see cref="IsRootsOwn"/>). Otherwise the entry must be signed by one of the
/// keys the list holds for its register, and the list then judges it by that key and its seq.
/// </para>
/// </summary>
public static class RegisterTrust
{
	/// <summary>
	/// Whether <paramref name="entry"/> is accepted against <paramref name="list"/> — the verdict
	/// a register's copy of that list gives it. <paramref name="root"/>, when given, is the
	/// principal's own word for a register's key, used for a register the list does not name yet.
	/// </summary>
	public static TrustVerdict Check(RegisterList list, LogEntry entry, TrustedRoot? root = null)
	{
		ArgumentNullException.ThrowIfNull(list);
		ArgumentNullException.ThrowIfNull(entry);
		if (string.IsNullOrEmpty(entry.Signature))
		{
			return TrustVerdict.BadSignature;
		}
		if (list.IsEmpty)
		{
			// With no list yet there is nothing to verify against, so only a founding record can
			// start one; every other signed entry is refused.
			return IsFounding(entry) ? TrustVerdict.Accepted : TrustVerdict.UnknownRegister;
		}
		RegisterRecord? record = list.Find(entry.Station);
		if (record is null)
		{
			// A station the list does not name can enter only through the root's pin, and only
			// when no root, a root for another station, or an empty root key is given does this
			// always refuse.
			return IsRootsOwn(entry, root) ? TrustVerdict.Accepted : TrustVerdict.UnknownRegister;
		}
		// Unrevoked keys are tried first, so an entry that matches both a live key and a revoked
		// copy of it is judged by the live one; the list still judges a match on a revoked key.
		foreach (RegisterKey key in record.Keys.OrderBy(k => k.Revoked ? 1 : 0))
		{
			RegisterIdentity signer = new(entry.Station, key.PublicKey);
			if (entry.SignedBy(signer))
			{
				return list.Check(signer, entry.Seq);
			}
		}
		// Reaching here means no listed key verified the signature: a record with no keys at all
		// gives Unknown, otherwise the entry counts as unsigned rather than refused.
		return record.Keys.Count is 0 ? TrustVerdict.KeyNotAdmitted : TrustVerdict.BadSignature;
	}

	/// <summary>
	/// Why <paramref name="entry"/>, of a kind whose payload names a register, claims a register
	/// other than the station that wrote it; <c>null</c> when it does not, when its kind names no
	/// register, or when its schema is newer than <paramref name="newestSchemaRead"/>.
	/// </summary>
	public static string? AuthorshipProblem(LogEntry entry, int newestSchemaRead)
	{
		ArgumentNullException.ThrowIfNull(entry);
		// An entry of a schema newer than this register reads may carry a payload it cannot
		// interpret, so it is not flagged.
		if (entry.Schema > newestSchemaRead)
		{
			return null;
		}
		try
		{
			int? register = entry.Kind switch
			{
				"sale.completed" => PayloadJson.Read<SalePayload>(entry.Payload).Register,
				"z-report.taken" => PayloadJson.Read<ZReportTaken>(entry.Payload).Register,
				"drawer.counted" => PayloadJson.Read<DrawerCount>(entry.Payload).Register,
				"end-of-day.taken" => PayloadJson.Read<EndOfDayTaken>(entry.Payload).Register,
				"end-of-day.reopened" => PayloadJson.Read<EndOfDayReopened>(entry.Payload).Register,
				"company-key.taken" => PayloadJson.Read<KeyTaken>(entry.Payload).Register,
				"job.claimed" => PayloadJson.Read<JobClaimPayload>(entry.Payload).Register,
				_ => null,
			};
			// A kind outside the switch yields null and is never flagged; the sale message differs
			// because sale numbers belong to a per-register series.
			if (register is int claimed && claimed != entry.Station)
			{
				return entry.Kind is "sale.completed"
					? string.Create(
					CultureInfo.InvariantCulture,
					$"it is a sale numbered in register {claimed}'s series, which only register {claimed} may issue: a register numbers only its own sales")
					: string.Create(
					CultureInfo.InvariantCulture,
					$"it is a {entry.Kind} in register {claimed}'s name, which only register {claimed} may write");
			}
			return null;
		}
		catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidDataException)
		{
			// An unreadable payload is reported as the problem itself, so a malformed entry is
			// flagged rather than passed.
			return ex.Message;
		}
	}

	/// <summary>Whether <paramref name="entry"/> is a valid founding record of its register.</summary>
	public static bool IsFounding(LogEntry entry) => FoundingKeyOf(entry) is not null;

	/// <summary>
	/// Whether <paramref name="entry"/> is the founding record of the register <paramref name="root"/>
	/// pins, signed by the very key <paramref name="root"/> names.
	/// </summary>
	public static bool IsRootsOwn(LogEntry entry, TrustedRoot? root)
	{
		ArgumentNullException.ThrowIfNull(entry);
		if (root is null || entry.Station != root.Station || root.PublicKey.Length is 0)
		{
			return false;
		}
		return FoundingKeyOf(entry) is string key
			&& string.Equals(key, root.PublicKey, StringComparison.Ordinal);
	}

	/// <summary>
	/// The register key <paramref name="entry"/> founds its register with — the reading both
	/// <see cref="IsFounding"/> and <see cref="IsRootsOwn"/> share: a signed register record for
	/// the entry's own station, without problems (<see cref="RegisterRecord.Problem"/>), signed
	/// by its current key; anything else is <c>null</c>.
	/// </summary>
	private static string? FoundingKeyOf(LogEntry entry)
	{
		if (entry.Kind is not "register.saved" || string.IsNullOrEmpty(entry.Signature))
		{
			return null;
		}
		RegisterRecord record;
		try
		{
			record = PayloadJson.Read<RegisterRecord>(entry.Payload);
		}
		catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidDataException)
		{
			return null;
		}
		// The record must name the entry's own station and verify under its own current key, so a
		// register cannot found another's name.
		if (record.Station == entry.Station
			&& record.Problem() is null
			&& record.Current is { } current
			&& entry.SignedBy(new RegisterIdentity(entry.Station, current.PublicKey)))
		{
			return current.PublicKey;
		}
		return null;
	}
}
