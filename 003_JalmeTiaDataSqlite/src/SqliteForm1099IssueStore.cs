/*
 * Stores 1099 issue marks as form1099.issued entries in the SQLite log. Record checks the whole
 * batch, then appends every mark in one database write. All reads them back in log order.
 */
using System.Collections.Generic;
using JalmeTia.Core.Reporting;
using Microsoft.Data.Sqlite;

namespace JalmeTia.Data.Sqlite;

// The in-box marks of issue over SQLite,
// behind IForm1099IssueStore.
// A 1099 mark is the trail that it went out.
public sealed class SqliteForm1099IssueStore : IForm1099IssueStore
{
    PosDatabase database;

    /// <summary>
    /// Log order is lamport, then station, then seq, so each register lists marks alike. Entries
    /// whose id is in unprojected are left out.
    /// </summary>
    const string ByKind =
        "SELECT payload FROM entry " +
        "WHERE kind = $kind " +
        "AND id NOT IN (SELECT entry_id FROM unprojected) " +
        "ORDER BY lamport, station, seq;";

    public SqliteForm1099IssueStore(PosDatabase db)
    {
        database = db;
    }

    public IReadOnlyList<Form1099Issued> All() =>
        database.Read(conn =>
        {
            using SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = ByKind;
            cmd.Parameters.AddWithValue("$kind", "form1099.issued");
            List<Form1099Issued> marks = [];
            using SqliteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // A payload that does not parse comes back null and is dropped, so one bad entry
                // does not stop the list.
                Form1099Issued? one = PayloadCheck.ReadOrSkip<Form1099Issued>(
                    reader.GetString(0), "form1099.issued");
                if (one is not null)
                    marks.Add(one);
            }
            return marks;
        });

    public void Record(IReadOnlyList<Form1099Issued> issued)
    {
        // Refuse a malformed mark before
        // anything is written.
        ArgumentNullException.ThrowIfNull(issued);
        // Every mark is checked before the write, so a batch with one Problem writes nothing.
        Form1099Issued? malformed =
            issued.FirstOrDefault(i => i.Problem is not null);
        if (malformed is not null)
            throw new ArgumentException(malformed.Problem, nameof(issued));
        database.Write(ctx =>
        {
            foreach (Form1099Issued mark in issued)
            {
                // Only By is scrubbed, and the scrubbed copy is what is written.
                var wire = mark with
                {
                    By = PayloadJson.Scrub(mark.By),
                };
                ctx.Append("form1099.issued",
                    PayloadJson.Write(wire));
            }
            return 0;
        });
    }
}
