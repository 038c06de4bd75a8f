using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// Reads come from the in-memory cache (the database is the whole file, nothing
/// reads it from outside); Save validates and appends ONE dealer.saved record to
/// the server chain — a shared head, so concurrent branches take turns. A write
/// may carry the version the caller opened (Loaded/VersionOf — the head's RECORD
/// id), and when another writer got there first the write throws
/// DealerChangedMeanwhileException and saves NOTHING. The vendor catalogue keeps
/// its own code-taken rule — a clash there is two different people meaning the
/// same code, a question to answer, not a version to judge.
/// </summary>
public sealed class SqliteDealerRepository : IDealerRepository
{
    private readonly PosDatabase _db;

    // (list, record-id-by-dealer-id) is read ONCE per database advance: the POS
    // leans on this shop-wide, and the id lookup for the optimistic-lock check
    // used to rebuild the whole ToDictionary on every single access — it shows
    // on the very screen built to be fast.
    private readonly Cached<(List<Dealer> All, Dictionary<Guid, (Dealer Dealer, Guid Version)> ById)> _all;

    public SqliteDealerRepository(PosDatabase db)
    {
        _db = db;
        _all = new(db, () => Read(db.Heads("dealer:")));
    }

    private static (List<Dealer> All, Dictionary<Guid, (Dealer Dealer, Guid Version)> ById) Read(
        IEnumerable<RecordHead> heads)
    {
        // ToDictionary throws on a repeated dealer id, so a head set with two records for one id
        // fails the whole load.
        var records = heads
            .Select(h => (Dealer: PayloadJson.Read<DealerPayload>(h.Payload).ToDealer(), RecordId: h.EntryId))
            .ToDictionary(r => r.Dealer.Id);
        // A code must STILL identify one person (the sale-card key). A file may
        // hold two vendors sharing one code; rather than fail the whole load —
        // locking every terminal out because one duplicate exists — the
        // catalogue shows each code ONCE (the record with the lowest id), until
        // ops retires or renames the other record, noticed via the collisions
        // report.
        var all = records.Values.Select(r => r.Dealer)
                         .GroupBy(d => Dealer.NormaliseCode(d.Code), StringComparer.Ordinal)
                         .Select(g => g.OrderBy(d => d.Id).First())
                         .OrderBy(d => d.Code, StringComparer.OrdinalIgnoreCase).ToList();
        // ById keeps every record, including duplicates hidden from All, so ById, VersionOf and
        // Loaded still find a dealer that Find and Search do not show.
        return (all, records);
    }

    /// <summary>
    /// A null code trims to null and matches no dealer unless CodeComparer treats null as equal to
    /// some code.
    /// </summary>
    public Dealer? Find(string code) =>
        _all.Value.All.FirstOrDefault(d => Dealer.CodeComparer.Equals(d.Code, code?.Trim()));

    public IReadOnlyList<Dealer> Search(string text)
    {
        // A null search text becomes the empty string, so the match runs and never sees null.
        text = text?.Trim() ?? string.Empty;
        return _all.Value.All.Where(d => d.Matches(text)).ToList();
    }

    public Dealer? ById(Guid id) =>
        _all.Value.ById.TryGetValue(id, out var r) ? r.Dealer : null;

    public Guid? VersionOf(Guid id) =>
        _all.Value.ById.TryGetValue(id, out var r) ? r.Version : null;

    public (Dealer Dealer, Guid? Version)? Loaded(Guid id)
    {
        if (!_all.Value.ById.TryGetValue(id, out var r)) return null;
        return (r.Dealer, r.Version);
    }

    // No lock: this plain Add carries no loaded version and no author; callers
    // that know who made the change pass a ChangedBy.
    public Dealer Add(Dealer dealer) => Keep(dealer, true, null).Kept;

    public Dealer Add(Dealer dealer, ChangedBy by) => Keep(dealer, true, null, by).Kept;

    // Keeps the OLD save-by-natural-key shape: Save must NEVER throw over a
    // version race (one record overwriting one unseen by its author is correct
    // local-first — the overwrite surfaces, it does not vanish).
    public Dealer Save(Dealer dealer) => Keep(dealer, adding: false, loaded: null).Kept;

    public DealerSaved Change(Dealer dealer, Guid? loaded) => Keep(dealer, adding: false, loaded);

    public DealerSaved Change(Dealer dealer, Guid? loaded, ChangedBy by) =>
        Keep(dealer, adding: false, loaded, by);

    // The commit: the ops page lands the dealer edit and the rate change as
    // ONE serialized operation when the rate moved — the dealer.saved record,
    // and a commission.changed record prepared against the store's rate as of
    // its own head — or exactly as before (no second record) when it stayed.
    public DealerSaved SaveWithRate(Dealer dealer, bool adding, Guid? loaded, ChangedBy by,
                                    RateHistory rate, ICommissionHistoryRepository history)
    {
        ArgumentNullException.ThrowIfNull(rate);
        // The inner Keep runs on the SAME database write the rate is prepared
        // in, so the snapshot is taken against the rate the dealer record will
        // stand on — no other appender can run between.
        return Keep(dealer, adding, loaded, by, rate);
    }

    /// <summary>Code collisions kept visible (the ops page's hook).</summary>
    public IReadOnlyList<DealerCollision> Collisions() => _db.DealerCollisions();

    private DealerSaved Keep(Dealer dealer, bool adding, Guid? loaded, ChangedBy? by = null,
                             RateHistory? rate = null)
    {
        // The checks run before the write so a refused dealer never takes the write.
        ArgumentNullException.ThrowIfNull(dealer);
        // A half-built dealer (blank or too-long name) sailing through here turned
        // into an unreadable record on the next reload — which kills the terminal
        // permanently, not once (LoadedDealers cache). Refuse it at the door.
        if (dealer.Problem() is { } problem)
            throw new ArgumentException(problem, nameof(dealer));
        var stored = PayloadJson.Scrub(dealer.Normalised()); // round trip fixpoint
        // The fresh id is made once, outside the write; it is used only when the dealer has no id
        // and no stored record shares its code.
        var fresh = Guid.CreateVersion7(); // 4-8: v7 sorts in creation order (the 4-2 rule, realised)
        return _db.Write(ctx =>
        {
            // The heads are read again inside the write rather than from the cache, so the code
            // and version checks see what was appended up to this moment.
            var (all, records) = Read(ctx.Heads("dealer:"));
            // This compares codes with plain ordinal equality on the normalised value, unlike the
            // grouping and lookups elsewhere.
            var existing = all.FirstOrDefault(d => d.Code == stored.Code);
            if (adding && existing is not null)
                throw new DealerCodeTakenException(existing);
            // Update by id — and the code is EARNED, not the UI's to move: a vendor's
            // code is its identity, the key every sale-card looks past/future
            // versions up by, so a save may never rename a stored dealer.
            var dealerValue = stored with { Id = stored.Id != Guid.Empty ? stored.Id : existing?.Id ?? fresh };
            // When the id is already stored, this is an update: the code must match and any loaded
            // version must match the current record id.
            if (records.TryGetValue(dealerValue.Id, out var onRecord))
            {
                if (onRecord.Dealer.Code != dealerValue.Code)
                    throw new ArgumentException(
                        $"A vendor's code is fixed once saved: this is {onRecord.Dealer.Code} ({onRecord.Dealer.Name}), not {dealerValue.Code}.",
                        nameof(dealer));
                // The discipline, shaped like the history kinds (their
                // whole-record rule): a write carrying the RECORD id the caller
                // opened (Loaded) must still stand on that record, or it is
                // refused whole — not landed for last append. NULL (Add / Save)
                // keeps the blind single-writer behaviour and the old verdicts:
                if (loaded is { } opened && opened != onRecord.Version)
                    throw new DealerChangedMeanwhileException(dealerValue.Code);
            }
            else if (existing is not null)
                throw new DealerCodeTakenException(existing);
            // A new record may not take a code that already stands; collisions
            // already in the file show in the Collisions report. An UPDATE that
            // inherits one (this terminal edited a stale copy) stays allowed —
            // it edits the record it actually loaded.
            if (dealerValue.AliasProblem(records.Values.Select(r => r.Dealer)) is { } aliasProblem)
                throw new ArgumentException(aliasProblem, nameof(dealer));
            var payload = DealerPayload.From(dealerValue) with
            {
                By = AuthorPayload.By(by),
                AdminPinEntered = AuthorPayload.Pin(by),
            };
            // The record is committed as ONE serialized operation:
            // the dealer's recorded rate is read AT the store's head, and the
            // history record prepared against exactly that read — another
            // branch's change between the read and the append would otherwise
            // file a phantom old → old step.
            var priorRate = records.TryGetValue(dealerValue.Id, out var priorRecord)
                ? priorRecord.Dealer.CommissionPercent : (decimal?)null;
            ctx.AppendRecord("dealer.saved", PayloadJson.Write(payload), null, null);
            // The dealer record is appended before the rate record in the same write; with no
            // RateHistory, or an unchanged percent, only the dealer record is written.
            if (rate is not null && dealerValue.CommissionPercent != priorRate)
                ctx.Append("commission.changed", PayloadJson.Write(CommissionChangePayload.From(
                    rate.Of(dealerValue.Code, priorRate, dealerValue.CommissionPercent))));
            // The returned dealer carries the id actually stored, which may differ from the one
            // passed in.
            return new DealerSaved(dealerValue, null);
        });
    }
}
