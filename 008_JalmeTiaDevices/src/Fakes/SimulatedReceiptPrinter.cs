using JalmeTia.Core.Receipts;
using JalmeTia.Devices.Drawers;
using JalmeTia.Devices.Printing;
using JalmeTia.Devices.Settings;

namespace JalmeTia.Devices.Fakes;

/// <summary>
/// A receipt printer that prints into its folder, with a cash drawer on it: the kick it would
/// send the drawer is written to its log as the bytes themselves.
/// </summary>
public sealed class SimulatedReceiptPrinter(ReceiptPrinterSettings settings, SimulatedDeviceContext? context = null)
    : FakeDevice(DeviceKind.ReceiptPrinter, "Receipt printer (simulated)", settings.Options, context), IReceiptPrinter, IPrinterDrawerKick
{
    public Task<DeviceResult> PrintAsync(Receipt receipt, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        var what = receipt.IsTestPage ? "test page" : "receipt " + receipt.Name;
        return Task.FromResult(Print(what, receipt.ToPlainText(), renderer => renderer.RenderReceipt(receipt)));
    }

    /// <summary>The usual ESC/POS kick, logged as the hex a real printer would have been sent.</summary>
    public Task<DeviceResult> KickDrawerAsync(CancellationToken cancellationToken = default)
    {
        var kick = DrawerKick.Bytes(KickCommand.EscP, DrawerPin.Pin2, 50, 500);
        Record(() => Output.Log(DisplayName, "drawer kick " + DrawerKick.Hex(kick)));
        return Task.FromResult(DeviceResult.Ok("Drawer opened (simulated)."));
    }

    /// <summary>The simulated drawer has no switch to read.</summary>
    public string? DrawerSensor => null;

    public Task<DrawerReading> ReadDrawerAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(DrawerReading.NotRead);
}
