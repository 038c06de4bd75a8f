#pragma warning disable CA1031 // a misbehaving link thread loses that thread, not the process

using System.Diagnostics;
using System.Globalization;
using System.Net;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sync;
using JalmeTia.Data;
using JalmeTia.Data.Sqlite;
using JalmeTia.Sync.Protocol;
using JalmeTia.Sync.Transport;

namespace JalmeTia.Sync;

/// <summary>
/// The dialling side: each address worth dialling has a dialer that keeps a session to the register
/// there, greets it, pulls from it and keeps it told; and the standing and licence of each peer.
/// </summary>
public sealed partial class NetworkSyncLink : ISyncLink, IPairingLink, IAsyncDisposable
{
    /// <summary>Called with the key of a dialled session just before it is tracked.</summary>
    internal Action<string>? BeforeTrackDialled { get; set; }

    /// <summary>The licence desk peers' licences are judged by and this register's own is shown from;
    /// null where this register holds no licence.</summary>
    public LicenceDesk? Licence
    {
        get => _licence;
        set
        {
            if (_licence is { } was) was.ShownChanged -= OnShownChanged;
            _licence = value;
            if (value is not null) value.ShownChanged += OnShownChanged;
        }
    }

    /// <summary>What was said when a computer was last let in here, for a while after.</summary>
    public string? LetInNotice
    {
        get { using (_gate.EnterScope()) return _letIn is { } said && _now() - said.When < LetInNoticeFor ? said.Reason : null; }
    }

    /// <summary>Stops the link for good and lets go of the database.</summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        _db.Appended -= OnAppended;
        if (_db.Guard is ShopHold) _db.Guard = null;
        Licence = null;
        ClearJoinPin();
    }

    /// <summary>The link to each other register in use on the list, as this register sees it now:
    /// connected or since when not, and whether it works one way only.</summary>
    public IReadOnlyList<PeerLinkStatus> Statuses()
    {
        var list = _db.Registers();
        var own = _db.Station;
        var now = _now();
        var statuses = new List<PeerLinkStatus>();
        var oneWayNews = new List<string>();
        using (_gate.EnterScope())
        {
            foreach (var record in list.InUse.Where(r => r.Station != own))
            {
                var station = record.Station;
                var key = record.Current?.PublicKey ?? string.Empty;
                var dialled = _dialled.FirstOrDefault(s => s.Peer is { Standing: PeerStanding.Known } p && p.Register == station);
                var served = _servedKnown.Any(s => s.Connection.Peer.Station == station);
                var lastConnected = _lastConnected.GetValueOrDefault(station, Heartbeats.ListeningSince);
                var status = dialled is not null
                    ? new PeerLinkStatus(station, record.Label, true, dialled.Since, dialled.Address, dialled.CatchingUp,
                        dialled.Connection.Protocol, null, dialled.NotSyncing)
                    : new PeerLinkStatus(station, record.Label, false, lastConnected, _lastAddress.GetValueOrDefault(station),
                        LastError: _lastErrors.GetValueOrDefault(station));
                // Reached one way for longer than the options allow: the way that fails is named.
                var quiet = now - _servedUntil.GetValueOrDefault(key, dialled?.Since ?? now);
                if (dialled is not null && !served && quiet > _options.OneWayAfter)
                    status = status with { OneWay = OneWayLink.OtherCannotReachThis(record.Label, ListeningPort, quiet) };
                else if (dialled is null && served && now - lastConnected > _options.OneWayAfter)
                    status = status with { OneWay = OneWayLink.ThisCannotReachOther(record.Label, ListeningPort, now - lastConnected,
                        status.LastError, status.Address) };
                if (status.OneWay is { } oneWay && !_oneWaySaid.ContainsKey(station)) oneWayNews.Add(oneWay);
                if (status.OneWay is null) _oneWaySaid.Remove(station);
                else _oneWaySaid[station] = status.OneWay;
                statuses.Add(status);
            }
        }

        foreach (var news in oneWayNews) _log("sync: " + news);
        return statuses;
    }

    /// <summary>A typed address as a host and a port; an address typed without a port takes the options' own.</summary>
    private (string Host, int Port) Parse(string address)
    {
        var text = address.Trim();
        if (IPEndPoint.TryParse(text, out var end))
            return (end.Address.ToString(), end.Port == 0 ? _options.Port : end.Port);
        var colon = text.LastIndexOf(':');
        return colon > 0 && text.IndexOf(':', StringComparison.Ordinal) == colon
                && int.TryParse(text[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var port) && port is > 0 and <= 0xffff
            ? (text[..colon], port)
            : (text, _options.Port);
    }

    /// <summary>Runs a dialled session until it ends: greets again while the other end is being
    /// collected, passes nudges on, pulls when asked and at least every so often, and beats otherwise.</summary>
    private async Task RunSessionAsync(Session session, CancellationToken ct)
    {
        var peer = session.Peer!;
        var pulledAt = Stopwatch.GetTimestamp();
        session.RequestPull();
        if (_appended) session.RequestNudge();
        while (!session.Closed)
        {
            // A key let in since the session began is synced as the register it now is, at once.
            if (peer.Standing != PeerStanding.Known && Trust(peer.PublicKey) is { Standing: PeerStanding.Known } listed)
            {
                UpgradeSessions(peer.PublicKey, listed.Station);
                session.RequestPull();
            }
            var spoke = false;
            if (peer.Collecting)
            {
                await Task.Run(peer.Hello, ct).ConfigureAwait(false);
                if (!peer.Collecting) session.RequestPull();
                spoke = true;
            }
            if (session.TakeNudge())
            {
                await session.Connection.RequestAsync(MessageTypes.Nudge, null).ConfigureAwait(false);
                spoke = true;
            }
            if (session.TakeLicence())
            {
                await Task.Run(peer.ShowLicence, ct).ConfigureAwait(false);
                spoke = true;
            }
            if (session.HoldMissed) await Task.Run(() => AnswersInTime(session), ct).ConfigureAwait(false);
            if (session.TakePull() || Stopwatch.GetElapsedTime(pulledAt) >= _options.PullAtLeastEvery)
            {
                await Task.Run(() => Pull(session), ct).ConfigureAwait(false);
                pulledAt = Stopwatch.GetTimestamp();
                spoke = true;
            }
            if (!spoke) await session.Connection.RequestAsync(MessageTypes.Heartbeat, null).ConfigureAwait(false);
            await session.WaitAsync(_options.HeartbeatEvery, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Pulls what the register at the other end holds that this one does not, when nothing
    /// stands in the way, and notes in the link's standing how it went.</summary>
    private void Pull(Session session)
    {
        var peer = session.Peer!;
        // A computer still joining is let in and catches up through its restore, not here.
        if (Joining || peer.Collecting) return;
        if (peer.Standing != PeerStanding.Known)
        {
            if (peer.Register > 0)
                Step(session, s => s.Stopped(PullStop.NamedStranger,
                    $"it calls itself Register {peer.Register}, but its key is not on this register's list"));
            return;
        }
        if (LicenceRefusal(peer.PublicKey, true) is { } unlicensed)
        {
            Step(session, s => s.Stopped(PullStop.Licence, "its licence is not taken here: " + unlicensed));
            return;
        }
        if (ReleaseMismatch(peer.Connection.Peer) is { } release)
        {
            Step(session, s => s.Stopped(PullStop.Release, release));
            return;
        }

        var number = session.PullBegins();
        try
        {
            var result = OnALinkThread(() => Pulling(session,
                () => Puller(peer, progress => session.CatchingUp = (progress.Received, progress.Waiting))));
            SaidOfBatch(peer.Register, result.Untrusted, result.RefusedForGood, result.InvoicesTwice);
            Step(session, s => result.Untrusted > 0 && result.Applied == 0
                ? s.Stopped(PullStop.NoTrust, $"what it sent comes from an author not trusted here ({result.Untrusted} set aside)")
                : s.WentThrough());
            if (result.Applied > 0) Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (InvalidOperationException refused) when (refused.InnerException is PeerRefusalException)
        {
            Step(session, s => s.Stopped(PullStop.Refused, refused.Message));
        }
        catch (SyncConflictException conflict)
        {
            Step(session, s => s.Stopped(PullStop.Refused, conflict.Message));
        }
        finally
        {
            session.CatchingUp = null;
            session.PullEnded(number);
        }
    }

    /// <summary>Moves a session's standing on, saying so when what holds the link up changes.</summary>
    private LinkStanding Step(Session session, Func<LinkStanding, LinkStanding> step)
    {
        var (before, after) = session.Standing.Move(step);
        if (!string.Equals(before.NotSyncing, after.NotSyncing, StringComparison.Ordinal))
        {
            var who = PeerLabel(session.Connection.Peer);
            _log(after.NotSyncing is { } why
                ? $"sync: {who} is connected but not syncing: {why}"
                : $"sync: {who} syncs again.");
            Changed?.Invoke(this, EventArgs.Empty);
        }
        return after;
    }

    /// <summary>The standing dialled sessions to a key share; a fresh one when none is kept.</summary>
    private LinkStandingBox StandingOf(string publicKey)
    {
        using (_gate.EnterScope())
            return _standings.TryGetValue(publicKey, out var kept) ? kept : new LinkStandingBox();
    }

    /// <summary>The standing kept for a key, if there is one.</summary>
    private LinkStandingBox? StandingFor(string? publicKey)
    {
        if (publicKey is null) return null;
        using (_gate.EnterScope())
            return _standings.GetValueOrDefault(publicKey);
    }

    /// <summary>The register at an address refused this one: kept to be shown, its proof taken in.</summary>
    private void Refused(string address, int station, string why, PeerRefusalException? refusal, PeerVerdict peer)
    {
        var said = why.StartsWith(RefusedPrefix, StringComparison.Ordinal) ? why[RefusedPrefix.Length..] : why;
        bool changed;
        using (_gate.EnterScope())
        {
            changed = !_refusals.TryGetValue(address, out var was) || !string.Equals(was.Why, said, StringComparison.Ordinal);
            _refusals[address] = new JalmeTia.Core.Sync.PeerRefusal(address, station, said, _now()) { Reason = refusal?.Reason };
            if (station > 0) _lastErrors[station] = said;
        }

        // The signed entry behind the refusal (this register taken out of use, say) is taken in, so
        // this register learns of it as the shop did.
        if (refusal?.Proof is { } proof)
        {
            try { Applier(proof.Station, [proof]); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _log($"sync: what {address} showed with its refusal could not be taken in: {ex.Message}");
            }
        }

        if (!changed) return;
        _log($"sync: {(station > 0 ? RegisterRecord.DefaultName(station) : $"the computer with code {peer.PairingCode}")} at {address} refused this register: {said}");
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The register at an address no longer refuses this one.</summary>
    private void Unrefused(string address)
    {
        bool removed;
        using (_gate.EnterScope())
            removed = _refusals.Remove(address);
        if (removed) Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Checks the admission a register gave this computer before it is taken: the admin's
    /// approval it carries, or the licence site's word for this computer; the refusal, or null.</summary>
    private string? CheckAdmission(RemotePeer admitter, AdmitReply reply, string content)
    {
        string? refusal;
        if (reply.Approval is { } approval)
        {
            var known = new SqliteUserRepository(_db).All().FirstOrDefault(u => u.Id == approval.AdminId);
            JoinSecret? pin;
            using (_gate.EnterScope())
                pin = _joinPin;
            refusal = JoinTrust.Refusal(approval, content, known, pin, _options.JoinPinIterationsAtLeast);
            // Only where the typed PIN decided does a refusal count as a wrong guess of it.
            if (refusal is not null && pin is not null && known is not { Active: true, Role: UserRole.Admin, Approval: not null })
                MissedJoinPin(pin);
        }
        else
        {
            var desk = _licence;
            var own = _db.Identity.Fingerprint;
            refusal = JoinTrust.SiteRefusal(reply.SiteProof, desk?.Terms.CustomerKey, desk?.Keys, own, AsksBySite())
                ?? JoinTrust.SeatRefusal(desk!.Seats, desk.OwnLicenceDocument, desk.Keys, desk.Terms.CustomerKey!, own,
                    FingerprintOf(admitter.PublicKey));
        }

        if (refusal is not null) return refusal;
        // The register that let this one in is the one whose word this computer takes its data on.
        _db.PinAdmitter(admitter.PublicKey, admitter.Register);
        _db.AdoptUserApprovalRule(reply.UserApprovalsFrom);
        HeardLicence(admitter.PublicKey, reply.Licence, PeerLabel(admitter.Connection.Peer), admitter.Standing == PeerStanding.Candidate);
        return null;
    }

    /// <summary>A typed join password did not let an admission through; past the tries allowed it is thrown away.</summary>
    private void MissedJoinPin(JoinSecret pin)
    {
        using (_gate.EnterScope())
        {
            if (!ReferenceEquals(_joinPin, pin) || ++_joinPinMisses < JoinPinTriesAllowed) return;
            _joinPin.Dispose();
            _joinPin = null;
        }
        _log($"sync: the admin PIN typed here did not let an admission through {JoinPinTriesAllowed} times: it was thrown away and has to be typed again.");
        JoinPinDiscarded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Whether this computer asks to be let in on the licence site's word: it holds a licence of its own.</summary>
    private bool AsksBySite() => _licence is { Held: true };

    /// <summary>This register's licence as shown to others; <see cref="LicenceBody.None"/> where it holds none.</summary>
    private LicenceBody OwnLicence() => _licence is { Held: true } desk ? LicenceBody.Of((desk.Shown.Shown, desk.Migrating)) : LicenceBody.None;

    /// <summary>Judges the licence a peer showed, saying so when the verdict on it changes.</summary>
    private void HeardLicence(string publicKey, LicenceBody? shown, string from, bool candidate)
    {
        if (shown is null || _licence is not { Held: true } desk) return;
        var fingerprint = FingerprintOf(publicKey);
        if (fingerprint.Length == 0) return;
        var verdict = desk.JudgePeer(fingerprint, shown.Shown, shown.Migrating, from, candidate);
        SayLicence(publicKey, from, verdict.Accepted ? null : verdict.Why);
        // A register licensed to another account is on this network: it is kept to be warned of.
        if (verdict is { Problem: JalmeTia.Core.Site.LicenceProblem.OtherCustomer, Licence: { } theirs })
        {
            bool seen;
            using (_gate.EnterScope())
            {
                seen = _otherShops.ContainsKey(theirs.Customer);
                if (!seen && _otherShops.Count >= MaxStandings) _otherShops.Clear();
                _otherShops[theirs.Customer] = new OtherShopSighting(theirs.Customer,
                    new RegisterIdentity(1, publicKey).PairingCode, theirs.Station, _now());
            }
            if (!seen) Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>The registers of other accounts heard on this network, latest first; none while
    /// warnings about other shops are turned off here.</summary>
    public IReadOnlyList<OtherShopSighting> OtherShops()
    {
        if (_db.LocalSetting(MutedOtherShopsSetting) is not null) return [];
        using (_gate.EnterScope())
            return [.. _otherShops.Values.OrderByDescending(s => s.At)];
    }

    /// <summary>Why a peer's licence is not taken here, or null when it is (or this register holds none to judge by).</summary>
    private string? LicenceRefusal(string publicKey, bool mayMigrate)
    {
        if (_licence is not { Held: true } desk) return null;
        var fingerprint = FingerprintOf(publicKey);
        if (fingerprint.Length == 0) return "its key cannot be read";
        return desk.StillAccepts(fingerprint, mayMigrate) is { Accepted: false } verdict ? verdict.Why : null;
    }

    /// <summary>Says a peer's licence verdict when it changes.</summary>
    private void SayLicence(string publicKey, string from, string? why)
    {
        using (_gate.EnterScope())
        {
            if (string.Equals(_licenceVerdicts.GetValueOrDefault(publicKey), why, StringComparison.Ordinal)) return;
            if (why is null) _licenceVerdicts.Remove(publicKey);
            else _licenceVerdicts[publicKey] = why;
        }
        _log(why is null
            ? $"sync: {from}'s licence is taken here again."
            : $"sync: {from}'s licence is not taken here ({why}): nothing passes between them until it is.");
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The fingerprint of a key, as licences name registers; empty when it is not a key.</summary>
    private string FingerprintOf(string? publicKey)
    {
        if (string.IsNullOrEmpty(publicKey)) return string.Empty;
        using (_gate.EnterScope())
            if (_fingerprints.TryGetValue(publicKey, out var known)) return known;
        var fingerprint = new RegisterIdentity(1, publicKey).Fingerprint;
        using (_gate.EnterScope())
        {
            if (_fingerprints.Count >= MaxStandings) _fingerprints.Clear();
            _fingerprints[publicKey] = fingerprint;
        }
        return fingerprint;
    }

    /// <summary>This register's licence was shown anew: the registers it dials are shown it too.</summary>
    private void OnShownChanged(object? sender, EventArgs e)
    {
        foreach (var session in _dialled) session.RequestLicence();
    }

    /// <summary>A peer as the log names it.</summary>
    private static string PeerLabel(PeerVerdict peer)
        => peer.Standing == PeerStanding.Known && peer.Station > 0
            ? RegisterRecord.DefaultName(peer.Station)
            : $"the computer with code {peer.PairingCode}";

    /// <summary>A peer in a word, for the debug notes.</summary>
    private static string Who(PeerVerdict peer)
        => peer.Station > 0 ? "R" + peer.Station.ToString(CultureInfo.InvariantCulture) : peer.PairingCode;

    /// <summary>Says what of a batch from a register was not taken in.</summary>
    private void SaidOfBatch(int from, long untrusted, IReadOnlyCollection<RefusedEntry> refusedForGood,
        IReadOnlyCollection<RefusedEntry> invoicesTwice)
    {
        if (untrusted > 0)
            _log(string.Create(CultureInfo.InvariantCulture,
                $"sync: {untrusted} of what Register {from} sent is set aside: its author is not trusted here yet."));
        foreach (var refused in refusedForGood) _log("sync: " + refused);
        foreach (var twice in invoicesTwice) _log("sync: an invoice numbered twice: " + twice);
    }

    private sealed partial class Session
    {
        private volatile bool _closed;

        // Whether the session has been closed.
        public bool Closed => _closed;

        // The other end is to be told this register has something new.
        public void RequestNudge() { _nudge.Set(); _wake.Release(); }

        // The other end is to be pulled from now.
        public void RequestPull() { _pull.Set(); _wake.Release(); }

        // The other end is to be shown this register's licence again.
        public void RequestLicence() { _licence.Set(); _wake.Release(); }

        public bool TakeNudge() => _nudge.Take();

        public bool TakePull() => _pull.Take();

        public bool TakeLicence() => _licence.Take();

        // Waits for a wake-up, or at most the time given.
        public Task<bool> WaitAsync(TimeSpan atMost, CancellationToken ct) => _wake.WaitAsync(atMost, ct);

        // Waits until the pull of the given number has ended, the session has closed, or the time is up.
        public PullWait AwaitPull(long number, TimeSpan within)
        {
            var clock = Stopwatch.StartNew();
            lock (_pulls)
            {
                while (_pullsEnded < number)
                {
                    if (_closed) return PullWait.EndedShort;
                    var left = within - clock.Elapsed;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(_pulls, left)) return PullWait.TimedOut;
                }
                return PullWait.Reached;
            }
        }

        // Closes the connection; whatever waits on the session wakes.
        public async Task CloseAsync()
        {
            _closed = true;
            Poke();
            _wake.Release();
            await Connection.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Dials one address again and again while it is wanted, waiting longer after each failure.</summary>
    private sealed class Dialer(NetworkSyncLink link, string key, string address, CancellationToken stop)
    {
        private readonly CancellationTokenSource _cancel = CancellationTokenSource.CreateLinkedTokenSource(stop);
        private Task? _running;

        public string Address { get; } = address;

        public void Start() => _running = Task.Run(DialAsync, CancellationToken.None);

        public async Task StopAsync()
        {
            await _cancel.CancelAsync().ConfigureAwait(false);
            if (_running is { } running) await running.ConfigureAwait(false);
        }

        private async Task DialAsync()
        {
            var wait = TimeSpan.FromSeconds(1);
            string? said = null;
            while (!_cancel.IsCancellationRequested)
            {
                var (ran, why) = await link.ConnectAsync(Address, key, _cancel.Token).ConfigureAwait(false);
                if (ran)
                {
                    wait = TimeSpan.FromSeconds(1);
                    said = null;
                }
                else if (!_cancel.IsCancellationRequested)
                {
                    // Each reason is said once, not at every try.
                    if (!string.Equals(why, said, StringComparison.Ordinal))
                        link._log($"sync: no session with {Address}: {why}");
                    said = why;
                    wait = TimeSpan.FromTicks(Math.Min(wait.Ticks * 2, link._options.ReconnectAtMost.Ticks));
                }

                try { await Task.Delay(wait, _cancel.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
    }
}
