#pragma warning disable CA1031 // a misbehaving link thread loses that thread, not the process

using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using JalmeTia.Core;
using JalmeTia.Core.Site;
using JalmeTia.Data;
using JalmeTia.Data.Sqlite;
using JalmeTia.Sync.Protocol;
using JalmeTia.Sync.Transport;

namespace JalmeTia.Sync;

/// <summary>
/// Keeps a register's catalogue and its admitted peers' sales points equal over the network.
/// </summary>
public sealed partial class NetworkSyncLink : ISyncLink, IPairingLink, IAsyncDisposable
{
    public static readonly TimeSpan LetInNoticeFor = TimeSpan.FromMinutes(10);
    public static readonly Version AnswersAsNumberSince = new(0, 1, 16);
    public static readonly TimeSpan LicenceVerdictWait = TimeSpan.FromMilliseconds(50);
    public static readonly TimeSpan CatchUpWait = HoldBook.Expiry / 2;
    public static readonly TimeSpan ExcuseWindow = TimeSpan.FromSeconds(10);

    /// <summary>Records, in debug builds, which links the holds set took in and why the others were left out.</summary>
    /// <param name="judged">Each link, with why it is left out, or <see langword="null" /> if it is in.</param>
    [Conditional("DEBUG")]
    private void DebugHoldSet(IReadOnlyList<(Session Session, string? Why)> judged)
    {
        var said = "set: in=[" + string.Join(", ", judged.Where(j => j.Why is null).Select(j => "R" + j.Session.Peer!.Register)) +
                   "] out=[" + string.Join("; ", judged.Where(j => j.Why is not null).Select(j => Who(j.Session.Connection.Peer) + ": " + j.Why)) + "]";
        Interlocked.Exchange(ref _holdSetSaid, said);
    }

    /// <summary>
    /// What the holds set is, now: the peers a sale's stock is held with — the known peers this
    /// link dials that speak holds, are in a standing to hold, and are neither far behind, on
    /// another release, nor refused their licence.
    /// </summary>
    public IReadOnlyList<ISyncPeer> HoldSet()
    {
        return [.. HoldSessions().Select(s => s.Peer!)];
    }

    /// <summary>The registers this link is dialling right now, as a fresh list.</summary>
    /// <returns>Every register the holds set accounts as dialling, by register number.</returns>
    private List<Session> HoldSessions()
        => _dialled.Where(s => s.Peer is { Standing: PeerStanding.Known, Collecting: false, SpeaksHold: true }
                && s.Standing!.Value.Holdable && !BusyPulling(s)
                && !(s.CatchingUp is (var f, var t) && t - f > CatchUpBehind)
                && ReleaseMismatch(s.Connection.Peer) is null
                && LicenceRefusalQuick(s.Peer.PublicKey) is null)
            .OrderBy(s => s.Peer!.Register).ToList();

    /// <summary>the licence test where its answer is already on hand</summary>
    /// <param name="publicKey">the peer's public key, or <see langword="null" /> if its certificate was not wellformed.</param>
    /// <returns>why its licence is refused, or <see langword="null" /> if it is accepted (or the test cannot be made fresh enough).</returns>
    private string? LicenceRefusalQuick(string? publicKey)
    {
        var ld = _licence;
        // Without a held licence no verdict can be made, and the peer is not left out for that
        // reason.
        if (ld is not { Held: true }) return null;
        var fp = FingerprintOf(publicKey);
        // An empty fingerprint means the key could not be read, and that alone refuses the peer.
        if (fp.Length == 0) return "its key cannot be read";
        // The wait is short, 50 ms, because this runs while the hold set is being built; a verdict
        // not ready in time counts as accepted.
        var verdict = ld.TryStillAccepts(fp, true, LicenceVerdictWait);
        return verdict is { Accepted: false } ? verdict.Why : null;
    }

    /// <summary>What a missed answer to the <paramref name="kind" /> said is called.</summary>
    /// <param name="kind">The kind of exchange the peer did not answer.</param>
    /// <returns>The noun used in the log.</returns>
    private static string Words(Miss kind) => kind == Miss.Push ? "a push" : "a hold";

    /// <summary>The link does not answer.</summary>
    /// <param name="session">The link that did not answer.</param>
    /// <param name="kind">What the peer did not answer to.</param>
    private void NotAnswering(Session session, Miss kind)
    {
        var why = string.Create(CultureInfo.InvariantCulture, $"it did not answer {Words(kind)} within {_options.HoldTimeout.TotalSeconds:0.#} s");
        Step(session, s => s.MissedOne(kind, why));
        // A peer that missed an exchange may lack entries, so a pull is requested at once rather
        // than at the next round.
        session.RequestPull();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>whether a pull from the peer has been running for longer than the hold timeout</summary>
    /// <param name="session">the link the peer was reached over</param>
    /// <returns>whether a pull from it has been in progress since before the timeout</returns>
    private bool BusyPulling(Session session)
    {
        // Zero means no pull is running; the timestamp is read atomically because pulls set and
        // clear it from other threads.
        var t = Interlocked.Read(in session.PullingSince);
        return t != 0 && Stopwatch.GetElapsedTime(t) > _options.HoldTimeout;
    }

    /// <summary>Pulls from a register, marking the link it is dialled over as pulling while it runs.</summary>
    /// <typeparam name="T">The result type of the pull.</typeparam>
    /// <param name="peer">The peer to pull from.</param>
    /// <param name="pull">The pull work.</param>
    /// <returns>The pull's result.</returns>
    public T PullingFrom<T>(ISyncPeer peer, Func<T> pull)
    {
        ArgumentNullException.ThrowIfNull(peer);
        ArgumentNullException.ThrowIfNull(pull);
        Session? session;
        lock (_gate)
            session = _sessions.Values.FirstOrDefault(s => s.Dialled && ReferenceEquals(s.Peer, peer))
                      ?? _sessions.Values.FirstOrDefault(s => s.Dialled && s.Peer?.Register == peer.Register);
        // With no dialled link for the peer, the pull runs without any mark, so BusyPulling never
        // applies to it.
        return session is null ? pull() : Pulling(session, pull);
    }

    /// <summary>Runs a pull while marking the link as doing so, for the duration of the pull.</summary>
    /// <typeparam name="T">The result type of the work.</typeparam>
    /// <param name="session">The link.</param>
    /// <param name="pull">The work.</param>
    /// <returns>The work's result.</returns>
    private T Pulling<T>(Session session, Func<T> pull)
    {
        var started = Stopwatch.GetTimestamp();
        // The mark is set only if no pull is already marked, so BusyPulling measures from the
        // oldest unfinished pull, not the latest one.
        var first = Interlocked.CompareExchange(ref session.PullingSince, started, 0) == 0;
        try { return pull(); }
        finally
        {
            // Only the call that set PullingSince clears it, and only if it still holds this
            // call's own start time, so a nested or overlapping pull on the same link never clears
            // a mark an earlier pull set.
            if (first) Interlocked.CompareExchange(ref session.PullingSince, 0, started);
        }
    }

    /// <summary>probes the exchanges a link missed, and clears the misses if the peer answers them in time</summary>
    /// <param name="session">the link that was judged</param>
    /// <returns>whether the peer now answers in time about every missed kind.</returns>
    /// <remarks>
    /// Each probe gets half the hold timeout: a hold is probed with one that is released at once,
    /// and a push with an empty body. Only the exchanges the link missed are probed.
    /// </remarks>
    private bool AnswersInTime(Session session)
    {
        var peer = session.Peer!;
        var missed = session.Standing!.Value.Missed;
        // Half the timeout leaves margin: a peer let back in must answer well inside the limit it
        // just missed.
        var limit = _options.HoldTimeout / 2;
        foreach (var kind in new[] { Miss.Hold, Miss.Push })
        {
            if ((missed & kind) == 0) continue;   // that kind of exchange has not been missed
            var what = Words(kind);
            var clock = Stopwatch.StartNew();
            try
            {
                // The probe hold uses a fresh id and is released at once, so it never keeps stock
                // held on the peer.
                if (kind == Miss.Hold) peer.Hold("release", [ProbeKey], Guid.NewGuid().ToString("N"));
                else peer.Push([]);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                return false;   // still not answering
            }
            // A probe that answers but takes longer than half the hold timeout counts as still
            // missing, so a peer only just inside the timeout does not flip back and forth.
            if (clock.Elapsed > limit) return false;   // it answers, but late
        }

        // Only the kinds probed are cleared; if the standing still records a miss afterwards,
        // another miss arrived during the probes and the peer stays out of the hold set.
        var cleared = Step(session, s => s.Answered(missed));
        if (cleared.Missed != 0) return false;
        _log($"sync: Register {peer.Register} answers holds in time again: it is in the shop-wide hold again.");
        return true;
    }

    // The clock the hold book is told the time by: it never goes back within a process.
    internal Func<DateTimeOffset> HoldClock { get; set; } = MonotonicClock();

    /// <summary>Builds a clock that never goes back within its life.</summary>
    /// <returns>A function that returns a monotonic reading.</returns>
    internal static Func<DateTimeOffset> MonotonicClock()
    {
        var started = Stopwatch.GetTimestamp();
        // Time is counted from the UnixEpoch plus elapsed Stopwatch time, so readings never go
        // back when the wall clock is changed, but they are not the real date.
        return () => DateTimeOffset.UnixEpoch + Stopwatch.GetElapsedTime(started);
    }

    /// <summary>
    /// Whether the current thread is the link worker thread.
    /// </summary>
    private static bool OnLinkThread => t_onLinkThread;

    /// <summary>Runs the work with the thread flagged as the link worker thread.</summary>
    /// <typeparam name="T">The result type of the work.</typeparam>
    /// <param name="work">The work.</param>
    /// <returns>The work's result.</returns>
    private static T OnALinkThread<T>(Func<T> work)
    {
        var was = t_onLinkThread;
        // The previous flag is restored rather than cleared, so nested calls on a link thread
        // leave the thread still flagged.
        t_onLinkThread = true;
        try { return work(); } finally { t_onLinkThread = was; }
    }

    /// <summary>a miss this register's threads were too busy to have sent, declined</summary>
    /// <param name="session">the link before whose deadline the other's answer failed to arrive</param>
    /// <param name="poolRan">whether this register's thread pool ran the probe queued before the exchange</param>
    /// <param name="kind">the exchange the peer missed</param>
    /// <returns>whether the miss was excused; a link is excused at most once per <see cref="ExcuseWindow" /></returns>
    private bool Excused(Session session, Func<bool> poolRan, Miss kind)
    {
        var what = Words(kind);
        var register = session.Peer?.Register ?? session.Connection.Peer.Station;

        // If the pool thread queued before the exchange did run, this register was not starved, so
        // the miss is the peer's and is not excused.
        if (poolRan()) return false;
        var now = Stopwatch.GetTimestamp();
        var excused = Interlocked.Read(in session.ExcusedAt);
        // A link is excused at most once per ExcuseWindow; the compare-exchange makes two threads
        // racing on one miss excuse it only once, and the loser counts it as a real miss.
        if ((excused != 0 && Stopwatch.GetElapsedTime(excused, now) < ExcuseWindow)
            || Interlocked.CompareExchange(ref session.ExcusedAt, now, excused) != excused) return false;
        // The log line is limited to one a minute across all links, so a busy register does not
        // flood the log with excuses.
        if (Stopwatch.GetElapsedTime(Interlocked.Read(in _excusedSaid), now) >= TimeSpan.FromMinutes(1))
        {
            Interlocked.Exchange(ref _excusedSaid, now);
            _log($"sync: Register {register} did not answer {what} within {_options.HoldTimeout.TotalSeconds:0.#} s, but this register's threads were too busy to send it or read the answer: it was not marked as not answering.");
        }
        return true;
    }

    /// <summary>Starts a probe that answers whether this register's threads were running then.</summary>
    /// <returns>A closure that reports whether the probe has run.</returns>
    internal Func<Func<bool>> PoolProbe { get; set; } = StartPoolProbe;

    /// <summary>Starts the probe: a flag a pool thread sets and a reader to check it.</summary>
    /// <returns>A closure reporting whether the thread has run.</returns>
    private static Func<bool> StartPoolProbe()
    {
        var ran = new StrongBox<int>();
        // preferLocal is false so the probe waits in the global queue, behind earlier work, and
        // runs late exactly when this register's pool is backed up.
        ThreadPool.UnsafeQueueUserWorkItem(box => Volatile.Write(ref box.Value, 1), ran, preferLocal: false);
        return () => Volatile.Read(in ran.Value) == 1;
    }

    /// <summary>Decorates a grant with the register's marks and generation; marks are given for this register and the admitted registers only.</summary>
    /// <param name="granted">The grant.</param>
    /// <returns>The grant, decorated.</returns>
    private HoldReply Grant(HoldReply granted)
    {
        var marks = _db.HighWater();
        var list = _db.Registers();
        var station = _db.Station;
        return this.GrantSays(granted with
        {
            HighWater = marks.GetValueOrDefault(station),
            HighWaters = marks.Where(w => w.Key == station || (!list.IsEmpty && list.Admits(w.Key))).ToDictionary(w => w.Key, w => w.Value),
            Generation = _db.Generation,
        });
    }

    /// <summary>The point where a grant can be inspected or rewritten before it goes out.</summary>
    internal Func<HoldReply, HoldReply> GrantSays { get; set; } = reply => reply;

    /// <summary>takes in the entries a peer pushed</summary>
    /// <param name="from">the register whose entries these are</param>
    /// <param name="fromKey">its key as the link knows it</param>
    /// <param name="body">the entries, taken to be one run continuing from this register's mark for the sender</param>
    /// <returns>how many of the entries were new to this register, and how many it already had</returns>
    private PushReply Pushed(int from, string? fromKey, PushBody body)
    {
        // The size limit is checked before any sorting or database work, so an oversized push
        // costs nothing beyond its parsing.
        if (body.Entries.Count > MaxPush)
            throw new PeerRefusalException($"A push carries at most {MaxPush} entries.");
        if (body.Entries.Count == 0)
        {
            // An empty push still goes through the applier, so a push probe with no entries
            // reaches the database the same way a real push does and can fail the same way.
            try { Applier(from, []); }
            catch (DbException ex) { throw new PeerRefusalException($"this register's database refused what was pushed: {ex.Message}", ex); }
            return new PushReply(0, 0);
        }
        // A register may push only its own entries; one foreign entry refuses the whole push.
        if (body.Entries.Any(e => e.Station != from))
            throw new PeerRefusalException("A register pushes only its own entries.");
        // Entries may arrive in any order; after sorting they must form one unbroken run, so seqs
        // 7, 8, 9 pass and 7, 9 is refused.
        var entries = body.Entries.OrderBy(e => e.Seq).ToList();
        for (var i = 1; i < entries.Count; i++)
            if (entries[i].Seq != entries[i - 1].Seq + 1)
                throw new PeerRefusalException("A push carries one run of a register's entries, in sequence.");
        var first = entries[0].Seq;
        var mark = _db.HighWater().GetValueOrDefault(from);
        ApplyResult result;
        // A push that joins straight on to what this register holds of the sender lifts a stop on
        // the sender's pushes; one that leaves a gap or brings nothing new leaves the standing as it is.
        if (StandingFor(fromKey) is { Value.StopsPushes: true } s)
        {
            // A push that starts past mark + 1 leaves a gap, and one ending at or below the mark
            // brings nothing new; neither moves the standing. Example: with mark 40, entries
            // 41..45 lift the stop, entries 43..45 or 30..40 do not.
            var (was, now) = first > mark + 1 || entries[^1].Seq <= mark
                ? (s.Value, s.Value)
                : s.Move(w => w.WordsPassed());
            if (now.StopsPushes)
                throw new PeerRefusalException($"Register {_db.Station}'s pull from Register {from} is stopped: nothing of Register {from}'s is taken by a push until it goes through again.");
            if (was.StopsPushes)
                _log($"sync: Register {from} pushed its entries straight on from what this register holds of it: its refusal of this register's pull is over.");
        }
        // A gap is refused even when no stop applies, so entries are never applied out of
        // sequence; the refusal tells the sender this register will pull the missing ones instead.
        if (first > mark + 1)
            throw new PeerRefusalException($"Register {_db.Station} holds Register {from}'s entries up to #{mark}, not #{first - 1}: it will pull.");
        try
        {
            result = Applier(from, entries);
            SaidOfBatch(from, result.Untrusted.Count, result.RefusedForGood, result.InvoicesTwice);
        }
        catch (SyncConflictException ex) { throw new PeerRefusalException(ex.Message, ex); }
        catch (DbException ex) { throw new PeerRefusalException($"this register's database refused what was pushed: {ex.Message}", ex); }
        if (result.Applied > 0)
        {
            Changed?.Invoke(this, EventArgs.Empty);
            // Waking every dialled link lets the other links forward what was just applied without
            // waiting for their next round.
            foreach (var link in _dialled) link.Poke();
        }
        if (result.RestoreFlag is not null || result.Deferred > 0) NudgedBy(from);
        return new PushReply(result.Applied, result.AlreadyHad);
    }

    /// <summary>
    /// The register found running a newer release than this one, which holds this register's
    /// sales back until it is updated; <see langword="null" /> if there is none. Kept in the
    /// database under <see cref="BehindSetting" /> so that it outlasts a restart.
    /// </summary>
    public VersionBehind? Behind => _behind;

    /// <summary>Gets the version this register runs.</summary>
    private string OwnVersion => _db.Reader.ProgramVersion;

    /// <summary>
    /// The release of a version string, as shown to the operator.
    /// </summary>
    /// <param name="version">A version string, or null.</param>
    /// <returns>The release the string names, the string itself if no release can be read from it, or a stand-in if there is none.</returns>
    private static string ReleaseOf(string? version) => ProgramVersion.Release(version)?.ToString() ?? version ?? "an unknown version";

    /// <summary>
    /// The mismatch a known peer presents: that its release is not this register's own; null if
    /// they are the same release, the releases cannot be compared, or matching is off.
    /// </summary>
    /// <param name="peer">The verdict the link has on the peer.</param>
    /// <returns>The reason sales are held back for, or <see langword="null" /> if there is no mismatch.</returns>
    internal string? ReleaseMismatch(PeerVerdict peer)
    {
        if (!_options.MatchReleases || peer.Standing != PeerStanding.Known || peer.Station <= 0) return null;
        var theirs = HeardVersion(peer.PublicKey);
        // A null comparison means the releases cannot be compared; that is treated like a match
        // and does not stop traffic.
        if (ProgramVersion.CompareReleases(theirs, OwnVersion) is null or 0) return null;   // the same release, or not one this check matches by
        var who = $"Register {peer.Station}";
        return $"{who} runs {ReleaseOf(theirs)}, this register {ReleaseOf(OwnVersion)}: nothing passes between them until " +
               (ProgramVersion.CompareReleases(theirs, OwnVersion) > 0 ? "this register is updated." : $"{who} is updated.");
    }

    /// <summary>
    /// What a device asking to join a shop is told when the release it runs is not the shop's:
    /// which install has to change.
    /// </summary>
    /// <param name="joining">The release string the joining device runs.</param>
    /// <param name="shop">The release string the shop's registers run.</param>
    /// <returns>The refusal, or <see langword="null" /> if the releases are the same (or not ones this check matches by).</returns>
    internal string? JoinMismatch(string joining, string shop)
    {
        // A null comparison also lets the device join, as with an equal release.
        if (!_options.MatchReleases || ProgramVersion.CompareReleases(joining, shop) is not { } c || c == 0) return null;
        var runs = ReleaseOf(joining);
        var shops = ReleaseOf(shop);
        return c > 0
            ? $"This computer runs {runs}, newer than the shop's registers ({shops}): update the shop's registers to {runs}, or install {shops} on this computer, then join."
            : $"This computer runs {runs} and the shop's registers run {shops}: install {shops} on this computer, then join.";
    }

    /// <summary>
    /// Records what a verdict shows about the sales-holding standing: a known register on a newer
    /// release sets it; a comparable release from the register the standing names clears it.
    /// </summary>
    /// <param name="peer">The verdict the link has on the peer.</param>
    /// <param name="theirs">The release the peer runs (the peer's own string).</param>
    private void NoteRelease(PeerVerdict peer, string theirs)
    {
        if (!_options.MatchReleases || peer.Standing != PeerStanding.Known || peer.Station <= 0) return;
        var ordered = ProgramVersion.CompareReleases(theirs, OwnVersion);
        // Only a newer peer release stops selling; an older or equal one clears the stop only when
        // it comes from the register that set it.
        if (ordered is > 0) StopForRelease(new VersionBehind(peer.Station, ReleaseOf(theirs), ReleaseOf(OwnVersion)), peer.PublicKey);
        else if (ordered.HasValue && Behind is { } b && b.Register == peer.Station) LetGoOfRelease($"Register {peer.Station} runs {ReleaseOf(theirs)} now");
    }

    /// <summary>this link showed a newer release in the shop: this register stops selling</summary>
    /// <param name="behind">the mismatch the link shows: which register, and the two releases that were seen</param>
    /// <param name="publicKey">the register's own key, kept so that the standing is restored only while it is still that register's key</param>
    private void StopForRelease(VersionBehind behind, string? publicKey)
    {
        using (_releaseGate.EnterScope())
        {
            // Setting the same standing again does nothing, so repeated verdicts from one peer
            // neither rewrite the setting nor log again.
            if (_behind == behind) return;
            _behind = behind;
            // The peer's key is kept with the standing so a restart restores it only while that
            // register still has the same key.
            _db.SaveLocalSetting(BehindSetting, JsonSerializer.Serialize(
                new KeptBehind(behind.Register, behind.Theirs, behind.Ours, publicKey), Wire.Options));
            if (_licence is { } ld) ld.SetVersionBehind(behind);
        }
        // Logging and raising Changed happen outside the release gate, so handlers that read the
        // standing cannot deadlock on it.
        _log($"sync: Register {behind.Register} runs {behind.Theirs} and this register {behind.Ours}: this register stops selling until it is " +
             $"updated to {behind.Theirs}. Registers of one shop must run the same version.");
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>lifts the stop on selling for a newer release</summary>
    /// <param name="why">what settled it, as written out</param>
    private void LetGoOfRelease(string why)
    {
        using (_releaseGate.EnterScope())
        {
            if (_behind is null) return;
            _behind = null;
            // Clearing the setting means a restart does not stop selling again for a mismatch
            // already lifted.
            _db.SaveLocalSetting(BehindSetting, null);   // so a restart does not stop for a mismatch already lifted
            if (_licence is { } ld) ld.SetVersionBehind(null);
        }
        _log($"sync: {why}: this register no longer waits for an update to sell.");
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Restores the mismatch kept from the previous run (setting <see cref="BehindSetting" />) if it
    /// still applies, and clears it otherwise.
    /// </summary>
    private void RestoreBehind()
    {
        if (_db.LocalSetting(BehindSetting) is not { } kept) return;
        KeptBehind? k;
        try { k = JsonSerializer.Deserialize<KeptBehind>(kept, Wire.Options); }
        catch (JsonException) { k = null; }

        // The kept standing holds only while that register is active and still has the key it was kept for
        var register = k is null ? null : _db.Registers().Find(k.Register);
        // The kept standing is restored only if it still parses, matching is on, the release is
        // still newer than this one, and the register is active with the same key; otherwise it is
        // cleared.
        if (k is not null && _options.MatchReleases && ProgramVersion.CompareReleases(k.Theirs, OwnVersion) is ( > 0) && register is { IsRetired: false, Current: { } key } && string.Equals(key.PublicKey, k.PublicKey, StringComparison.Ordinal))
        {
            // Our own release is read again rather than taken from the kept value, since this
            // register may have been updated since.
            var behind = new VersionBehind(k.Register, k.Theirs, ReleaseOf(OwnVersion));
            _behind = behind;
            _licence?.SetVersionBehind(behind);
            return;
        }

        _db.SaveLocalSetting(BehindSetting, null);
        if (_licence is { } ld) ld.SetVersionBehind(null);
    }

    /// <summary>Builds the answer to a request, addressed the way the request came in.</summary>
    /// <typeparam name="T">The type of the answer's body.</typeparam>
    /// <param name="body">The answer's body.</param>
    /// <param name="incoming">The request being answered and this register's own identity.</param>
    /// <returns>The envelope to send back.</returns>
    private static Envelope Answer<T>(T body, ref Incoming incoming)
        => Wire.Message(incoming.request.Id, incoming.request.Type, incoming.own, body);

    /// <summary>Takes in the licence a remote register showed.</summary>
    /// <param name="remote">The register that showed it.</param>
    /// <param name="shown">The licence it showed.</param>
    private void HeardLicenceFrom(RemotePeer remote, LicenceBody shown)
        => HeardLicence(remote.PublicKey, shown, PeerLabel(remote.Connection.Peer), remote.Connection.Peer.Standing == PeerStanding.Candidate);

    /// <summary>The database's current generation.</summary>
    /// <returns>The generation.</returns>
    private int CurrentGeneration() => _db.Generation;

    /// <summary>what a peer said in reply to an admit request, and when</summary>
    /// <param name="Reply">what the other register's reply held</param>
    /// <param name="At">when it was received</param>
    internal sealed record KeptReply(AdmitReply Reply, DateTimeOffset At);

    private sealed partial class Session(
        PeerConnection connection, bool dialled, string? address, DateTimeOffset since)
    {
        /// <summary>
        /// The semaphore has no useful upper limit, so a wake-up released while nobody waits is
        /// never lost.
        /// </summary>
        private readonly SemaphoreSlim _wake = new(0, int.MaxValue);
        private readonly WakeFlag _pull = new();
        private readonly WakeFlag _nudge = new();
        private readonly WakeFlag _licence = new();

        // When a missed answer on this link was last excused, as a Stopwatch timestamp, or 0.
        public long ExcusedAt;

        // When a pull from this peer that has not finished yet began, as a Stopwatch timestamp, or 0.
        public long PullingSince;
        // Guards the pull counters below and is pulsed whenever the link changes.
        private readonly object _pulls = new();
        private long _pullsStarted;
        private long _pullsEnded;
        private long _changes;

        public long HeldBack;

        public volatile string? Stuck;

        public PeerConnection Connection { get; } = connection;
        public bool Dialled { get; } = dialled;
        public string? Address { get; } = address;
        public DateTimeOffset Since { get; } = since;
        public long Started { get; } = Stopwatch.GetTimestamp();
        public string Key { get; } = Guid.NewGuid().ToString("N");
        public RemotePeer? Peer { get; set; }
        public (long From, long To)? CatchingUp { get; set; }
        public LinkStandingBox Standing { get; set; } = new();

        // Whether the peer has missed any exchange.
        public bool HoldMissed => Standing.Value.Missed != 0;

        // Why the peer is not synced with, or null.
        public string? NotSyncing => Standing.Value.NotSyncing;

        // Records a change to the link and wakes the threads waiting on it.
        public void Poke()
        {
            lock (_pulls)
            {
                // Each change is counted under the lock before waiters are pulsed, so a waiter
                // that checks the count under the same lock cannot miss a change.
                _changes++;
                Monitor.PulseAll(_pulls);
            }
        }

        // How many pulls have been started on this link.
        public long PullsStarted { get { lock (_pulls) return _pullsStarted; } }

        // Counts the start of the next pull and returns its number.
        public long PullBegins() { lock (_pulls) return ++_pullsStarted; }

        // Records the end of a pull and wakes the threads waiting on the link.
        public void PullEnded(long number)
        {
            lock (_pulls)
            {
                // Pulls may end out of order; Max keeps the highest finished number, so the count
                // of ended pulls never goes back.
                _pullsEnded = Math.Max(_pullsEnded, number);
                _changes++;
                Monitor.PulseAll(_pulls);
            }
        }
    }
}
