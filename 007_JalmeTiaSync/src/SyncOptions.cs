using System.Net;
using System.Security.Authentication;
using JalmeTia.Core;

namespace JalmeTia.Sync;

/// <summary>
/// One cafeteria's networking choices.
///
/// Ports are ordinary settings - the menu at the till never lets a person
/// type one, but the person who took the IT call can change
/// them the same way they changed anything else, and no release build may
/// ship with a second value.
/// </summary>
public sealed record SyncOptions
{
    /// <summary>
    /// One UDP 41411 answers both "here I am" and "who is out there" - the
    /// two ride different frames, so a probe and a beacon never meet.
    /// </summary>
    public const int DefaultPort = 41411;

    /// <summary>
    /// The TCP port the sync listener accepts connections on.
    /// </summary>
    public int Port { get; init; } = DefaultPort;

    /// <summary>
    /// The interface the HTTPS listener and the PIN-join listener bind to.
    /// <see cref="IPAddress.Any"/> for a normal cafeteria: the manual-address
    /// path must be able to reach a node the discovery broadcasts missed,
    /// and a person's diagnostics tool names the machine's own LAN address,
    /// which <c>Any</c> covers too.
    /// </summary>
    public IPAddress ListenOn { get; init; } = IPAddress.Any;

    /// <summary>
    /// The port the beacon broadcasts go to and are heard on. Null switches
    /// the whole UDP side off - broadcasts wait out their hold, listening
    /// stops, and PIN joining answers "off" - which leaves the TCP door and
    /// a typed address exactly as they were.
    /// </summary>
    public int? DiscoveryPort { get; init; } = DefaultPort;

    /// <summary>
    /// Extra places to announce to as well as 255.255.255.255: loopback for a
    /// single-machine test bench that has no useful LAN, a known-good
    /// directly-connected subnet. Not set on a production cafeteria, where the
    /// limited broadcast finds everyone on the link.
    /// </summary>
    public IReadOnlyList<IPEndPoint> DiscoveryTargets { get; init; }

    /// <summary>
    /// How often the announcer speaks. Short, since the other side hears a
    /// lost beacon - their link stays up - while losing a heartbeat drops it;
    /// both rates are cheap at one datagram each.
    /// </summary>
    public TimeSpan BeaconEvery { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Manual addresses to offer on every probe as well (from the settings
    /// box or the install config), each one an address dialled outright
    /// rather than discovered. Empty is the normal answer.
    /// </summary>
    public IReadOnlyList<string> ManualAddresses { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Link liveness, every 3 s.
    /// </summary>
    public TimeSpan HeartbeatEvery { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// A pull goes ahead at least this often even with no change announced,
    /// as the standing backstop against a change missed in flight.
    /// </summary>
    public TimeSpan PullAtLeastEvery { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Slowest growth of the reconnect backoff to its ceiling.
    /// </summary>
    public TimeSpan ReconnectAtMost { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// One exchange, from the request going out to its answer arriving.
    /// </summary>
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// TCP connect, the TLS handshake, and the greetings - because a node may
    /// be offline at the line, a bounded attempt timing out rather than
    /// hanging.
    /// </summary>
    public TimeSpan HandshakeTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How long a served connection may sit with nothing on it. Generous,
    /// since a quiet terminal between orders is the normal state, and the
    /// client's heartbeats refresh this every few seconds anyway.
    /// </summary>
    public TimeSpan ServedIdleTimeout { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Incoming sync connections held at once from a single address. An
    /// accepted node keeps a durable peer row, so the name is the address -
    /// and a paired tier holds one connection per cafeteria above it.
    ///
    /// Sized for a cafeteria with a kitchen-screen appliance and three
    /// serving points on one NATed Wi-Fi: the appliance is serving-side
    /// and holds one long-poll, each POS holds its own cafeteria
    /// connection, and the appliance's POS upstream is one more - four
    /// from the same address at a busy hour.
    /// </summary>
    public int MaxServedPerAddress { get; init; } = 4;

    /// <summary>
    /// How long a discovered address waits unanswered before it is stale -
    /// on display and off the attempt list.
    /// </summary>
    public TimeSpan CandidateLifetime { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Most connects open at once to discovered candidates.
    /// </summary>
    public int MaxCandidates { get; init; } = 4;

    /// <summary>
    /// What a listener will negotiate. TLS 1.2 and TLS 1.3 by default.
    /// </summary>
    public SslProtocols TlsProtocols { get; init; } = SslProtocols.Tls12 | SslProtocols.Tls13;

    /// <summary>
    /// A discovered address with nothing heard from it for this long is
    /// forgotten from the live card (the master store keeps the row for the
    /// audit trail, flagged stale). 30 s: six missed 5 s beacons.
    /// </summary>
    public TimeSpan ForgetDiscoveredAfter { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// A paired peer with no contact for this long is shown one-way. Sits
    /// three beacons past <see cref="ForgetDiscoveredAfter"/> (45 s at the 5 s
    /// beacon); the peer's record and reserved slot hold afterwards, since
    /// forgetting them is never automatic.
    /// </summary>
    public TimeSpan OneWayAfter { get; init; } = TimeSpan.FromSeconds(45);

    /// <summary>
    /// How long a joined node idles with no request in it before the pairing
    /// hold releases and the join window reopens.
    /// </summary>
    public TimeSpan HoldTimeout { get; init; } = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// PIN join's hash cost held at <b>this floor or above</b> - the
    /// receiving side's own number, never raised by the joiner.
    ///
    /// 600 000 is a conscious launch decision, well above the 310 000
    /// PBKDF2-SHA256 guidance of 2023+: the site is assumed to copy the
    /// database to reach a sibling, so under the exporting node's copy both
    /// the four-digit PIN and the <b>once-stored wording</b> of the space
    /// key must stand their offline cost - the binding cost is whichever of
    /// the two secrets is lower ENTROPY, and a 16-character autogenerated
    /// wording has more entropy than the 4-digit PIN, so the weakest-PIN
    /// reach is reached by a strong wording. Measured,
    /// not argued: ~230 ms per join, ~230 ms for a trial of a copied
    /// proof - both far inside a sub-second target and the
    /// 60-second window, and the sealing once, with the window open, costs
    /// the same ~230 ms, the imperceptible first setup the opt-out decision
    /// accepts. An existing deployment is not migrated or re-sealed (PINs
    /// are one-time, operator-readable secrets); an atomic rehashing upgrade
    /// is named as future work if 600 000 is ever found too slow. A floor
    /// rather than the value to stamp: the wording bootstrap seals with the
    /// strongest cost this and the stored wording's own algorithm record
    /// ask for, so a stored secret that claims a higher cost is never sealed
    /// weaker than it claims.
    /// </summary>
    public int JoinPinIterationsAtLeast { get; init; } = 600_000;

    /// <summary>
    /// Whether cafeterias converge on <b>release equality</b> or on
    /// physical byte equality. Different release numbers
    /// are then <c>differing-release</c> and stay apart, refusing only the
    /// handshake's own bootstrap.
    ///
    /// Always on in a release binary (product decision): every cafeteria on
    /// one site runs and restores one release, where schema equality is the
    /// truth the databus converges on. Only a developer build reads the
    /// value set here, which is off unless config turns it on.
    /// </summary>
    public bool MatchReleases
    {
        // A release build always reports true, whatever was set: the stored value is read only
        // when BuildFlavour.DeveloperSwitches is on, so config can turn release matching off in a
        // developer build alone.
        get => !BuildFlavour.DeveloperSwitches || _matchReleases;
        // Init only records the requested value; it never changes what a release build returns, so
        // a config that sets this to false is quietly overridden there rather than refused.
        init => _matchReleases = value;
    }

    /// <summary>
    /// Defaults to false, which is why a developer build matches on physical byte equality unless
    /// config turns release matching on.
    /// </summary>
    private readonly bool _matchReleases;
}

/// <summary>
/// An owned latch the announcer and the listener's reply path both poll:
/// set it to make the next beacon go out now rather than on cadence, and
/// <see cref="Take"/> it clear. A shared pattern since 0.1.30 - discovery's
/// announcer carries one per node.
/// </summary>
internal sealed class WakeFlag
{
    /// <summary>
    /// Holds 0 or 1 only. An int rather than a bool because Interlocked.Exchange needs a ref to an
    /// integer field, and every read and write goes through Interlocked so no lock is needed.
    /// </summary>
    private int _set;
    /// <summary>
    /// Setting twice before a Take is the same as setting once: the flag counts no wake-ups, so two
    /// requests between polls bring one early beacon, not two.
    /// </summary>
    public void Set() => Interlocked.Exchange(ref _set, 1);
    /// <summary>
    /// Reads and clears in one atomic step, so when the announcer and the reply path poll together
    /// only one of them sees true and acts on a given Set. A Set that lands just after a Take is
    /// kept for the next poll rather than lost.
    /// </summary>
    public bool Take() => Interlocked.Exchange(ref _set, 0) != 0;
}
