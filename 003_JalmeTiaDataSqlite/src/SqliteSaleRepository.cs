using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Layaways;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Returns;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.StoredValue;
using JalmeTia.Core.Corrections;

namespace JalmeTia.Data.Sqlite;

/// <summary>SQLite sales.</summary>
public sealed class SqliteSaleRepository : ISaleRepository
{
    private readonly PosDatabase _db;
    private readonly int _lastIssuedFloor;

    /// <summary>
    /// The tie-breakers give a fixed order when sales share a completion time: by register, then by
    /// sequence.
    /// </summary>
    private const string SaleOrder = "s.completed_utc_ms, s.register, s.invoice_seq";

    public SqliteSaleRepository(PosDatabase db, int lastIssuedFloor = 0)
    {
        // The floor defaults to 0, which never raises the next sequence above what the table alone
        // gives.
        _db = db; _lastIssuedFloor = lastIssuedFloor;
    }

    /// <summary>The number the next sale on this till would be given, for the customer-facing display. The number readable here and the one <see cref="Complete"/> assigns can still differ if another sale lands between the two: the number on the page is a preview, the receipt printed from it is the invoice.</summary>
    public InvoiceNumber NextNumber => new(_db.Station, _db.Read(c => NextSequence(c, null)));

    private int NextSequence(SqliteConnection conn, SqliteTransaction? tx)
    {
        var last = Convert.ToInt64(PosDatabase.Scalar(conn, tx,
            "SELECT COALESCE(MAX(invoice_seq), 0) FROM sale WHERE register = $r;", ("$r", _db.Station)),
            CultureInfo.InvariantCulture);
        // The next number is one past the highest of three values: the largest sequence stored for
        // this register, the floor given to the constructor, and the rollback floor. For example,
        // stored 41, floor 50 and rollback floor 45 give 51. A result past int range throws an
        // OverflowException rather than wrapping.
        return checked((int)new long[] { last, _lastIssuedFloor, _db.RollbackInvoiceFloor(conn, tx) }.Max() + 1);
    }

    /// <param name="invoice">The invoice to complete. Its payload is built with the number that has just been reserved.</param>
    public CompletedSale Complete(Invoice invoice, Settlement settlement, DateTimeOffset at,
        string stationName, Operator? cashier = null)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        ArgumentNullException.ThrowIfNull(settlement);
        // An unfinished settlement is refused before any write, with its own problem text as the
        // message.
        if (!settlement.CanComplete) throw new InvalidOperationException(settlement.Problem);
        // Read the limits before the write, and only when the sale sells gift cards.
        var limits = invoice.GiftCards.Count > 0 ? GiftCardLimits?.Invoke() : null;
        return _db.Write(ctx =>
        {
            // The number is reserved inside the same write that appends the sale, so the sequence
            // read and the new row land together. This can differ from what NextNumber showed
            // before the write.
            var number = new InvoiceNumber(_db.Station, NextSequence(ctx.Connection, ctx.Transaction));
            return Append(ctx, CompletedSale.From(invoice, settlement, number, at, stationName, cashier), limits);
        });
    }

    /// <summary>The gift-card settings to check a sale's gift cards against, read before the write.</summary>
    public Func<GiftCardSettings>? GiftCardLimits { get; init; }

    /// <summary>Same as <see cref="Complete"/> but for returns: the refund and the record of the new invoice land together. Unless it is a money-back return, the write refuses a return when another one has landed against the same invoice since this one was started, and checks the original's card attempts.</summary>
    public CompletedSale CompleteReturn(ReturnPlan plan, IReadOnlyList<Tender> refunds, DateTimeOffset at,
        string stationName, Operator? cashier = null, bool moneyBack = false)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(refunds);
        var problem = plan.RefundProblem(refunds);
        if (problem != null) throw new InvalidOperationException(problem);
        return _db.Write(ctx =>
        {
            // The count is read inside the write so that it and the new return land in one step.
            var already = Convert.ToInt32(ctx.Scalar(
                "SELECT COUNT(*) FROM sale WHERE return_of_register = $r AND return_of_seq = $s;",
                ("$r", plan.Original.Number.Register), ("$s", plan.Original.Number.Sequence)),
                CultureInfo.InvariantCulture);
            // The return count read now must match the count the plan was built from. Any
            // difference means another return landed in between. A money-back return skips this
            // comparison.
            if (!moneyBack && already != plan.History.Returns.Count)
                throw new InvalidOperationException($"Invoice {plan.Original.Number} has had another return since this one was started. Start it again.");
            // The original's card attempts are read inside the write and checked before a number
            // is reserved.
            if (!moneyBack) CardAttemptWriteCheck.Refuse(plan.Original.Number, _db.Station, SqliteCardAttemptStore.Read(ctx.Connection, ctx.Transaction));
            var number = new InvoiceNumber(_db.Station, NextSequence(ctx.Connection, ctx.Transaction));
            return Append(ctx, plan.ToSale(number, at, stationName, refunds, cashier));
        });
    }

    /// <summary>A refund with no sale behind it, written as a new invoice in one write.</summary>
    public CompletedSale CompleteNoReceiptReturn(NoReceiptReturn plan, NoReceiptApproval approval, Customer customer, DateTimeOffset at,
        string stationName, Operator? cashier = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(approval);
        return _db.Write(ctx =>
        {
            var number = new InvoiceNumber(_db.Station, NextSequence(ctx.Connection, ctx.Transaction));
            return Append(ctx, plan.ToSale(number, at, stationName, approval, customer, cashier));
        });
    }

    /// <summary>Records a void of a whole sale as a new invoice.</summary>
    public CompletedSale CompleteVoid(VoidPlan plan, IReadOnlyList<Tender> tenders,
        VoidApproval approval, DateTimeOffset at, string stationName, Operator? cashier = null,
        DateTimeOffset? startedAt = null, bool moneyBack = false)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(tenders);
        ArgumentNullException.ThrowIfNull(approval);
        // Building the sale once before the write checks the plan, so a refusal there is not a database error.
        plan.ToSale(new InvoiceNumber(_db.Station, 1), at, stationName, tenders, approval, cashier);
        return _db.Write(ctx =>
        {
            var already = Convert.ToInt32(ctx.Scalar(
                "SELECT COUNT(*) FROM sale WHERE return_of_register = $r AND return_of_seq = $s;",
                ("$r", plan.Original.Number.Register), ("$s", plan.Original.Number.Sequence)),
                CultureInfo.InvariantCulture);
            // A money-back void skips the void and card checks.
            if (!moneyBack)
            {
                // When no start time is given, the completion time stands in as the start for the
                // void check.
                SaleVoidWriteCheck.Refuse(plan, already, startedAt ?? at);
                CardAttemptWriteCheck.Refuse(plan.Original.Number, _db.Station, SqliteCardAttemptStore.Read(ctx.Connection, ctx.Transaction));
            }
            var number = new InvoiceNumber(_db.Station, NextSequence(ctx.Connection, ctx.Transaction));
            return Append(ctx, plan.ToSale(number, at, stationName, tenders, approval, cashier), null, moneyBack);
        });
    }

    /// <summary>The card-only void: written as a new invoice with the stored-value check skipped.</summary>
    public CompletedSale CompleteCardsBack(CompletedSale original, IReadOnlyList<Tender> cardsBack,
        DateTimeOffset at, string stationName, VoidApproval approval, Operator? cashier = null)
    {
        ArgumentNullException.ThrowIfNull(original);
        // This is a dry build with placeholder sequence 1, so a refusal from CardsBackOnly is
        // raised before any write begins.
        SaleVoid.CardsBackOnly(original, cardsBack, new InvoiceNumber(_db.Station, 1), at, stationName, approval, cashier);
        return _db.Write(ctx =>
        {
            var number = new InvoiceNumber(_db.Station, NextSequence(ctx.Connection, ctx.Transaction));
            // Passing true skips the stored-value check for this card-only void.
            return Append(ctx, SaleVoid.CardsBackOnly(original, cardsBack, number, at, stationName, approval, cashier), null, true);
        });
    }

    /// <param name="limits">The gift-card settings to check against, read before the write.</param>
    /// <param name="voidMoneyBack">A deliberate money-back void, for which the stored-value check is skipped.</param>
    private static CompletedSale Append(PosDatabase.WriteContext ctx, CompletedSale sale,
        GiftCardSettings? limits = null, bool voidMoneyBack = false)
    {
        // A money-back void gets an empty balance map. That means no stored-value or gift-card
        // check runs, and no LoadedBalances are attached.
        var balances = voidMoneyBack ? new Dictionary<string, decimal>() : CheckStoredValue(ctx, sale, limits);
        var payload = SalePayload.From(sale);
        // The stored payload is read back, so the caller gets the sale exactly as later reads will
        // rebuild it, not the object that was passed in.
        var entry = ctx.Append("sale.completed", PayloadJson.Write(payload), payload.Schema);
        var stored = PayloadJson.Read<SalePayload>(entry.Payload);
        var completed = stored.ToSale();
        // A sale that touched stored value remembers the balances the check reported.
        return balances.Count == 0 ? completed : completed with { LoadedBalances = balances };
    }

    /// <summary>Refuses a sale whose gift cards break the limits or whose stored-value tenders spend more than an account holds, and returns what the gift-card check reports.</summary>
    private static IReadOnlyDictionary<string, decimal> CheckStoredValue(PosDatabase.WriteContext ctx,
        CompletedSale sale, GiftCardSettings? limits)
    {
        // Only positive stored-value amounts count as spending. Zero or negative legs, such as
        // refunds onto a card, are never checked against the balance.
        var spent = sale.Tenders.Where(t => t.StoredValue is not null && t.Amount > 0).ToList();
        // With nothing spent and no gift cards sold, no ledger is read and no limits are checked.
        if (spent.Count == 0 && sale.GiftCards.Count == 0) return new Dictionary<string, decimal>();
        // Accounts are gathered from both spending tenders and sold gift cards, compared
        // ordinally, so each account is queried only once.
        var entries = spent.Select(t => t.StoredValue!.AccountId)
            .Concat(sale.GiftCards.Select(c => c.Card.AccountId)).Distinct(StringComparer.Ordinal)
            .SelectMany(a => PosDatabase.ReadEntries(ctx.Connection, ctx.Transaction,
                "WHERE id IN (SELECT entry_id FROM stored_value_entry WHERE account_id = $acc) AND id NOT IN (SELECT entry_id FROM unprojected)",
                ("$acc", a)))
            .DistinctBy(e => e.Id).ToList();
        var sales = entries.Where(e => e.Kind is "sale.completed").Select(e => PayloadJson.Read<SalePayload>(e.Payload).ToSale());
        var adjustments = entries.Where(e => e.Kind is "stored-value.adjusted")
            .Select(e => PayloadJson.Read<StoredValueAdjustmentPayload>(e.Payload)
                .ToAdjustment(new JalmeTia.Core.DealerAccounts.EntryOrder(e.Lamport, e.Station, e.Seq)));
        var moves = StoredValueLedger.Moves(sales, adjustments);
        var loaded = GiftCardWriteCheck.Refuse(sale, moves, limits);
        // Tenders on the same account are summed before the balance check. For example, 30 and 25
        // against a balance of 50 is refused even though each tender fits on its own.
        foreach (var group in spent.GroupBy(t => t.StoredValue!.AccountId, StringComparer.Ordinal))
        {
            var wanted = group.Sum(t => t.Amount);
            var have = StoredValueLedger.Balance(moves, group.Key);
            if (wanted > have) throw new StoredValueShortException(group.First().StoredValue!, wanted, have);
        }
        return loaded;
    }

    /// <summary>A sale made through a layaway, on the register collecting the last payment. One write: the sequence, the checks against the log and the sale all land together, or nothing does.</summary>
    public CompletedSale CompleteLayaway(Layaway layaway, DateTimeOffset at, string stationName, Operator? cashier = null)
    {
        ArgumentNullException.ThrowIfNull(layaway);
        return _db.Write(ctx =>
        {
            // Refused if the layaway already has a completion that no void has pulled back.
            var done = ctx.Scalar(
                @"SELECT 1 FROM layaway_entry c JOIN sale s ON s.entry_id = c.entry_id
WHERE c.layaway_id = $l AND c.what = 'completed'
  AND NOT EXISTS (SELECT 1 FROM layaway_entry v JOIN sale vs ON vs.entry_id = v.entry_id
                  WHERE v.layaway_id = $l AND v.what = 'voided'
                    AND vs.return_of_register = s.register AND vs.return_of_seq = s.invoice_seq)
LIMIT 1;", ("$l", layaway.Opened.Id.ToString("D")));
            // The amounts are zero because this refusal is about an existing completion, not an
            // overpayment.
            if (done is not null) throw new LayawayOverpaidException(layaway.Opened.Code, 0m, 0m, "completed");
            // A cancellation already in the log is a refusal too.
            if (ctx.Scalar("SELECT 1 FROM layaway_entry WHERE layaway_id = $l AND what = 'cancelled' LIMIT 1;",
                ("$l", layaway.Opened.Id.ToString("D"))) is not null)
                throw new LayawayOverpaidException(layaway.Opened.Code, 0m, 0m, "cancelled");
            var number = new InvoiceNumber(_db.Station, NextSequence(ctx.Connection, ctx.Transaction));
            return Append(ctx, layaway.Complete(number, at, stationName, cashier));
        });
    }

    /// <summary>Sales with a stored-value leg, for one account or all of them, in sale order.</summary>
    public IReadOnlyList<CompletedSale> WithStoredValue(string? accountId = null) => accountId is null
        ? ReadSales("WHERE s.entry_id IN (SELECT entry_id FROM stored_value_entry)")
        : ReadSales("WHERE s.entry_id IN (SELECT entry_id FROM stored_value_entry WHERE account_id = $acc)", ("$acc", accountId));

    /// <summary>Sales made through layaways: the completions and their voids, in sale order.</summary>
    public IReadOnlyList<CompletedSale> LayawayCompletions() => ReadSales(
        "WHERE s.entry_id IN (SELECT entry_id FROM layaway_entry WHERE what IN ('completed', 'voided'))");

    /// <summary>Imports another register's sales as they are, in one write.</summary>
    public void Import(IEnumerable<CompletedSale> sales)
    {
        ArgumentNullException.ThrowIfNull(sales);
        // The input is listed once, before the write opens, so enumerating the caller's sequence
        // does not run inside the transaction.
        var all = sales.ToList();
        _db.Write(ctx =>
        {
            foreach (var sale in all)
            {
                var payload = SalePayload.From(sale);
                // Imported sales keep their own numbers. No sequence is reserved and no
                // stored-value or gift-card check runs.
                ctx.Append("sale.completed", PayloadJson.Write(payload), payload.Schema);
            }
            return all.Count;
        });
    }

    /// <summary>Records a void. No new invoice number is issued.</summary>
    public void RecordVoid(Invoice invoice, DateTimeOffset at, string stationName, Operator? cashier = null, bool adminPinEntered = false)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        var when = at;
        // The station name and cashier are scrubbed before they go into the void payload.
        var station = PayloadJson.Scrub(stationName);
        var lines = new List<LinePayload>();
        lines.AddRange(invoice.Lines.Select(LinePayload.From));
        var kept = lines.AsReadOnly();
        var totals = invoice.Totals;
        var by = PayloadJson.Scrub(cashier?.AsCashier());
        var payload = new VoidPayload(when, station, kept, totals, by, adminPinEntered);
        // This appends a sale.voided entry only. No sale row or invoice number is written here.
        _db.Write(ctx => ctx.Append("sale.voided", PayloadJson.Write(payload)));
    }

    /// <summary>Every completed sale, in (completed time, register, sequence) order.</summary>
    public IReadOnlyList<CompletedSale> Completed => ReadSales();

    /// <summary>Sales with more than one return written against them, each with its returns.</summary>
    public IReadOnlyList<(CompletedSale Sale, IReadOnlyList<CompletedSale> Returns)> ReturnedMoreThanOnce()
    {
        var numbers = _db.Read(conn =>
        {
            using var c = conn.CreateCommand();
            c.CommandText = @"SELECT return_of_register, return_of_seq FROM sale WHERE return_of_register IS NOT NULL
GROUP BY return_of_register, return_of_seq HAVING COUNT(*) > 1;";
            var found = new List<InvoiceNumber>();
            using var r = c.ExecuteReader();
            while (r.Read()) found.Add(new InvoiceNumber(r.GetInt32(0), r.GetInt32(1)));
            return found;
        });
        var flagged = new List<(CompletedSale Sale, IReadOnlyList<CompletedSale> Returns)>();
        foreach (var number in numbers)
        {
            // One read fetches the original together with every return against it.
            var whole = ReadSales("WHERE (s.register = $r AND s.invoice_seq = $s)\n   OR (s.return_of_register = $r AND s.return_of_seq = $s)",
                ("$r", number.Register), ("$s", number.Sequence));
            var sale = whole.FirstOrDefault(s => s.Number == number && !s.IsReturn);
            // A group of returns whose original sale is not in this database is skipped.
            if (sale is null) continue;
            flagged.Add((sale, whole.Where(s => s.ReturnOf == number).ToList()));
        }
        return flagged;
    }

    /// <summary>The returns written against one invoice, in sale order.</summary>
    public IReadOnlyList<CompletedSale> ReturnsOf(InvoiceNumber sale) =>
        ReadSales("WHERE s.return_of_register = $r AND s.return_of_seq = $s",
            ("$r", sale.Register), ("$s", sale.Sequence));

    /// <summary>Voided sales in void time order, each moved to the day a day close counts it on.</summary>
    public IReadOnlyList<VoidedSale> Voided => _db.Read(conn =>
    {
        var locks = DayCloseLog.Locks(conn);
        using var c = conn.CreateCommand();
        c.CommandText = @"SELECT e.payload, e.lamport, e.station, e.seq FROM voided_sale v JOIN entry e ON e.id = v.entry_id
ORDER BY v.voided_utc_ms, e.station, e.seq;";
        var list = new List<VoidedSale>();
        using var r = c.ExecuteReader();
        while (r.Read())
        {
            var voided = PayloadJson.Read<VoidPayload>(r.GetString(0)).ToVoided();
            // When a day close has locked the void's day, the void is counted on the day the lock
            // log moves it to. Otherwise it keeps its own day.
            var moved = locks.Moved(voided.VoidedAt, new JalmeTia.Core.DealerAccounts.EntryOrder(
                r.GetInt64(1), r.GetInt32(2), r.GetInt64(3)));
            list.Add(moved is null ? voided : voided with { CountsOn = moved });
        }
        return list;
    });

    /// <summary>The completed sales whose day falls in the period, in sale order.</summary>
    public IReadOnlyList<CompletedSale> CompletedIn(ReportPeriod period)
    {
        ArgumentNullException.ThrowIfNull(period);
        // The counts_on range narrows the read in SQL, and Covers then decides which sales are
        // kept, so the range only has to contain the period.
        var wide = ReadSales("WHERE s.counts_on >= $from AND s.counts_on <= $to",
            ("$from", DayCloseLog.Text(period.From)), ("$to", DayCloseLog.Text(period.To))).Where(s => period.Covers(s.Day));
        // The filtered sequence is copied into a list, so the result does not change on later
        // enumeration.
        return [.. wide];
    }

    public JalmeTia.Core.Reporting.VendorAudit AuditFor(ReportPeriod period, IEnumerable<Dealer> dealers,
        CommissionRule commission, IEnumerable<SaleCorrection>? corrections = null)
    {
        ArgumentNullException.ThrowIfNull(period);
        var persisted = (corrections ?? []).ToList();
        var closed = CompletedIn(period).ToList();
        var have = closed.Select(s => s.Number).ToHashSet();
        // Sales named by normal corrections are pulled in even when they fall outside the period,
        // together with their returns.
        foreach (var number in persisted.Where(c => c.Kind == CorrectionKind.ReassignDealer).Select(c => c.Invoice).Distinct())
            closed.AddRange(ReadSales("WHERE (s.register = $r AND s.invoice_seq = $s)\n   OR (s.return_of_register = $r AND s.return_of_seq = $s)",
                ("$r", number.Register), ("$s", number.Sequence)).Where(s => have.Add(s.Number)));
        return JalmeTia.Core.Reporting.VendorAudit.For(closed, dealers, commission, period, persisted);
    }

    private List<CompletedSale> ReadSales(string where = "", params (string Name, object Value)[] args)
    {
        var raw = _db.Read(conn =>
        {
            using var c = conn.CreateCommand();
            // The where clause is placed into the SQL text as given. Values are bound as
            // parameters, and rows always come out in SaleOrder.
            c.CommandText = $"SELECT e.payload, s.counts_on FROM sale s JOIN entry e ON e.id = s.entry_id {where} ORDER BY {SaleOrder};";
            foreach (var (n, v) in args) c.Parameters.AddWithValue(n, v);
            var rows = new List<(byte[] Payload, string CountsOn)>();
            using var r = c.ExecuteReader();
            while (r.Read()) rows.Add((r.GetFieldValue<byte[]>(0), r.GetString(1)));
            return rows;
        });
        // Large reads parse in parallel, keeping the order of the rows.
        if (raw.Count >= 256)
            return raw.AsParallel().AsOrdered()
                .Select(p => Placed(PayloadJson.Read<SalePayload>(p.Payload).ToSale(), p.CountsOn)).ToList();
        return raw.Select(p => Placed(PayloadJson.Read<SalePayload>(p.Payload).ToSale(), p.CountsOn)).ToList();
    }

    /// <summary>The day the book counts a sale on, where it is not the day it was rung on.</summary>
    private static CompletedSale Placed(CompletedSale sale, string countsOn) =>
        countsOn.Length == 10 && DateOnly.ParseExact(countsOn, "yyyy-MM-dd", CultureInfo.InvariantCulture) != sale.RungOn
            ? sale with { CountsOn = DateOnly.ParseExact(countsOn, "yyyy-MM-dd", CultureInfo.InvariantCulture) } : sale;
}
