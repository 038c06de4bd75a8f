using JalmeTia.Core.Sync;

namespace JalmeTia.Data.InMemory;

/// <summary>
/// The SIMULATED <see cref="ISyncProgress"/> — it
/// turns the heartbeat window into a <b>Simulated</b> coverage view: who is in
/// the mesh, each register's latest heard state-time, <b>but no hold</b>
/// (<c>AppliedThrough</c> null everywhere; the view is banner-marked by the
/// coverage's own <c>Simulated</c> flag), the local ledger's own accounting,
/// and — replay never compares ACROSS the control channel — <b>no el2 pair</b>:
/// the panel names the parties instead.
/// </summary>
public sealed class SimulatedSyncProgress : ISyncProgress
{
    /// <summary>
    /// Coverage from the heard heartbeats: one row per heard register (state
    /// high-water = last heard), nothing else.
    /// </summary>
    public ShopCoverage Coverage(IPeerHeartbeats heard, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(heard);
        // Rows are sorted by register number so the view reads the same regardless of heartbeat
        // arrival order. HighWater stays 0 and LastEntryAt null, so no register ever shows a hold
        // here.
        IReadOnlyList<RegisterProgress> rows = [.. heard.Latest.OrderBy(h => h.Register)
            .Select(h => new RegisterProgress(h.Register, HighWater: 0, LastEntryAt: null,
                CaughtUpAt: h.HeardAt, LastHeard: h.HeardAt))];
        // The ledger footer is always zero; the Simulated flag is taken from the heartbeat source
        // rather than forced on.
        return new ShopCoverage(rows, UnreadEntries: 0, now, heard.Simulated);
    }
}
