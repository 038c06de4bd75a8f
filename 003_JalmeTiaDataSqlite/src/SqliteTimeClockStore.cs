using Microsoft.Data.Sqlite;
using JalmeTia.Core.TimeClock;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// Personnel and punched time as <b>relations in the log</b>. A roster edit is a
/// <c>time-clock-person.saved</c> entry with the whole record under its one key — the
/// same shape as <see cref="SqliteDealerStore"/> and <see cref="SqliteAreaStore"/>, because each of
/// them is a table of records a clerk edits in place.
/// </summary>
public sealed class SqliteTimeClockStore : ITimeClockStore
{
    private readonly PosDatabase db;

    public SqliteTimeClockStore(PosDatabase db) => this.db = db;

    /// <summary>
    /// Entries listed in unprojected are left out; ties on lamport fall back to station then seq
    /// for a fixed order.
    /// </summary>
    private const string ByKind =
        "SELECT payload FROM entry WHERE kind = $kind AND id NOT IN (SELECT entry_id FROM unprojected) ORDER BY lamport, station, seq;";

    /// <summary>Every person's current state.</summary>
    public IReadOnlyList<ClockPerson> People() => Loaded().People;

    public (IReadOnlyList<ClockPerson> People, IReadOnlyDictionary<Guid, Guid> Versions) Loaded() =>
        db.Read(conn =>
        {
            var people = new List<ClockPerson>();
            var ids = new Dictionary<Guid, Guid>();
            foreach (var (head, payload) in Heads(conn))
                if (PayloadCheck.ReadOrSkip<ClockPerson>(payload, "time-clock-person.saved") is { } person)
                {
                    // Resealed is cleared on every loaded person, so a person saved back from this
                    // list is written as a plain save.
                    people.Add(person with { Resealed = false });
                    // Maps person id to the head entry it was read from; callers pass that back as
                    // loaded to Save.
                    ids[person.Id] = head;
                }
            return (people, ids);
        });

    /// <summary>
    /// Each person's head under the <c>time-clock-person:</c> stream. With record merging on, the
    /// merged view is used and each person is ordered by their newest non-resealed entry, as
    /// <see cref="SqliteAreaStore"/> does for <c>area:</c>.
    /// </summary>
    private static List<(Guid Id, string Payload)> Heads(SqliteConnection conn, SqliteTransaction? tx = null)
    {
        var merging = RecordMerging.On(conn, tx);
        const string prefix = "time-clock-person:";
        // Upper bound is the prefix with its last character bumped by one (':' becomes ';'), so
        // the range [prefix, end) matches exactly the keys that start with the prefix.
        var end = prefix[..^1] + (char)(prefix[^1] + 1);
        var rows = new List<(Guid Id, string Payload, (long Lamport, long Station, long Seq) Order, string Key)>();
        using (var headCmd = conn.CreateCommand())
        {
            headCmd.Transaction = tx;
            headCmd.CommandText =
                $"SELECT {(merging ? "COALESCE(h.version, e.id)" : "e.id")}, {(merging ? "COALESCE(h.merged, e.payload)" : "e.payload")},\n"
              + "    h.lamport, h.station, h.seq, h.key\n"
              + "FROM master_head h JOIN entry e ON e.id = h.entry_id\n"
              + "WHERE h.key >= $k AND h.key < $end;";
            headCmd.Parameters.AddWithValue("$k", prefix);
            headCmd.Parameters.AddWithValue("$end", end);
            using var r = headCmd.ExecuteReader();
            while (r.Read())
                rows.Add((Guid.Parse(r.GetString(0)), r.GetString(1), (r.GetInt64(2), r.GetInt64(3), r.GetInt64(4)), r.GetString(5)));
        }
        if (merging)
        {
            var newest = new Dictionary<string, (long Lamport, long Station, long Seq)>(StringComparer.Ordinal);
            using var resealCmd = conn.CreateCommand();
            resealCmd.Transaction = tx;
            resealCmd.CommandText =
                "SELECT m.key, r.lamport, r.station, r.seq FROM master_entry m JOIN entry r ON r.id = m.entry_id\n"
              + "WHERE m.key >= $k AND m.key < $end AND COALESCE(json_extract(r.payload, '$.resealed'), 0) = 0;";
            resealCmd.Parameters.AddWithValue("$k", prefix);
            resealCmd.Parameters.AddWithValue("$end", end);
            using var reader = resealCmd.ExecuteReader();
            while (reader.Read())
            {
                var order = (reader.GetInt64(1), reader.GetInt64(2), reader.GetInt64(3));
                // Tuple comparison is lexicographic: lamport first, then station, then seq, the
                // same order ByKind sorts by.
                if (!newest.TryGetValue(reader.GetString(0), out var seen) || order.CompareTo(seen) > 0)
                    newest[reader.GetString(0)] = order;
            }
            // With merging on, a head's order is replaced by its newest non-resealed entry, so a
            // reseal alone does not move a person down the list; keys with no such entry keep
            // their head's order.
            rows = [.. rows.Select(row => newest.TryGetValue(row.Key, out var at) ? row with { Order = at } : row)];
        }
        // The order tuple sorts the same way, so people come out oldest change first.
        return rows.OrderBy(r => r.Order).Select(r => (r.Id, r.Payload)).ToList();
    }

    /// <summary>
    /// Unchecked save: appends whatever is passed even if another terminal saved since.
    /// </summary>
    public void Save(ClockPerson person) => Write(person, false, null);

    public void Save(ClockPerson person, Guid? loaded) => Write(person, true, loaded);

    private void Write(ClockPerson person, bool check, Guid? loaded)
    {
        ArgumentNullException.ThrowIfNull(person);
        // A record that reports a problem is rejected before any write is opened.
        if (person.Problem is { } problem)
            throw new ArgumentException(problem, nameof(person));
        db.Write(ctx =>
        {
            if (check)
            {
                // The person can change between the caller's read and this append: another
                // terminal may have saved meanwhile. A changed head is never a merge we should
                // make for them.
                var key = Projector.TimeClockPersonKey(person.Id);
                var head = ctx.Heads(key).FirstOrDefault(h => h.Key == key);
                // No head means the person is new, so only a null loaded matches; otherwise loaded
                // must equal the current head exactly, and a null loaded against an existing head
                // counts as changed.
                if (head is null ? loaded is not null : loaded != head.EntryId)
                    throw new ClockPersonChangedMeanwhileException(head is null ? person.Name : PayloadJson.Read<ClockPerson>(head.Payload).Name);
            }
            return ctx.AppendRecord("time-clock-person.saved", PayloadJson.Write(person with
            {
                // The name is what the list shows; a name with a line break in it would wrap
                // inside a container whose height is counted in lines.
                Name = PayloadJson.Scrub(person.Name),
                By = PayloadJson.Scrub(person.By),
            }), null);
        });
    }

    /// <summary>Punches, oldest first.</summary>
    public IReadOnlyList<ClockPunch> Punches() => Read<ClockPunch>("time-clock.punched");

    /// <summary>Record one punch. Appended bare, not as a record.</summary>
    public void Record(ClockPunch punch)
    {
        ArgumentNullException.ThrowIfNull(punch);
        if (punch.Problem is { } problem)
            throw new ArgumentException(problem, nameof(punch));
        db.Write(ctx => ctx.Append("time-clock.punched", PayloadJson.Write(punch with
        {
            PersonName = PayloadJson.Scrub(punch.PersonName),
            Reason = PayloadJson.ScrubOrNull(punch.Reason),
            By = PayloadJson.Scrub(punch.By),
        })));
    }

    private IReadOnlyList<T> Read<T>(string kind) where T : class => db.Read(conn =>
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = ByKind;
        cmd.Parameters.AddWithValue("$kind", kind);
        var rows = new List<T>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            if (PayloadCheck.ReadOrSkip<T>(reader.GetString(0), kind) is { } row)
                rows.Add(row);
        return rows;
    });
}
