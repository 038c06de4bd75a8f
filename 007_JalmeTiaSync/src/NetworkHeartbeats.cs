using JalmeTia.Core.Sync;
using JalmeTia.Sync.Protocol;

namespace JalmeTia.Sync;

/// <summary>
/// The heartbeats heard from other registers on a real network adapter, held in memory - the latest one from each station.
///
/// Which stations count is decided by the predicate handed in when this is made; by default every one does.
/// </summary>
public sealed class NetworkHeartbeats : IPeerHeartbeats
{
	private readonly Func<int, bool> _counts;
	private readonly System.Threading.Lock _gate = new();
	private readonly Dictionary<int, PeerHeartbeat> _latest = [];

	public NetworkHeartbeats(DateTimeOffset listeningSince, Func<int, bool>? counts = null)
	{
		_listeningSince = listeningSince;
		// With no predicate every station counts; the filter is applied when reading, so filtered
		// stations are still stored.
		_counts = counts ?? (_ => true);
	}

	/// <summary>When this machine last started listening for beats. Under the shared lock, because <see cref="ListenAgain"/> moves it.</summary>
	public DateTimeOffset ListeningSince
	{
		get { using (_gate.EnterScope()) return _listeningSince; }
	}

	/// <summary>
	/// Drops every held beat - and moves the instant that everything read from now on was heard no earlier than, so a beat a register had ALREADY sent turns out
	/// unheard rather than silently continuing.
	/// </summary>
	/// <remarks>
	/// Under the same lock every method below takes, so a beat heard a moment earlier cannot still be standing in <see cref="Latest"/> once what it was counted
	/// against has changed - and so no reader needs to know the knob exists at all.
	/// </remarks>
	public void ListenAgain(DateTimeOffset since)
	{
		using (_gate.EnterScope())
		{
			_latest.Clear();
			_listeningSince = since;
		}
	}

	private DateTimeOffset _listeningSince;

	/// <summary>
	/// A snapshot, copied under the lock <see cref="Record"/> writes under, so a caller iterating it can never observe it half updated.
	/// </summary>
	public IReadOnlyList<PeerHeartbeat> Latest
	{
		get
		{
			List<PeerHeartbeat> held;
			using (_gate.EnterScope())
				held = [.. _latest.Values];
			// Filtering and sorting happen after the lock is let go, so a slow predicate never
			// holds up Record.
			return [.. held.Where(h => _counts(h.Register)).OrderBy(h => h.Register)];
		}
	}

	public bool Simulated => false;

	public event Action<PeerHeartbeat>? Heard;

	public void Record(HeartbeatInfo info, DateTimeOffset heardAt)
	{
		ArgumentNullException.ThrowIfNull(info);
		// Stations below 1 are ignored entirely and raise no Heard.
		if (info.Station < 1) return;
		var beat = new PeerHeartbeat(info.Station, heardAt, info.Clock, info.ClaimsMain, info.Term);
		using (_gate.EnterScope())
			_latest[info.Station] = beat;
		// Heard is raised outside the lock, and can reach a listener after a concurrent
		// ListenAgain has already cleared this beat.
		Heard?.Invoke(beat);
	}

	public PeerHeartbeat? From(int station)
	{
		using (_gate.EnterScope())
			return _latest.GetValueOrDefault(station);
	}
}
