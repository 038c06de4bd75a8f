using JalmeTia.Core.Sync;

namespace JalmeTia.Data.InMemory;

/// <summary>
/// The peer-heartbeat store the tests drive: never simulated, and every hearing is one the test made.
/// </summary>
public sealed class FakePeerHeartbeats(DateTimeOffset listeningSince) : IPeerHeartbeats
{
	/// <summary>
	/// One entry per register: a later Heard for the same register replaces the earlier one.
	/// </summary>
	private readonly Dictionary<int, PeerHeartbeat> _latest = [];

	public DateTimeOffset ListeningSince { get; set; } = listeningSince;

	/// <summary>
	/// Ordered by register number, so tests see a stable order.
	/// </summary>
	public IReadOnlyList<PeerHeartbeat> Latest => [.. _latest.Values.OrderBy(h => h.Register)];

	public bool Simulated => false;

	/// <summary>
	/// Without their clock, the peer's clock is taken to equal the hearing time, which means no
	/// skew.
	/// </summary>
	public void Heard(int register, DateTimeOffset heardAt, DateTimeOffset? theirClock = null, bool claimsMain = false, long term = 0) =>
		_latest[register] = new PeerHeartbeat(register, heardAt, theirClock ?? heardAt, claimsMain, term);
}
