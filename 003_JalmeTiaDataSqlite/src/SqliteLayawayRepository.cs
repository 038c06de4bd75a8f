using JalmeTia.Core.Layaways;

namespace JalmeTia.Data.Sqlite;

/// <summary>Layaways kept as the events themselves — opens, deposits and payments, and cancellations —
/// in the shared log, every station's, each read in the log's own order.</summary>
public sealed class SqliteLayawayRepository : ILayawayRepository
{
    readonly PosDatabase db;

    public SqliteLayawayRepository(PosDatabase db)
    {
        this.db = db;
    }

    /// <summary>Every station's opened layaways, each with the place it holds in the log.</summary>
    public IReadOnlyList<LayawayOpened> Opened()
        => Read("layaway.opened", (json, station, seq) =>
               PayloadJson.Read<LayawayOpenedPayload>(json).ToOpened() with { Origin = new(0, station, seq) });

    /// <summary>Every station's deposits and payments, each with the station and sequence that wrote it.</summary>
    public IReadOnlyList<LayawayPayment> Payments()
        => Read("layaway.paid", (json, station, seq) =>
               PayloadJson.Read<LayawayPaymentPayload>(json).ToPayment() with { Register = station, Seq = seq });

    /// <summary>Every station's cancellations, each with the place it holds in the log.</summary>
    public IReadOnlyList<LayawayCancelled> Cancellations()
        => Read("layaway.cancelled", (json, station, seq) =>
               PayloadJson.Read<LayawayCancelledPayload>(json).ToCancelled()
                   with { Origin = new(0, station, seq) });

    /// <summary>Writes the opening and its deposit together. Taking the deposit is itself a payment, and
    /// is written as one.</summary>
    public void Open(LayawayOpened opened, LayawayPayment deposit)
    {
        ArgumentNullException.ThrowIfNull(opened);
        ArgumentNullException.ThrowIfNull(deposit);

        // The opening and its deposit share one write transaction, so either both reach the log or
        // neither does.
        db.Write(ctx =>
        {
            var payload = LayawayOpenedPayload.From(opened);
            ctx.Append("layaway.opened", PayloadJson.Write(payload), payload.Schema);
            // A deposit is not checked against what is due, since the layaway has no entries in
            // the log until this transaction writes them.
            return Paid(ctx, deposit);
        });
    }

    /// <summary>A payment into a layaway. A payment for more than the layaway is still due, or into one
    /// that is no longer open, is refused.</summary>
    public void Pay(LayawayPayment payment)
    {
        ArgumentNullException.ThrowIfNull(payment);

        db.Write(ctx =>
        {
            // The check reads the log inside the same write transaction as the payment, so no
            // other write can land between the check and the append.
            CheckDue(ctx, payment);
            return Paid(ctx, payment);
        });
    }

    /// <summary>Refuses a positive payment into a layaway that is no longer open, or one naming more than
    /// the layaway is due, as the log reads inside the write transaction.</summary>
    static void CheckDue(PosDatabase.WriteContext ctx, LayawayPayment payment)
    {
        // Zero and negative amounts, such as refunds, are never refused here, whatever the
        // layaway's state.
        if (payment.Tender.Amount <= 0m)
        {
            return;
        }

        var layaway = Read(ctx, payment.LayawayId);
        // A payment naming a layaway that has no entries in the log is let through unchecked.
        if (layaway is null)
        {
            return;
        }

        if (layaway.Status != LayawayStatus.Open)
        {
            // A closed layaway is reported as owing nothing, with its status in lower case as the
            // reason.
            throw new LayawayOverpaidException(layaway.Opened.Code, payment.Tender.Amount, 0m, layaway.Status.ToString().ToLowerInvariant());
        }

        // Paying exactly what is due is allowed, and that leaves nothing owing.
        if (payment.Tender.Amount > layaway.Due)
        {
            throw new LayawayOverpaidException(layaway.Opened.Code, payment.Tender.Amount, layaway.Due, null);
        }
    }

    /// <summary>Refunds what was taken, in the same transaction that writes it.</summary>
    public void Cancel(LayawayCancelled cancelled, LayawayPayment? refund)
    {
        ArgumentNullException.ThrowIfNull(cancelled);

        db.Write(ctx =>
        {
            var entry = ctx.Append("layaway.cancelled", PayloadJson.Write(LayawayCancelledPayload.From(cancelled)));
            // The method returns the refund's entry when there is one, and the cancellation's
            // otherwise.
            return refund is null ? entry : Paid(ctx, refund);
        });
    }

    /// <summary>Cancels one layaway and writes its refund and store credit, together, holding one write
    /// transaction while the written log is asked.</summary>
    public (LayawayCancelled Cancelled, LayawayPayment? Refund, JalmeTia.Core.StoredValue.StoredValueAdjustment? Credit) Cancel(
        Guid layawayId,
        Func<Layaway, (LayawayCancelled Cancelled, LayawayPayment? Refund, JalmeTia.Core.StoredValue.StoredValueAdjustment? Credit)> plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        return db.Write(ctx =>
        {
            // The layaway is read inside the write transaction, so the plan sees the same log that
            // the cancellation is written against.
            var layaway = Read(ctx, layawayId) ?? throw new InvalidOperationException("There is no such layaway.");

            // A layaway can be cancelled only while it is open, so a second cancellation is
            // refused with the layaway's current status.
            if (layaway.Status != LayawayStatus.Open)
            {
                throw new LayawayOverpaidException(layaway.Opened.Code, 0m, 0m, layaway.Status.ToString().ToLowerInvariant());
            }

            // The plan runs while the write is held, so it must not start another write on the
            // same database.
            var (cancelled, refund, storeCredit) = plan(layaway);

            // The plan's results are checked before anything is written, so a mismatch leaves the
            // log as it was.
            if (cancelled.LayawayId != layawayId || (refund is not null && refund.LayawayId != layawayId))
            {
                throw new ArgumentException("The cancellation names another layaway.", nameof(plan));
            }

            // A store credit must match the amount the cancellation records, so the two entries
            // cannot disagree.
            if (storeCredit is not null && storeCredit.Amount != cancelled.ToStoreCredit)
            {
                throw new ArgumentException("The store credit is not what the cancellation says it gives.", nameof(plan));
            }

            // The cancellation, the refund and the store credit all go into one transaction, and a
            // failure writes none of them.
            ctx.Append("layaway.cancelled", PayloadJson.Write(LayawayCancelledPayload.From(cancelled)));

            if (refund is not null)
            {
                Paid(ctx, refund);
            }

            if (storeCredit is not null)
            {
                var adjusted = StoredValueAdjustmentPayload.From(storeCredit);
                ctx.Append("stored-value.adjusted", PayloadJson.Write(adjusted), adjusted.Schema);
            }

            return (cancelled, refund, storeCredit);
        });
    }

    /// <summary>Every entry written under a layaway id, in the log's own order, folded together into that
    /// layaway — or <c>null</c> when there is none.</summary>
    static Layaway? Read(PosDatabase.WriteContext ctx, Guid layawayId)
    {
        // Entries named in unprojected are left out, and this query keeps the same order as the
        // unfiltered reads.
        var entries = PosDatabase.ReadEntries(ctx.Connection, ctx.Transaction, """
            WHERE id IN (SELECT entry_id FROM layaway_entry WHERE layaway_id = $l) AND id NOT IN (SELECT entry_id FROM unprojected) ORDER BY lamport, station, seq
            """, ("$l", layawayId.ToString("D")));

        return Layaway.From(
            entries.Where(e => e.Kind == "layaway.opened").Select(e => PayloadJson.Read<LayawayOpenedPayload>(e.Payload).ToOpened()),
            entries.Where(e => e.Kind == "layaway.paid").Select(e => PayloadJson.Read<LayawayPaymentPayload>(e.Payload).ToPayment()),
            entries.Where(e => e.Kind == "layaway.cancelled").Select(e => PayloadJson.Read<LayawayCancelledPayload>(e.Payload).ToCancelled()),
            entries.Where(e => e.Kind == "sale.completed").Select(e => PayloadJson.Read<SalePayload>(e.Payload).ToSale()))
            .SingleOrDefault();
    }

    static LogEntry Paid(PosDatabase.WriteContext ctx, LayawayPayment payment)
    {
        var payload = LayawayPaymentPayload.From(payment);
        return ctx.Append("layaway.paid", PayloadJson.Write(payload), payload.Schema);
    }

    /// <summary>
    /// This overload is for kinds whose payload alone is enough, and it drops the station and
    /// sequence.
    /// </summary>
    List<T> Read<T>(string kind, Func<string, T> parse) =>
        Read(kind, (json, _, _) => parse(json));

    /// <summary>
    /// Results follow lamport, then station, then seq, so every reader sees the same order
    /// whichever station wrote each entry.
    /// </summary>
    List<T> Read<T>(string kind, Func<string, int, long, T> parse) =>
        db.Read(conn =>
        {
            using var command = conn.CreateCommand();
            command.CommandText = """
                SELECT payload, station, seq FROM entry WHERE kind = $k AND id NOT IN (SELECT entry_id FROM unprojected)
                ORDER BY lamport, station, seq;
                """;
            command.Parameters.AddWithValue("$k", kind);

            var list = new List<T>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                list.Add(parse(
                    reader.GetString(0),
                    reader.GetInt32(1),
                    reader.GetInt64(2)));
            }

            return list;
        });
}
