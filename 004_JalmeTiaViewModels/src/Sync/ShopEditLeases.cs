namespace JalmeTia.ViewModels.Sync;

/// <summary>
/// The edit leases of registers that reach each other: a record is taken in this register's own book
/// and at every other register it reaches, said to be held still while it is open, and let go
/// everywhere. A register that holds it already says who, and that holder is noted here too.
/// </summary>
public sealed class ShopEditLeases : IEditLeases, IDisposable
{
    private readonly ILeasePort _port;
    private readonly SynchronizationContext? _screen = SynchronizationContext.Current;
    private readonly Lock _gate = new();
    private readonly Dictionary<string, (string User, DateTimeOffset Since)> _held = new(StringComparer.Ordinal);
    private readonly HashSet<string> _lapsed = new(StringComparer.Ordinal);
    private readonly Timer _keeping;

    /// <param name="keepEvery">How often the records held here are said to be held still.</param>
    public ShopEditLeases(ILeasePort port, TimeSpan keepEvery)
    {
        ArgumentNullException.ThrowIfNull(port);
        _port = port;
        // The port tells on the link's threads; the screens are told on theirs.
        port.Changed += (_, _) =>
        {
            if (_screen is null) Changed?.Invoke(this, EventArgs.Empty);
            else _screen.Post(_ => Changed?.Invoke(this, EventArgs.Empty), null);
        };
        _keeping = new Timer(_ => Keep(), null, keepEvery, keepEvery);
    }

    public event EventHandler? Changed;

    /// <summary>A record this register holds counts as no holder, so it is never told it is locked out by itself.</summary>
    public LeaseHolder? HolderOf(string recordKey) =>
        _port.LocalHolder(recordKey) is { } held && held.Register != _port.Me ? held : null;

    public Task<LeaseAnswer> TakeAsync(string recordKey, string user) => Task.Run(() => Take(recordKey, user));

    public void Release(string recordKey)
    {
        (string User, DateTimeOffset Since) held;
        using (_gate.EnterScope())
        {
            if (!_held.Remove(recordKey, out held)) return;
            _lapsed.Remove(recordKey);
        }
        _ = Task.Run(() => Send(LeaseAction.Release, recordKey, held.User, held.Since));
    }

    /// <summary>Breaking lets the record go wherever it is held and takes it here, the time restarting now.</summary>
    public Task<LeaseAnswer> BreakAsync(string recordKey, string user) => Task.Run(() =>
    {
        Send(LeaseAction.Break, recordKey, user, _port.Now());
        return Take(recordKey, user);
    });

    /// <summary>Whether a register reached has said it no longer holds the record for this one.</summary>
    public bool HasLapsed(string recordKey)
    {
        using (_gate.EnterScope()) return _lapsed.Contains(recordKey);
    }

    public void Dispose() => _keeping.Dispose();

    /// <summary>Takes the record here and at each register reached; the registers not reached are named.</summary>
    private LeaseAnswer Take(string recordKey, string user)
    {
        var since = _port.Now();
        if (_port.Local(LeaseAction.Take, recordKey, user, since) is { Granted: false, Holder: { } here } && here.Register != _port.Me)
            return new LeaseAnswer(here, []);
        var answered = new List<int>();
        foreach (var peer in _port.Reachable())
        {
            LeaseReplyInfo reply;
            try { reply = peer.Send(LeaseAction.Take, recordKey, user, since); }
            catch (Exception ex) when (ex is IOException or InvalidOperationException) { continue; }
            answered.Add(peer.Register);
            if (reply is { Granted: false, Holder: { } theirs } && theirs.Register != _port.Me)
            {
                // Held there: what was taken is let go, and the holder is noted here.
                Send(LeaseAction.Release, recordKey, user, since);
                _port.LocalFor(theirs.Register, recordKey, theirs.User, theirs.Since);
                return new LeaseAnswer(theirs, []);
            }
        }
        using (_gate.EnterScope())
        {
            _held[recordKey] = (user, since);
            _lapsed.Remove(recordKey);
        }
        return new LeaseAnswer(null, [.. _port.OtherRegisters().Except(answered)]);
    }

    /// <summary>Says an action here and to every register reached; whether each that answered granted it.</summary>
    private bool Send(string action, string recordKey, string user, DateTimeOffset since)
    {
        var granted = _port.Local(action, recordKey, user, since).Granted;
        foreach (var peer in _port.Reachable())
        {
            try { granted &= peer.Send(action, recordKey, user, since).Granted; }
            catch (Exception ex) when (ex is IOException or InvalidOperationException) { }
        }
        return granted;
    }

    /// <summary>Says again that the records open here are held; one a register no longer holds for this one has lapsed.</summary>
    private void Keep()
    {
        List<KeyValuePair<string, (string User, DateTimeOffset Since)>> held;
        using (_gate.EnterScope()) held = [.. _held];
        foreach (var (recordKey, (user, since)) in held)
        {
            if (Send(LeaseAction.Keep, recordKey, user, since)) continue;
            using (_gate.EnterScope())
                if (_held.ContainsKey(recordKey)) _lapsed.Add(recordKey);
        }
    }
}
