namespace JalmeTia.Core.Sync;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

/// Tracks whether this register is the main one, folding in the heartbeats
/// heard from the other registers on every polling tick.
public sealed class MainRegisterTracker
{
  /// <summary>
  /// Guards _state; Observe replaces it whole under this lock.
  /// </summary>
  private readonly System.Threading.Lock _gate = new();
  private readonly System.TimeSpan? _window;
  private readonly System.Func<int, bool>? _mayLead;
  private readonly System.Func<bool>? _onlyRegister;
  private MainRegisterState _state;

  public MainRegisterTracker(
    int thisRegister,
    System.DateTimeOffset listeningSince,
    System.TimeSpan? window = null,
    System.Func<int, bool>? mayLead = null,
    System.Func<bool>? onlyRegister = null)
  {
    ThisRegister = thisRegister;
    ListeningSince = listeningSince;
    _window = window;
    _mayLead = mayLead;
    _onlyRegister = onlyRegister;
    // Every tracker begins in the starting state for its own register and listening time, before
    // any heartbeat is folded in.
    _state = MainRegisterState.Starting(ThisRegister, ListeningSince);
  }

  public int ThisRegister { get; }

  /// When this register began listening.
  public System.DateTimeOffset ListeningSince { get; }

  /// <summary>
  /// Reads take the same lock as Observe, so a caller never sees a state half-way through a tick.
  /// </summary>
  public MainRegisterState State { get { lock (_gate) return _state; } }

  /// Whether this register has won the election.
  public bool ClaimsMain => State.ClaimsMain;

  /// The term stamped on this register's heartbeat.
  public long Term => State.HeartbeatTerm;

  /// Fold one polling tick in, against every heartbeat heard, and return
  /// the role this register now holds.
  public RegisterRole Observe(IEnumerable<PeerHeartbeat> heard, System.DateTimeOffset now)
  {
    lock (_gate)
    {
      // The only-register callback is asked once per tick, inside the lock; with none given it
      // counts as false.
      var (next, own) = MainRegister.Step(
        _state, heard, now, _window, _mayLead, _onlyRegister?.Invoke() ?? false);
      // State is swapped only after Step returns, so a throwing step leaves the previous state in
      // place.
      _state = next;
      return own;
    }
  }
}

/// One heartbeat heard from a register: when it was heard, the time on the
/// register's own clock, and whether it claims to be main under which term.
public sealed record PeerHeartbeat(
  int Register,
  System.DateTimeOffset HeardAt,
  System.DateTimeOffset TheirClock,
  bool ClaimsMain = false,
  long Term = 0);

/// A heartbeat source that never hears anything.
public sealed class NoPeerHeartbeats : IPeerHeartbeats
{
  public NoPeerHeartbeats(System.DateTimeOffset listeningSince) => ListeningSince = listeningSince;

  public System.DateTimeOffset ListeningSince { get; }

  /// <summary>
  /// Always empty, so a tracker fed from here hears no peers on any tick.
  /// </summary>
  public System.Collections.Generic.IReadOnlyList<PeerHeartbeat> Latest => System.Array.Empty<PeerHeartbeat>();

  public bool Simulated => false;
}
