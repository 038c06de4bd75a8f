/*
 * Builds the list of four cash drawer plugins: a serial or USB COM port, a USB HID device, a
 * network interface, and opening by hand. Each plugin is a DrawerPlugin that holds the options its
 * dialog shows, a factory that builds the device from CashDrawerSettings, a settings check, and a
 * hint callback. All passes the same IDrawerPorts and optional DeviceLog to every factory and
 * hint, so the devices share them. The option descriptors are static fields shared between
 * plugins, and the serial, HID and network lists end with DrawerWatch.Options. MethodOf gives None
 * for a null plugin, the plugin's own Method for a drawer plugin, and ReceiptPrinterKick for any
 * other plugin.
 */
using System.ComponentModel;
using JalmeTia.Core.Plugins;
using JalmeTia.Devices.Printing;
using JalmeTia.Devices.Settings;

namespace JalmeTia.Devices.Drawers;

/// <summary>
/// How a cash drawer opens: its own port, its own USB port, over the network, or by hand.
/// </summary>
public static class DrawerPlugins
{
    /// <summary>
    /// Ids of the four plugins that All builds, one each, given to DrawerPlugin as its Id.
    /// </summary>
    public const string SerialId = "serial-port-drawer";
    public const string HidId = "usb-hid-drawer";
    public const string NetworkId = "network-drawer";
    public const string ManualId = "manual-drawer";

    /// <summary>
    /// Choice texts that serve as both the shown label and the stored value, because each
    /// descriptor's choice array uses the same constants as its default or alternatives.
    /// </summary>
    public const string SendBytes = "Send the open command";
    public const string PulseDtr = "Pulse the DTR line";
    public const string PulseRts = "Pulse the RTS line";
    public const string ControlPipe = "Control pipe (SetOutputReport)";
    public const string LineDropped = "The line is dropped";
    public const string BitClear = "The bits are clear";

    /// <summary>Baud first: the choice most of these ports share.</summary>
    public static readonly PluginOptionDescriptor BaudOption = new(
        "baud", "Speed (baud)", PluginOptionType.Choice, "9600",
        new[] { "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200" },
        "From the drawer's manual; 9600 for most.");

    public static readonly PluginOptionDescriptor FramingOption = new(
        "framing", "Data bits, parity, stop bits", PluginOptionType.Choice, "8N1",
        new[] { "8N1", "8E1", "8O1", "7E1", "7O1", "8N2" },
        "From the drawer's manual; 8N1 for most.");

    /// <summary>
    /// SendBytes is the default, so a new serial drawer is opened by a command unless the user
    /// picks a control-line pulse.
    /// </summary>
    public static readonly PluginOptionDescriptor SerialOpenByOption = new(
        "open-by", "How it opens", PluginOptionType.Choice, SendBytes,
        new[] { SendBytes, PulseDtr, PulseRts },
        "Most serial and USB-COM drawers open on a command; some open while a control line is raised.");

    /// <summary>
    /// This shares the key "open-bytes" with NetworkBytesOption, but the two never meet: the serial
    /// plugin lists this one and the network plugin lists the other, each with its own default.
    /// </summary>
    public static readonly PluginOptionDescriptor SerialBytesOption = new(
        "open-bytes", "Open command (hex)", PluginOptionType.Text, "07", null,
        "The bytes that open it, from the drawer's manual. Many open on any byte; 07 is the usual one.");

    /// <summary>
    /// The serial and HID plugins share this one descriptor, so changing its default or text
    /// affects both.
    /// </summary>
    public static readonly PluginOptionDescriptor PulseOption = new(
        "pulse-ms", "Open pulse (milliseconds)", PluginOptionType.Number, "200", null,
        "How long the line is raised, or how long before the release report is sent. 100 to 250 for most drawers.");

    public static readonly PluginOptionDescriptor VendorIdOption = new(
        "vendor-id", "USB vendor id (hex)", PluginOptionType.Text, string.Empty, null,
        "Four hex digits - the first half of one of the USB devices listed below.");

    public static readonly PluginOptionDescriptor ProductIdOption = new(
        "product-id", "USB product id (hex)", PluginOptionType.Text, string.Empty, null,
        "Four hex digits - the second half.");

    /// <summary>
    /// The report is written in hex, with the report id as its first byte, so a drawer with no ids
    /// still needs a leading 00.
    /// </summary>
    public static readonly PluginOptionDescriptor HidReportOption = new(
        "report", "Open report (hex)", PluginOptionType.Text, string.Empty, null,
        "The output report that opens it, from the drawer's manual; the first byte is the report id (00 when it has none). Padded with zeros to the drawer's report length.");

    public static readonly PluginOptionDescriptor HidReleaseOption = new(
        "release-report", "Release report (hex, if it needs one)", PluginOptionType.Text, string.Empty, null,
        "Sent after the open pulse, for a drawer that holds its solenoid until told to let go. Empty: none.");

    public static readonly PluginOptionDescriptor HidSendOption = new(
        "send", "Send the report on", PluginOptionType.Choice, "Interrupt pipe (most drawers)",
        new[] { "Interrupt pipe (most drawers)", ControlPipe },
        "Try the control pipe if the drawer does not open on the interrupt pipe.");

    public static readonly PluginOptionDescriptor AddressOption = new(
        "address", "Address (name:port)", PluginOptionType.Text, string.Empty, null,
        "The drawer's network interface: its name or address and port, from its manual.");

    /// <summary>
    /// The default text is the same as DrawerKick.ClassicHex: ESC p on pin 2 with 50 ms on and 500
    /// ms off.
    /// </summary>
    public static readonly PluginOptionDescriptor NetworkBytesOption = new(
        "open-bytes", "Open command (hex)", PluginOptionType.Text, "1B 70 00 19 FA", null,
        "The bytes that open it, from its manual. The default is the ESC/POS kick (pin 2, 50 ms).");

    /// <summary>The input lines a drawer's switch can be wired to, as the dialog shows them.</summary>
    public static readonly string[] SenseLineChoices = { "Not read", "CTS", "DSR", "DCD (carrier detect)" };

    /// <summary>Which input line the drawer's switch is wired to. The default is that there is none.</summary>
    public static readonly PluginOptionDescriptor SerialSensorOption = new(
        "sensor-line", "Drawer open sensor", PluginOptionType.Choice, SenseLineChoices[0], SenseLineChoices,
        "The input line the drawer's open switch is wired to, from its manual (often DSR or CTS). Not every drawer has one.");

    /// <summary>
    /// This shares the key "sensor-open-when" with HidSensorOpenWhenOption, but each belongs to a
    /// different plugin and has its own choices: line states here, bit states there.
    /// </summary>
    public static readonly PluginOptionDescriptor SerialOpenWhenOption = new(
        "sensor-open-when", "The drawer is open when", PluginOptionType.Choice, "The line is raised",
        new[] { "The line is raised", LineDropped },
        "Open the drawer with the test (Alt-T): if it then reads closed, choose the other.");

    /// <summary>The bit choices are how one of these drawers reports whether it is open: one byte of an input report.</summary>
    public static readonly PluginOptionDescriptor HidSensorReportOption = new(
        "sensor-report", "Drawer open sensor: input report id (hex)", PluginOptionType.Text, string.Empty, null,
        "For a drawer that reports whether it is open: the input report it says it in, from its manual (00 when it has no report ids). Empty: not read.");

    /// <summary>
    /// The count starts at the report id, so the default 1 is the first data byte. A report 00 05
    /// gives byte 1 the value 05.
    /// </summary>
    public static readonly PluginOptionDescriptor HidSensorByteOption = new(
        "sensor-byte", "Sensor byte (0 is the report id)", PluginOptionType.Number, "1", null,
        "Where in the report the switch is: byte 1 is the first after the report id.");

    /// <summary>
    /// The mask is hex, so 01 is bit 0 and 06 covers bits 1 and 2 together.
    /// </summary>
    public static readonly PluginOptionDescriptor HidSensorMaskOption = new(
        "sensor-bits", "Sensor bits (hex)", PluginOptionType.Text, "01", null,
        "The bit (or bits) that change when the drawer opens: 01 for the lowest.");

    public static readonly PluginOptionDescriptor HidSensorOpenWhenOption = new(
        "sensor-open-when", "The drawer is open when", PluginOptionType.Choice, "The bits are set",
        new[] { "The bits are set", BitClear },
        "Open the drawer with the test (Alt-T): if it then reads closed, choose the other.");

    /// <summary>
    /// A new array is returned on each call, always in the order serial, HID, network, manual. The
    /// manual plugin has no options, its check always returns null, and its factory ignores the
    /// settings.
    /// </summary>
    public static IReadOnlyList<IDevicePlugin> All(IDrawerPorts ports, DeviceLog? log = null)
    {
        // This is checked first because every factory and hint closure below captures ports and
        // would fail later, when a device is created or a hint is shown.
        ArgumentNullException.ThrowIfNull(ports);
        return new IDevicePlugin[]
        {
            new DrawerPlugin(SerialId, "Its own serial or USB (COM) port", DrawerOpenMethod.DirectPort, true,
                    new[]
                    {
                        SerialOpenByOption, SerialBytesOption, BaudOption, FramingOption, PulseOption,
                        SerialSensorOption, SerialOpenWhenOption
                    }.Concat(DrawerWatch.Options).ToArray(),
                s => new SerialPortDrawer(s, ports, log), SerialPortDrawer.Check,
                () =>
                {
                    // The ports are listed when the hint is asked for, not when All runs, so ports
                    // plugged in after that still show up.
                    var names = ports.SerialPorts();
                    // A null list and an empty list both give the no-ports message.
                    return names is { Count: > 0 }
                        ? "Ports on this computer: " + string.Join(", ", names) + ". A USB drawer that shows up as a COM port is one of these."
                        : "No serial or USB COM ports found on this computer. A USB drawer that is not a COM port is a HID one.";
                }),
            new DrawerPlugin(HidId, "Its own USB port (HID)", DrawerOpenMethod.DirectPort, false,
                    new[]
                    {
                        VendorIdOption, ProductIdOption, HidReportOption, HidReleaseOption, PulseOption, HidSendOption,
                        HidSensorReportOption, HidSensorByteOption, HidSensorMaskOption, HidSensorOpenWhenOption
                    }.Concat(DrawerWatch.Options).ToArray(),
                s => new HidDrawer(s, ports, log), HidDrawer.Check,
                () =>
                {
                    var devices = ports.HidDevices();
                    // At most 12 devices are shown. With 15, the first 12 appear, followed by ";
                    // ...".
                    return devices is { Count: > 0 }
                        ? "USB devices on this computer (vendor:product): " + string.Join("; ", devices.Take(12)) + (devices.Count > 12 ? "; ..." : string.Empty) + "."
                        : "No USB HID devices found on this computer.";
                }),
            new DrawerPlugin(NetworkId, "Over the network", DrawerOpenMethod.Network, false,
                    new[]
                    {
                        AddressOption, NetworkBytesOption,
                        EscPosDrawerStatus.SensorOption, EscPosDrawerStatus.OpenWhenOption
                    }.Concat(DrawerWatch.Options).ToArray(),
                s => new NetworkDrawer(s, ports, log), NetworkDrawer.Check,
                () => "A drawer with a network interface of its own. A drawer plugged into a network receipt printer is opened through the printer instead."),
            new DrawerPlugin(ManualId, "Opened by hand (no electronic kick)", DrawerOpenMethod.ByHand, false,
                Array.Empty<PluginOptionDescriptor>(), _ => new ManualDrawer(log), _ => null,
                () => "The register sends nothing: the cashier opens the drawer with its key or button when a sale says to.")
        };
    }

    /// <summary>How a selected drawer plugin opens it: none when nothing is selected, the printer's kick for any other plugin.</summary>
    public static DrawerOpenMethod MethodOf(IDevicePlugin? plugin) =>
        plugin is IDrawerPlugin drawer ? drawer.Method
        : plugin is null ? DrawerOpenMethod.None
        : DrawerOpenMethod.ReceiptPrinterKick;
}

/// <summary>
/// Plain holder for the values All passes in. The only logic is in Hint's error handling and
/// Create's settings type check.
/// </summary>
internal sealed class DrawerPlugin(
    string id, string displayName, DrawerOpenMethod method, bool usesPort,
    IReadOnlyList<PluginOptionDescriptor> options,
    Func<CashDrawerSettings, IDevice> create, Func<CashDrawerSettings, string?> problem, Func<string> hint)
    : IDrawerPlugin, IDevicePlugin
{
    public string Id { get; } = id;
    public string DisplayName { get; } = displayName;
    /// <summary>
    /// Kind is fixed, so every plugin built here reports itself as a cash drawer, whatever its id.
    /// </summary>
    public DeviceKind Kind => DeviceKind.CashDrawer;
    public IReadOnlyList<PluginOptionDescriptor> Options { get; } = options;
    public DrawerOpenMethod Method { get; } = method;
    /// <summary>
    /// In All, only the serial plugin sets this to true.
    /// </summary>
    public bool UsesPort { get; } = usesPort;

    /// <summary>What to type in each box of this plugin's dialog: the computer's ports or devices.</summary>
    public string Hint()
    {
        // Only the listed exception types are turned into text, so a port-listing failure shows in
        // the dialog; any other exception escapes to the caller.
        try { return hint(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or Win32Exception or DrawerPortException)
        {
            // The exception's own message is appended, so the user sees why the ports could not be
            // listed.
            return "Could not list this computer's ports: " + exception.Message;
        }
    }

    /// <summary>
    /// This calls the callback from All directly, with no error handling, unlike Hint.
    /// </summary>
    public string? Problem(CashDrawerSettings settings) => problem(settings);

    /// <summary>
    /// Any settings object that is not CashDrawerSettings throws an ArgumentException naming the
    /// plugin, and the factory is never called.
    /// </summary>
    public IDevice Create(DeviceSettings settings) =>
        settings is CashDrawerSettings drawer
            ? create(drawer)
            : throw new ArgumentException($"{DisplayName} needs cash drawer settings.", nameof(settings));
}
