/*
 * Drives each cash drawer plugin over a port layer that records every write as a line of text and
 * answers reads with values the test sets. Drawer finds a plugin by id, adds the option pairs to
 * PluginOptions and creates the drawer on a direct port. Each test then checks the exact bytes or
 * pulses a setting produces, and how a read of the switch becomes Open. Settings a drawer cannot
 * use must leave it not configured and send nothing. DrawerWatch must hold the next sale while the
 * switch reads open, and stop once it reads shut.
 */
using JalmeTia.Core.Plugins;
using JalmeTia.Devices;
using JalmeTia.Devices.Drawers;
using JalmeTia.Devices.Settings;

namespace JalmeTia.Tests.Devices;

/// <summary>The drawers on a port of their own, over ports that record what they are asked.</summary>
public sealed class DrawerTests
{
    private sealed class Ports : IDrawerPorts
    {
        public List<string> Calls { get; } = [];
        /// <summary>
        /// Serial drawers read this as their input lines; tests change it to move the drawer's
        /// switch.
        /// </summary>
        public SerialLineState Lines { get; set; } = new(false, false, false);
        /// <summary>
        /// Returned by both HID and network reads.
        /// </summary>
        public byte[] Reply { get; set; } = [];

        public IReadOnlyList<string> SerialPorts() => ["COM3"];
        /// <summary>
        /// Bytes are recorded as hex through DrawerKick.Hex, so expected call lists compare against
        /// spaced hex strings.
        /// </summary>
        public Task WriteSerialAsync(SerialLine line, byte[] bytes, CancellationToken cancellationToken) => Call($"serial {line.Port} {DrawerKick.Hex(bytes)}");
        public Task PulseSerialAsync(SerialLine line, SerialSignal signal, TimeSpan length, CancellationToken cancellationToken) =>
            Call($"pulse {line.Port} {signal} {length.TotalMilliseconds}");
        public IReadOnlyList<HidDeviceInfo> HidDevices() => [];
        public Task WriteHidAsync(ushort vendorId, ushort productId, byte[] report, HidSend send, CancellationToken cancellationToken) =>
            Call($"hid {vendorId:X4}:{productId:X4} {DrawerKick.Hex(report)} {send}");
        public Task WriteNetworkAsync(string host, int port, byte[] bytes, CancellationToken cancellationToken) => Call($"net {host}:{port} {DrawerKick.Hex(bytes)}");
        public Task<SerialLineState> ReadSerialLinesAsync(SerialLine line, SerialSignal? opensOn, CancellationToken cancellationToken) => Task.FromResult(Lines);
        public Task<byte[]> ReadHidAsync(ushort vendorId, ushort productId, byte reportId, CancellationToken cancellationToken) => Task.FromResult(Reply);
        public Task<byte[]> QueryNetworkAsync(string host, int port, byte[] query, int replyLength, CancellationToken cancellationToken) => Task.FromResult(Reply);

        private Task Call(string what)
        {
            Calls.Add(what);
            return Task.CompletedTask;
        }
    }

    private static ICashDrawer Drawer(Ports ports, string pluginId, string port, params (string Key, string Value)[] options) =>
        (ICashDrawer)DrawerPlugins.All(ports).Single(p => p.Id == pluginId).Create(new CashDrawerSettings(pluginId,
            options.Aggregate(PluginOptions.Empty, (o, kv) => o.With(kv.Key, kv.Value)), DrawerOpenMethod.DirectPort, port));

    [Fact]
    public async Task A_network_drawer_is_sent_its_command_and_its_switch_read_by_dle_eot()
    {
        // The network drawer's DLE EOT read interprets this status byte as open.
        var ports = new Ports { Reply = [0x16] };
        var drawer = Drawer(ports, DrawerPlugins.NetworkId, "", ("address", "127.0.0.1:9100"),
            ("drawer-sensor", "Read with DLE EOT 1 (real-time)"));

        Assert.True((await drawer.OpenAsync()).Succeeded);
        Assert.Equal(["net 127.0.0.1:9100 1B 70 00 19 FA"], ports.Calls);
        Assert.Equal(DrawerPosition.Open, (await drawer.ReadAsync()).Position);
    }

    [Fact]
    public async Task A_serial_drawer_opens_on_its_command_or_on_a_pulse_and_reads_its_switch_on_an_input_line()
    {
        // DSR is low; with sensor-open-when set to LineDropped, that reads as open.
        var ports = new Ports { Lines = new(false, Dsr: false, false) };
        await Drawer(ports, DrawerPlugins.SerialId, "COM3").OpenAsync();
        var pulsed = Drawer(ports, DrawerPlugins.SerialId, "COM3", ("open-by", DrawerPlugins.PulseDtr), ("pulse-ms", "150"),
            ("sensor-line", "DSR"), ("sensor-open-when", DrawerPlugins.LineDropped));
        await pulsed.OpenAsync();

        // The plain serial drawer writes its command byte 07, while the pulsed one pulses DTR for
        // the 150 ms given instead of writing bytes.
        Assert.Equal(["serial COM3 07", "pulse COM3 Dtr 150"], ports.Calls);
        Assert.Equal(DrawerPosition.Open, (await pulsed.ReadAsync()).Position);
    }

    [Fact]
    public async Task Settings_a_drawer_cannot_use_leave_it_not_set_up_and_nothing_is_sent()
    {
        var ports = new Ports();
        // Each drawer is broken in one way: a network address without a port, a serial drawer with
        // no port, and a HID vendor id of only three hex digits.
        var drawers = new[]
        {
            Drawer(ports, DrawerPlugins.NetworkId, "", ("address", "drawer-without-a-port")),
            Drawer(ports, DrawerPlugins.SerialId, ""),
            Drawer(ports, DrawerPlugins.HidId, "", ("vendor-id", "04B"), ("product-id", "0202"), ("report", "00 01")),
        };

        foreach (var drawer in drawers)
        {
            Assert.Equal(DeviceState.NotConfigured, drawer.Status.State);
            Assert.False((await drawer.OpenAsync()).Succeeded);
        }
        // No port call was made by any of the three.
        Assert.Empty(ports.Calls);
    }

    [Fact]
    public async Task A_hid_drawer_sends_its_report_then_its_release_and_reads_its_bit()
    {
        // The sensor read returns these two bytes; with sensor-report 02 and BitClear, the drawer
        // reads as open.
        var ports = new Ports { Reply = [0x02, 0x00] };
        var drawer = Drawer(ports, DrawerPlugins.HidId, "", ("vendor-id", "04B8"), ("product-id", "0202"), ("report", "00 01"),
            ("release-report", "00 00"), ("pulse-ms", "10"), ("sensor-report", "02"), ("sensor-open-when", DrawerPlugins.BitClear));

        Assert.True((await drawer.OpenAsync()).Succeeded);
        // The release report is sent after the open report, and both go as interrupt transfers.
        Assert.Equal(["hid 04B8:0202 00 01 Interrupt", "hid 04B8:0202 00 00 Interrupt"], ports.Calls);
        Assert.Equal(DrawerPosition.Open, (await drawer.ReadAsync()).Position);
    }

    [Fact]
    public async Task A_drawer_a_check_finds_open_is_watched_until_it_shuts_and_then_holds_no_sale()
    {
        var ports = new Ports { Lines = new(false, Dsr: false, false) };
        var drawer = Drawer(ports, DrawerPlugins.SerialId, "COM3", ("sensor-line", "DSR"), ("sensor-open-when", DrawerPlugins.LineDropped));
        // Waiting for close is switched on and the drawer is polled every 10 ms, so the watch ends
        // soon after the line changes.
        using var watch = new DrawerWatch(drawer, PluginOptions.Empty.With(DrawerWatch.WaitForCloseOption.Key, "true"),
            pollEvery: TimeSpan.FromMilliseconds(10));

        await watch.CheckAsync();
        Assert.True(watch.HoldsNextSale);
        // DSR goes high, so the next poll reads the drawer as shut.
        ports.Lines = new(false, Dsr: true, false);

        // The 10-second bound makes the test fail instead of hanging if the watch never ends.
        await watch.Watching.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(watch.HoldsNextSale);
    }
}
