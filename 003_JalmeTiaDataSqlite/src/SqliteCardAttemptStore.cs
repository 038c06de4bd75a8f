/*
 * Card-machine attempts are kept as log entries of kind "card-attempt.recorded". Record checks an
 * attempt, scrubs its text fields and appends it as JSON through a database write. Read, which All
 * runs through a database read, returns those entries in log order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Payments;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// What the shop has recorded about its card machine's attempts: one signed entry each, in the
/// local store and in what shares off this computer.
/// </summary>
public sealed class SqliteCardAttemptStore(PosDatabase db) : ICardAttemptStore
{
  /// <summary>
  /// Entries listed in the unprojected table are left out. Station and seq break ties in lamport,
  /// so the order is fixed.
  /// </summary>
  private const string ByKind = "WHERE kind = $kind AND id NOT IN (SELECT entry_id FROM unprojected) ORDER BY lamport, station, seq";

  public IReadOnlyList<CardAttempt> All()
    => db.Read(conn => Read(conn, null));

  public void Record(CardAttempt attempt)
  {
    ArgumentNullException.ThrowIfNull(attempt);
    // An attempt whose Problem is set is refused with that text, before anything is written.
    if (attempt.Problem is { } problem) throw new ArgumentException(problem, nameof(attempt));
    // The label and both station names, including the one inside Settled, are scrubbed. A null
    // Settled stays null.
    db.Write(ctx =>
      ctx.Append("card-attempt.recorded", PayloadJson.Write(attempt with
      {
        Label = PayloadJson.Scrub(attempt.Label),
        StationName = PayloadJson.Scrub(attempt.StationName),
        Settled = attempt.Settled is { } settled
          ? settled with { StationName = PayloadJson.Scrub(settled.StationName) }
          : null,
      })));
  }

  internal static IReadOnlyList<CardAttempt> Read(SqliteConnection conn, SqliteTransaction? tx)
  {
    var attempts = new List<CardAttempt>();
    // Payloads that ReadOrSkip returns as null are dropped by OfType rather than failing the whole
    // read.
    attempts.AddRange(PosDatabase.ReadEntries(conn, tx, ByKind, ("$kind", "card-attempt.recorded"))
      .Select(e => PayloadCheck.ReadOrSkip<CardAttempt>(e.Payload, e.Kind, new EntryOrder(e.Lamport, e.Station, e.Seq)))
      .OfType<CardAttempt>());
    return attempts;
  }
}
