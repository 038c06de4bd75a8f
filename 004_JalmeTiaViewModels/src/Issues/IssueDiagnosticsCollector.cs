/*
 * Builds the IssueDiagnostics record sent with an issue report from register settings, the device
 * hub and its configuration, the activity log, program version and the cashier's IssueContext.
 * Collect is the entry point: it reads the version through AppVersion, turns each of the three
 * devices into a DeviceSnapshot through Snapshot, and takes the bounded log slice through LogTail.
 */
using System.Linq;

using JalmeTia.Core;
using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Issues;
using JalmeTia.Devices;
using JalmeTia.Devices.Settings;

namespace JalmeTia.ViewModels.Issues;

/// <summary>
/// Gathers the register, device and log state that goes with an issue report.
/// </summary>
public static class IssueDiagnosticsCollector
{
    /// <summary>
    /// Passed with SecurityLines as the two limits of ActivityLog.Tail when the log slice is taken.
    /// </summary>
    public const int LogLines = 50;
    public const int SecurityLines = 50;

    /// <summary>
    /// Either argument being null throws ArgumentNullException before anything is read.
    /// </summary>
    public static IssueDiagnostics Collect(RegisterServices services, IssueContext context)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(context);

        IDeviceHub hub = services.Devices;
        DeviceConfiguration config = hub.Configuration;
        (string number, string build) = AppVersion();

        // LastReceiptPrint is null when the log has no "Receipt printer" entry, and the cash
        // drawer detail leaves out the port part when no port is set.
        return new IssueDiagnostics(
            Station: services.Settings.Station.RegisterNumber,
            StationName: services.Settings.Station.StationName,
            WindowsUser: Environment.UserName,
            AppVersion: number,
            Build: build,
            Screen: context.Screen,
            OpenInvoice: context.OpenInvoice,
            Online: services.Issues.Sender.Online,
            ReceiptPrinter: Snapshot(hub.ReceiptPrinter, $"{config.ReceiptPrinter.PrintPath}; printer {config.ReceiptPrinter.PrinterName ?? "not chosen"}"),
            LastReceiptPrint: services.Log.Last("Receipt printer")?.Line,
            CashDrawer: Snapshot(hub.CashDrawer, string.IsNullOrEmpty(config.CashDrawer.Port) ? $"{config.CashDrawer.OpenMethod}" : $"{config.CashDrawer.OpenMethod}; port {config.CashDrawer.Port}"),
            CardTerminal: Snapshot(hub.PaymentTerminal, "plug-in " + config.PaymentTerminal.PluginId),
            LogTail: LogTail(services.Log));
    }

    /// <summary>The bounded log slice sent with a report.</summary>
    public static IReadOnlyList<string> LogTail(ActivityLog log)
    {
        ArgumentNullException.ThrowIfNull(log);

        // The collection expression copies the Tail query into a list, so the caller gets fixed
        // lines rather than a lazy query over the log.
        IReadOnlyList<string> all =
        [
            .. log.Tail(LogLines, SecurityLines).Select(e => e.Line),
        ];
        return all;
    }

    public static (string Number, string Build) AppVersion()
    {
        ProgramVersion version = ProgramVersion.Current;
        return (version.Number, version.Build);
    }

    private static DeviceSnapshot Snapshot(IDevice device, string detail)
    {
        // The status state enum is sent as its name text, next to the status message and the
        // configuration detail.
        return new DeviceSnapshot(device.DisplayName, device.Status.State.ToString(), device.Status.Message, detail);
    }
}
