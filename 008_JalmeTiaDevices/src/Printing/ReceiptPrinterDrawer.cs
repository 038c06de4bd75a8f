using JalmeTia.Devices.Drawers;

namespace JalmeTia.Devices.Printing;

/// <summary>
/// The receipt printer reduced to the drawer kick and nothing else, for the shops
/// that opened the till this way at the old point of sale. A printer that cannot
/// open a drawer leaves this reading Not configured, and then it opens nothing.
/// </summary>
public sealed class ReceiptPrinterDrawer(Func<IReceiptPrinter> receiptPrinter, DeviceLog? log = null) : ICashDrawer
{
    private readonly DeviceLog _log = log ?? DeviceLog.None;

    public DeviceKind Kind => DeviceKind.CashDrawer;
    public string DisplayName => "Cash drawer (through the receipt printer)";

    /// <summary>
    /// The printer is asked for each time, so swapping the receipt printer changes this status
    /// without rebuilding the drawer.
    /// </summary>
    public DeviceStatus Status => receiptPrinter() is IPrinterDrawerKick
        ? new DeviceStatus(DeviceState.Ready, "ready")
        : new DeviceStatus(DeviceState.NotConfigured, "needs a receipt printer that can open it");

    /// <summary>
    /// No event is ever raised here, because the status is worked out on every read rather than
    /// held.
    /// </summary>
    public event EventHandler? StatusChanged { add { } remove { } }

    public async Task<DeviceResult> OpenAsync(DrawerRequest? request = null, CancellationToken cancellationToken = default)
    {
        // A call with no request is counted as an on-demand opening, so the log always has a
        // reason.
        request ??= DrawerRequest.OnDemand;
        var why = request.Invoice is null ? request.Reason : $"{request.Reason}, invoice {request.Invoice}";
        // Nothing is sent when the printer cannot kick; the failure is logged and returned rather
        // than thrown, so the sale carries on.
        if (receiptPrinter() is not IPrinterDrawerKick kick)
        {
            _log.Write("Cash drawer", $"did not open ({why}): the receipt printer cannot open a drawer");
            return DeviceResult.Failed(
                "The receipt printer in use cannot open a drawer. Set the drawer to its own port (Settings, F12).");
        }

        // The printer's own result is returned as it stands, so its message reaches the caller and
        // the log alike.
        var result = await kick.KickDrawerAsync(cancellationToken).ConfigureAwait(false);
        _log.Write("Cash drawer", result.Succeeded ? $"opened - {why}" : $"did not open ({why}): {result.Message}");
        return result;
    }

    /// <summary>
    /// This is null when the printer cannot kick, as well as when it has no sensor.
    /// </summary>
    public string? Sensor => (receiptPrinter() as IPrinterDrawerKick)?.DrawerSensor;

    // The receipt printer's own port carries whatever the kick output carries,
    // but only the printer sees it, and a printer that cannot kick cannot read
    // either.
    public Task<DrawerReading> ReadAsync(CancellationToken cancellationToken = default) =>
        receiptPrinter() is IPrinterDrawerKick kick
            ? kick.ReadDrawerAsync(cancellationToken)
            : Task.FromResult(DrawerReading.NotRead);
}
