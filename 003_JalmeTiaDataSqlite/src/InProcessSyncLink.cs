/*
 * Keeps a list of other databases in the same process and hands them out as sync peers ordered by
 * station, each with its admit-as name and pairing.
 */
namespace JalmeTia.Data.Sqlite;

using JalmeTia.Data.InMemory;

/// <summary>Registers in the same process that reach each other directly.</summary>
public sealed class InProcessSyncLink : ISyncLink
{
    private readonly List<(PosDatabase Database, string? AdmitAs, InProcessPairing? Pairing)> _others = [];

    public InProcessSyncLink Connect(PosDatabase other, string? admitAs = null, InProcessPairing? pairing = null)
    {
        ArgumentNullException.ThrowIfNull(other);
        _others.Add((other, admitAs, pairing));
        return this;
    }

    public void Disconnect(PosDatabase other)
    {
        // Matching is by reference, so every entry for that database object is removed, including
        // duplicates from repeated Connect calls.
        _others.RemoveAll(o => ReferenceEquals(o.Database, other));
    }

    public IReadOnlyList<ISyncPeer> Reachable() =>
    [
        .. _others
            .OrderBy(o => o.Database.Station)
            .Select(o => (ISyncPeer)new DatabasePeer(o.Database, o.AdmitAs, o.Pairing, null)),
    ];
}
