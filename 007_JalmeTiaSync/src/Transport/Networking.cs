using System.Net.Sockets;

namespace JalmeTia.Sync.Transport;

/// <summary>Opens the connections the registers talk over: the TCP socket itself, kept alive, with no
/// delay on small messages.</summary>
public class Networking
{
    /// <summary>The network as it is.</summary>
    public static Networking Default { get; } = new();

    /// <summary>The transport of a connected <paramref name="client"/>, for this end to serve or dial.</summary>
    public virtual Task<PeerTransport> OpenAsync(TcpClient client, bool serving, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(client);
        ct.ThrowIfCancellationRequested();
        client.NoDelay = true;
        // A register switched off without closing its connections is found out by the socket's
        // own keep-alive rather than left half open.
        client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
        return Task.FromResult(new PeerTransport(client.GetStream(), serving));
    }
}
