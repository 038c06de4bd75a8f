using JalmeTia.Core.Sync;

namespace JalmeTia.Data.InMemory;

/// <summary>
/// An <see cref="ISyncProgress"/> whose per-register holds are set by hand —
/// a fixture for asserting the <i>computed</i> sync log
/// (<see cref="SyncStatus.Compute(ShopCoverage, Func{string, System.DateTimeOffset}?)"/>)
/// without faking a heartbeat clock: demo progress knobs (pin a peer's hold
/// behind the drain so a send STAYS HELD), and the test's known shape. Only
/// the registers you <see cref="Holds"/> on are knowledgeable; the rest stay
/// unknown. The peer heard-list is taken from the
/// SOURCE (the control-channel facts), exactly like the simulation — this
/// progress overlays the applied HOLDS only; the ledger footer mirrors the
/// source's own accounting (<see cref="UnreadEntries"/>).
/// </summary>
public sealed class FixedSyncProgress : ISyncProgress
{
    private readonly Dictionary<int, RegisterProgress> _registers = new();

    /// <summary>The UNREAD-ENTRY footer the board shows (default 0).</summary>
    public long UnreadEntries { get; set; }

    /// <summary>Registers holding THIS file's NEWER content (default empty).</summary>
    public List<int> Newer { get; } = new();

    /// <summary>Registers holding OLDER content (default empty).</summary>
    public List<int> Older { get; } = new();

    /// <summary>
    /// Sets register <paramref name="register"/>'s hold (the ISyncProgress
    /// fact). Default highWater is 1 so a non-null <paramref name="through"/>
    /// is a LAGGING hold (under-held) — pass through=null for an
    /// unknowledgeable neutral row, or highWater &lt;= through for a fully
    /// held (CAUGHT-UP) row.
    /// </summary>
    public FixedSyncProgress Holds(int register, DateTimeOffset? through, long highWater = 1)
    {
        // A null through forces HighWater to 0 whatever highWater says, so a neutral row never
        // counts as applied. Calling again for the same register replaces its earlier hold.
        _registers[register] = new RegisterProgress(
            register, through is null ? 0 : highWater, through, CaughtUpAt: null, LastHeard: null);
        return this;
    }

    /// <summary>The overlay: per-register holds as set, the peer list heard.</summary>
    public ShopCoverage Coverage(IPeerHeartbeats heard, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(heard);
        // The SOURCE fixes "who is in the mesh"; BOTH facts overlay what we
        // have: per-register holds (here) and, in SIMULATION only, the
        // absorbed state high-water from the control channel's heartbeats —
        // see DemoSyncProgress / ISyncService.SimulatedPeerHeartbeats for why
        // that last part (a simulated heard is not a byte-level ack) keeps a
        // simulated sync board from lying.
        var rows = _registers.ToDictionary(kv => kv.Key, kv => kv.Value);
        // Heard registers missing from the holds are added, so the result covers the union of both
        // sets.
        foreach (var h in heard.Latest)
        {
            // A register already held by hand keeps its hold and only gets LastHeard updated; its
            // CaughtUpAt is left as set. A register only heard gets a neutral row whose state
            // high-water is the heard time in simulation and null otherwise.
            rows[h.Register] = rows.TryGetValue(h.Register, out var r)
                ? r with { LastHeard = h.HeardAt }
                : new RegisterProgress(h.Register, 0, null,
                    CaughtUpAt: heard.Simulated ? h.HeardAt : null, LastHeard: h.HeardAt);
        }
        var ordered = new List<RegisterProgress>();
        // Ordering by register keeps the board stable, since dictionary enumeration order is not
        // guaranteed.
        ordered.AddRange(rows.Values.OrderBy(r => r.Register));
        // Newer and Older are copied into arrays, so later edits to those lists do not alter a
        // coverage already returned.
        return new ShopCoverage(ordered, UnreadEntries, now, heard.Simulated)
        {
            NewerRegisters = Newer.ToArray(),
            OlderRegisters = Older.ToArray(),
        };
    }
}
