/*
 * Keeps the shop's register list in SQLite. The list is rebuilt from the latest "register:" head
 * of each station in the entry log. Revoked keys and retirements stored in their own tables are
 * merged back in, so a newer head snapshot cannot drop them. Changes are appended as
 * "register.saved" entries inside a `_db.Write` context, so the list is read and the new entries
 * are written on one connection and transaction. The class also finds station numbers claimed by
 * unconnected key sets. It moves a joining computer's hold through going on alone, taking an
 * admitted number, or noting a lost answer.
 */
namespace JalmeTia.Data.Sqlite;

using System.Globalization;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sync;
using JalmeTia.Data;
using JalmeTia.Data.InMemory;
using Microsoft.Data.Sqlite;

public sealed class SqliteRegisterListRepository : IRegisterListRepository
{
	private readonly PosDatabase _db;

	public SqliteRegisterListRepository(PosDatabase db)
	{
		_db = db;
	}

	public PosDatabase Database => _db;

	/// <summary>
	/// Loads every revoked key, keyed by station and public key, and every retirement, keyed by
	/// station, then passes each head record through Monotonic. Each command carries `tx`, because
	/// Microsoft.Data.Sqlite requires commands on a connection with an open transaction to name it.
	/// </summary>
	internal static RegisterList Read(SqliteConnection conn, SqliteTransaction? tx)
	{
		var revoked = new Dictionary<(int, string), RegisterKey>();
		using (var c = conn.CreateCommand())
		{
			c.Transaction = tx;
			c.CommandText = "SELECT station, public_key, key_json FROM register_revoked_key;";
			using var r = c.ExecuteReader();
			// A repeated (station, key) pair overwrites the earlier row, so the last row read
			// wins.
			while (r.Read()) { revoked[(r.GetInt32(0), r.GetString(1))] = PayloadJson.Read<RegisterKey>(r.GetString(2)); }
		}
		var retired = new Dictionary<int, RegisterRetirement>();
		using (var c = conn.CreateCommand())
		{
			c.Transaction = tx;
			c.CommandText = "SELECT station, retirement_json FROM register_retired;";
			using var r = c.ExecuteReader();
			while (r.Read()) { retired[r.GetInt32(0)] = PayloadJson.Read<RegisterRetirement>(r.GetString(1)); }
		}
		return new RegisterList(PosDatabase.Heads(conn, tx, "register:").Select(h => Monotonic(PayloadJson.Read<RegisterRecord>(h.Payload), revoked, retired)));
	}

	/// <summary>
	/// Reapplies the stored revocations and the retirement for this record's station. A revoked key
	/// missing from the record is appended. A key the record already has as revoked keeps its own
	/// revocation unless the stored LastSeq is higher, with null counting as 0: record 7 and stored
	/// 5 keeps the record's, while stored 9 copies the stored fields. A key not yet revoked always
	/// takes the stored revocation.
	/// </summary>
	internal static RegisterRecord Monotonic(
		RegisterRecord record,
		IReadOnlyDictionary<(int Station, string PublicKey), RegisterKey> revoked,
		IReadOnlyDictionary<int, RegisterRetirement> retired)
	{
		var keys = record.Keys.ToList();
		// Ordinal ordering of the public keys makes the order of appended keys independent of
		// dictionary order.
		foreach (var pair in revoked.Keys.Where(k => k.Station == record.Station).OrderBy(k => k.PublicKey, StringComparer.Ordinal))
		{
			var key = revoked[pair];
			var i = keys.FindIndex(k => string.Equals(k.PublicKey, pair.PublicKey, StringComparison.Ordinal));
			if (i < 0) { keys.Add(key); continue; }
			if (keys[i].Revoked && key.LastSeq.GetValueOrDefault() >= keys[i].LastSeq.GetValueOrDefault()) { continue; }
			keys[i] = keys[i] with { RevokedAt = key.RevokedAt, RevokedBy = key.RevokedBy, RevokedWhy = key.RevokedWhy, LastSeq = key.LastSeq };
		}
		var result = record with { Keys = keys };
		if (!retired.TryGetValue(record.Station, out var separated)) { return result; }
		// When both are retired, the record's retirement is kept unless the stored one has a
		// strictly lower LastSeq. For example, record 4 and stored 3 gives the stored retirement.
		if (result.Retired is not null)
		{
			return separated.LastSeq >= result.Retired.LastSeq ? result : result with { Retired = separated };
		}
		return result.Retire(separated.LastSeq, separated.By, separated.At, separated.ReplacedBy, separated.Stolen, separated.Reason);
	}

	public RegisterList Current()
	{
		return _db.Registers();
	}

	/// <summary>
	/// Reads the payload of every "register.saved" entry that is neither refused nor listed as
	/// unprojected, in lamport, station, seq order. For each station, the records with keys are
	/// merged into groups of keys linked through any chain of shared keys. More than one group
	/// means the number was claimed by key sets that never connect.
	/// </summary>
	public IReadOnlyList<NumberHandedOutTwice> NumberCollisions()
	{
		var records = _db.Read(conn =>
		{
			using var c = conn.CreateCommand();
			c.CommandText = "SELECT payload FROM entry WHERE kind = $k AND id NOT IN (SELECT id FROM entry_refused) AND id NOT IN (SELECT entry_id FROM unprojected) ORDER BY lamport, station, seq;";
			c.Parameters.AddWithValue("$k", "register.saved");
			var saved = new List<RegisterRecord>();
			using var r = c.ExecuteReader();
			while (r.Read()) { saved.Add(PayloadJson.Read<RegisterRecord>(r.GetString(0))); }
			return saved;
		});
		var list = Current();
		var found = new List<NumberHandedOutTwice>();
		foreach (var claims in records.Where(r => r.Keys.Count > 0).GroupBy(r => r.Station))
		{
			var components = new List<HashSet<string>>();
			foreach (var claim in claims)
			{
				var keys = claim.Keys.Select(k => k.PublicKey).ToHashSet(StringComparer.Ordinal);
				// A claim joins every group it overlaps, and the first of those absorbs the rest.
				// For example, claims {A}, {B}, {A,B} first make two groups, and the third merges
				// them into one, so there is no collision.
				var touching = components.Where(c => c.Overlaps(keys)).ToList();
				var group = touching.FirstOrDefault() ?? [];
				if (touching.Count == 0) { components.Add(group); }
				group.UnionWith(keys);
				foreach (var other in touching.Skip(1)) { group.UnionWith(other); components.Remove(other); }
			}
			if (components.Count > 1)
			{
				// Each group was started by some claim and so holds that claim's first key. The
				// group is named by the pairing code of the earliest claim's first key that falls
				// in it.
				var first = claims.Select(r => r.Keys[0].PublicKey).ToList();
				var owners = components.Select(c => first.First(c.Contains)).Select(k => new RegisterIdentity(1, k).PairingCode).ToList();
				// The suggested owner is the station's current key in the live list. When the
				// station has none, it is the last group in the list.
				string choose = list.Find(claims.Key)?.Current?.PublicKey is { } current
					? new RegisterIdentity(1, current).PairingCode
					: owners[^1];
				found.Add(new NumberHandedOutTwice(claims.Key, owners, choose));
			}
		}
		return found;
	}

	/// <summary>The declared shape carried by one register entry: the register record it saved.</summary>
	public static RegisterRecord? RecordOf(LogEntry entry)
	{
		ArgumentNullException.ThrowIfNull(entry);
		// Other kinds and payloads that fail JSON parsing give null instead of an exception.
		if (entry.Kind != "register.saved") { return null; }
		try { return PayloadJson.Read<RegisterRecord>(entry.Payload); } catch (System.Text.Json.JsonException) { return null; }
	}

	public bool RequiresProof => true;

	/// <summary>
	/// Any incoming proof is stripped first, so the signer proves the record without a proof,
	/// chained to the station's current head, or to "new" when there is none. Predecessor must run
	/// before Append, which changes that head. Without a signer the record is stored unproved. Only
	/// proved entries go to NoteApprovalRule.
	/// </summary>
	internal static RegisterRecord Write(PosDatabase.WriteContext ctx, RegisterRecord record, IRegisterChangeSigner proof)
	{
		var evidence = record with { Proof = null };
		var stored = proof is null
			? evidence
			: evidence with { Proof = proof.Prove(evidence, Predecessor(ctx, evidence.Station)) };
		var entry = ctx.Append("register.saved", PayloadJson.Write(stored), SchemaOf(stored));
		if (stored.Proof is not null) { ctx.NoteApprovalRule(entry); }
		return stored;
	}

	/// <summary>
	/// Schema 2 is used only for a "site-instruction" proof; any other proof, or none, gives 1.
	/// </summary>
	internal static int SchemaOf(RegisterRecord record) =>
		record.Proof?.Kind is "site-instruction" ? 2 : 1;

	internal static string Predecessor(PosDatabase.WriteContext ctx, int station)
	{
		var key = RegisterRecord.EntryKey(station);
		var head = PosDatabase.Heads(ctx.Connection, ctx.Transaction, "register:").FirstOrDefault(h => h.Key == key);
		return head is null ? "new" : RegisterChangeProof.PredecessorOf(PayloadJson.Read<RegisterRecord>(head.Payload), head.EntryId);
	}

	/// <summary>
	/// Maps the fingerprint of every key in a record, revoked ones included after Monotonic, to its
	/// station head's predecessor value. With TryAdd, a key found under two stations keeps the
	/// first one in Records order.
	/// </summary>
	public IReadOnlyDictionary<string, string> HeadsByKey()
	{
		return _db.Read<IReadOnlyDictionary<string, string>>(conn =>
		{
			var result = new Dictionary<string, string>(StringComparer.Ordinal);
			var headEntryByState = PosDatabase.Heads(conn, null, "register:")
				.ToDictionary(h => h.Key, h => RegisterChangeProof.PredecessorOf(PayloadJson.Read<RegisterRecord>(h.Payload), h.EntryId), StringComparer.Ordinal);
			foreach (var record in Read(conn, null).Records)
			{
				if (!headEntryByState.TryGetValue(RegisterRecord.EntryKey(record.Station), out var headEntry)) { continue; }
				foreach (var key in record.Keys) { result.TryAdd(new RegisterIdentity(1, key.PublicKey).Fingerprint, headEntry); }
			}
			return result;
		});
	}

	/// <summary>
	/// Inside one write: the request is refused if it would replace this computer's own station.
	/// Numbering starts at least at the larger of the highest register number seen and `atLeast`.
	/// The callback reports whether a station has any entry or refused entry. The retirement entry
	/// is appended before the admitted record, and the returned admission carries both as stored,
	/// with proofs.
	/// </summary>
	public Admission Admit(AdmissionRequest request, string typedCode, string admin, DateTimeOffset when, IRegisterChangeSigner proof = null, int atLeast = 0)
	{
		ArgumentNullException.ThrowIfNull(request);
		return _db.Write(ctx =>
		{
			RegisterAdmissions.RefuseReplacingItself(request, _db.Station);
			var highWater = PosDatabase.HighWater(ctx.Connection, ctx.Transaction);
			var admitted = RegisterNumbering.Admit(Read(ctx.Connection, ctx.Transaction), request, typedCode, admin, when, Math.Max(ctx.HighestRegisterNumber(), atLeast), r => highWater.GetValueOrDefault(r), station => ctx.Scalar("SELECT 1 FROM entry WHERE station = $s UNION ALL SELECT 1 FROM entry_refused WHERE station = $s LIMIT 1;", ("$s", station)) is not null).Item2;
			var retiredEntry = admitted.Retired is null ? null : Write(ctx, admitted.Retired, proof);
			return admitted with { Admitted = Write(ctx, admitted.Admitted, proof), Retired = retiredEntry };
		});
	}

	public RegisterRecord Retire(int station, string reason, string by, DateTimeOffset when, IRegisterChangeSigner proof = null) =>
		_db.Write(ctx =>
		{
			var highWater = PosDatabase.HighWater(ctx.Connection, ctx.Transaction);
			// A station with no high-water mark passes 0.
			var record = RegisterAdmissions.Retired(Read(ctx.Connection, ctx.Transaction), station, _db.Station, reason, by, when, highWater.GetValueOrDefault(station));
			return Write(ctx, record, proof);
		});

	public RegisterRecord Rename(int station, string name, IRegisterChangeSigner proof = null) =>
		_db.Write(ctx =>
		{
			var record = RegisterAdmissions.Renamed(Read(ctx.Connection, ctx.Transaction), station, name);
			return Write(ctx, record, proof);
		});

	/// <summary>
	/// Checks the record with Problem, then appends it unchanged, with no signing and no
	/// approval-rule note.
	/// </summary>
	public void Save(RegisterRecord record)
	{
		ArgumentNullException.ThrowIfNull(record);
		var problem = record.Problem();
		if (problem is not null) { throw new ArgumentException(problem, nameof(record)); }
		_db.Write(ctx => ctx.Append("register.saved", PayloadJson.Write(record), SchemaOf(record)));
	}

	internal sealed record WentAlone(Admission? Admission, int HighestSeen, int? Number);

	/// <summary>
	/// Works through the hold state. `seen` is the hold as it was when the user was asked, and any
	/// difference since then throws HoldMovedException with nothing written. With no hold and no
	/// `seen`, the computer is already a station and gets an empty result. A hold that already has
	/// a number is ended and keeps that number.
	/// </summary>
	internal WentAlone GoOnAlone(RestoreHold? seen, string name, string admin, DateTimeOffset when, long? lastCheck, IRegisterChangeSigner proof = null, int atLeast = 0) => _db.Write(ctx =>
	{
		var hold = ctx.Hold;
		if (hold is null)
		{
			if (seen is not null) { throw new HoldMovedException(string.Create(CultureInfo.InvariantCulture, $"This computer caught up while this was being asked: it is Register {ctx.Station} and sells. It did not go on alone, and nothing was changed.")); }
			return new WentAlone(null, 0, null);
		}
		if (seen is not null && seen.NewNumber != hold.NewNumber)
		{
			throw new HoldMovedException(hold.NewNumber is { } under
				? string.Create(CultureInfo.InvariantCulture, $"Another register came on and added this computer as Register {under} while this was being asked, so it has not gone on alone: nothing was changed. It catches up from that register now (F5). Alt-O again only if that register is gone for good.")
				: "The register number this computer had was given back while this was being asked, so it has not gone on alone: nothing was changed. F5 asks to be added again; Alt-O again only if no other register is left.");
		}
		if (hold.Backup is null) { throw new InvalidOperationException("This computer is joining the shop and has no data of its own: a register that is running adds it. With no other register, start a new shop instead."); }
		// If an earlier request's answer is marked lost, going on alone is allowed only when
		// `seen` named the same register. For example, a lost answer from 3 with `seen` also 3
		// passes, while `seen` null or 2 throws.
		if (hold.NewNumber is null && hold.AnswerLostFrom is { } unanswered && seen?.AnswerLostFrom != unanswered)
		{
			throw new HoldMovedException(string.Create(CultureInfo.InvariantCulture, $"Register {unanswered} was asked to add this computer and its answer never arrived, or was not taken here: it may have added it, under a number this computer does not know. Going on alone then would leave this computer under two numbers on two registers that can never connect. Nothing was changed. Turn Register {unanswered} on and press F5: its answer is collected, and this computer takes the number it gave. Only if Register {unanswered} is gone for good: Alt-O again, and say so."));
		}
		if (hold.NewNumber is { } given)
		{
			ctx.EndHold();
			if (lastCheck is { } clock) { PosDatabase.RaiseCheckFloor(ctx, clock); }
			return new WentAlone(null, 0, given);
		}
		if (hold.PublicKey.Length == 0) { throw new InvalidOperationException("This computer's hold names no key yet: it cannot take a number."); }
		var highWater = PosDatabase.HighWater(ctx.Connection, ctx.Transaction);
		// The same lower bound goes into the request and into the numbering call.
		var atLeastTaken = Math.Max(ctx.HighestRegisterNumber(), atLeast);
		var (_, admission) = RegisterNumbering.Alone(Read(ctx.Connection, ctx.Transaction), new AdmissionRequest(hold.PublicKey, hold.Replaces, name, atLeastTaken), admin, when, atLeastTaken, r => highWater.GetValueOrDefault(r));
		// The hold is ended and the number taken before the admission records are written on the
		// same context.
		ctx.EndHold();
		ctx.TakeNumber(admission.Number, admission.Name);
		foreach (var record in admission.Records) { Write(ctx, record, proof); }
		if (lastCheck is { } instant) { PosDatabase.RaiseCheckFloor(ctx, instant); }
		return new WentAlone(admission, atLeastTaken, admission.Number);
	});

	/// <summary>
	/// Applies an admission answer from another register. With no hold, it accepts only a number
	/// equal to this station. An answer with the number the hold already has changes nothing, so a
	/// repeated answer is harmless. A different number already given, or a key other than the
	/// hold's, throws. Otherwise the number is taken and recorded in the hold, which stays open,
	/// and the lost-answer mark is cleared.
	/// </summary>
	internal void TakeAdmittedNumber(string key, Admission admission)
	{
		ArgumentNullException.ThrowIfNull(admission);
		_db.Write(ctx =>
		{
			var numberText = admission.Number.ToString(CultureInfo.InvariantCulture);
			var hold = ctx.Hold;
			if (hold is null)
			{
				if (ctx.Station != admission.Number)
				{
					throw new HoldMovedException(string.Create(CultureInfo.InvariantCulture, $"this computer was added there as Register {numberText}, but it is Register {ctx.Station} already - it went on without that answer - and stays Register {ctx.Station}. That register now lists this computer's key under Register {numberText}, so the two will not connect. Do not take Register {numberText} out of use there: that takes this computer's key out of use with it, and this register would stop selling. Call GT."));
				}
				return 0;
			}
			if (hold.NewNumber == admission.Number) { return 0; }
			if (hold.NewNumber is { } given)
			{
				throw new HoldMovedException(string.Create(CultureInfo.InvariantCulture, $"this computer was added there as Register {numberText}, but it has been given Register {given} already and keeps it. That register now lists this computer's key under Register {numberText} as well. Do not take Register {numberText} out of use there: that takes this computer's key out of use with it. Call GT."));
			}
			if (!string.Equals(hold.PublicKey, key, StringComparison.Ordinal))
			{
				throw new HoldMovedException($"this computer was added there as Register {numberText} with a key it no longer uses, so the number was not taken. F5 asks again with its key as it is now.");
			}
			ctx.TakeNumber(admission.Number, admission.Name);
			ctx.SetHold(hold with { NewNumber = admission.Number, AnswerLostFrom = null });
			return 0;
		});
	}

	internal void NoteAnswerLost(int register) => _db.Write(ctx =>
	{
		// Only a hold that has no number yet is marked, and marking the same register again writes
		// nothing.
		if (ctx.Hold is { NewNumber: null } hold && hold.AnswerLostFrom != register) { ctx.SetHold(hold with { AnswerLostFrom = register }); }
		return 0;
	});

}
