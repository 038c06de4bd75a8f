using JalmeTia.Core.Sync;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// How much of the shop this register holds, read from its own file: how far it holds each other
/// register and when that one last wrote or was caught up with, overlaid with when each was last
/// heard; what it holds unread; and which registers run a newer or an older program.
/// </summary>
public sealed class SqliteSyncProgress(PosDatabase db) : ISyncProgress
{
    public ShopCoverage Coverage(IPeerHeartbeats heard, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(heard);
        var rows = db.Progress().ToDictionary(p => p.Register);
        foreach (var h in heard.Latest.Where(h => h.Register != db.Station))
            rows[h.Register] = rows.TryGetValue(h.Register, out var row)
                ? row with { LastHeard = h.HeardAt }
                : new RegisterProgress(h.Register, 0, null, null, h.HeardAt);

        // A register that has schemas this one lacks runs a newer program; one that lacks some of
        // this one's runs an older one.
        var mine = db.Advert;
        var peers = db.PeerVersions();
        return new ShopCoverage([.. rows.Values.OrderBy(r => r.Register)], db.UnreadEntries, now, heard.Simulated)
        {
            NewerRegisters = [.. peers.Where(p => p.Beyond(mine).Count > 0).Select(p => p.Register)],
            OlderRegisters = [.. peers.Where(p => mine.Beyond(p).Count > 0).Select(p => p.Register)],
        };
    }
}
