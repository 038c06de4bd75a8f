using JalmeTia.Core.Sync;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// Runs the work that follows a pull on one background thread of its own, so that a pull never waits for it.
/// Each pass hands every registered hand the peers and jumps gathered since the previous pass.
/// </summary>
public sealed class AfterPullWork: IDisposable
{
  readonly Action<string>? _record;
  readonly CancellationToken _stopping;
  readonly Thread _thread;
  readonly Lock _gate = new();
  readonly List<(string Name, Action<AfterPullTurn> Hand)> _hands =
  [
  ];
  readonly Dictionary<int, ISyncPeer> _peers = new();
  readonly List<LamportJump> _jumps = new();
  readonly Dictionary<string, string> _failed = new(StringComparer.Ordinal);
  /// <summary>
  /// At most one wake-up can wait. Kicks that come before the loop wakes add up to a single pass,
  /// and Kick catches the SemaphoreFullException that the surplus releases throw.
  /// </summary>
  readonly SemaphoreSlim _wake = new(0, 1);
  readonly CancellationTokenSource _stop = new();
  bool _wanted;
  bool _running;
  long _cycles;

  /// <param name="record">Told when a hand fails, once for each new message; the hand is tried again after the
  /// next pull.</param>
  public AfterPullWork(Action<string>? record = null, string? name = null)
  {
    _record = record;
    _stopping = _stop.Token;
    // A background thread, so it never keeps the process alive.
    _thread = new Thread(Loop) {IsBackground = true, Name = name ?? "after-pull work"};
    _thread.Start();
  }

  /// <summary>
  /// Adds what shall be done on every pass from now on.
  /// </summary>
  public void Add(string name, Action<AfterPullTurn> hand)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(name);
    ArgumentNullException.ThrowIfNull(hand);
    lock (_gate) _hands.Add((name, hand));
  }

  /// <summary>Asks for a pass, remembering <paramref name="peer"/> (the latest one per register) and
  /// <paramref name="jumps"/> for the hands to be told of.</summary>
  public void Kick(ISyncPeer? peer = null, IReadOnlyList<LamportJump>? jumps = null)
  {
    lock (_gate)
    {
      // Keyed by register, so a later peer from the same register replaces the earlier one.
      if (peer is not null) _peers[peer.Register] = peer;
      if (jumps is {Count: > 0}) _jumps.AddRange(jumps);
      // This is set under the gate before the release, so whichever pass wakes next sees it.
      _wanted = true;
    }

    try
    {
      _wake.Release();
    }
    catch (SemaphoreFullException)
    {
      // a wake-up is already waiting: the word will be seen or the next will come.
    }
    catch (ObjectDisposedException)
    {
      // left over from a closing down.
    }
  }

  /// <summary>How many passes have been finished.</summary>
  public long Turns
  {
    get { lock (_gate) return _cycles; }
  }

  /// <summary>Whether the hands are busy at the moment.</summary>
  public bool Busy
  {
    get { lock (_gate) return _running || _wanted; }
  }

  /// <summary>
  /// Waits until the hands are done; <c>false</c> when <paramref name="within"/> passed first.
  /// </summary>
  public async Task<bool> SettledAsync(TimeSpan within)
  {
    var deadline = DateTime.UtcNow + within;
    while (Busy)
    {
      if (DateTime.UtcNow > deadline) return false;
      await Task.Delay(10).ConfigureAwait(false);
    }

    return true;
  }

  void Loop()
  {
    var stopping = _stopping;
    while (!stopping.IsCancellationRequested)
    {
      try
      {
        // Dispose cancels this token, which ends the wait.
        _wake.Wait(stopping);
      }
      catch (OperationCanceledException)
      {
        break;
      }

      AfterPullTurn turn;
      List<(string Name, Action<AfterPullTurn> Hand)> hands;
      lock (_gate)
      {
        // A pass may already have taken what this wake-up was for. The release came after that
        // pass had read the gathered state.
        if (!_wanted) continue;
        _wanted = false;
        // This is set in the same lock that clears _wanted, so Busy never reads both as false in
        // between.
        _running = true;

        turn = new(
          Peers: _peers.Values.OrderBy(p => p.Register).ToArray(),
          Jumps: _jumps.ToArray());
        // The peers and jumps go to this pass alone. A hand that fails is retried after the next
        // pull with only what arrives from then on.
        _peers.Clear();
        _jumps.Clear();
        // This is a copy, so hands added during a pass first run on the next one.
        hands = _hands.ToList();
      }

      foreach (var (name, hand) in hands)
      {
        // Stopping is only checked between hands. A hand that is running is not broken off here.
        if (stopping.IsCancellationRequested) break;

        try
        {
          hand(turn);

          // After a success, the same message is reported again if it comes back later.
          lock (_gate) _failed.Remove(name);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
          // Tell of a failure once, not again on every retry with the same message.
          bool firstTime;
          lock (_gate)
          {
            // Failures are keyed by name, so hands added under the same name share one record.
            firstTime = !_failed.TryGetValue(name, out var before) || before != e.Message;
            _failed[name] = e.Message;
          }

          if (firstTime)
            _record?.Invoke(
              $"After the pull, {name} could not be done just now ({e.Message}); it is tried again after the next pull.");
        }
      }

      lock (_gate)
      {
        _running = false;
        // This is counted even when stopping cut the pass short.
        _cycles++;
      }
    }
  }

  /// <summary>
  /// Cancelled once the work is disposed.
  /// </summary>
  public CancellationToken Stopping => _stopping;

  public void Dispose()
  {
    _stop.Cancel();

    // The wake and the token source are only let go of once the thread has stopped; a thread still running
    // could still be using them.
    if (_thread.Join(TimeSpan.FromSeconds(5)))
    {
      _wake.Dispose();
      _stop.Dispose();
    }
  }
}

/// <summary>
/// What one pass of the hands is told — see
/// <see cref="AfterPullWork.Kick(ISyncPeer?, IReadOnlyList{LamportJump}?)"/>.
/// </summary>
/// <param name="Peers">The peers heard from since the previous pass, one per register, ordered by
/// <see cref="ISyncPeer.Register"/>.</param>
/// <param name="Jumps">The jumps gathered since the previous pass, in the order they were handed in.</param>
public sealed record AfterPullTurn(IReadOnlyList<ISyncPeer> Peers, IReadOnlyList<LamportJump> Jumps);
