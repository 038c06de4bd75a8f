/*
 * Builds a device hub from the simulated plugins and checks that each device's work lands where
 * expected. Each plugin writes its output into a per-device folder under a temporary folder, dated
 * by a fixed noon clock. Receipts, reports and checks are read back from text files, and the
 * drawer kick from the receipt printer's log. A card payment must come back approved, with a
 * simulated reference and a kept slip.
 */
using JalmeTia.Core.Checks;
using JalmeTia.Core.Plugins;
using JalmeTia.Core.Receipts;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Sales;
using JalmeTia.Devices;
using JalmeTia.Devices.Fakes;
using JalmeTia.Devices.Settings;

namespace JalmeTia.Tests.Devices;

/// <summary>The simulated register's devices, built the way a developer build builds them.</summary>
public sealed class SimulatedDevicesTests : IDisposable
{
    private static readonly DateTimeOffset Noon = new(2026, 3, 14, 12, 0, 0, TimeSpan.Zero);

    private readonly string _folder = Path.Combine(Path.GetTempPath(), "devices-tests-" + Guid.NewGuid().ToString("N"));
    private readonly DeviceHub _hub;

    public SimulatedDevicesTests()
    {
        // The lambda below reads hub when it is invoked, not when it is created, so it sees the
        // hub assigned on the next line.
        DeviceHub? hub = null;
        var context = new SimulatedDeviceContext(_folder, null, () => Noon);
        _hub = hub = new DeviceHub(new DeviceCatalog(FakePlugins.All(context, () => hub!.ReceiptPrinter)), FakePlugins.Configuration())
        {
            // The card terminal's delay is a developer option.
            DeveloperOptions = () => true,
        };
        // Replaces only the payment terminal's options, giving it a zero delay and keeping the
        // rest of the simulated configuration.
        _hub.Apply(FakePlugins.Configuration() with
        {
            PaymentTerminal = new(FakePlugins.PaymentTerminalId, PluginOptions.Empty.With("delay-ms", "0")),
        });
    }

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    /// <summary>Everything a device wrote today, in its own folder.</summary>
    private string Written(string device, string pattern) => string.Join("\n",
        Directory.GetFiles(Path.Combine(_folder, device, "2026-03-14"), pattern).Select(File.ReadAllText));

    [Fact]
    public async Task A_receipt_prints_into_the_receipt_printers_folder()
    {
        var receipt = new Receipt(new InvoiceNumber(1, 1042), [new("Booth 12 teapot  18.00"), new("Thank you", ReceiptLineStyle.Centred)], 42);

        var result = await _hub.ReceiptPrinter.PrintAsync(receipt);

        Assert.True(result.Succeeded, result.Message);
        Assert.Contains("Booth 12 teapot  18.00", Written("Receipt printer (simulated)", "*.txt"));
    }

    [Fact]
    public async Task A_report_prints_page_by_page_into_the_office_printers_folder()
    {
        var result = await _hub.ReportPrinter.PrintAsync(new ReportDocument("Z report", ["Cash  120.00", "Card   80.00"]));

        Assert.True(result.Succeeded, result.Message);
        var printed = Written("Office printer (simulated)", "*.txt");
        Assert.Contains("Card   80.00", printed);
        // A one-page report still carries a page line reading 1 of 1.
        Assert.Contains("Page 1 of 1", printed);
    }

    [Fact]
    public async Task Checks_go_to_the_simulated_check_printer_the_office_printer_lends_them()
    {
        var printer = _hub.CheckPrinter;
        // A single alignment page on the printer's own stock, naming the payee.
        var pages = new CheckPages("Vendor checks", [CheckLayout.AlignmentPage(printer.Stock, "Old Mill Antiques", new DateOnly(2026, 3, 14))]);

        var result = await printer.PrintAsync(pages);

        Assert.True(result.Succeeded, result.Message);
        Assert.Contains("Old Mill Antiques", Written("Check printer (simulated)", "*.txt"));
    }

    [Fact]
    public async Task The_drawer_opens_through_the_receipt_printer_with_the_escpos_kick()
    {
        var result = await _hub.CashDrawer.OpenAsync(new DrawerRequest("sale", "1-1042"));

        Assert.True(result.Succeeded, result.Message);
        // The kick bytes are read from the receipt printer's log, because the drawer opens through
        // that printer.
        Assert.Contains("drawer kick 1B 70 00 19 FA", Written("Receipt printer (simulated)", SimulatedOutput.LogName));
    }

    [Fact]
    public async Task A_card_sale_is_approved_by_the_simulated_terminal_and_its_slip_kept()
    {
        var outcome = await _hub.PaymentTerminal.RequestPaymentAsync(new PaymentRequest(25.50m, "1-1042"));

        var approved = Assert.IsType<PaymentOutcome.Approved>(outcome);
        Assert.Equal(25.50m, approved.Payment.Amount);
        // Simulated approvals carry a reference that starts with SIM-.
        Assert.StartsWith("SIM-", approved.Payment.ProcessorReference);
        Assert.Contains("AMOUNT", Written("Simulated card terminal", "*.txt"));
    }
}
