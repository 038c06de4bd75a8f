namespace JalmeTia.Data.Sqlite;

/// <summary>
/// One pull: brings another register's entries into this register's data, page by page, through
/// <see cref="PosDatabase.Apply"/>, asking only for what this register has not reached yet.
/// </summary>
public sealed class RegisterSync(PosDatabase db, Func<DateTimeOffset> now)
{
    /// <summary>How many entries one page asks for: each page is one write, and progress is told between them.</summary>
    public const int Page = 100;

    /// <summary>
    /// Pulls at most <paramref name="limit"/> entries from <paramref name="peer"/>. It has caught
    /// up when nothing more is waiting there afterwards; then the time the pull began is noted
    /// as how far this register holds the peer.
    /// </summary>
    public PullResult PullFrom(ISyncPeer peer, Action<SyncProgress>? progress, int limit)
    {
        ArgumentNullException.ThrowIfNull(peer);
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        var began = now();
        db.RecordPeerVersion(peer.Hello(), began);

        var generation = db.Generation;
        var ask = db.AskFrom();
        var waiting = peer.CountAfter(ask, generation);
        long received = 0, applied = 0, untrusted = 0;
        var refused = new List<RefusedEntry>();
        var twice = new List<RefusedEntry>();
        var collisions = new List<NumberCollision>();
        var jumps = new List<LamportJump>();
        var kinds = new List<string>();
        LogEntry? flag = null;

        while (received < limit)
        {
            var page = peer.EntriesAfter(ask, (int)Math.Min(Page, limit - received), generation);
            if (page.Count == 0) break;
            var result = db.Apply(page);
            received += page.Count;
            applied += result.Applied;
            untrusted += result.Untrusted.Count;
            refused.AddRange(result.RefusedForGood);
            twice.AddRange(result.InvoicesTwice);
            collisions.AddRange(result.Collisions);
            jumps.AddRange(result.LamportJumps);
            kinds.AddRange(page.Select(e => e.Kind).Distinct(StringComparer.Ordinal).Where(k => !kinds.Contains(k, StringComparer.Ordinal)).ToList());
            progress?.Invoke(new SyncProgress(peer.Register, received, waiting) { Kinds = [.. kinds] });
            // A roll-back to follow ends the pull: it is kept for this register to follow, and nothing more is
            // taken until it is.
            if (result.RestoreFlag is not null)
            {
                flag = result.RestoreFlag;
                DatabaseRestore.KeepPending(db, flag, began);
                break;
            }
            var next = db.AskFrom();
            // A page that moved nothing on (all of it set aside) would only come again.
            if (next.Count == ask.Count && next.All(kv => ask.TryGetValue(kv.Key, out var was) && was == kv.Value)) break;
            ask = next;
        }

        var caughtUp = flag is null && peer.CountAfter(db.AskFrom(), generation) == 0;
        if (caughtUp && peer.Register != db.Station)
        {
            db.RecordCaughtUp(peer.Register, began);
            db.EndRetries(peer.Register);
        }
        return new PullResult(peer.Register, applied, caughtUp)
        {
            Refused = refused.Count,
            Untrusted = untrusted,
            RefusedForGood = refused,
            InvoicesTwice = twice,
            Collisions = collisions,
            LamportJumps = jumps,
            RestoreFlag = flag,
        };
    }
}
