using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Security;
using System.Text.Json;
using JalmeTia.Core.Sync;
using JalmeTia.Data;
using JalmeTia.Data.Sqlite;
using JalmeTia.Sync.Discovery;
using JalmeTia.Sync.Protocol;
using JalmeTia.Sync.Transport;

namespace JalmeTia.Sync;

/// <summary>
/// The peer link over the network: finds the shop's other registers by their beacons, dials them and
/// serves them, keeps their sessions, and lets new computers in once the owner has added them.
/// </summary>
public sealed partial class NetworkSyncLink : ISyncLink, IPairingLink, IAsyncDisposable
{
    private JalmeTia.Sync.Protocol.AdmitReply? Admit(Session session, AdmitBody body) {
			var peer = session.Connection.Peer;
			var req = body.Request;
			// The request must carry the key the connection was made with, so one computer cannot
			// ask to be let in as another.
			if (!string.Equals(req.PublicKey, peer.PublicKey, StringComparison.Ordinal))
				throw new PeerRefusalException("A computer is let in with the key it connected with, not another.");
			var theirVersion = session.Connection.LastHeard?.Heartbeat.Version;
			// The version comes from the peer's last heartbeat; with none heard, theirVersion is null
			// and JoinMismatch decides.
			var join = JoinMismatch(theirVersion, OwnVersion);
			if (join != null) throw new PeerRefusalException(join);
			HeardLicence(peer.PublicKey, body.Licence, PeerLabel(peer), peer.Standing == PeerStanding.Candidate);
			JalmeTia.Sync.Protocol.AdmitReply? reply;
			bool opened = false;
			lock (_gate) {
				// A kept reply means the owner already added this key; it is handed back again on
				// every ask, until it is dropped because the key is no longer Known under that
				// number.
				if (_replies.TryGetValue(peer.PublicKey, out var kept)) {
					reply = kept.Reply;
					_asking.Remove(peer.PublicKey);    // the owner has said yes: it is no longer asking
				} else {
					reply = null;
					// The owner is told only the first time a key asks; later asks from the same
					// key just refresh its time.
					opened = !_asking.ContainsKey(peer.PublicKey);
					_asking[peer.PublicKey] = (req, _now());
					// Keeps at most 32 asking keys: with 33, the one that asked longest ago is
					// dropped. The same cap applies to the words said for refusals by site below.
					foreach (var key in _asking.OrderBy(kv => kv.Value.When)
						.Take(Math.Max(0, _asking.Count - MaxAsking)).Select(kv => kv.Key).ToList()) _asking.Remove(key);
				}
			}
			if (opened) _log($"sync: the computer with code {peer.PairingCode} asks to be added, from {session.Address}: it is on Settings > Registers > Add a register until its connection ends.");
			bool saidNo;    // these words were not yet said for this key
			if (reply == null) {
				// A Known peer needs no admission; its ask is dropped so it does not stay on the
				// list of computers asking.
				if (peer.Standing == PeerStanding.Known) { lock (_gate) _asking.Remove(peer.PublicKey); throw new PeerRefusalException($"Register {peer.Station} is already one of the shop's registers; nothing to add."); }
				var words = (string?)null;
				if (body.BySite && LetInBySite is { } ask) {
					words = ask(req);
					// The site check may have stored a reply while it ran; with no words of
					// refusal, the kept replies are read again under the gate.
					if (words == null) lock (_gate) reply = _replies.TryGetValue(peer.PublicKey, out var got) ? got.Reply : null;
					else {
						lock (_notLetInBySiteSaid) {
							// Logged only when the reason for this key differs from the last one
							// said, so a computer that keeps asking does not fill the log with the
							// same words.
							saidNo = !_notLetInBySiteSaid.TryGetValue(peer.PublicKey, out var after) || !string.Equals(after.reason, words, StringComparison.Ordinal);
							_notLetInBySiteSaid[peer.PublicKey] = (words, _now());
							foreach (var key in _notLetInBySiteSaid.OrderBy(kv => kv.Value.at)
								.Take(Math.Max(0, _notLetInBySiteSaid.Count - MaxAsking)).Select(kv => kv.Key).ToList())
								_notLetInBySiteSaid.Remove(key);
						}
						// A computer replacing a register is not logged here; its refusal still
						// reaches it through the exception below.
						if (saidNo && req.Replaces is null) _log($"The computer with pairing code {peer.PairingCode} asked to be added, as the owner did on Tillwright's site, and was not: {words}");
					}
				}
				if (reply == null) {
					// Raised before refusing so the screen listing computers that ask is
					// refreshed.
					Changed?.Invoke(this, EventArgs.Empty);
					if (req.AsNumber is { } number)
						throw new PeerRefusalException(words ?? $"Register {_db.Station} has not let this computer in as Register {number}: it is not asked on Tillwright's site's word here.");
					if (req.Replaces is { } replacing && replacing == _db.Station) {
						// A register cannot let in the computer that replaces the register itself.
						var named = _db.Registers().Label(_db.Station);
						var why = $"This computer replaces {named} - this register, which is still running: a register cannot take itself out of use, so it cannot add this computer in its own place. {RegisterDesk.ReplacementWaysIn(named, true)}";
						if (opened) _log($"sync: the computer with code {peer.PairingCode} asks to replace {named} - this register, which is running. It cannot be added here: {RegisterDesk.ReplacementWaysIn(named, true)}");
						throw new PeerRefusalException(why);
					}
					var extra = body.BySite && LetInBySite != null && _licence is { Held: true }
						? " Or the shop's main register adds it by itself when they connect, as the owner added it on Tillwright's site."
						: string.Empty;
					throw new PeerRefusalException(string.Create(CultureInfo.InvariantCulture, $"Register {_db.Station} hasn't added this computer yet. There: Settings > Registers > Add a register, and type the pairing code {peer.PairingCode}.{extra}"));
				}
			}
			var standing = Trust(peer.PublicKey);
			// The reply is only honoured while the key is still Known under the number it was
			// admitted as; otherwise it is dropped and saved, and the computer must be added
			// again.
			if (standing == null || standing.Standing != PeerStanding.Known || standing.Station != reply.Admission.Number) {
				lock (_gate) _replies.Remove(peer.PublicKey);
				SaveReplies();
				throw new PeerRefusalException($"{reply.Admission.Admitted.Label} is no longer on this register's list: it must be added again.");
			}
			// The connection is upgraded first, then every other session of the same key, so all
			// of them sync under the admitted number.
			session.Connection.Upgrade(reply.Admission.Number);
			UpgradeSessions(peer.PublicKey, reply.Admission.Number);
			lock (_notLetInBySiteSaid) _notLetInBySiteSaid.Remove(peer.PublicKey);    // let in: a later refusal is said again
			_log($"sync: the computer with code {peer.PairingCode} took its admission as {reply.Admission.Admitted.Label}. From {session.Address}.");
			Changed?.Invoke(this, EventArgs.Empty);
			// The reply goes back with this register's current licence rather than the one kept
			// with it.
			return reply with { Licence = OwnLicence() };
		}
    /// <summary>The words for a computer that sells as one register number while the shop's list gives
    /// its key another: the two registers cannot sync, and neither number is to be taken out of use.</summary>
    public static string OneKeyTwoNumbers(int listed, int says) {
			return string.Create(CultureInfo.InvariantCulture, $"{TwoNumbersPrefix} the computer selling as Register {says} has the key the shop's list gives Register {listed}, so the two registers cannot sync. " +
				$"Do not take Register {listed} out of use: that takes the computer selling as Register {says} out of use too. Call Tillwright.");
		}
    /// <summary>The same conflict seen from this register: another register's list gives this
    /// computer's key a number other than the one it sells as.</summary>
    public static string TwoNumbersSeenFromHere(int other, int mine) {
			return string.Create(CultureInfo.InvariantCulture, $"{TwoNumbersPrefix} Register {other}'s list gives this computer's key another number than Register {mine}, the number it sells as, so the two registers cannot sync. " +
				$"Do not take that number out of use on Register {other}: that takes this computer out of use too. Call Tillwright.");
		}
    private void SayTwoNumbers(int knownAs, int says, string pairingCode, string words) {
			bool said;
			lock (_gate) {
				// Said again only when the two numbers for this pairing code change.
				said = !_twoNumbersSaid.TryGetValue(pairingCode, out var told) || told != (knownAs, says);
				_twoNumbersSaid[pairingCode] = (knownAs, says);
				// The whole map is cleared past MaxStandings rather than trimmed, so a conflict
				// may be said again after that.
				if (_twoNumbersSaid.Count > MaxStandings) _twoNumbersSaid.Clear();
				// Only a positive list number gets the words shown as that register's last error.
				if (knownAs > 0) _lastErrors[knownAs] = words;
			}
			if (said) {
				_log($"sync: {words}");
				Changed?.Invoke(this, EventArgs.Empty);
			}
		}
    /// <summary>Whether a known peer with that key is connected to this register in a session this
    /// register serves.</summary>
    private bool ServedFrom(string publicKey) {
			lock (_gate) return _sessions.Values.Any(s => !s.Dialled && s.Connection.Peer.Standing == PeerStanding.Known && string.Equals(s.Connection.Peer.PublicKey, publicKey, StringComparison.Ordinal));
		}
    /// <summary>Whether an admission reply is kept for that key.</summary>
    private bool HasReplyFor(string publicKey) {
			lock (_gate) return _replies.ContainsKey(publicKey);
		}
    /// <summary>A register says it has changes: have the sessions pull now rather than at the next
    /// beat.</summary>
    private void NudgedBy(int station) {
			List<Session> hear;
			// The register that nudged is skipped, as are candidates; only known peers pull.
			lock (_gate) hear = _sessions.Values.Where(p => p.Connection.Peer.Standing != PeerStanding.Candidate && p.Connection.Peer.Station != station).ToList();
			foreach (var session in hear) session.RequestPull();
		}
    /// <summary>The local table was appended to: nudge the sessions this register dialled, so the
    /// others hear of it within seconds rather than the next beat.</summary>
    private void OnAppended() {
			// The flag is set before the nudge so a session that starts meanwhile still sees that
			// there are changes.
			_appended = true;
			List<Session> tell;
			lock (_gate) tell = _sessions.Values.Where(s => s.Dialled).ToList();
			foreach (var session in tell) session.RequestNudge();
		}
    internal int DiscoveredCount { get { lock (_gate) return _discovered.Count; } }
    private void OnBeacon(IPEndPoint where, Beacon beacon) {
			lock (_gate) {
				var key = @where.ToString();
				// At most 32 addresses are kept; a beacon from a new address is ignored when full,
				// while a known address is refreshed.
				if (!_discovered.ContainsKey(key) && _discovered.Count >= MaxDiscovered) return;
				_discovered[key] = (@where, beacon, _now());
			}
			ReviewDialers();
		}
    /// <summary>The address the latest beacon of that station came from, if any.</summary>
    private IPEndPoint? Discovered(int station) {
			// Read without the gate, so callers are expected to hold it.
			return _discovered.Values.Where(d => d.Beacon.Station == station).OrderByDescending(d => d.At).Select(d => d.Where).FirstOrDefault();
		}
    /// <summary>Start a dialer to every address worth dialling - what the owner typed and what the
    /// beacons found, bar this register's own addresses - and stop the dialers no longer wanted.</summary>
    private void ReviewDialers() {
			// Null once the link is stopping or not started: no dialers are started then.
			var stop = _stop;
			if (stop == null) return;
			var now = _now();
			var dropped = new List<Dialer>();
			lock (_gate) {
				// Addresses not heard from within ForgetDiscoveredAfter are forgotten, so their
				// dialers stop below.
				foreach (var key in _discovered.Where(kv => now - kv.Value.At > _options.ForgetDiscoveredAfter).Select(kv => kv.Key).ToList()) _discovered.Remove(key);
				// What the owner typed first, then what the beacons found; never an address of this register's own.
				var wanted = _options.ManualAddresses.Concat(_manual)
					.Select<string, (string Key, string Text)>(m => ("manual:" + m.ToUpperInvariant(), m))
					.Concat(_discovered.Values.Select(d => (Key: "found:" + d.Where, Text: d.Where.ToString())))
					.Where(w => !_ownAddresses.Contains(w.Key))
					.GroupBy(w => w.Key).Select(g => g.First()).ToList();
				// An address already dialled keeps its dialer; only new keys start one.
				foreach (var (key, text) in wanted)
					if (!_dialers.ContainsKey(key)) { var dialler = new Dialer(this, key, text, stop.Token); _dialers[key] = dialler; dialler.Start(); }
				foreach (var key in _dialers.Keys.Except(wanted.Select(w => w.Key)).ToList()) { dropped.Add(_dialers[key]); _dialers.Remove(key); }
			}
			// Dialers are stopped outside the gate, and their address loses any refusal kept for
			// it.
			foreach (var dialler in dropped) { Unrefused(dialler.Address); dialler.StopAsync(); }
		}
    private bool IsOwnKey(string publicKey) => string.Equals(publicKey, _db.Identity.PublicKey, StringComparison.Ordinal);
    /// <summary>An address turned out to be this register's own: it is logged once and no longer
    /// dialled.</summary>
    private void OwnAddress(string key, string address) {
			bool added;
			// HashSet.Add is false for an address already known, so the log line and the review
			// happen once.
			lock (_gate) added = _ownAddresses.Add(key);
			if (added) {
				_log($"sync: this register's own address is in its list of addresses ({address}) - ignored.");
				ReviewDialers();    // drops the dialer at that address
			}
		}
    /// <summary>Track a session. A served candidate is turned away once there are as many as the
    /// options allow, unless a reply is kept for its key; false then.</summary>
    private bool Track(Session session) {
			lock (_gate) {
				var peer = session.Connection.Peer.PublicKey;
				// A served candidate with a kept reply is let past the cap, so an added computer
				// is never turned away by computers that merely ask.
				if (!session.Dialled && session.Connection.Peer.Standing == PeerStanding.Candidate && !_replies.ContainsKey(peer) && _sessions.Values.Count(s => !s.Dialled && s.Connection.Peer.Standing == PeerStanding.Candidate) >= _options.MaxCandidates) return false;
				if (session.Dialled) {
					// Dialled sessions to the same key share one standing: the first one sets it,
					// later ones take it.
					if (_standings.TryGetValue(peer, out var said)) session.Standing = said; else _standings[peer] = session.Standing;
				}
				_sessions[session.Key] = session;
				// The arrays are rebuilt under the gate so they can be read without it, as
				// ServedConnections does.
				_dialled = _sessions.Values.Where(s => s.Dialled).ToArray();
				_servedKnown = _sessions.Values.Where(s => !s.Dialled && s.Connection.Peer.Standing == PeerStanding.Known).ToArray();
			}
			Changed?.Invoke(this, EventArgs.Empty);
			return true;
		}
    internal int ServedConnections => _servedKnown.Length;
    private void Untrack(Session session) {
			lock (_gate) {
				// Removed only if this very session is still the one under its key, so a newer
				// session with the same key is kept.
				if (_sessions.TryGetValue(session.Key, out var here) && ReferenceEquals(here, session)) {
					_sessions.Remove(session.Key);
					_dialled = _sessions.Values.Where(s => s.Dialled).ToArray();
					_servedKnown = _sessions.Values.Where(s => !s.Dialled && s.Connection.Peer.Standing == PeerStanding.Known).ToArray();
				}
				if (session.Dialled && session.Peer?.Register is { } register && register > 0) {
					_lastConnected[register] = _now();    // when this register last had a link to that register
					_lastAddress[register] = session.Address;    // and where it reached it
				}
				// The shared standing is forgotten only when no other dialled session still uses
				// it.
				if (session.Dialled && session.Standing.Value.Forgettable && !_sessions.Values.Any(s => s.Dialled && s.Standing == session.Standing) && _standings.TryGetValue(session.Connection.Peer.PublicKey, out var mine) && mine == session.Standing)
					_standings.Remove(session.Connection.Peer.PublicKey);
				if (!session.Dialled && session.Connection.Peer.Standing == PeerStanding.Known)
					_servedUntil[session.Connection.Peer.PublicKey] = _now();
				var key = session.Connection.Peer.PublicKey;
				// A computer that asked is dropped from the asking list once its last served
				// session ends, matching the log's promise that it is listed until its connection
				// ends.
				if (!session.Dialled && session.Connection.Peer.Standing != PeerStanding.Known &&
					!_sessions.Values.Any(s => !s.Dialled && s.Connection.Peer.PublicKey == key)) _asking.Remove(key);
			}
			Changed?.Invoke(this, EventArgs.Empty);
		}
    /// <summary>The most recent refusal kept, of any peer.</summary>
    public JalmeTia.Core.Sync.PeerRefusal? LastRefusal { get { lock (_gate) return _refusals.Values.OrderByDescending(r => r.At).FirstOrDefault(); } }
}
