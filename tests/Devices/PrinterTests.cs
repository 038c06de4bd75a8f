/*
 * Tests the Windows receipt and report printers over a print system that lists two printers,
 * reports whatever status a test sets, and records each job or throws a set exception. The receipt
 * tests check the drawer-kick bytes built from several combinations of settings. They also check
 * that an ESC/POS receipt is framed by fixed bytes, and that a printer whose status is an error
 * takes no receipt. The report tests check that a thrown printer problem fails the job and stays
 * on the status. They also check that a printer not in the list fails before anything is queued,
 * while a report printer in an error state still queues.
 */
using JalmeTia.Core.Checks;
using JalmeTia.Core.Plugins;
using JalmeTia.Core.Receipts;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Sales;
using JalmeTia.Devices;
using JalmeTia.Devices.Drawers;
using JalmeTia.Devices.Printing;
using JalmeTia.Devices.Settings;

namespace JalmeTia.Tests.Devices;

/// <summary>The printers on Windows' queues, over a print system that records what it is handed.</summary>
public sealed class PrinterTests
{
    private sealed class Queue : IPrintSystem
    {
        public DeviceStatus State { get; set; } = new(DeviceState.Ready, "ready");
        /// <summary>
        /// When set, every print call throws this instead of recording the job.
        /// </summary>
        public Exception? Fails { get; set; }
        public List<(PrintJob Job, object What)> Sent { get; } = [];

        /// <summary>
        /// Only these names count as installed, and Office is also the default.
        /// </summary>
        public IReadOnlyList<string> List() => ["TM-T20", "Office"];
        public string? DefaultPrinter() => "Office";
        public DeviceStatus Check(string printerName) => State;
        public Task PrintReceiptAsync(PrintJob job, Receipt receipt, ReceiptPaper paper, CancellationToken cancellationToken = default) => Take(job, receipt);
        public Task PrintReportAsync(PrintJob job, ReportPages pages, CancellationToken cancellationToken = default) => Take(job, pages);
        public Task PrintReceiptOnPageAsync(PrintJob job, Receipt receipt, ReceiptPaper paper, string? heading, CancellationToken cancellationToken = default) => Take(job, receipt);
        public Task PrintChecksAsync(PrintJob job, CheckPages pages, CancellationToken cancellationToken = default) => Take(job, pages);
        public Task SendRawAsync(PrintJob job, byte[] bytes, CancellationToken cancellationToken = default) => Take(job, bytes);
        /// <summary>
        /// Every raw query answers with the single byte 0x16.
        /// </summary>
        public Task<byte[]> QueryRawAsync(PrintJob job, byte[] query, int replyLength, CancellationToken cancellationToken = default) => Task.FromResult<byte[]>([0x16]);

        private Task Take(PrintJob job, object what)
        {
            // Throws before recording, so a failed job leaves Sent unchanged.
            if (Fails is { } failure) throw failure;
            Sent.Add((job, what));
            return Task.CompletedTask;
        }
    }

    private static readonly Receipt Slip = new(new InvoiceNumber(1, 1042), [new("Booth 12 teapot  18.00")], 42);

    private static WindowsReceiptPrinter Receipts(Queue queue, PluginOptions? options = null) =>
        new(new ReceiptPrinterSettings(WindowsPrinterPlugins.EscPosReceiptId, options ?? PluginOptions.Empty, "TM-T20", ReceiptPrintPath.RawEscPos),
            ReceiptPrintPath.RawEscPos, queue);

    /// <summary>
    /// Empty settings give the default kick. Both pins sends that kick twice, with the second
    /// copy's third byte set to 01. kick-on-ms=100 changes only the fourth byte of the default,
    /// from 19 to 32. kick-bytes=07 is sent exactly as given.
    /// </summary>
    [Theory]
    [InlineData("", "1B 70 00 19 FA")]
    [InlineData("drawer-pin=Pin 5;kick-command=DLE DC4 (real-time);kick-on-ms=250", "10 14 01 01 03")]
    [InlineData("drawer-pin=Both pins", "1B 70 00 19 FA 1B 70 01 19 FA")]
    [InlineData("kick-bytes=1B 70 00 19 FA;kick-on-ms=100", "1B 70 00 32 FA")]
    [InlineData("kick-bytes=07", "07")]
    public async Task The_drawer_kick_sends_the_bytes_the_settings_build(string settings, string hex)
    {
        // Settings are key=value pairs split on ';', so an empty string yields
        // PluginOptions.Empty.
        var options = settings.Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Aggregate(PluginOptions.Empty, (o, pair) => o.With(pair.Split('=')[0], pair.Split('=')[1]));
        var queue = new Queue();

        var result = await Receipts(queue, options).KickDrawerAsync();

        Assert.True(result.Succeeded, result.Message);
        // A kick is one raw job that carries only the kick bytes.
        Assert.Equal(hex, DrawerKick.Hex((byte[])Assert.Single(queue.Sent).What));
    }

    [Fact]
    public async Task A_receipt_on_the_raw_road_goes_as_escpos_and_a_printer_out_of_paper_takes_nothing()
    {
        var queue = new Queue();
        var printer = Receipts(queue);

        Assert.True((await printer.PrintAsync(Slip)).Succeeded);
        var bytes = (byte[])Assert.Single(queue.Sent).What;
        // Only the fixed leading and trailing bytes are checked, not the text between them.
        Assert.Equal([0x1B, (byte)'@'], bytes[..2]);
        Assert.Equal([0x1D, (byte)'V', 66, 0], bytes[^4..]);

        queue.State = new DeviceStatus(DeviceState.Error, "is out of paper");
        var refused = await printer.PrintAsync(Slip);

        Assert.False(refused.Succeeded);
        // The refusal message joins the printer name with the status detail.
        Assert.Contains("TM-T20 is out of paper", refused.Message);
        // Still only the job from the first print; nothing was added for the refused one.
        Assert.Single(queue.Sent);
    }

    [Fact]
    public async Task A_problem_the_print_system_reports_is_a_failed_job_that_stays_on_the_status()
    {
        var queue = new Queue { Fails = new PrinterProblemException(DeviceState.Offline, "is offline") };
        var printer = new WindowsReportPrinter(new ReportPrinterSettings(WindowsPrinterPlugins.ReportId, PluginOptions.Empty, "Office"), queue);

        var result = await printer.PrintAsync(new ReportDocument("Z report", ["Cash  120.00"]));

        Assert.False(result.Succeeded);
        Assert.Contains("Office is offline", result.Message);
        // The thrown problem's state becomes the printer's status after the failed job.
        Assert.Equal(DeviceState.Offline, printer.Status.State);
    }

    [Fact]
    public async Task A_report_printer_named_but_not_installed_fails_at_once_and_one_not_ready_still_queues()
    {
        var queue = new Queue();
        var missing = new WindowsReportPrinter(new ReportPrinterSettings(WindowsPrinterPlugins.ReportId, PluginOptions.Empty, "Gone"), queue);
        // Gone is not among the listed printers, so the job fails without reaching the queue.
        Assert.Contains("Gone is not installed", (await missing.PrintAsync(new ReportDocument("Z report", []))).Message);
        Assert.Empty(queue.Sent);

        // Unlike the receipt printer above, an error status on a report printer does not stop the
        // job from being queued.
        queue.State = new DeviceStatus(DeviceState.Error, "is paused in Windows");
        var paused = new WindowsReportPrinter(new ReportPrinterSettings(WindowsPrinterPlugins.ReportId, PluginOptions.Empty, "Office"), queue);
        var result = await paused.PrintAsync(new ReportDocument("Z report", []));

        Assert.True(result.Succeeded);
        Assert.Contains("prints when that is fixed", result.Message);
        Assert.Equal(DeviceState.Error, paused.Status.State);
    }
}
