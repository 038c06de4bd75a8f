using JalmeTia.Core.Plugins;
using JalmeTia.Devices.Printing;

namespace JalmeTia.Devices.Drawers;

/// <summary>
/// How to read a drawer's open switch when the drawer is the drawer plugged into a network printer: ask the printer.
/// The two queries are DLE EOT 1 (real-time) and GS r 2.
/// </summary>
public static class EscPosDrawerStatus
{
    public const string NotRead = "Not read";
    public const string ByDleEot = "Read with DLE EOT 1 (real-time)";
    public const string ByGsR = "Read with GS r 2";
    public const string High = "Pin 3 is high";
    public const string Low = "Pin 3 is low";

    public static readonly PluginOptionDescriptor SensorOption = new(
        "drawer-sensor", "Drawer open sensor", PluginOptionType.Choice, NotRead,
        new[] { NotRead, ByDleEot, ByGsR },
        "Whether the register asks the printer if the drawer is open (the drawer's switch, wired to pin 3 of its plug). DLE EOT 1 answers at once; GS r 2 for a printer that does not take it. Not every drawer has the switch.");

    public static readonly PluginOptionDescriptor OpenWhenOption = new(
        "drawer-sensor-open-when", "The drawer is open when", PluginOptionType.Choice, High,
        new[] { High, Low },
        "Depends on the drawer's switch. Open the drawer with the test (Alt-T): if it then reads closed, choose the other.");

    public static DrawerStatusCommand CommandIn(PluginOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Any stored value other than the two query names, including a stale one, means no query.
        return options.Get(SensorOption) switch
        {
            ByDleEot => DrawerStatusCommand.DleEot,
            ByGsR => DrawerStatusCommand.GsR,
            _ => DrawerStatusCommand.None
        };
    }

    public static bool OpenWhenHighIn(PluginOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Only the exact Low text turns this off, so a missing or unknown value counts as open
        // when high.
        return options.Get(OpenWhenOption) != Low;
    }

    /// <summary>The command's bytes, nothing for NotRead.</summary>
    public static byte[] Query(DrawerStatusCommand command) => command switch
    {
        DrawerStatusCommand.DleEot => new byte[] { 0x10, 0x04, 0x01 },
        DrawerStatusCommand.GsR => new byte[] { 0x1D, (byte)'r', 0x02 },
        _ => Array.Empty<byte>()
    };

    /// <summary>
    /// Every command other than GsR, including None, is named DLE EOT 1.
    /// </summary>
    public static string Name(DrawerStatusCommand command) => command == DrawerStatusCommand.GsR ? "GS r 2" : "DLE EOT 1";

    /// <summary>
    /// Whether the drawer is open, from the printer's first answer byte to a query: the answer to DLE EOT 1
    /// has fixed bits 0001 0010 and the switch on bit 2 (hex 04); the answer to GS r 2 has bits 4 and 7 clear
    /// and the switch on bit 0 (hex 01).
    /// </summary>
    public static DrawerReading Read(DrawerStatusCommand command, IReadOnlyList<byte> reply, bool openWhenHigh)
    {
        ArgumentNullException.ThrowIfNull(reply);
        if (reply.Count == 0)
        {
            return DrawerReading.Unknown("no answer to " + Name(command));
        }
        // Only the first answer byte is looked at; any bytes after it are ignored.
        var answer = reply[0];
        var (isStatus, high) = command switch
        {
            DrawerStatusCommand.DleEot => ((answer & 0b1001_0011) == 0b0001_0010, (answer & 0b0000_0100) != 0),
            DrawerStatusCommand.GsR => ((answer & 0b1001_0000) == 0, (answer & 0b0000_0001) != 0),
            _ => (false, false)
        };
        // A byte that fails the fixed-bit check gives Unknown rather than guessing open or closed.
        return !isStatus
            ? DrawerReading.Unknown($"the answer to {Name(command)} ({answer:X2}) is not a status byte")
            : new DrawerReading(high == openWhenHigh ? DrawerPosition.Open : DrawerPosition.Closed,
                "pin 3 " + (high ? "high" : "low"));
    }

    public static string Describe(DrawerStatusCommand command, bool openWhenHigh, string through) =>
        $"{through} ({Name(command)}): open when pin 3 is {(openWhenHigh ? "high" : "low")}";
}
