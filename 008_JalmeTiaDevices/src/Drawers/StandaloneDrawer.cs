using System.ComponentModel;
using JalmeTia.Devices.Printing;

namespace JalmeTia.Devices.Drawers;

/// <summary>
/// What the drawers the register opens itself share - on a port of their own, over the
/// network, or by hand: a status fixed when they are built (settings that do not suit leave
/// it not configured), a log line for every opening and its reason, and a port that fails
/// coming back as a failed result or an unknown reading, never as an exception.
/// </summary>
public abstract class StandaloneDrawer : ICashDrawer
{
    private const string LogName = "Cash drawer";

    private readonly DeviceLog _log;

    /// <param name="problem">What is wrong with the settings; null when they suit.</param>
    /// <param name="ready">The status line when they do.</param>
    protected StandaloneDrawer(string displayName, string? problem, string ready, DeviceLog? log)
    {
        DisplayName = displayName;
        _log = log ?? DeviceLog.None;
        Status = problem is null
            ? new DeviceStatus(DeviceState.Ready, ready)
            : new DeviceStatus(DeviceState.NotConfigured, problem);
    }

    public DeviceKind Kind => DeviceKind.CashDrawer;

    public string DisplayName { get; }

    public DeviceStatus Status { get; }

    /// <summary>Never raised: the status is fixed when the drawer is built.</summary>
    public event EventHandler? StatusChanged { add { } remove { } }

    public abstract string? Sensor { get; }

    /// <summary>What the cashier is told when the drawer opened.</summary>
    protected virtual string Opened => "Drawer opened.";

    public async Task<DeviceResult> OpenAsync(DrawerRequest? request = null, CancellationToken cancellationToken = default)
    {
        // A call with no request is an on-demand opening, so the log always has a reason.
        request ??= DrawerRequest.OnDemand;
        var why = request.Invoice is null ? request.Reason : $"{request.Reason}, invoice {request.Invoice}";
        if (!Status.IsReady)
        {
            _log.Write(LogName, $"did not open ({why}): {Status.Message}");
            return DeviceResult.Failed($"The cash drawer is not set up: {Status.Message} (Settings, F12)");
        }

        try
        {
            await SendOpenAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsPortFailure(ex))
        {
            _log.Write(LogName, $"did not open ({why}): {ex.Message}");
            return DeviceResult.Failed("The cash drawer did not open: " + ex.Message);
        }

        _log.Write(LogName, $"opened - {why}");
        return DeviceResult.Ok(Opened);
    }

    /// <summary>Reads the drawer's switch; a drawer with none, or not set up, is not read.</summary>
    public async Task<DrawerReading> ReadAsync(CancellationToken cancellationToken = default)
    {
        if (Sensor is null || !Status.IsReady)
        {
            return DrawerReading.NotRead;
        }

        try
        {
            return await ReadSensorAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsPortFailure(ex))
        {
            return DrawerReading.Unknown("the sensor could not be read: " + ex.Message);
        }
    }

    /// <summary>Sends whatever opens the drawer.</summary>
    protected abstract Task SendOpenAsync(CancellationToken cancellationToken);

    /// <summary>Reads the switch; only called when <see cref="Sensor"/> names one.</summary>
    protected abstract Task<DrawerReading> ReadSensorAsync(CancellationToken cancellationToken);

    private static bool IsPortFailure(Exception ex) =>
        ex is DrawerPortException or IOException or UnauthorizedAccessException or InvalidOperationException
            or TimeoutException or Win32Exception;
}
