using JalmeTia.Core.Checks;
using JalmeTia.Core.Receipts;
using JalmeTia.Core.Reporting;

namespace JalmeTia.Devices.Settings;

/// <summary>
/// What a device is while the shop has not chosen one: every call fails with a line the cashier can
/// do something about.
/// </summary>
public sealed class UnconfiguredDevice :
    IReceiptPrinter, ICashDrawer, IPaymentTerminal, IReportPrinter, ICheckPrinter
{
    const string ReceiptPrinterSetUp = "No receipt printer is set up.";
    const string CheckPrinterSetUp = "No check printer is set up.";
    const string CashDrawerSetUp = "No cash drawer is set up.";
    const string CardTerminalSetUp = "no card terminal is set up";
    const string ReportPrinterSetUp = "No report printer is set up.";

    public UnconfiguredDevice(DeviceKind kind) => Kind = kind;

    public DeviceKind Kind { get; }
    public string DisplayName => "Not set up";
    /// <summary>
    /// Every kind reports the same status, pointing the cashier to Settings.
    /// </summary>
    public DeviceStatus Status => new(DeviceState.NotConfigured, "not set up (Settings, F12)");
    public event EventHandler? StatusChanged { add { } remove { } }

    /// <summary>
    /// A failed result, not an exception, so the caller's normal failure path runs; for receipts
    /// that includes the unprinted list.
    /// </summary>
    public Task<DeviceResult> PrintAsync(Receipt receipt, CancellationToken cancellationToken = default)
        => Task.FromResult(DeviceResult.Failed(ReceiptPrinterSetUp));

    /// <summary>What the cashier reads when a check is printed and there is no printer.</summary>
    public Task<DeviceResult> PrintAsync(CheckPages pages, CancellationToken cancellationToken = default)
        => Task.FromResult(DeviceResult.Failed(CheckPrinterSetUp));

    /// <summary>Until a printer is chosen, checks use the default stock.</summary>
    public CheckStock Stock => CheckStock.Default;

    public Task<DeviceResult> OpenAsync(DrawerRequest? request = null, CancellationToken cancellationToken = default)
        => Task.FromResult(DeviceResult.Failed(CashDrawerSetUp));

    /// <summary>
    /// TerminalOffline rather than Declined: nothing was refused, there is simply no terminal to
    /// ask.
    /// </summary>
    public Task<PaymentOutcome> RequestPaymentAsync(PaymentRequest request, CancellationToken cancellationToken = default)
        => Task.FromResult<PaymentOutcome>(new PaymentOutcome.TerminalOffline(CardTerminalSetUp));

    public Task<PaymentOutcome> RequestRefundAsync(RefundRequest request, CancellationToken cancellationToken = default)
        => Task.FromResult<PaymentOutcome>(new PaymentOutcome.TerminalOffline(CardTerminalSetUp));

    public Task<DeviceResult> PrintAsync(ReportDocument report, CancellationToken cancellationToken = default)
        => Task.FromResult(DeviceResult.Failed(ReportPrinterSetUp));
}
