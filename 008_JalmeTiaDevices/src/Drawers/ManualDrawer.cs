using JalmeTia.Devices.Printing;

namespace JalmeTia.Devices.Drawers;

/// <summary>
/// A drawer with no electronic kick: the register sends nothing, and the cashier opens the
/// drawer with its key or button when a sale says to. Each opening is still logged with its
/// reason.
/// </summary>
public sealed class ManualDrawer(DeviceLog? log = null)
    : StandaloneDrawer("Cash drawer (opened by hand)", null, "opened by hand", log)
{
    public override string? Sensor => null;

    protected override string Opened => "Open the cash drawer with its key or button.";

    /// <summary>Nothing is sent: the cashier is the kick.</summary>
    protected override Task SendOpenAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    protected override Task<DrawerReading> ReadSensorAsync(CancellationToken cancellationToken) =>
        Task.FromResult(DrawerReading.NotRead);
}
