using JalmeTia.Core;
using JalmeTia.Core.Sync;

namespace JalmeTia.Data.InMemory;

/// <summary>
/// The other register's constant voice in every development and demo mode, so a register shows the other one
/// as heard without standing up a second register. The instance on Register 2 hears Register 1 claim main; the
/// instance on Register 1 hears Register 2 claim nothing.
///
/// The report it hears is always fresh, so the quiet-watch never elapses here.
/// </summary>
public sealed class SimulatedPeerHeartbeats(int otherRegister, IClock clock) : IPeerHeartbeats
{
	/// <summary>
	/// Set back by TakeoverAfter, so the register behaves as if it had already been listening a
	/// full takeover period.
	/// </summary>
	public DateTimeOffset ListeningSince { get; } = clock.Now - MainRegister.TakeoverAfter;

	public IReadOnlyList<PeerHeartbeat> Latest =>
		[new PeerHeartbeat(otherRegister, clock.Now, clock.Now, otherRegister == 1, otherRegister == 1 ? 1 : 0)];

	public bool Simulated => true;
}
