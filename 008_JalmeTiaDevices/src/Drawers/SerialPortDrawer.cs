using System.Globalization;
using JalmeTia.Devices.Printing;
using JalmeTia.Devices.Settings;

namespace JalmeTia.Devices.Drawers;

/// <summary>
/// A drawer on a serial or USB (COM) port of its own: opened by sending its command, or by
/// raising a control line for the pulse; its switch, where it has one, read on an input line.
/// </summary>
public sealed class SerialPortDrawer : StandaloneDrawer
{
    private readonly IDrawerPorts _ports;
    private readonly SerialLine _line;
    private readonly SerialSignal? _pulse;
    private readonly byte[] _bytes;
    private readonly TimeSpan _length;
    private readonly SerialSenseLine _sense;
    private readonly bool _openWhenRaised;

    public SerialPortDrawer(CashDrawerSettings settings, IDrawerPorts ports, DeviceLog? log = null)
        : base("Cash drawer (serial port)", Check(settings), $"ready on {settings.Port}", log)
    {
        ArgumentNullException.ThrowIfNull(ports);
        _ports = ports;
        var options = settings.Options;
        // An unreadable speed falls back to 9600, the speed most of these drawers use.
        _line = new SerialLine(settings.Port?.Trim() ?? string.Empty,
            int.TryParse(options.Get(DrawerPlugins.BaudOption), NumberStyles.None, CultureInfo.InvariantCulture, out var baud) ? baud : 9600,
            options.Get(DrawerPlugins.FramingOption));
        _pulse = options.Get(DrawerPlugins.SerialOpenByOption) switch
        {
            DrawerPlugins.PulseDtr => SerialSignal.Dtr,
            DrawerPlugins.PulseRts => SerialSignal.Rts,
            _ => null,
        };
        _bytes = DrawerKick.ParseHex(options.Get(DrawerPlugins.SerialBytesOption)) ?? [];
        _length = TimeSpan.FromMilliseconds((double)Math.Clamp(options.GetNumber(DrawerPlugins.PulseOption), 10m, 2_000m));
        // The choices list in the order of the enum, so the index is the line; an unknown text
        // (index -1) is not read.
        _sense = (SerialSenseLine)Math.Max(0, Array.IndexOf(DrawerPlugins.SenseLineChoices, options.Get(DrawerPlugins.SerialSensorOption)));
        _openWhenRaised = options.Get(DrawerPlugins.SerialOpenWhenOption) != DrawerPlugins.LineDropped;
        Sensor = _sense == SerialSenseLine.None
            ? null
            : $"the {Name(_sense)} line of {_line.Port}, open when it is {(_openWhenRaised ? "raised" : "dropped")}";
    }

    /// <summary>Null when the settings suit a serial drawer; otherwise what to fix.</summary>
    public static string? Check(CashDrawerSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (string.IsNullOrWhiteSpace(settings.Port))
        {
            return "Choose the port the drawer is plugged into.";
        }
        // The command only matters to a drawer that opens on one.
        return settings.Options.Get(DrawerPlugins.SerialOpenByOption) is not (DrawerPlugins.PulseDtr or DrawerPlugins.PulseRts)
            && DrawerKick.ParseHex(settings.Options.Get(DrawerPlugins.SerialBytesOption)) is null
                ? "The open command is not hex bytes (07, or 1B 70 00 19 FA)."
                : null;
    }

    public override string? Sensor { get; }

    protected override Task SendOpenAsync(CancellationToken cancellationToken) =>
        _pulse is { } signal
            ? _ports.PulseSerialAsync(_line, signal, _length, cancellationToken)
            : _ports.WriteSerialAsync(_line, _bytes, cancellationToken);

    protected override async Task<DrawerReading> ReadSensorAsync(CancellationToken cancellationToken)
    {
        var lines = await _ports.ReadSerialLinesAsync(_line, _pulse, cancellationToken).ConfigureAwait(false);
        var raised = lines.Raised(_sense);
        return new DrawerReading(raised == _openWhenRaised ? DrawerPosition.Open : DrawerPosition.Closed,
            $"{Name(_sense)} {(raised ? "raised" : "dropped")}");
    }

    private static string Name(SerialSenseLine line) => line.ToString().ToUpperInvariant();
}
