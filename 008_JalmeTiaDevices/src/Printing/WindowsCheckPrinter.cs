using JalmeTia.Core.Checks;
using JalmeTia.Devices.Settings;

namespace JalmeTia.Devices.Printing;

/// <summary>The printer cheques are written on: a Windows queue loaded with cheque stock.</summary>
public sealed class WindowsCheckPrinter : WindowsPrinterDevice, ICheckPrinter
{
    /// <summary>Builds one from the till's check-printer settings; the stock is read from their options.</summary>
    public WindowsCheckPrinter(CheckPrinterSettings settings, IPrintSystem system, DeviceLog? log = null, TimeSpan? timeout = default)
        : base(DeviceKind.CheckPrinter, "Check printer", settings?.PrinterName, system, log, timeout)
    {
        ArgumentNullException.ThrowIfNull(settings);
        Stock = CheckPrinterOptions.Read(settings.Options);
    }

    public CheckStock Stock { get; }

    /// <summary>Prints the cheque pages. A printer <b>named</b> for cheques that is not installed on this
    /// computer fails at once, naming it, rather than the cheques going to another printer.</summary>
    public Task<DeviceResult> PrintAsync(CheckPages pages, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pages);
        var what = $"\"{pages.Title}\"";
        if (PrinterName.Length > 0 && !PrintSystem.List().Contains(PrinterName, StringComparer.OrdinalIgnoreCase))
        {
            return Task.FromResult(Failed(what, DeviceState.Offline, "is not installed on this computer"));
        }

        return RunAsync(what, token => PrintSystem.PrintChecksAsync(Job(pages.Title), pages, token), cancellationToken,
            $"{what} ({pages.Pages.Count} page{(pages.Pages.Count == 1 ? "" : "s")})");
    }
}
