/*
 * Dials another register over TCP, secures the link, greets the other end and runs a sync session
 * until it ends, reporting the outcome as a success flag and a reason string instead of throwing
 * for the expected network, protocol and refusal failures. ConnectAsync builds a PeerConnection
 * and wraps it in a RemotePeer, whose methods each send one typed request envelope, block until
 * the reply comes, then read its body into the expected type. ConnectAsync calls Hello before the
 * session runs, and Hello settles which register number the peer is taken as, the number Admit
 * later passes to the connection. Refusals and unreadable answers are rewrapped so ConnectAsync
 * can sort them by exception type and message prefix.
 */
using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

using JalmeTia.Core.Security;
using JalmeTia.Core.Sync;
using JalmeTia.Data;
using JalmeTia.Data.Sqlite;
using JalmeTia.Sync.Protocol;
using JalmeTia.Sync.Transport;

namespace JalmeTia.Sync;

public sealed partial class NetworkSyncLink : ISyncLink, IPairingLink, IAsyncDisposable
{
    /// <summary>
    /// Returns (true, empty) only after a session has run and ended without an exception; the
    /// handled exits return false with a short reason, while an exception outside the caught types,
    /// such as one rethrown from the session, propagates to the caller.
    /// </summary>
    public async Task<(bool, string)> ConnectAsync(string address, string key, CancellationToken ct)
    {
        var (host, port) = Parse(address);
        using var client = new TcpClient();
        client.NoDelay = true;
        PeerConnection? connection = null;
        try
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The five-second limit covers only the TCP connect: the linked source is disposed
                // when this block ends, so the handshake and session run under ct alone. A timeout
                // surfaces as OperationCanceledException while ct is still live.
                timeout.CancelAfter(TimeSpan.FromSeconds(5));
                await client.ConnectAsync(host, port, timeout.Token).ConfigureAwait(false);
            }

            // Transports, when set, replaces the default opener; the handshake yields the secured
            // stream and the identity the peer presented.
            var (secured, peer) = await HandshakeAsync(token => (Transports ?? Networking.Default).OpenAsync(client, false, token), ct)
                .ConfigureAwait(false);

            // Assigned before any check that can return, so the outer finally disposes it on every
            // later exit.
            connection = new PeerConnection(secured, peer, Own, _options.RequestTimeout);

            // The dialled address turns out to be this register: the address is recorded against
            // the key and no session starts.
            if (IsOwnKey(peer.PublicKey))
            {
                OwnAddress(key, address);
                return (false, "this register's own address");
            }

            connection.Heard += heard => OnHeard(connection, heard);
            var session = new Session(connection, true, address, _now())
            {
                Peer = new RemotePeer(connection, OwnAdvert, CheckAdmission, HasReplyFor, OwnLicence, (remote, shown) =>
                        HeardLicence(remote.PublicKey, shown, PeerLabel(remote.Connection.Peer), remote.Connection.Peer.Standing == PeerStanding.Candidate),
                    AsksBySite)
                {
                    // Read when Hello builds its body, so the generation current at greeting time
                    // is sent.
                    OwnGeneration = () => _db.Generation
                },
                Standing = StandingOf(peer.PublicKey)
            };

            VersionAdvert theirs;
            // Hello blocks on the reply, so it runs on a pool thread rather than inside this async
            // flow.
            try { theirs = await Task.Run(() => session.Peer.Hello(), ct).ConfigureAwait(false); }
            catch (InvalidOperationException refused) when (refused.Message.StartsWith(RefusedPrefix, StringComparison.Ordinal))
            {
                // Request turns a peer refusal into InvalidOperationException with the refusal as
                // inner exception, which is why the prefix is matched on the message and the
                // details are read from InnerException; the station falls back to 0 when nothing
                // has been heard.
                Refused(address, connection.LastHeard?.Item1.Station ?? 0, refused.Message, refused.InnerException as PeerRefusalException, peer);
                return (false, refused.Message);
            }
            catch (InvalidOperationException reported) when (peer.Standing == PeerStanding.Known
                && peer.Station > 0 && reported.Message.StartsWith(TwoNumbersPrefix, StringComparison.Ordinal))
            {
                // Only for a peer listed as known with a positive station; the reason returned is
                // built here from both numbers rather than taken from the message received.
                var seen = TwoNumbersSeenFromHere(peer.Station, _db.Station);
                SayTwoNumbers(peer.Station, _db.Station, peer.PairingCode, seen);
                return (false, seen);
            }
            catch (OtherNumberException ours)
            {
                // Listed is the number the key is on record as, Says the one it answered with.
                SayTwoNumbers(ours.Listed, ours.Says, peer.PairingCode, ours.Message);
                return (false, ours.Message);
            }

            // A greeting with no positive register number is not recorded.
            if (theirs.Register > 0)
                _db.RecordPeerVersion(theirs, _now());
            if (Joining)
            {
                // Only while Joining are program versions compared; a non-null result is the
                // refusal text and ends the attempt before the session is tracked.
                var refusal = JoinMismatch(OwnVersion, theirs.ProgramVersion);
                if (refusal is not null)
                {
                    Refused(address, theirs.Register, refusal, null, peer);
                    return (false, refusal);
                }
            }
            Unrefused(address);

            // A register already connected is not connected to a second time.
            using (_gate.EnterScope())
            {
                // On a duplicate key, the return leaves this new connection to the outer finally
                // for disposal and the existing session untouched.
                if (_sessions.Values.Any(held => held.Peer?.PublicKey == peer.PublicKey))
                    return (false, "already connected");
                // A known station that has connected no longer keeps its last recorded error.
                if (peer.Station > 0)
                    _lastErrors.Remove(peer.Station);
            }

            // Called with the peer's key just before the session becomes visible through Track.
            BeforeTrackDialled?.Invoke(peer.PublicKey);
            Track(session);
            session.Standing.Move(s => s.Connected());
            // Known peers are named by their station, others by their pairing code.
            _log($"sync: connected to {(peer.Standing == PeerStanding.Known ? RegisterRecord.DefaultName(peer.Station) : $"the computer with code {peer.PairingCode}")} at {address} ({connection.Protocol}).");

            string? reason = null;
            try
            {
                try
                {
                    // Any failure other than cancellation by ct has its message kept for the
                    // closing log line and is rethrown, so the outer handlers still choose the
                    // return value.
                    await RunSessionAsync(session, ct).ConfigureAwait(false);
                }
                catch (Exception stopped) when (!ct.IsCancellationRequested)
                {
                    reason = stopped.Message;
                    throw;
                }
            }
            finally
            {
                // Runs whether the session ended normally, failed or was cancelled, before the
                // connection itself is disposed in the outer finally.
                Untrack(session);
                _log(reason is null
                    ? $"sync: the connection to {address} ended."
                    : $"sync: the connection to {address} ended: {reason}");
            }

            return (true, string.Empty);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return (false, "stopping"); }
        catch (Exception ex) when (ex is (SocketException or IOException or AuthenticationException or ProtocolException
            or OperationCanceledException or ObjectDisposedException or InvalidOperationException or PeerRefusalException))
        {
            // With ct not cancelled, an OperationCanceledException comes from elsewhere, such as
            // the connect timeout, and is reported as no answer; other listed failures pass their
            // own message back.
            return (false, ex is OperationCanceledException ? "no answer" : ex.Message);
        }
        finally
        {
            // The connection stays null when the failure came before the handshake finished; the
            // TcpClient is disposed after this by its using declaration.
            if (connection is not null)
                await connection.DisposeAsync().ConfigureAwait(false);
        }
    }
}

/// <summary>
/// The register at the far end of a connection, asked through one request envelope and the reply
/// that comes back.
/// </summary>
public sealed class RemotePeer : ISyncPeer, ICompanyKeySource
{
    private readonly PeerConnection _connection;
    private readonly Func<VersionAdvert> _ownAdvert;
    /// <summary>
    /// Given the peer, its admit reply and the content string built from it; returns null to accept
    /// or the reason it was not accepted.
    /// </summary>
    private readonly Func<RemotePeer, AdmitReply, string, string?> _checkAdmission;
    /// <summary>
    /// Asked with the peer's key in Hello whether an unnumbered answer from a known key is
    /// expected; the default answers no.
    /// </summary>
    private readonly Func<string, bool> _awaitingCollection;
    private readonly Func<LicenceBody?> _ownLicence;
    /// <summary>
    /// Told each licence the other end shows, null included, from the greeting, the licence
    /// exchange and no-licence refusals.
    /// </summary>
    private readonly Action<RemotePeer, LicenceBody?> _heardLicence;
    private readonly Func<bool> _bySite;
    /// <summary>
    /// Starts as the connection's listed station and is replaced by the number a greeting gives,
    /// except for a known key answering without a number.
    /// </summary>
    private int _station;
    /// <summary>
    /// Volatile so a write on one thread is seen by reads on another without a lock.
    /// </summary>
    private volatile bool _collecting;
    private volatile bool _speaksHold = true;

    /// <summary>
    /// Only connection, ownAdvert and checkAdmission are required; every other delegate gets a
    /// do-nothing or answers-no default, so later calls need no null checks.
    /// </summary>
    internal RemotePeer(PeerConnection connection, Func<VersionAdvert> ownAdvert,
        Func<RemotePeer, AdmitReply, string, string?> checkAdmission, Func<string, bool>? awaitingCollection = null,
        Func<LicenceBody?>? ownLicence = null, Action<RemotePeer, LicenceBody?>? heardLicence = null,
        Func<bool>? bySite = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(ownAdvert);
        ArgumentNullException.ThrowIfNull(checkAdmission);
        _connection = connection;
        _ownAdvert = ownAdvert;
        _checkAdmission = checkAdmission;
        _awaitingCollection = awaitingCollection ?? (_ => false);
        _ownLicence = ownLicence ?? (() => null);
        _heardLicence = heardLicence ?? ((_, _) => { });
        _bySite = bySite ?? (() => false);
        _station = connection.Peer.Station;
    }

    public PeerConnection Connection => _connection;
    public string PublicKey => _connection.Peer.PublicKey;
    public PeerStanding Standing => _connection.Peer.Standing;
    public int Register => _station;

    // Whether the register at the other end is being collected under the number its key is listed as.
    public bool Collecting => _collecting;

    internal void Upgrade(int station)
    {
        // Compared against the number held before the change: from 3, upgrading to 5 sets
        // collecting, while upgrading to 3 again clears it.
        _collecting = _station != station;
        _station = station;
        _connection.Upgrade(station);
    }

    // This register's own generation, sent with the greeting.
    internal Func<int>? OwnGeneration { get; init; }

    // The other end's generation from its greeting; null where it gave none or gave zero.
    public int? Generation { get; private set; }

    public VersionAdvert Hello()
    {
        // Body throws IOException when the reply cannot be read as a HelloBody.
        var heard = Body<HelloBody>(Request("hello", new HelloBody(_ownAdvert()) { Licence = _ownLicence(), Generation = OwnGeneration?.Invoke() }, out var heartbeat));

        var advert = heard.Advert;
        // Zero, negative and absent generations all become null.
        Generation = heard.Generation is > 0 ? heard.Generation : null;
        // The licence is passed on before the number check, so it is heard even when the greeting
        // is then rejected.
        _heardLicence(this, heard.Licence);
        // A known key answering under another number is not taken at its word.
        if (_connection.Peer.Standing == PeerStanding.Known && advert.Register != _connection.Peer.Station)
        {
            // Listed as 3 but answering as 5 throws OtherNumberException(3, 5).
            if (advert.Register > 0)
                throw new OtherNumberException(_connection.Peer.Station, advert.Register);
            // An answer of 0 or less from a known key is let through only while already collecting
            // or when the caller says it is awaited; _station then keeps the listed number.
            if (!_collecting && !_awaitingCollection(PublicKey))
                throw new IOException($"The register at the other end calls itself Register {advert.Register}, but its key is Register {_connection.Peer.Station}'s.");

            _collecting = true;
            return advert;
        }

        // Unknown and candidate keys, and known keys whose numbers match, are taken at the number
        // they state, even 0.
        _station = advert.Register;
        _collecting = false;
        return advert;
    }

    public IReadOnlyList<LogEntry> EntriesAfter(IReadOnlyDictionary<int, long> theirHighWater, int limit, int theirGeneration)
    {
        ArgumentNullException.ThrowIfNull(theirHighWater);
        // The high-water marks are copied into a new dictionary, so the request body holds its own
        // snapshot.
        var reply = Body<EntriesReply>(Request("entries",
            new EntriesBody(new Dictionary<int, long>(theirHighWater), limit, theirGeneration), out _));

        return reply.Entries;
    }

    // How many entries the other end holds past the given high-water marks, without the entries themselves.
    public long CountAfter(IReadOnlyDictionary<int, long> theirHighWater, int theirGeneration)
    {
        ArgumentNullException.ThrowIfNull(theirHighWater);
        return Body<CountReply>(Request("count",
            new CountBody(new Dictionary<int, long>(theirHighWater), theirGeneration), out _)).Count;
    }

    public Admission Admit(AdmissionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var reply = Body<AdmitReply>(Request("admit", new AdmitBody(request) { Licence = _ownLicence(), BySite = _bySite() }, out _));
        // The admission is checked here before this register takes the word of it.
        var what = AdmissionApproval.Content(request.PublicKey, PublicKey, reply.Admission.Number, reply.Admission.Name);
        // A non-null answer rejects the admission even though the other end granted it.
        var check = _checkAdmission(this, reply, what);
        if (check is not null)
            throw new AdmissionNotTakenException(Register, reply.Admission.Number, $"Register {Register} let this computer in, but the admission was not accepted here: {check}");

        // Only a positive number is passed to the connection; _station is whatever Hello or
        // Upgrade last set.
        if (_station > 0)
            _connection.Upgrade(_station);
        return reply.Admission;
    }

    public byte[] CompanyKey()
    {
        var reply = Body<CompanyKeyReply>(Request("company-key", null, out _));
        byte[] key;
        try { key = Convert.FromBase64String(reply.Key); }
        catch (FormatException bad) { throw new IOException("The company data key sent could not be read.", bad); }
        // 32 bytes is the only length accepted.
        if (key.Length != 32)
            throw new IOException("The company data key sent is not 32 bytes.");
        // It names the key it holds: checked against the bytes themselves rather than taken on the
        // name's word, so a register may not be handed one key for another's id and have that believed.
        if (reply.KeyId is { } stated && !string.Equals(stated, CompanyKeyring.IdOf(key), StringComparison.Ordinal))
        {
            // The rejected bytes are cleared before throwing.
            CryptographicOperations.ZeroMemory(key);
            throw new IOException($"The company data key sent is not the key its id says ({stated}).");
        }
        return key;
    }

    public LeaseReply Lease(string action, string recordKey, string user, DateTimeOffset since)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(action);
        ArgumentException.ThrowIfNullOrWhiteSpace(recordKey);
        ArgumentNullException.ThrowIfNull(user);
        return Body<LeaseReply>(Request("lease",
            new LeaseBody(action, recordKey, user, since), out _));
    }

    public HoldReply Hold(string action, IReadOnlyList<string> keys, string token)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(action);
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        // ToList copies the keys, so the body does not share the caller's list.
        return Body<HoldReply>(Request("hold", new HoldBody(action, keys.ToList(), token), out _));
    }

    public PushReply Push(IReadOnlyList<LogEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        return Body<PushReply>(Request("push", new PushBody(entries.ToList()), out _));
    }

    public bool SpeaksHold
    {
        // Starts true; only code in this assembly can change it.
        get => _speaksHold;
        internal set => _speaksHold = value;
    }

    /// <summary>Gives this register's own licence to the other end and takes the licence it answers with.</summary>
    public void ShowLicence()
    {
        // With no licence of its own, LicenceBody.None is sent so the request still carries a
        // body; a reply with no body is reported as no licence.
        var reply = Request("licence", _ownLicence() ?? LicenceBody.None, out _);
        _heardLicence(this, reply.Body is null ? null : Body<LicenceBody>(reply));
    }

    /// <summary>The other end's answer, read into what this register expects to find in it - a body arriving but not being that is the other end's words, not this register's.</summary>
    private static T Body<T>(Envelope reply)
    {
        // A ProtocolException from reading the body becomes an IOException carrying it as inner
        // exception.
        try { return reply.BodyAs<T>(); }
        catch (ProtocolException problem) { throw new IOException("The other register's answer could not be read: " + problem.Message, problem); }
    }

    private Envelope Request(string type, object? body, out HeartbeatInfo? theirs)
    {
        Envelope answer;
        // Blocks the calling thread until the async request completes, so each RemotePeer call is
        // synchronous and ConnectAsync runs Hello through Task.Run.
        try { answer = _connection.RequestAsync(type, body).GetAwaiter().GetResult(); }
        catch (PeerRefusalException refusal)
        {
            // A refusal for want of a licence carries the other end's licence.
            if (refusal.Reason == Core.Sync.PeerRefusalReason.NoLicence)
                _heardLicence(this, refusal.Licence);
            // The refusal stays reachable as the inner exception for ConnectAsync to read its
            // details.
            throw new InvalidOperationException(refusal.Message, refusal);
        }
        catch (ObjectDisposedException gone) { throw new IOException("The connection to the other register closed.", gone); }

        // Only Hello asks for the heartbeat; the other calls discard it with out _.
        theirs = answer.Heartbeat;
        return answer;
    }
}

/// <summary>A known register answering under a different number than the one it is listed as.</summary>
public sealed class OtherNumberException(int listed, int says)
    : IOException($"{NameLibrary.Other(listed)} is answering as {NameLibrary.Computer(says)} - two computers are pointing at each other by different names.")
{
    /// <summary>
    /// The number on record for the key; Says is the number the other end answered with.
    /// </summary>
    public int Listed { get; } = listed;
    public int Says { get; } = says;
}
