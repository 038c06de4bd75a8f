using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
using JalmeTia.Core.Sync;
using JalmeTia.Data;
using JalmeTia.Data.Sqlite;
using JalmeTia.Sync.Discovery;
using JalmeTia.Sync.Protocol;
using JalmeTia.Sync.Transport;

namespace JalmeTia.Sync;

/// <summary>
/// The register's network sync link: listens for other registers, discovers them, dials them,
/// and lets new computers ask to be let in.
/// </summary>
public sealed partial class NetworkSyncLink : ISyncLink, IPairingLink, IAsyncDisposable
{
    /// <summary>The setting under which the operator's manual addresses are kept, one JSON array.</summary>
    public const string AddressesSetting = "sync-addresses";

    /// <summary>The setting under which the admitter reply this register has been given is kept.</summary>
    public const string AdmitterSetting = "sync-admitter";

    /// <summary>The setting under which undelivered admissions are kept, one JSON object keyed by public key.</summary>
    public const string WaitingSetting = "sync-admissions-waiting";
    private readonly PosDatabase _db;
    private readonly SyncOptions _options;
    private readonly Func<DateTimeOffset> _now;
    private readonly Action<string> _log;
    private readonly Lock _gate = new();
    private readonly Dictionary<string, Session> _sessions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Dialer> _dialers = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (IPEndPoint Where, Beacon Beacon, DateTimeOffset At)> _discovered = new(StringComparer.Ordinal);
    private readonly Dictionary<int, DateTimeOffset> _lastConnected = [];
    private readonly Dictionary<int, string> _lastErrors = [];
    private readonly Dictionary<int, string> _lastAddress = [];
    private readonly Dictionary<string, DateTimeOffset> _servedUntil = [];
    private readonly Dictionary<string, (AdmissionRequest Request, DateTimeOffset When)> _asking = new(StringComparer.Ordinal);
    private readonly Dictionary<string, KeptReply> _replies = new(StringComparer.Ordinal);
    private readonly Func<string, AdminApprovalSigner?> _approvals;
    private readonly Func<string, bool> _approvalWaiting;
    private readonly SemaphoreSlim _serving = new(MaxServed, MaxServed);

    // The operator's manual addresses, seeded with what was typed last time.
    private readonly List<string> _manual;

    /// <summary>How many computers asking to be let in are kept at once.</summary>
    public const int MaxAsking = 32;

    /// <summary>How many times a wrong join password may be typed before it is thrown away and has to be typed again.</summary>
    public const int JoinPinTriesAllowed = 5;
    private int _joinPinMisses;

    public const int MaxDiscovered = 32;
    private CancellationTokenSource? _stop;
    private TcpListener? _listener;
    private Task? _accepting;
    private UdpBeacons? _beacons;
    private X509Certificate2? _certificate;
    public const int MaxServed = 16;

    private JoinSecret? _joinPin;

    private volatile bool _appended;
    private readonly Lock _saving = new();
    private bool _startedBefore;
    private readonly Dictionary<int, string> _oneWaySaid = [];

    private LicenceDesk? _licence;

    private readonly Dictionary<string, string> _fingerprints = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _licenceVerdicts = new(StringComparer.Ordinal);

    /// <summary>The local setting that turns warnings about other shops off.</summary>
    public const string MutedOtherShopsSetting = "other-shop-warnings-off";

    private readonly Dictionary<string, OtherShopSighting> _otherShops = new(StringComparer.Ordinal);

    private readonly Dictionary<string, (string reason, DateTimeOffset at)> _notLetInBySiteSaid = [];
    private (string Reason, DateTimeOffset When)? _letIn;

    public const string NotLetInYet = "A computer not yet let in may only ask to be let in";

    public const string DoesNotAnswer = "This register does not answer ";

    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _heardVersions = new(StringComparer.Ordinal);
    private readonly Dictionary<IPAddress, int> _servingByAddress = [];

    /// <summary>The prefix of a connection refusal for naming one computer under two numbers.</summary>
    public const string TwoNumbersPrefix = "One computer under two numbers:";

    private readonly Dictionary<string, (int NumberHere, int ComputerAt)> _twoNumbersSaid = [];

    private readonly HashSet<string> _ownAddresses = new(StringComparer.OrdinalIgnoreCase);
    private volatile Session[] _dialled = [];
    private volatile Session[] _servedKnown = [];

    private readonly Dictionary<string, PeerRefusal> _refusals = new(StringComparer.Ordinal);
    private const string RefusedPrefix = "refused: ";
    private readonly Dictionary<string, LinkStandingBox> _standings = new(StringComparer.Ordinal);

    /// <summary>How many standing boards are kept at once.</summary>
    private const int MaxStandings = 64;

    private readonly Dictionary<string, long> _debugSaidAt = [];
    private readonly Dictionary<int, string> _statusSaid = [];
    private readonly Dictionary<int, (bool Held, long At)> _heardSaid = [];
    private string? _holdSetSaid;
    public const int MaxPush = 50;
    public const int CatchUpBehind = 500;
    internal const string ProbeKey = "probe:answers";
    internal long CatchUpLooks;

    [ThreadStatic]
    private static bool t_onLinkThread;

    private long _excusedSaid;

    public const string BehindSetting = "sync-version-behind";
    private volatile VersionBehind? _behind;
    private readonly Lock _releaseGate = new();

    public NetworkSyncLink(
        PosDatabase db,
        SyncOptions options,
        Func<DateTimeOffset> now,
        Action<string>? log = null,
        Func<string, AdminApprovalSigner?>? approvals = null,
        Func<string, bool>? approvalWaiting = null)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(now);
        _db = db;
        _options = options;
        _now = now;
        _log = log ?? (_ => { });
        _approvals = approvals ?? (_ => null);
        // Without a handed-in approval callback nothing is ever waiting, so CannotReply reports
        // the PIN as not typed; with one, waiting is assumed unless a waiting test is given.
        _approvalWaiting = approvalWaiting ?? (_ => approvals != null);
        Heartbeats = new NetworkHeartbeats(
            now(),
            register => { var list = _db.Registers(); return list.IsEmpty || list.Admits(register); });
        // The operator's manual addresses survive a restart.
        _manual = [];
        // The manual addresses are read back from the local setting; a missing setting leaves the
        // list empty.
        var remembered = db.LocalSetting(AddressesSetting);
        if (remembered != null)
        {
            // A setting that no longer parses as JSON is dropped silently, so a damaged value
            // starts the operator over with no addresses instead of stopping the link.
            try
            {
                _manual.AddRange(System.Text.Json.JsonSerializer.Deserialize<List<string>>(remembered, Wire.Options)
                    ?? []);
            }
            catch (System.Text.Json.JsonException)
            {
            }
        }

        // The admissions not yet collected survive a restart.
        var waiting = db.LocalSetting(WaitingSetting);
        // Uncollected replies are reloaded so a computer that restarts while waiting to be let in
        // can still collect its admission; unreadable JSON means none are reloaded.
        if (waiting != null)
        {
            try
            {
                foreach (var (key, reply) in System.Text.Json.JsonSerializer
                             .Deserialize<Dictionary<string, KeptReply>>(waiting, Wire.Options) ?? [])
                    _replies[key] = reply;
            }
            catch (System.Text.Json.JsonException)
            {
            }
        }

        // Each pull builds a fresh RegisterSync and only catches up when the other end is at most
        // CatchUpBehind entries ahead.
        Puller = (peer, progress) => new RegisterSync(_db, _now).PullFrom(peer, progress, CatchUpBehind);
        ProofFor = _db.RegisterEntryFor;

        _db.Appended += OnAppended;
        // The database guard is handed this link, so writes are checked against the hold and shop
        // state the link keeps.
        _db.Guard = new ShopHold(this);

        Applier = (_, entries) => _db.Apply(entries);
    }

    /// <summary>
    /// Writes the kept replies to this register's own local settings. The gate is held only while
    /// the replies are serialized; the save itself is serialized by its own lock.
    /// </summary>
    private void SaveReplies()
    {
        // The outer lock orders whole saves, so two savers cannot write an older snapshot after a
        // newer one; the gate is taken inside it and released before the database write, so
        // readers of the replies never wait on disk.
        using (_saving.EnterScope())
        {
            string? payload;
            using (_gate.EnterScope())
                payload = _replies.Count == 0 ? null : System.Text.Json.JsonSerializer.Serialize(_replies, Wire.Options);
            _db.SaveLocalSetting(WaitingSetting, payload);
        }
    }

    /// <summary>Every computer that was let in here and does not yet hold its reply.</summary>
    /// <remarks>
    /// The register list is read once for all the waiting entries, and the gate is held only to
    /// copy the entries and to remove the stale ones.
    /// </remarks>
    public IReadOnlyList<UncollectedAdmission> Uncollected()
    {
        // The entries are copied under the gate and the register list is read outside it, so a
        // slow database read never holds up sessions.
        List<(string Key, KeptReply Kept)> all;
        using (_gate.EnterScope())
            all = [.. _replies.Select(kv => (kv.Key, kv.Value))];

        // A reply is kept only while the list still holds its key, unretired, under the admitted number.
        var list = _db.Registers();
        var waiting = new List<UncollectedAdmission>();
        var stale = new List<string>();
        foreach (var (key, kept) in all)
        {
            // The register list is matched by public key; a missing record, a retired one, or one
            // under another number makes the kept reply stale.
            var held = list.Records.FirstOrDefault(r => r.Current?.PublicKey == key);
            if (held is not null && !held.IsRetired && held.Station == kept.Reply.Admission.Number)
            {
                waiting.Add(new UncollectedAdmission(kept.Reply.Admission.Number,
                    kept.Reply.Admission.Name, new RegisterIdentity(1, key).PairingCode, kept.At));
            }
            else
            {
                stale.Add(key);
            }
        }

        if (stale.Count > 0)
        {
            // Stale keys are removed under the gate again; a reply added for the same key since
            // the copy would be removed as well, as removal goes by key only.
            using (_gate.EnterScope())
                foreach (var key in stale)
                    _replies.Remove(key);
            SaveReplies();
        }

        // Results are sorted by admitted number so the list reads the same each time.
        return [.. waiting.OrderBy(w => w.Number)];
    }

    /// <summary>The computer collected its admission: its reply is not kept any more.</summary>
    private void Collected(string publicKey)
    {
        KeptReply removed;
        using (_gate.EnterScope())
        {
            // A key already removed, by a second collection or a stale sweep, returns without
            // saving, logging or raising Changed.
            if (!_replies.Remove(publicKey, out removed)) return;
        }

        SaveReplies();
        _log($"sync: {removed.Reply.Admission.Admitted.Label} has collected its admission: it is at work as a register of the shop.");
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Who is waiting to be let in.</summary>
    public IReadOnlyList<AdmissionRequest> Answering()
    {
        using (_gate.EnterScope())
        {
            // Requests are given oldest first.
            return [.. _asking.Values.OrderBy(a => a.When).Select(a => a.Request)];
        }
    }

    public void Reply(AdmissionRequest to, Admission admission, Operator admin)
        => Reply(to, admission, admin, null);

    /// <summary>Why the computer cannot be let in under this admin's approval right now, or null when it can; the words say what to do.</summary>
    public string? CannotReply(Operator admin) => CannotReply(admin, null);

    public string? CannotReply(Operator admin, AdminApprovalSigner? signer)
    {
        ArgumentNullException.ThrowIfNull(admin);
        // The approval key is read from the stored user record rather than from the handed
        // Operator, so a PIN reset since login is seen.
        var approval = new JalmeTia.Data.Sqlite.SqliteUserRepository(_db).All()
            .FirstOrDefault(u => u.Id == admin.Id)?.Approval;
        if (approval == null)
            return $"{admin.Name}'s PIN was set before it had an approval key, so {admin.Name} cannot sign the answer the new computer checks. Set {admin.Name}'s PIN again (Settings > Users), then add the computer again.";

        var typed = $"{admin.Name}'s PIN was not typed just now, so the answer the new computer checks cannot be signed. Type the admin PIN again and add the computer again.";
        if (signer == null)
            return !_approvalWaiting(admin.Id) ? typed : null;

        // The handed signer must name this admin and match the record's current approval key.
        if (!string.Equals(signer.AdminId, admin.Id, StringComparison.Ordinal))
            return $"the approval handed in is {signer.AdminName}'s, not {admin.Name}'s, so the answer the new computer checks cannot be signed. Type the admin PIN again and add the computer again.";

        var now = _now();
        // A signer is refused when older than the approval window, or when its time is ahead of
        // the clock, as after the clock was set back.
        if (now - signer.MadeAt > PinVault.ApprovalWindow || now < signer.MadeAt)
            return typed;

        try
        {
            // The third part of the stored approval key is the public key that the signer's key
            // must equal.
            var publicKey = AdminApprovalKeys.Parse(approval).Item3;
            return string.Equals(publicKey, signer.PublicKey, StringComparison.Ordinal)
                ? null
                : $"{admin.Name}'s PIN or record changed after the PIN was typed, so the answer the new computer checks cannot be signed with it. Type the admin PIN again and add the computer again.";
        }
        catch (Exception ex) when (ex is FormatException or ObjectDisposedException or CryptographicException)
        {
            // A stored approval key that cannot be used cannot sign either.
            return typed;
        }
    }

    public void Reply(AdmissionRequest to, Admission admission, Operator admin, AdminApprovalSigner? signer)
    {
        ArgumentNullException.ThrowIfNull(to);
        ArgumentNullException.ThrowIfNull(admission);
        ArgumentNullException.ThrowIfNull(admin);

        // The administrator's signature covers the new computer's key, this register's key, and the number and name it is given.
        var signable = AdmissionApproval.Content(to.PublicKey, _db.Identity.PublicKey, admission.Number, admission.Name);
        var approval = new JalmeTia.Data.Sqlite.SqliteUserRepository(_db).All()
            .FirstOrDefault(u => u.Id == admin.Id)?.Approval;

        var signing = signer ?? _approvals(admin.Id);
        AdmitReply reply;
        List<Session> woken;
        try
        {
            // Without either the signer or the stored approval key the admission cannot be signed;
            // the register entry was already added, so the text says so and the call throws.
            if (signing == null || approval == null)
            {
                var why = approval == null
                    ? "their record has no approval key"
                    : "their PIN was not typed just now";
                var text = $"{admission.Admitted.Label} was added, but {admin.Name}'s approval could not be signed ({why}), so the new computer would not accept the admission.";
                _log($"sync: {text}");
                throw new InvalidOperationException(text);
            }

            reply = new AdmitReply(admission,
                new AdmissionApproval(admin.Id, admin.Name, approval, signing.Sign("admission-approval", signable)))
            {
                UserApprovalsFrom = _db.UserApprovalsForAdmission(),
            };
        }
        finally
        {
            // Only a signer fetched from the approvals callback is disposed here; a handed-in one
            // stays with its caller, who may sign with it again.
            if (signer == null) signing?.Dispose();
        }

        // Persisted as well as kept: the computer may run its software again while it waits to be let in.
        using (_gate.EnterScope())
        {
            // The request leaves the asking list in the same locked step that the reply is kept,
            // so a computer is never both asking and admitted.
            _asking.Remove(to.PublicKey);
            _replies[to.PublicKey] = new KeptReply(reply, _now());
            _letIn = ($"{admission.Admitted.Label} was let in (approved by {admin.Name})", _now());

            // Only sessions this register dialled to that computer are nudged, so it hears its
            // admission without waiting for the next round.
            woken =
                [.. _sessions.Values.Where(s => s.Dialled && s.Connection.Peer.PublicKey == to.PublicKey)];
        }

        // Saving and nudging happen outside the gate, since the save takes the gate itself and the
        // nudge may call back into the link.
        SaveReplies();
        foreach (var session in woken) session.RequestNudge();
        Changed?.Invoke(this, EventArgs.Empty);
    }
    public event EventHandler? AdmissionReady;

    /// <summary>
    /// What proves a key is a register on this shop's list: the signed admission entry this
    /// register holds for it.
    /// </summary>
    internal Func<string, JalmeTia.Data.Sqlite.LogEntry?> ProofFor { get; set; }

    public NetworkHeartbeats Heartbeats { get; }

    /// <summary>How a register's table is read from the register at the other end.</summary>
    public Func<ISyncPeer, Action<SyncProgress>?, PullResult> Puller { get; set; }

    /// <summary>Applies what is pulled.</summary>
    public Func<int, IReadOnlyList<LogEntry>, ApplyResult> Applier { get; set; }

    public Func<(bool Writes, long Through)> OwnRole { get; set; } = () => (false, 0);

    public Func<byte[]?> CompanyKey { get; set; }

    public Action<byte[]> TakeCompanyKey { get; set; }

    public int ListeningPort { get; private set; }

    /// <summary>Whether anything (discovery, a connection) has changed what this link shows.</summary>
    /// <remarks>
    /// May fire on another thread: any handler marshals to its own thread.
    /// </remarks>
    public event EventHandler? Changed;

    /// <summary>The operator's manual addresses, in the order they were given.</summary>
    public IReadOnlyList<string> ManualAddresses { get { using (_gate.EnterScope()) return [.. _manual]; } }

    /// <summary>Replaces the operator's manual addresses and remembers them.</summary>
    public void SetManualAddresses(IEnumerable<string> addresses)
    {
        ArgumentNullException.ThrowIfNull(addresses);
        // Addresses are trimmed, blanks dropped and duplicates removed ignoring case, keeping the
        // first spelling and the given order.
        var kept = addresses.Select(a => a.Trim()).Where(a => a.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        using (_gate.EnterScope())
        {
            _manual.Clear();
            _manual.AddRange(kept);
        }

        // The cleaned list, not the raw input, is saved, so what is reloaded matches what is
        // shown.
        _db.SaveLocalSetting(AddressesSetting, System.Text.Json.JsonSerializer.Serialize(kept, Wire.Options));
        ReviewDialers();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Records the join password; wrong guesses start counting again from zero.</summary>
    public void SetJoinPin(ReadOnlySpan<char> pin)
    {
        using (_gate.EnterScope())
        {
            // The previous secret is disposed before it is replaced, and the miss count restarts,
            // so earlier wrong guesses do not count against a new password.
            _joinPin?.Dispose();
            _joinPin = new JoinSecret(pin);
            _joinPinMisses = 0;
        }
    }

    /// <summary>A recorded join password has just been thrown away after too many wrong guesses.</summary>
    public event EventHandler? JoinPinDiscarded;

    /// <summary>The join password stops being recorded.</summary>
    public void ClearJoinPin()
    {
        using (_gate.EnterScope())
        {
            _joinPin?.Dispose();
            _joinPin = null;
        }
    }

    /// <summary>
    /// Whether this register is waiting to be let in: it holds a hold with no number yet, or a hold
    /// while the register list is empty.
    /// </summary>
    public bool Joining
    {
        get
        {
            var (hold, list) = _db.HoldAndRegisters();
            return JoiningOf(hold, list);
        }
    }

    private bool JoiningOf(JalmeTia.Core.Sync.RestoreHold? hold, JalmeTia.Core.Security.RegisterList list)
    {
        // A hold with no number means the computer has not been admitted; a hold while the list is
        // empty means it is joining a shop that has no list yet.
        if (hold != null && (hold.NewNumber == null || list.IsEmpty)) return true;

        // Without a hold, a remembered admitter reply is no longer needed.
        if (hold == null && _db.LocalSetting(AdmitterSetting) != null)
            _db.ForgetAdmitter();

        return false;
    }

    /// <summary>Starts listening, discovering, and dialling. Safe to call once.</summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        // A second start while running is ignored; the token source doubles as the running flag.
        if (_stop != null) return; // already running
        var stop = _stop = new CancellationTokenSource();
        // Heartbeats are reset only on a restart after a stop, so a register is not judged on
        // silence from while the link was down.
        if (_startedBefore)
            Heartbeats.ListenAgain(_now());
        _startedBefore = true;
        var listener = new TcpListener(_options.ListenOn, _options.Port);
        try
        {
            _certificate = _db.Signer.Certificate(_now());
            listener.Start();
        }
        catch
        {
            listener.Stop();
            _certificate?.Dispose();
            _certificate = null;
            _stop = null;
            stop.Dispose();
            throw;
        }

        _listener = listener;
        ListeningPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        var token = stop.Token;
        // The accept loop watches the link's own stop token; the caller's token only stops the
        // task from starting.
        _accepting = Task.Run(() => AcceptLoopAsync(listener, token), ct);
        _log(_db.Hold is { NewNumber: null }
            ? $"sync: listening on port {ListeningPort} as a computer with no number yet (code {_db.Identity.PairingCode})"
            : $"sync: listening on port {ListeningPort} as {_db.Identity}");
        if (_options.DiscoveryPort is { } discoveryPort)
        {
            _beacons = new UdpBeacons(
                discoveryPort,
                _options.DiscoveryTargets,
                () => new Beacon(Beacon.Version, _db.Hold is { NewNumber: null } ? 0 : _db.Station, ListeningPort, _db.Identity.PairingCode),
                OnBeacon,
                _options.BeaconEvery,
                _log,
                _options.ListenOn);
            try
            {
                _beacons.Start();
            }
            catch (SocketException ex)
            {
                // Discovery failing, for example when the UDP port is in use, is logged and the
                // link carries on with typed addresses only.
                _log($"sync: discovery could not start on UDP port {discoveryPort} ({ex.Message}); only addresses typed by hand are tried.");
                _beacons = null;
            }
        }

        RestoreBehind();
        ReviewDialers();

        // Nothing here awaits; this keeps the method async so callers await a Task whether or not
        // work is pending.
        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <summary>Stops listening and dialling and discovering. May be started again afterwards.</summary>
    public async Task StopAsync()
    {
        var stop = _stop;
        if (stop == null) return; // never started, or already stopped
        var listener = _listener;
        var beacons = _beacons;
        var accepting = _accepting;
        var certificate = _certificate;
        // The flag is cleared first, so a StartAsync that comes in during shutdown builds a new
        // link state instead of returning early.
        _stop = null;
        List<Session> sessions;
        List<Dialer> dialers;
        using (_gate.EnterScope())
        {
            // Dialers and sessions are copied under the gate and stopped outside it, since
            // stopping awaits and may reenter the link.
            dialers = [.. _dialers.Values];
            _dialers.Clear();
            sessions = [.. _sessions.Values];
        }

        await stop.CancelAsync().ConfigureAwait(false);
        // Stopping the listener is what ends a pending accept; cancelling the token alone does
        // not.
        listener?.Stop(); // unblocks AcceptTcpClientAsync

        if (beacons != null)
        {
            await beacons.DisposeAsync().ConfigureAwait(false);
            if (ReferenceEquals(_beacons, beacons)) _beacons = null;
        }

        foreach (var dialer in dialers) await dialer.StopAsync().ConfigureAwait(false);
        foreach (var session in sessions) await session.CloseAsync().ConfigureAwait(false);
        if (accepting != null)
        {
            // The accept loop ending through cancellation, disposal or socket errors is the
            // expected way to stop and is not rethrown.
            try { await accepting.ConfigureAwait(false); }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException) { }
        }

        certificate?.Dispose();
        if (ReferenceEquals(_certificate, certificate)) _certificate = null;
        stop.Dispose();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The dialled registers that can be pulled from now, by register number; while joining, every dialled one.</summary>
    public IReadOnlyList<ISyncPeer> Reachable()
    {
        // Joining is read before taking the gate because it reads the database.
        var joining = Joining;
        List<RemotePeer> peers;
        using (_gate.EnterScope())
            peers = [.. _sessions.Values.Where(s => s.Dialled && s.Peer != null).Select(s => s.Peer!)];

        return [.. peers
            .Where(p => (p.Standing == PeerStanding.Known
                         && !p.Collecting
                         && LicenceRefusal(p.PublicKey, true) == null
                         && ReleaseMismatch(p.Connection.Peer) == null) || joining)
            .OrderBy(p => p.Register)];
    }
}
