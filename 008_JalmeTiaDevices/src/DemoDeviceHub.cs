using JalmeTia.Core;
using JalmeTia.Core.Checks;
using JalmeTia.Core.Receipts;
using JalmeTia.Core.Reporting;
using JalmeTia.Devices.Drawers;
using JalmeTia.Devices.Settings;

namespace JalmeTia.Devices;

/// <summary>
/// Dress-rehearsal decorator over the real device hub. It delegates everything to the inner
/// hub except the three print devices. It wraps those so that every job they carry is
/// stamped through DemoMark on the way out.
///
/// The whole device is wrapped, not just one printer implementation. PrintReceiptAsync lives
/// on IReportPrinter, so the copy reprints are stamped as well. Drawers, the payment terminal
/// and the settings plumbing are untouched.
///
/// UnprintedReceipts is never stamped and is the same instance as the inner hub's. A demo
/// receipt must never be mistaken for a real one.
/// </summary>
public sealed class DemoDeviceHub : IDeviceHub
{
    public DemoDeviceHub(IDeviceHub inner)
    {
        // Every member reads Inner, so a null hub is refused here instead of failing on first use.
        Inner = inner ?? throw new ArgumentNullException(nameof(inner));
    }

    /// <summary>The real hub this decorator wraps.</summary>
    public IDeviceHub Inner { get; }

    /// <summary>
    /// One wrapper per inner printer, held and reused. Building it inside the getter would hand
    /// each consumer its own stamping wrapper, and reference comparisons would then see a
    /// change on every read. The reference-equality guard makes sure that a printer swapped in
    /// the inner hub gets a fresh wrapper, so DemoMark never falls off silently.
    /// </summary>
    private (IReceiptPrinter, IReceiptPrinter)? _receipt;
    private (IReportPrinter, IReportPrinter)? _report;
    private (ICheckPrinter, ICheckPrinter)? _check;

    public IReceiptPrinter ReceiptPrinter => Wrap(ref _receipt, Inner.ReceiptPrinter, p => new DemoReceiptPrinter(p));
    public ICashDrawer CashDrawer => Inner.CashDrawer;
    public IPaymentTerminal PaymentTerminal => Inner.PaymentTerminal;
    public IReportPrinter ReportPrinter => Wrap(ref _report, Inner.ReportPrinter, p => new DemoReportPrinter(p));
    public ICheckPrinter CheckPrinter => Wrap(ref _check, Inner.CheckPrinter, p => new DemoCheckPrinter(p));
    public DeviceConfiguration Configuration => Inner.Configuration;
    public UnprintedReceipts Unprinted => Inner.Unprinted;
    public DrawerWatch DrawerWatch => Inner.DrawerWatch;
    /// <summary>
    /// The setter writes to the inner hub and nothing is kept here, so both hubs always read the
    /// same value.
    /// </summary>
    public Func<bool> DeveloperOptions { get => Inner.DeveloperOptions; set => Inner.DeveloperOptions = value; }
    public PaymentGuard PaymentGuard { get => Inner.PaymentGuard; set => Inner.PaymentGuard = value; }

    /// <summary>
    /// The wrapper forwards the inner hub's event instead of declaring its own. Subscriptions
    /// added here therefore fire exactly when the inner hub raises it.
    /// </summary>
    public event EventHandler? Changed
    {
        add => Inner.Changed += value;
        remove => Inner.Changed -= value;
    }

    /// <summary>
    /// Applied to the inner hub; any printer it replaces is rewrapped on the next read through the
    /// getters.
    /// </summary>
    public void Apply(DeviceConfiguration configuration) => Inner.Apply(configuration);

    /// <summary>
    /// held pairs the inner printer last seen with the wrapper built for it; null means none has
    /// been built yet.
    /// </summary>
    private static T Wrap<T>(ref (T Inner, T Wrapped)? held, T current, Func<T, T> stamp) where T : class
    {
        // ReferenceEquals rather than Equals, so a replacement printer that compares equal still
        // gets its own wrapper.
        if (held is { Inner: var inner, Wrapped: var wrapped } && ReferenceEquals(inner, current))
            return wrapped!;

        var fresh = stamp(current);
        // The old pair is overwritten, and its wrapper keeps forwarding to the printer it was
        // built for.
        held = (current, fresh);
        return fresh;
    }

    /// <summary>
    /// Forwards IDevice to the wrapped device. IsSimulated is carried over deliberately: it
    /// names the transport, not the payload, so a demo over real hardware still reads as real.
    /// </summary>
    private abstract class Passthrough : IDevice
    {
        private readonly IDevice _device;

        protected Passthrough(IDevice device) => _device = device;

        public DeviceKind Kind => _device.Kind;
        public string DisplayName => _device.DisplayName;
        public DeviceStatus Status => _device.Status;
        public bool IsSimulated => _device.IsSimulated;
        /// <summary>
        /// Handlers are attached to the inner device, so the sender they see is whatever that
        /// device passes, not this wrapper.
        /// </summary>
        public event EventHandler? StatusChanged
        {
            add => _device.StatusChanged += value;
            remove => _device.StatusChanged -= value;
        }
    }

    private sealed class DemoReceiptPrinter : Passthrough, IReceiptPrinter
    {
        private readonly IReceiptPrinter _printer;
        /// <summary>
        /// base and _printer hold the same object; the typed field reaches the print commands.
        /// </summary>
        public DemoReceiptPrinter(IReceiptPrinter printer) : base(printer) => _printer = printer;
        public int CharactersPerLine => _printer.CharactersPerLine;
        public int CharactersFor(ReceiptTextSize size) => _printer.CharactersFor(size);
        public bool PrintsLogo => _printer.PrintsLogo;
        /// <summary>
        /// Only the print call stamps; width and logo queries return the real printer's answers
        /// unchanged.
        /// </summary>
        public Task<DeviceResult> PrintAsync(Receipt receipt, CancellationToken cancellationToken = default)
            => _printer.PrintAsync(DemoMark.Stamp(receipt), cancellationToken);
    }

    private sealed class DemoReportPrinter : Passthrough, IReportPrinter
    {
        private readonly IReportPrinter _printer;
        public DemoReportPrinter(IReportPrinter printer) : base(printer) => _printer = printer;
        public Task<DeviceResult> PrintAsync(ReportDocument report, CancellationToken cancellationToken = default)
            => _printer.PrintAsync(DemoMark.Stamp(report), cancellationToken);
        /// <summary>
        /// The reason text passes through as given; only the receipt is stamped.
        /// </summary>
        public Task<DeviceResult> PrintReceiptAsync(Receipt receipt, string reason, CancellationToken cancellationToken = default)
            => _printer.PrintReceiptAsync(DemoMark.Stamp(receipt), reason, cancellationToken);
    }

    private sealed class DemoCheckPrinter : Passthrough, ICheckPrinter
    {
        private readonly ICheckPrinter _printer;
        public DemoCheckPrinter(ICheckPrinter printer) : base(printer) => _printer = printer;
        public CheckStock Stock => _printer.Stock;
        public Task<DeviceResult> PrintAsync(CheckPages pages, CancellationToken cancellationToken = default)
            => _printer.PrintAsync(DemoMark.Stamp(pages), cancellationToken);
    }
}
