using JalmeTia.Core.Plugins;
using JalmeTia.Devices.Printing;

namespace JalmeTia.Devices.Settings;

/// <summary>A device plug-in: builds one kind of device from its settings.</summary>
public interface IDevicePlugin
{
    string Id { get; }
    string DisplayName { get; }
    DeviceKind Kind { get; }

    bool IsSimulated => false;

    bool OffersTest => false;

    IReadOnlyList<PluginOptionDescriptor> Options { get; }

    /// <param name="settings">Already narrowed to <see cref="Kind"/>: a terminal plug-in is handed PaymentTerminalSettings, and so on.</param>
    IDevice Create(DeviceSettings settings);
}

/// <summary>
/// Knows which device plug-in answers for a kind and identifier.
/// </summary>
public sealed class DeviceCatalog
{
    readonly IReadOnlyList<IDevicePlugin> _plugins;

    public DeviceCatalog(IEnumerable<IDevicePlugin> plugins)
    {
        _plugins = [.. plugins];
        (DeviceKind kind, string id)? duplicate = _plugins.GroupBy(p => (p.Kind, p.Id)).FirstOrDefault(g => g.Count() > 1)?.Key;
        if (duplicate is { } pair)
            throw new ArgumentException($"Two {pair.kind} plug-ins share the ID '{pair.id}'.");
    }

    /// <summary>In registration order.</summary>
    public IReadOnlyList<IDevicePlugin> For(DeviceKind kind)
        => [.. _plugins.Where(p => p.Kind == kind)];

    public IDevicePlugin? Find(DeviceKind kind, string pluginId)
        => _plugins.FirstOrDefault(p => p.Kind == kind && string.Equals(p.Id, pluginId, StringComparison.Ordinal));
}

public interface IDeviceHub
{
    IReceiptPrinter ReceiptPrinter { get; }
    ICashDrawer CashDrawer { get; }
    IPaymentTerminal PaymentTerminal { get; }
    IReportPrinter ReportPrinter { get; }
    /// <summary>The check printer.</summary>
    ICheckPrinter CheckPrinter { get; }
    /// <summary>What was asked for (Settings F12); what is actually there may be <see cref="UnconfiguredDevice"/>s.</summary>
    DeviceConfiguration Configuration { get; }

    void Apply(DeviceConfiguration configuration);

    /// <summary>Receipts that failed to print, most recent last.</summary>
    UnprintedReceipts Unprinted { get; }

    /// <summary>Whether plug-in options flagged <see cref="Core.Plugins.PluginOptionDescriptor.DeveloperOnly"/> are used.
    /// When false they are stripped from the settings before a device is built.</summary>
    Func<bool> DeveloperOptions { get; set; }

    /// <summary>What the payment terminal and the cash drawer consult before they are used.</summary>
    PaymentGuard PaymentGuard { get; set; }

    event EventHandler? Changed;

    /// <summary>Watches the cash drawer.</summary>
    /// <remarks>Default, so test doubles of the hub need not answer for it.</remarks>
    JalmeTia.Devices.Drawers.DrawerWatch DrawerWatch => JalmeTia.Devices.Drawers.DrawerWatch.None;
}

/// <summary>
/// Builds every device from its settings, through the loaded plug-ins, and folds the devices'
/// status changes into one Changed.
///
/// <see cref="CashDrawer"/> and <see cref="PaymentTerminal"/> are wrapped in <see cref="GuardedCashDrawer"/>
/// and <see cref="GuardedPaymentTerminal"/> when this hub is (re)applied; both consult <see cref="PaymentGuard"/>.
/// </summary>
public sealed class DeviceHub : IDeviceHub
{
    readonly DeviceCatalog _catalog;
    readonly DeviceLog? _log;
    readonly TimeProvider _time;
    readonly TerminalCalls _terminalCalls = new();

    /// <summary>Receipts that failed to print.</summary>
    public UnprintedReceipts Unprinted { get; } = new();
    /// <summary>
    /// The devices this hub is subscribed to, kept so Apply can unsubscribe them before replacing
    /// them.
    /// </summary>
    IDevice[] _devices = [];
    PaymentGuard _paymentGuard = Devices.PaymentGuard.None;
    Drawers.DrawerWatch _watch = Drawers.DrawerWatch.None;

    public Func<bool> DeveloperOptions { get; set; } = () => false;

    /// <summary><paramref name="time"/> is the clock the drawer watch runs on; the system clock when null.</summary>
    public DeviceHub(DeviceCatalog catalog, DeviceConfiguration configuration, DeviceLog? log = null, TimeProvider? time = null)
    {
        _catalog = catalog;
        _log = log;
        _time = time ?? TimeProvider.System;
        Configuration = configuration;
        // Placeholders only; Apply below assigns every device before the constructor returns.
        ReceiptPrinter = null!;
        CashDrawer = null!;
        PaymentTerminal = null!;
        ReportPrinter = null!;
        CheckPrinter = null!;
        // Subscribed once, here, because these outlive every Apply; the devices and the watch are
        // resubscribed on each Apply.
        Unprinted.Changed += OnStatusChanged;
        _terminalCalls.Changed += OnStatusChanged;
        // The constructor ends by calling Apply, so it raises Changed while nobody can have
        // subscribed yet.
        Apply(configuration);
    }

    public IReceiptPrinter ReceiptPrinter { get; private set; }
    public ICashDrawer CashDrawer { get; private set; }
    public IPaymentTerminal PaymentTerminal { get; private set; }
    public IReportPrinter ReportPrinter { get; private set; }
    public ICheckPrinter CheckPrinter { get; private set; }
    public DeviceConfiguration Configuration { get; private set; }
    public Drawers.DrawerWatch DrawerWatch => _watch;

    public event EventHandler? Changed;

    public PaymentGuard PaymentGuard
    {
        get => _paymentGuard;
        set => _paymentGuard = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>
    /// Rebuilds all devices and raises Changed. A device whose plug-in is not loaded is left
    /// unconfigured rather than stopping the others: a register must still ring when the printer
    /// plug-in is absent.
    /// </summary>
    public void Apply(DeviceConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // Unhooked first, so devices from an earlier configuration stop raising this hub's
        // Changed.
        foreach (IDevice device in _devices) device.StatusChanged -= OnStatusChanged;

        Configuration = configuration;
        ReceiptPrinter = Build<IReceiptPrinter>(configuration.ReceiptPrinter) ?? new UnconfiguredDevice(DeviceKind.ReceiptPrinter);

        ICashDrawer rawDrawer = Build<ICashDrawer>(configuration.CashDrawer) ?? new UnconfiguredDevice(DeviceKind.CashDrawer);
        // The watch is rebuilt against the new drawer: the old one's sensor state and schedules are the old drawer's.
        _watch.Changed -= OnStatusChanged;
        // Disposed before it is replaced, so its schedules stop; the first time it is
        // DrawerWatch.None.
        _watch.Dispose();
        // The watch gets the raw drawer, so its own use of the drawer is not subject to the
        // payment guard.
        _watch = new Drawers.DrawerWatch(rawDrawer, configuration.CashDrawer.Options, _time, _log);
        _watch.Changed += OnStatusChanged;

        CashDrawer = new GuardedCashDrawer(
            rawDrawer,
            () => PaymentGuard,
            // The watch is told of every opening the register makes itself.
            () => _watch.Opened());

        PaymentTerminal = new GuardedPaymentTerminal(
            Build<IPaymentTerminal>(configuration.PaymentTerminal) ?? new UnconfiguredDevice(DeviceKind.PaymentTerminal),
            () => PaymentGuard,
            _terminalCalls);

        ReportPrinter = Build<IReportPrinter>(configuration.ReportPrinter) ?? new UnconfiguredDevice(DeviceKind.ReportPrinter);
        CheckPrinter = Build<ICheckPrinter>(configuration.Checks) ?? new UnconfiguredDevice(DeviceKind.CheckPrinter);

        // Holds the guarded wrappers, so status events come through the wrappers.
        _devices = [ReceiptPrinter, CashDrawer, PaymentTerminal, ReportPrinter, CheckPrinter];
        foreach (IDevice device in _devices) device.StatusChanged += OnStatusChanged;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Null: no plug-in has this ID, or the plug-in built a device of another kind. A plug-in that
    /// accepts the ID but refuses these settings is not caught here, and throws.
    /// </summary>
    T? Build<T>(DeviceSettings settings) where T : class, IDevice
    {
        IDevicePlugin? plugin = _catalog.Find(settings.Kind, settings.PluginId);
        if (plugin is null) return null;

        // Fewer options than the plug-in offers is not an error: every option has a default. Options
        // flagged developer-only are stripped unless developer options are on.
        List<string> hidden = plugin.Options.Where(o => o.DeveloperOnly).Select(o => o.Key).ToList();
        // DeveloperOptions is asked on every build, so turning it on takes effect at the next
        // Apply.
        DeviceSettings configured = hidden.Count > 0 && !DeveloperOptions()
            ? settings with { Options = settings.Options.Without(hidden) }
            : settings;
        // Returns null when the plug-in builds a device of another kind; the caller then falls
        // back to an UnconfiguredDevice.
        return plugin.Create(configured) as T;
    }

    void OnStatusChanged(object? sender, EventArgs e) => Changed?.Invoke(this, EventArgs.Empty);
}
