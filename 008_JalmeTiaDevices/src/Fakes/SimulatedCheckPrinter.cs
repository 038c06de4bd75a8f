using JalmeTia.Core.Checks;
using JalmeTia.Devices.Settings;

namespace JalmeTia.Devices.Fakes;

/// <summary>A check printer that prints into its folder, loaded with the stock its options describe.</summary>
public sealed class SimulatedCheckPrinter(CheckPrinterSettings settings, SimulatedDeviceContext? context = null)
    : FakeDevice(DeviceKind.CheckPrinter, "Check printer (simulated)", settings.Options, context), ICheckPrinter
{
    /// <summary>
    /// The stock is read once, when the device is built. Changed options take effect only in a new
    /// device.
    /// </summary>
    public CheckStock Stock { get; } = CheckPrinterOptions.Read(settings.Options);

    public Task<DeviceResult> PrintAsync(CheckPages pages, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pages);
        // Pages are separated by a form feed on a line of its own, e.g. "page 1\r\n\f\r\npage 2"
        // on Windows.
        var text = string.Join(Environment.NewLine + "\f" + Environment.NewLine, pages.Pages.Select(page => page.Text));
        return Task.FromResult(Print($"checks {pages.Title}", text, renderer => renderer.RenderChecks(pages)));
    }
}
