using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// The Activity Log's read. Walks the entries newest-first by id, with
/// the time range (as ids of <see cref="IdAt"/>), the register and the
/// kind pushed into the query.
///
/// A row that does not decode rides through as a sentence
/// (<see cref="EntryWords.Describe"/>), so the log cannot be failed by
/// the one entry it exists to explain.
/// </summary>
public sealed class EntryActivity(PosDatabase db) : Activity.IActivitySource
{
	/// <summary>
	/// One page of at most <paramref name="scan"/> entries, older than
	/// <paramref name="after"/>. The time range, the register and the kind
	/// run SQL; anything else filters the page in .NET via
	/// <see cref="Activity.ActivityQuery.Matches"/>.
	/// </summary>
	public Activity.ActivityBatch Read(Activity.ActivityQuery query, string? after, int scan)
	{
		ArgumentNullException.ThrowIfNull(query);
		ArgumentOutOfRangeException.ThrowIfLessThan(scan, 1);

		var rows = db.Read(conn =>
		{
			using var cmd = conn.CreateCommand();
			var where = new List<string>();
			if (after is not null) { where.Add("id < $after"); cmd.Parameters.AddWithValue("$after", after); }
			// To is exclusive: the bound is the first id of that millisecond, so entries stamped
			// exactly at To fall outside the range.
			if (query.To is { } to) { where.Add("id < $to"); cmd.Parameters.AddWithValue("$to", IdAt(to)); }
			// From is inclusive, since IdAt sits at or before every id minted in that millisecond.
			if (query.From is { } from) { where.Add("id >= $from"); cmd.Parameters.AddWithValue("$from", IdAt(from)); }
			if (query.Register is { } reg) { where.Add("station = $station"); cmd.Parameters.AddWithValue("$station", reg); }
			if (query.Kind is { } kind)
			{
				var kinds = EntryWords.KindsOf(kind);
				where.Add("kind IN (" + string.Join(", ", kinds.Select((_, i) => "$k" + i.ToString(CultureInfo.InvariantCulture))) + ")");
				for (var i = 0; i < kinds.Count; i++)
					cmd.Parameters.AddWithValue("$k" + i.ToString(CultureInfo.InvariantCulture), kinds[i]);
			}
			cmd.CommandText = "SELECT id, station, recorded_at, kind, payload FROM entry"
				+ (where.Count == 0 ? "" : " WHERE " + string.Join(" AND ", where))
				+ " ORDER BY id DESC LIMIT $limit;";
			cmd.Parameters.AddWithValue("$limit", scan);
			var made = new List<(string id, int station, DateTimeOffset at, string kind, string payload)>();
			using var r = cmd.ExecuteReader();
			while (r.Read())
				made.Add((r.GetString(0), r.GetInt32(1), DateTimeOffset.ParseExact(r.GetString(2), "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind), r.GetString(3), r.GetString(4)));
			return made;
		});

		var items = rows
			.Select(r => EntryWords.Describe(r.station, r.at, r.kind, r.payload))
			.Where(query.Matches)
			.ToList();

		// A full page means more may lie beyond, so its last id is the cursor for the next call; a
		// short page ends the walk. The item list can be shorter than the rows, since Matches
		// drops some, so paging must go by rows and never by items.
		return new Activity.ActivityBatch(items, rows.Count < scan ? null : rows[^1].id, rows.Count == 0 ? null : rows[^1].at);
	}

	/// <summary>
	/// The smallest entry id of a moment, for the range's SQL bounds.
	/// A UUIDv7 starts with the 48-bit millisecond, big-endian: comparing
	/// ids compares when. The rest is zero because the bound must sit
	/// before (or at) every id that millisecond minted.
	/// </summary>
	public static string IdAt(DateTimeOffset at)
	{
		// Clamped to the 48 bits the id holds: a moment before 1970 becomes all zeros, and a later
		// one past the range becomes the largest bound.
		var ms = Math.Clamp(at.ToUnixTimeMilliseconds(), 0L, (1L << 48) - 1);
		var hex = ms.ToString("x12", CultureInfo.InvariantCulture);
		// For example, 1 ms past the epoch gives "00000000-0001-0000-0000-000000000000"; the 12
		// hex digits split 8 and 4 to match the id's dashes.
		return $"{hex[..8]}-{hex[8..]}-0000-0000-000000000000";
	}
}
