using System.Globalization;
using JalmeTia.Devices.Printing;
using JalmeTia.Devices.Settings;

namespace JalmeTia.Devices.Drawers;

/// <summary>
/// A drawer with a network interface of its own: one connection per opening, the
/// open command written and the connection closed; its switch, where it has one, asked with
/// the same ESC/POS status queries a printer answers.
/// </summary>
public sealed class NetworkDrawer : StandaloneDrawer
{
    private readonly IDrawerPorts _ports;
    private readonly string _host;
    private readonly int _port;
    private readonly byte[] _bytes;
    private readonly DrawerStatusCommand _command;
    private readonly bool _openWhenHigh;

    public NetworkDrawer(CashDrawerSettings settings, IDrawerPorts ports, DeviceLog? log = null)
        : base("Cash drawer (network)", Check(settings), $"ready at {settings.Options.Get(DrawerPlugins.AddressOption).Trim()}", log)
    {
        ArgumentNullException.ThrowIfNull(ports);
        _ports = ports;
        var options = settings.Options;
        (_host, _port) = Address(options.Get(DrawerPlugins.AddressOption)) ?? (string.Empty, 0);
        _bytes = DrawerKick.ParseHex(options.Get(DrawerPlugins.NetworkBytesOption)) ?? [];
        _command = EscPosDrawerStatus.CommandIn(options);
        _openWhenHigh = EscPosDrawerStatus.OpenWhenHighIn(options);
        Sensor = _command == DrawerStatusCommand.None
            ? null
            : EscPosDrawerStatus.Describe(_command, _openWhenHigh, $"the drawer's interface at {_host}:{_port}");
    }

    /// <summary>Null when the settings suit a network drawer; otherwise what to fix.</summary>
    public static string? Check(CashDrawerSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return Address(settings.Options.Get(DrawerPlugins.AddressOption)) is null
            ? "The address is the drawer's name or IP address and its port, e.g. 192.168.1.50:9100."
            : DrawerKick.ParseHex(settings.Options.Get(DrawerPlugins.NetworkBytesOption)) is null
                ? "The open command is not hex bytes (1B 70 00 19 FA)."
                : null;
    }

    public override string? Sensor { get; }

    protected override Task SendOpenAsync(CancellationToken cancellationToken) =>
        _ports.WriteNetworkAsync(_host, _port, _bytes, cancellationToken);

    protected override async Task<DrawerReading> ReadSensorAsync(CancellationToken cancellationToken)
    {
        var reply = await _ports.QueryNetworkAsync(_host, _port, EscPosDrawerStatus.Query(_command), 1, cancellationToken).ConfigureAwait(false);
        return EscPosDrawerStatus.Read(_command, reply, _openWhenHigh);
    }

    /// <summary>
    /// "name:port" split at its last colon, so "[fe80::1]:9100" keeps its address; null unless
    /// both halves are there and the port is 1 to 65535.
    /// </summary>
    private static (string Host, int Port)? Address(string text)
    {
        var trimmed = text.Trim();
        var colon = trimmed.LastIndexOf(':');
        if (colon <= 0)
        {
            return null;
        }
        var host = trimmed[..colon].Trim().Trim('[', ']');
        return host.Length > 0
            && int.TryParse(trimmed[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var port)
            && port is >= 1 and <= 65_535
                ? (host, port)
                : null;
    }
}
