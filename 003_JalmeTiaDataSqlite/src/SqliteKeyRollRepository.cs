using System.Data;
using System.Globalization;
using JalmeTia.Core.Security;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// The company-key rolls every register has been handed, and the keys it has taken:
/// read from the log, in order, and identical lines once - the second
/// register to receive a copy of a file files the line it already holds.
/// </summary>
public sealed class SqliteKeyRollRepository
{
    private readonly PosDatabase _db;

    public SqliteKeyRollRepository(PosDatabase db) => _db = db;

    public IReadOnlyList<SignedKeyRoll> Rolls()
    {
        return _db.Read<IReadOnlyList<SignedKeyRoll>>(conn =>
        {
            using var cmd = conn.CreateCommand();
            // Read in log order (lamport, then station, then seq) so the duplicate filter below
            // keeps the earliest copy.
            cmd.CommandText = "SELECT payload, lamport, station, seq FROM entry "
                + "WHERE kind = $kind ORDER BY lamport, station, seq;";
            cmd.Parameters.AddWithValue("$kind", "company-key.rolled");
            var raw = new List<SignedKeyRoll>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Where it was filed is its position: the one attribution of the order
                // that every comparison reads.
                var order = new JalmeTia.Core.DealerAccounts.EntryOrder(
                    reader.GetInt64(1), reader.GetInt32(2), reader.GetInt64(3));
                var payload = PayloadCheck.ReadOrSkip<SignedKeyRoll>(
                    reader.GetString(0), "company-key.rolled", order);
                // A roll with a problem in its body is not a key line: it is dropped here.
                if (payload is not null && payload.Roll.Problem() is null) raw.Add(payload with { Order = order });
            }
            // A line filed twice is one line: two registers may each file the copy they
            // had. The first in order is kept.
            return [.. raw.DistinctBy(r => (r.Roll, r.AdminApproval))];
        });
    }

    /// <summary>
    /// Counts every company-key.rolled row, including ones Rolls drops for a bad body or as
    /// duplicates, so the two can differ.
    /// </summary>
    public int Count() => _db.Read(conn => Convert.ToInt32(
        PosDatabase.Scalar(conn, null, CountSql, ("$kind", "company-key.rolled")),
        CultureInfo.InvariantCulture));

    private const string CountSql = "SELECT COUNT(*) FROM entry WHERE kind = $kind;";

    /// <summary>How many key-roll lines this database holds, counted inside the write
    /// under way.</summary>
    internal static int CountIn(PosDatabase.WriteContext ctx) => Convert.ToInt32(
        ctx.Scalar(CountSql, ("$kind", "company-key.rolled")), CultureInfo.InvariantCulture);

    /// <summary>
    /// Every key a register filed as taken. One key filed twice (the second register to
    /// receive the file) is one key.
    /// </summary>
    public IReadOnlyList<KeyTaken> Taken()
    {
        return _db.Read<IReadOnlyList<KeyTaken>>(conn =>
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT payload FROM entry WHERE kind = $kind "
                + "ORDER BY lamport, station, seq;";
            cmd.Parameters.AddWithValue("$kind", "company-key.taken");
            var raw = new List<KeyTaken>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var payload = PayloadCheck.ReadOrSkip<KeyTaken>(
                    reader.GetString(0), "company-key.taken");
                if (payload is not null) raw.Add(payload);
            }
            // Keyed on register and key id only: the first taken line in log order wins and later
            // ones for the same pair are dropped.
            return [.. raw.DistinctBy(t => (t.Register, t.KeyId))];
        });
    }

    /// <summary>
    /// The keys whose recovery sheet a register recorded as kept, in the entries filed after
    /// row <paramref name="afterRow"/> up to the last row now in the log; only a register's
    /// own entry counts for its sheet. Returns the keys and the boundary to record next.
    /// </summary>
    internal static (IReadOnlyList<string> Keys, long UpTo) SheetsKeptAfter(
        Microsoft.Data.Sqlite.SqliteConnection conn, long afterRow)
    {
        // The boundary is fixed before the scan, so rows added while reading are left for the next
        // call; an empty log gives 0.
        var upTo = PosDatabase.Scalar(conn, null, "SELECT COALESCE(MAX(rowid), 0) FROM entry;") is long m ? m : 0L;
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT payload, station FROM entry "
            + "WHERE rowid > $after AND rowid <= $upTo AND kind = $kind;";
        cmd.Parameters.AddWithValue("$after", afterRow);
        cmd.Parameters.AddWithValue("$upTo", upTo);
        cmd.Parameters.AddWithValue("$kind", "company-key.taken");
        var keys = new List<string>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var taken = PayloadCheck.ReadOrSkip<KeyTaken>(
                reader.GetString(0), "company-key.taken");
            // A line counts only when the register it names is the station that filed it, so one
            // register cannot record another's sheet as kept.
            if (taken is not null && taken.RecoverySheetKept
                && taken.Register == reader.GetInt64(1)) keys.Add(taken.KeyId);
        }
        // The caller records upTo as the next afterRow, so each row is scanned once across calls.
        return (keys, upTo);
    }
}

/// <summary>
/// Where this register stands on one company key.
/// </summary>
public sealed record KeyRollStatus(int KeyNumber, string KeyId,
    IReadOnlyList<int> NotTaken, bool Unfinished, bool Behind);
