/*
 * Turns drawer settings into a USB HID drawer: the constructor parses the options once into
 * fields, and Check's verdict becomes the base status, so unsuitable settings still build a
 * drawer, just one the base will not open or read. Opening writes the open report and, when a
 * release report is set, waits the pulse and writes that too. Reading fetches the input report and
 * tests the masked bits of one byte against the chosen open state.
 */
using System.Globalization;
using JalmeTia.Devices.Printing;
using JalmeTia.Devices.Settings;

namespace JalmeTia.Devices.Drawers;

/// <summary>
/// A drawer on a USB port of its own that is a HID device, not a COM port: opened by the
/// output report its manual gives, followed after the pulse by a release report where it
/// needs one; its switch, where it has one, read from one byte of an input report.
/// </summary>
public sealed class HidDrawer : StandaloneDrawer
{
    private readonly IDrawerPorts _ports;
    private readonly ushort _vendorId;
    private readonly ushort _productId;
    private readonly byte[] _report;
    private readonly byte[]? _release;
    private readonly TimeSpan _pulse;
    private readonly HidSend _send;
    private readonly byte? _sensorReport;
    private readonly int _sensorByte;
    private readonly byte _mask;
    private readonly bool _openWhenSet;

    /// <summary>
    /// Check(settings) is evaluated before the status-line interpolation, so a null settings throws
    /// ArgumentNullException there rather than a NullReferenceException.
    /// </summary>
    public HidDrawer(CashDrawerSettings settings, IDrawerPorts ports, DeviceLog? log = null)
        : base("Cash drawer (USB HID)", Check(settings),
            $"ready on USB {settings.Options.Get(DrawerPlugins.VendorIdOption).Trim()}:{settings.Options.Get(DrawerPlugins.ProductIdOption).Trim()}", log)
    {
        ArgumentNullException.ThrowIfNull(ports);
        _ports = ports;
        var options = settings.Options;
        // Id is null only when Check has already failed, and then the status is not ready and
        // OpenAsync never sends, so these zero ids are not used.
        _vendorId = Id(options.Get(DrawerPlugins.VendorIdOption)) ?? 0;
        _productId = Id(options.Get(DrawerPlugins.ProductIdOption)) ?? 0;
        _report = DrawerKick.ParseHex(options.Get(DrawerPlugins.HidReportOption)) ?? [];
        _release = DrawerKick.ParseHex(options.Get(DrawerPlugins.HidReleaseOption));
        // Clamped to 10 to 2000 ms, so 5000 becomes 2000 and 0 becomes 10; only used as the wait
        // before a release report.
        _pulse = TimeSpan.FromMilliseconds((double)Math.Clamp(options.GetNumber(DrawerPlugins.PulseOption), 10m, 2_000m));
        // Any value other than the control-pipe choice, including an empty one, sends over the
        // interrupt pipe.
        _send = options.Get(DrawerPlugins.HidSendOption) == DrawerPlugins.ControlPipe ? HidSend.Control : HidSend.Interrupt;
        // Kept only when the text parses to exactly one byte; an empty field leaves it null, which
        // leaves Sensor null, so the switch is never read.
        _sensorReport = DrawerKick.ParseHex(options.Get(DrawerPlugins.HidSensorReportOption)) is [var id] ? id : null;
        // A byte index above 255 is clamped to 255, e.g. 300 reads byte 255.
        _sensorByte = (int)Math.Clamp(options.GetNumber(DrawerPlugins.HidSensorByteOption), 0m, 255m);
        // Falls back to 01 when the mask is not a single byte.
        _mask = DrawerKick.ParseHex(options.Get(DrawerPlugins.HidSensorMaskOption)) is [var mask] ? mask : (byte)1;
        // Any choice but the bit-clear one means the drawer is open when the bits are set.
        _openWhenSet = options.Get(DrawerPlugins.HidSensorOpenWhenOption) != DrawerPlugins.BitClear;
        Sensor = _sensorReport is { } report
            ? string.Create(CultureInfo.InvariantCulture,
                $"byte {_sensorByte} of input report {report:X2}, bits {_mask:X2}, open when they are {(_openWhenSet ? "set" : "clear")}")
            : null;
    }

    /// <summary>Null when the settings suit a HID drawer; otherwise what to fix.</summary>
    public static string? Check(CashDrawerSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var options = settings.Options;
        // Id accepts exactly four hex digits, so "1A2" or "01A2B" fail here.
        if (Id(options.Get(DrawerPlugins.VendorIdOption)) is null || Id(options.Get(DrawerPlugins.ProductIdOption)) is null)
        {
            return "The USB vendor and product ids are four hex digits each, as the list of USB devices shows them.";
        }
        if (DrawerKick.ParseHex(options.Get(DrawerPlugins.HidReportOption)) is null)
        {
            return "The open report is not hex bytes; the first is the report id (00 when it has none).";
        }
        // The optional reports are only wrong when something is typed that does not read.
        if (options.Get(DrawerPlugins.HidReleaseOption).Trim().Length > 0 && DrawerKick.ParseHex(options.Get(DrawerPlugins.HidReleaseOption)) is null)
        {
            return "The release report is not hex bytes.";
        }
        if (options.Get(DrawerPlugins.HidSensorReportOption).Trim().Length > 0)
        {
            if (DrawerKick.ParseHex(options.Get(DrawerPlugins.HidSensorReportOption)) is not [_])
            {
                return "The sensor's input report id is one hex byte (00 when it has none).";
            }
            // The pattern rejects anything but a single non-zero byte, since a mask of 00 would
            // never find a bit set.
            if (DrawerKick.ParseHex(options.Get(DrawerPlugins.HidSensorMaskOption)) is not [not 0])
            {
                return "The sensor bits are one hex byte other than 00, e.g. 01.";
            }
        }
        return null;
    }

    public override string? Sensor { get; }

    protected override async Task SendOpenAsync(CancellationToken cancellationToken)
    {
        await _ports.WriteHidAsync(_vendorId, _productId, _report, _send, cancellationToken).ConfigureAwait(false);
        // A drawer that holds its solenoid until told is let go once the pulse is over.
        if (_release is { } release)
        {
            await Task.Delay(_pulse, cancellationToken).ConfigureAwait(false);
            await _ports.WriteHidAsync(_vendorId, _productId, release, _send, cancellationToken).ConfigureAwait(false);
        }
    }

    protected override async Task<DrawerReading> ReadSensorAsync(CancellationToken cancellationToken)
    {
        // The sensor report holds a value here because Sensor is non-null only when it does, and
        // the base calls this only then.
        var report = await _ports.ReadHidAsync(_vendorId, _productId, _sensorReport!.Value, cancellationToken).ConfigureAwait(false);
        // A 3-byte report with the sensor byte set to 3 has no such byte, so the reading is
        // unknown rather than closed.
        if (report.Length <= _sensorByte)
        {
            return DrawerReading.Unknown(string.Create(CultureInfo.InvariantCulture,
                $"the input report is {report.Length} bytes long, so it has no byte {_sensorByte}"));
        }
        // With byte 05, mask 04 and open-when-set, 05 & 04 is 04, so the bits are set and the
        // drawer reads open.
        var set = (report[_sensorByte] & _mask) != 0;
        return new DrawerReading(set == _openWhenSet ? DrawerPosition.Open : DrawerPosition.Closed,
            string.Create(CultureInfo.InvariantCulture, $"bits {_mask:X2} {(set ? "set" : "clear")}"));
    }

    /// <summary>A USB id: four hex digits, "0x" allowed in front; null otherwise.</summary>
    private static ushort? Id(string text)
    {
        var digits = text.Trim();
        // The prefix is stripped by hand because AllowHexSpecifier does not accept "0x"; "0x1A2B"
        // becomes "1A2B".
        digits = digits.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? digits[2..] : digits;
        return digits.Length == 4 && ushort.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var id)
            ? id
            : null;
    }
}
