#pragma warning disable CA1031 // a misbehaving served connection loses that connection, not the process

using System.Data.Common;
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sync;
using JalmeTia.Data;
using JalmeTia.Data.Sqlite;
using JalmeTia.Sync.Protocol;
using JalmeTia.Sync.Transport;

namespace JalmeTia.Sync;

/// <summary>
/// The serving side: the registers and computers that dial this one are secured, judged by their
/// keys and answered, one request at a time per connection.
/// </summary>
public sealed partial class NetworkSyncLink : ISyncLink, IPairingLink, IAsyncDisposable
{
    /// <summary>Opens the connections; the plain network unless another is handed in.</summary>
    internal Networking? Transports { get; set; }

    /// <summary>The holds this register keeps for the others while they write.</summary>
    private readonly HoldBook _holds = new();

    /// <summary>The locks on records being edited: this register's own and those kept for the others.</summary>
    public LeaseBook Leases { get; } = new();

    /// <summary>Asks the licence site whether the owner added the computer that asks; the refusal, or
    /// null once a reply for it is kept. Null when this register cannot ask.</summary>
    public Func<AdmissionRequest, string?>? LetInBySite { get; set; }

    /// <summary>Secures a connection and judges the key at the other end, within the handshake timeout.</summary>
    /// <exception cref="PeerRefusalException">This register dialled a key it refuses.</exception>
    private async Task<(SslStream Secured, PeerVerdict Peer)> HandshakeAsync(
        Func<CancellationToken, Task<PeerTransport>> open, CancellationToken ct)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(_options.HandshakeTimeout);
        var transport = await open(limit.Token).ConfigureAwait(false);
        var certificate = _certificate ?? throw new ObjectDisposedException(nameof(NetworkSyncLink), "The link is stopped.");
        var (secured, peer) = transport.Serving
            ? await RegisterTls.AuthenticateAsServerAsync(transport.Stream, certificate, Trust, limit.Token, _options.TlsProtocols).ConfigureAwait(false)
            : await RegisterTls.AuthenticateAsClientAsync(transport.Stream, certificate, Trust, limit.Token, _options.TlsProtocols).ConfigureAwait(false);
        // A refused key this register serves is still answered, with why; one it dialled is left.
        if (!transport.Serving && peer.Standing == PeerStanding.Refused)
        {
            await secured.DisposeAsync().ConfigureAwait(false);
            throw new PeerRefusalException($"the register at the other end is refused here: {peer.Why}");
        }
        return (secured, peer);
    }

    /// <summary>What this register makes of a key: on its list and in use, out of use or replaced, or on no list.</summary>
    private PeerVerdict Trust(string publicKey)
    {
        var code = new RegisterIdentity(1, publicKey).PairingCode;
        var record = _db.Registers().Records
            .FirstOrDefault(r => r.Keys.Any(k => string.Equals(k.PublicKey, publicKey, StringComparison.Ordinal)));
        if (record is null) return new PeerVerdict(PeerStanding.Candidate, 0, publicKey, code);
        if (record.IsRetired)
            return PeerVerdict.Refuse(publicKey, $"{record.Label} was taken out of use on the shop's list.", true)
                with { Station = record.Station, PairingCode = code, Reason = PeerRefusalReason.Retired };
        if (!string.Equals(record.Current?.PublicKey, publicKey, StringComparison.Ordinal))
            return PeerVerdict.Refuse(publicKey, $"this key is no longer {record.Label}'s: it was replaced.", true)
                with { Station = record.Station, PairingCode = code, Reason = PeerRefusalReason.Revoked };
        return new PeerVerdict(PeerStanding.Known, record.Station, publicKey, code);
    }

    /// <summary>Accepts connections until the link stops, each served on its own, within the limits
    /// the options set in all and per address.</summary>
    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
            var from = (client.Client.RemoteEndPoint as IPEndPoint)?.Address ?? IPAddress.None;
            bool room;
            using (_gate.EnterScope())
            {
                var already = _servingByAddress.GetValueOrDefault(from);
                room = already < _options.MaxServedPerAddress && _serving.Wait(0);
                if (room) _servingByAddress[from] = already + 1;
            }

            if (!room)
            {
                client.Dispose();
                continue;
            }

            _ = Task.Run(() => ServeAsync(client, from, ct), CancellationToken.None);
        }
    }

    /// <summary>Serves one accepted connection until it closes, goes quiet or the link stops.</summary>
    private async Task ServeAsync(TcpClient client, IPAddress from, CancellationToken ct)
    {
        PeerConnection? connection = null;
        Session? session = null;
        try
        {
            var (secured, peer) = await HandshakeAsync(token => (Transports ?? Networking.Default).OpenAsync(client, true, token), ct)
                .ConfigureAwait(false);
            var opened = connection = new PeerConnection(secured, peer, Own, _options.RequestTimeout);
            opened.Heard += heard => OnHeard(opened, heard);
            var served = new Session(opened, false, client.Client.RemoteEndPoint?.ToString(), _now());
            // Computers that only ask to be let in are turned away past the options' number.
            if (!Track(served)) return;
            session = served;
            while (await NextRequestAsync(opened, ct).ConfigureAwait(false) is { } request)
                await opened.AnswerAsync(OnALinkThread(() => Serve(served, request))).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or SocketException or AuthenticationException or ProtocolException
            or OperationCanceledException or ObjectDisposedException)
        {
            // The connection ends; the register at the other end dials again.
        }
        finally
        {
            if (session is not null)
            {
                Untrack(session);
                var peer = session.Connection.Peer;
                _holds.Drop(peer.Station, session.Key);
                if (peer.Standing == PeerStanding.Known && !ServedFrom(peer.PublicKey)) Leases.Drop(peer.Station);
            }
            if (connection is not null) await connection.DisposeAsync().ConfigureAwait(false);
            client.Dispose();
            using (_gate.EnterScope())
            {
                var count = _servingByAddress.GetValueOrDefault(from);
                if (count > 1) _servingByAddress[from] = count - 1;
                else _servingByAddress.Remove(from);
            }
            _serving.Release();
        }
    }

    /// <summary>The next request on a served connection; a connection quiet for longer than the options allow is closed.</summary>
    private async Task<Envelope?> NextRequestAsync(PeerConnection connection, CancellationToken ct)
    {
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
        idle.CancelAfter(_options.ServedIdleTimeout);
        return await connection.ReadAsync(idle.Token).ConfigureAwait(false);
    }

    /// <summary>Answers one request of a served connection: a refused key is told why, a computer not
    /// yet let in may only greet and ask to be let in, and a known register is served the rest.</summary>
    private Envelope Serve(Session session, Envelope request)
    {
        var incoming = new Incoming(request, Own());
        var peer = session.Connection.Peer;
        try
        {
            if (peer.Standing == PeerStanding.Refused)
                throw new PeerRefusalException(RefusedPrefix + peer.Why) { Reason = peer.Reason, Proof = ProofFor(peer.PublicKey) };
            // A computer let in since it connected is served as the register it now is.
            if (peer.Standing == PeerStanding.Candidate && Trust(peer.PublicKey) is { Standing: PeerStanding.Known } listed)
            {
                UpgradeSessions(peer.PublicKey, listed.Station);
                peer = session.Connection.Peer;
            }

            switch (request.Type)
            {
                case MessageTypes.Hello:
                    return Answer(Greet(session, request.BodyAs<HelloBody>()), ref incoming);
                case MessageTypes.Admit:
                    return Answer(Admit(session, request.BodyAs<AdmitBody>()), ref incoming);
                case MessageTypes.Licence:
                    HeardLicence(peer.PublicKey, request.Body is null ? null : request.BodyAs<LicenceBody>(), PeerLabel(peer),
                        peer.Standing == PeerStanding.Candidate);
                    return Answer(OwnLicence(), ref incoming);
                case MessageTypes.Heartbeat:
                    return Wire.Empty(request.Id, request.Type, incoming.own);
                case MessageTypes.Nudge:
                    Nudged(peer.Station);
                    return Wire.Empty(request.Id, request.Type, incoming.own);
            }

            if (peer.Standing != PeerStanding.Known)
                throw new PeerRefusalException(NotLetInYet + ".");
            if (LicenceRefusal(peer.PublicKey, true) is { } unlicensed)
                throw new PeerRefusalException($"Register {_db.Station} does not take Register {peer.Station}'s licence: {unlicensed}")
                    { Reason = PeerRefusalReason.NoLicence, Licence = OwnLicence() };
            switch (request.Type)
            {
                case MessageTypes.Entries:
                    var asked = request.BodyAs<EntriesBody>();
                    return Answer(new EntriesReply([.. _db.EntriesAfter(asked.HighWater, asked.Limit, asked.Generation)]), ref incoming);
                case MessageTypes.Count:
                    var counted = request.BodyAs<CountBody>();
                    return Answer(new CountReply(_db.CountAfter(counted.HighWater, counted.Generation)), ref incoming);
                case MessageTypes.Hold:
                    var hold = request.BodyAs<HoldBody>();
                    var held = _holds.Handle(hold, peer.Station, HoldClock(), session.Key);
                    return Answer(held.Granted && hold.Action == HoldActions.Take ? Grant(held) : held, ref incoming);
                case MessageTypes.Lease:
                    return Answer(Leases.Handle(request.BodyAs<LeaseBody>(), peer.Station, _now()), ref incoming);
                case MessageTypes.Push:
                    return Answer(Pushed(peer.Station, peer.PublicKey, request.BodyAs<PushBody>()), ref incoming);
                case MessageTypes.CompanyKey:
                    var key = CompanyKey?.Invoke()
                        ?? throw new PeerRefusalException($"Register {_db.Station} has no company data key it can hand over.");
                    return Answer(new CompanyKeyReply(Convert.ToBase64String(key), CompanyKeyring.IdOf(key)), ref incoming);
                default:
                    throw new PeerRefusalException(DoesNotAnswer + $"\"{request.Type}\".");
            }
        }
        catch (PeerRefusalException refusal)
        {
            return Wire.Refusal(request.Id, request.Type, incoming.own, refusal.Message, refusal.Reason, refusal.Proof)
                with { Licence = refusal.Licence ?? LicenceBody.None };
        }
        catch (Exception ex) when (ex is InvalidOperationException or DbException or ArgumentException)
        {
            _log($"sync: {PeerLabel(peer)} asked \"{request.Type}\" and it failed here: {ex.Message}");
            return Wire.Refusal(request.Id, request.Type, incoming.own, ex.Message);
        }
    }

    /// <summary>Answers a greeting with this register's own; a known key answering under another number is refused.</summary>
    private HelloBody Greet(Session session, HelloBody hello)
    {
        var peer = session.Connection.Peer;
        HeardLicence(peer.PublicKey, hello.Licence, PeerLabel(peer), peer.Standing == PeerStanding.Candidate);
        var says = hello.Advert.Register;
        if (peer.Standing == PeerStanding.Known && says > 0 && says != peer.Station)
        {
            var words = OneKeyTwoNumbers(peer.Station, says);
            SayTwoNumbers(peer.Station, says, peer.PairingCode, words);
            throw new PeerRefusalException(words);
        }

        if (peer.Standing == PeerStanding.Known && says == peer.Station)
        {
            _db.RecordPeerVersion(hello.Advert, _now());
            // Greeting under the number it was let in as is how a computer shows it took its admission.
            if (HasReplyFor(peer.PublicKey)) Collected(peer.PublicKey);
        }

        return new HelloBody(OwnAdvert()) { Licence = OwnLicence(), Generation = CurrentGeneration() };
    }

    /// <summary>A register says it has something new: the sessions dialled to it pull now; a computer
    /// waiting to be let in asks again.</summary>
    private void Nudged(int station)
    {
        List<Session> pull;
        using (_gate.EnterScope())
            pull = [.. _sessions.Values.Where(s => s.Dialled && station > 0 && s.Peer?.Register == station)];
        foreach (var session in pull) session.RequestPull();
        if (Joining) AdmissionReady?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Every session with that key is upgraded to the number it was let in as.</summary>
    private void UpgradeSessions(string publicKey, int number)
    {
        List<Session> same;
        using (_gate.EnterScope())
            same = [.. _sessions.Values.Where(s => string.Equals(s.Connection.Peer.PublicKey, publicKey, StringComparison.Ordinal))];
        foreach (var session in same)
        {
            if (session.Peer is { } remote) remote.Upgrade(number);
            else session.Connection.Upgrade(number);
        }

        using (_gate.EnterScope())
            _servedKnown = [.. _sessions.Values.Where(s => !s.Dialled && s.Connection.Peer.Standing == PeerStanding.Known)];
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The heartbeat every message of this register's carries.</summary>
    private HeartbeatInfo Own()
    {
        var (writes, through) = OwnRole();
        return new HeartbeatInfo(OwnNumber(), writes, through, _now(), OwnVersion);
    }

    /// <summary>What this register tells others it runs and reads.</summary>
    private VersionAdvert OwnAdvert() => _db.Reader.Advert(OwnNumber());

    /// <summary>This register's number as others are told it: none while it waits for one.</summary>
    private int OwnNumber() => _db.Hold is { NewNumber: null } ? 0 : _db.Station;

    /// <summary>A message was heard: its sender's version is noted, and a known register's beat counted.</summary>
    private void OnHeard(PeerConnection connection, HeartbeatInfo heard)
    {
        var peer = connection.Peer;
        _heardVersions[peer.PublicKey] = heard.Version;
        if (peer.Standing != PeerStanding.Known || heard.Station != peer.Station) return;
        Heartbeats.Record(heard, _now());
        NoteRelease(peer, heard.Version);
    }

    /// <summary>The version a key's register was last heard to run, if any.</summary>
    private string? HeardVersion(string publicKey) => _heardVersions.GetValueOrDefault(publicKey);

    /// <summary>The request being answered, and the heartbeat the answer carries.</summary>
    private readonly record struct Incoming(Envelope request, HeartbeatInfo own);

    /// <summary>A newer release seen in the shop, kept so a restart still stops for it.</summary>
    private sealed record KeptBehind(int Register, string Theirs, string Ours, string? PublicKey);
}
