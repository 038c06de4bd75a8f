namespace JalmeTia.Sync.Transport;

/// <summary>A connection opened for a register, before the TLS that secures it.</summary>
/// <param name="Stream">The bytes of the connection.</param>
/// <param name="Serving">Whether this end accepted the connection rather than dialled it.</param>
public sealed record PeerTransport(Stream Stream, bool Serving);
