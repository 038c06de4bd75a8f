namespace JalmeTia.Data.Sqlite;

/// <summary>A register that shares with nobody.</summary>
public sealed class NoSyncLink : ISyncLink
{
    /// <summary>
    /// Always returns an empty list, so this register never sees any peer.
    /// </summary>
    public IReadOnlyList<ISyncPeer> Reachable() => [];
}
