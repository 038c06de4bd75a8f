using System;
using System.Collections.Generic;
using System.Linq;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Email;
using JalmeTia.Data.Email;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// <see cref="IEmailOutbox"/> backed by the log: a message is one <c>email.queued</c> event, a
/// delivery attempt one <c>email.attempted</c> event, and "waiting" is what the fold says.
///
/// A message is identified by its id: two stations queueing the same message both arrive in the
/// log, and the outbox lists it once. Nothing here edits or removes a queued message.
///
/// Entries are read <b>in the log's order</b>, leaving out entries that are not projected, and a
/// payload that cannot be read is skipped.
/// </summary>
public sealed class SqliteEmailOutbox : IEmailOutbox
{
    PosDatabase _db;

    const string ByKind =
        "SELECT payload FROM entry WHERE kind = $kind AND id NOT IN (SELECT entry_id FROM unprojected) " +
        "ORDER BY lamport, station, seq;";

    public SqliteEmailOutbox(PosDatabase db)
    {
        _db = db;
    }

    public void Queue(OutgoingEmail message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // The message is validated before it is scrubbed, so the check sees the text the caller
        // supplied.
        if (message.Problem() is { } problem) throw new ArgumentException(problem, nameof(message));
        var stored = message with
        {
            Subject = PayloadJson.Scrub(message.Subject),
            Body = PayloadJson.Scrub(message.Body),
            QueuedBy = PayloadJson.Scrub(message.QueuedBy),
        };
        _db.Write(ctx => ctx.Append(
            "email.queued",
            PayloadJson.Write(stored),
            // A plain message is written as schema 1; a message with attachments leaves the
            // schema to the default.
            schemaOverride: message.Attachments.Count == 0 ? 1 : null));
    }

    /// <summary>
    /// Messages are identified by id — NOT keyed by the log entry that queued them: two stations
    /// each queueing the same message hold two entry rows but one message.
    /// </summary>
    public IReadOnlyList<OutgoingEmail> Messages() =>
        Read<OutgoingEmail>("email.queued").DistinctBy(m => m.Id).ToList();

    public IReadOnlyList<EmailAttempt> Attempts() =>
        Read<EmailAttempt>("email.attempted");

    /// <summary>Records one delivery attempt.</summary>
    public void Record(EmailAttempt attempt)
    {
        ArgumentNullException.ThrowIfNull(attempt);
        _db.Write(ctx => ctx.Append("email.attempted",
            PayloadJson.Write(attempt with { Detail = PayloadJson.Scrub(attempt.Detail) })));
    }

    /// <summary>One message kind, <b>in the log's order</b>.</summary>
    List<T> Read<T>(string kind) where T : class => _db.Read(conn =>
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = ByKind;
        cmd.Parameters.AddWithValue("$kind", kind);

        var list = new List<T>();
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // A payload that cannot be read is skipped.
            if (PayloadCheck.ReadOrSkip<T>(rd.GetString(0), kind) is { } item) list.Add(item);
        }
        return list;
    });
}
