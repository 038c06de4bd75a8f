using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

using JalmeTia.Sync.Protocol;

namespace JalmeTia.Sync.Discovery;

/// <summary>Listens on a well-known UDP port and greets, and is greeted by, anyone else doing the same on the same network.</summary>
public sealed class UdpBeacons : IAsyncDisposable
{
    private readonly int _port;
    private readonly IReadOnlyList<IPEndPoint>? _targets;
    private readonly Func<Beacon> _mine;
    private readonly Action<IPEndPoint, Beacon> _heard;
    private readonly TimeSpan _every;
    private readonly Action<string>? _log;
    private readonly IPAddress _listenOn;
    private UdpClient? _socket;
    private Task? _sending;
    private Task? _receiving;
    private long _sentCount;
    private long _heardCount;
    private long _ignoredCount;
    private string? _targetsSaid;
    private readonly CancellationTokenSource _stop = new();
    private long _summarySince = Stopwatch.GetTimestamp();

    /// <summary>Five minutes: often enough that a quiet day proves the cadence, rare enough that a week of this service is readable.</summary>
    internal static readonly TimeSpan SummaryEvery = TimeSpan.FromMinutes(5);

    /// <param name="port">The UDP port to listen on, usually <c>DeviceNameDefault.Port</c>.</param>
    /// <param name="targets">Where to send the greeting — a known station address, or <c>null</c> to derive the subnet broadcast address from each IPv4 interface.</param>
    /// <param name="mine">Called on every beacon: this device's own beacon.</param>
    /// <param name="heard">Called with any peer whose beacon is not this device's own.</param>
    /// <param name="every">How often to send the beacon.</param>
    /// <param name="log">Diagnostic sink; no logging when <c>null</c>.</param>
    /// <param name="listenOn">The IPv4 address to listen on; any address when <c>null</c> or not IPv4.</param>
    public UdpBeacons(int port, IReadOnlyList<IPEndPoint>? targets, Func<Beacon> mine, Action<IPEndPoint, Beacon> heard, TimeSpan every, Action<string>? log = null, IPAddress? listenOn = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(port, 1);
        ArgumentNullException.ThrowIfNull(mine);
        ArgumentNullException.ThrowIfNull(heard);
        this._port = port;
        this._targets = targets;
        this._mine = mine;
        this._heard = heard;
        this._every = every;
        this._log = log;
        this._listenOn = listenOn is { AddressFamily: AddressFamily.InterNetwork } ? listenOn : IPAddress.Any;
    }

    [Conditional("DEBUG")]
    private void DebugLine(string text)
    {
#if DEBUG
        Debug.WriteLine(text);
        _log?.Invoke(text);
#endif
    }

    [Conditional("DEBUG")]
    private void DebugSent(IReadOnlyList<IPEndPoint> targets, Beacon beacon)
    {
        Interlocked.Add(ref _sentCount, targets.Count);
        string said = string.Join(", ", targets.Select(t => t.ToString()));
        if (said != _targetsSaid)
        {
            _targetsSaid = said;
            DebugLine("discovery: beacons go to " + said);
        }

        if (Stopwatch.GetElapsedTime(_summarySince) >= SummaryEvery)
        {
            _summarySince = Stopwatch.GetTimestamp();
            DebugLine($"discovery: {Interlocked.Read(ref _sentCount)} beacons sent as station {beacon.Station}");
        }
    }

    /// <summary>Open the socket and start sending and listening for beacons.</summary>
    public void Start()
    {
        if (_socket != null)
        {
            return;
        }

        UdpClient socket = new(AddressFamily.InterNetwork);
        socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        socket.EnableBroadcast = true;
        socket.Client.Bind(new IPEndPoint(_listenOn, _port));
        _socket = socket;
        _receiving = Task.Run(() => ReceiveLoopAsync(_stop.Token));
        _sending = Task.Run(() => SendLoopAsync(_stop.Token));
    }

    /// <summary>Send the beacon now, to each of the targets (or, when none were given, to each network's broadcast address).</summary>
    public async Task SendNowAsync(CancellationToken ct = default)
    {
        UdpClient? socket = _socket;
        if (socket is null)
        {
            return;
        }

        Beacon mine = _mine();
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(mine, Wire.Options);
        // Read per send, not once in the constructor: network interfaces come and go.
        IReadOnlyList<IPEndPoint> targets = _targets ?? BroadcastTargets();
        foreach (IPEndPoint target in targets)
        {
            try
            {
                await socket.SendAsync(bytes, target, ct).ConfigureAwait(false);
            }
            catch (SocketException e)
            {
                // An unreachable network on this machine must not stop the beacon on the others.
                _log?.Invoke($"discovery: could not send to {target}: {e.Message}");
            }
        }

        DebugSent(targets, mine);
    }

    private async Task SendLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await SendNowAsync(ct).ConfigureAwait(false);
                await Task.Delay(_every, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        UdpClient? socket = _socket;
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult datagram;
            try
            {
                datagram = await socket!.ReceiveAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (SocketException)
            {
                // A socket that is still open keeps listening.
                continue;
            }

            Beacon? beacon;
            try
            {
                beacon = JsonSerializer.Deserialize<Beacon>(datagram.Buffer, Wire.Options);
            }
            catch (JsonException)
            {
                continue;
            }

            if (beacon is null || beacon.Format != Beacon.Version)
            {
                continue;
            }

            // Checked before the listener hears of it: the listener must never see a port that cannot route.
            int port = beacon.Port;
            if (port is < 1 or > 0xffff)
            {
                continue;
            }

            // A beacon whose code is this station's own is this station talking back. Ordinal: nothing to fold.
            if (string.IsNullOrEmpty(beacon.Code) || string.Equals(beacon.Code, _mine().Code, StringComparison.Ordinal))
            {
                continue;
            }

            try
            {
                _heard(new IPEndPoint(datagram.RemoteEndPoint.Address, beacon.Port), beacon);
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                _log?.Invoke($"discovery: a beacon from {datagram.RemoteEndPoint} could not be taken in: {e.Message}");
            }
        }
    }

    /// <summary>The addresses to send the beacon to when the caller asked for none: the limited broadcast and each network's broadcast.</summary>
    /// <remarks>
    /// An explicit target list wins outright: if one was passed, this is never consulted.
    /// Recomputed on every call, because the host's addresses come and go.
    /// </remarks>
    public IReadOnlyList<IPEndPoint> BroadcastTargets()
    {
        HashSet<IPAddress> addresses = [IPAddress.Broadcast];
        try
        {
            foreach (NetworkInterface network in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (network.OperationalStatus != OperationalStatus.Up || network.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                foreach (UnicastIPAddressInformation unicast in network.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || unicast.IPv4Mask is null)
                    {
                        continue;
                    }

                    byte[] address = unicast.Address.GetAddressBytes();
                    byte[] mask = unicast.IPv4Mask.GetAddressBytes();
                    byte[] broadcast = new byte[4];
                    for (int i = 0; i < 4; i++)
                    {
                        broadcast[i] = (byte)(address[i] | (~mask[i]));
                    }

                    addresses.Add(new IPAddress(broadcast));
                }
            }
        }
        catch (NetworkInformationException e)
        {
            _log?.Invoke("discovery: the network interfaces could not be listed: " + e.Message);
        }

        List<IPEndPoint> ends = [];
        ends.AddRange(addresses.Select(a => new IPEndPoint(a, _port)));
        return ends.AsReadOnly();
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync().ConfigureAwait(false);
        _socket?.Dispose();
        foreach (Task loop in new[] { _sending, _receiving }.OfType<Task>())
        {
            try
            {
                await loop.ConfigureAwait(false);
            }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException)
            {
            }
        }

        _stop.Dispose();
    }
}
