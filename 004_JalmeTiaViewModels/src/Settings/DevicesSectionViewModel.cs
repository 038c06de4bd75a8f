using JalmeTia.Core.Receipts;
using JalmeTia.Core.Security;
using JalmeTia.Data;
using JalmeTia.Devices;
using JalmeTia.Devices.Settings;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Settings;

/// <summary>The register's devices: the receipt, report and check printers, the cash drawer and the card terminal.</summary>
public sealed class DevicesSectionViewModel : SettingsSectionViewModel
{
    private readonly ISettingsStore _store;
    private readonly IDeviceHub _hub;
    public override bool OnCards => true;

    public DevicesSectionViewModel(ISettingsStore store, IDeviceHub hub, DeviceCatalog catalog,
        IInstalledPrinters printers, IFolderOpener? folders = null, ISecretProtector? secrets = null, bool developerOptions = false)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(printers);
        _store = store;
        // The hub is not null-checked, unlike the other dependencies, so a null hub only fails
        // when Apply connects the devices.
        _hub = hub;
        var devices = store.Devices;
        var installed = printers.List();
        // The printers can be tested while Settings is locked; whether the drawer can depends on Check (OnLockedChanged).
        ReceiptPrinter = new DeviceEditorViewModel("Receipt printer", catalog, devices.ReceiptPrinter, installed, folders, secrets, developerOptions) { TestableWhileLocked = true };
        CashDrawer = new DeviceEditorViewModel("Cash drawer", catalog, devices.CashDrawer, installed, folders, secrets, developerOptions);
        PaymentTerminal = new DeviceEditorViewModel("Card terminal", catalog, devices.PaymentTerminal, installed, folders, secrets, developerOptions);
        ReportPrinter = new DeviceEditorViewModel("Report printer (office)", catalog, devices.ReportPrinter, installed, folders, secrets, developerOptions) { TestableWhileLocked = true };
        // The store name and logo are read through delegates each time they are used, so a check
        // test uses the current store values rather than those at construction.
        CheckPrinter = new DeviceEditorViewModel("Check printer (vendor checks)", catalog, devices.Checks, installed, folders, secrets, developerOptions)
            { StoreName = () => store.Store.StoreName, Logo = () => store.Store.ReceiptLook.Logo, TestableWhileLocked = true };
        // A drawer test is recorded as a security event.
        CashDrawer.DrawerTested = what => RecordSecurity?.Invoke(what);
        // Every editor reads the section's current By when it needs it, so a later unlock is seen
        // without rewiring the editors.
        foreach (var device in Devices) device.By = () => By;
    }

    /// <summary>Handed to the drawer editor for its Test permission.</summary>
    public Func<Permission, string, Task<AuthorizationResult>>? Authorize { get => CashDrawer.Authorize; init => CashDrawer.Authorize = value; }

    public override bool CanEdit => ContentEditable;
    public override bool ShowsLock => false;

    /// <summary>The register's own permission check - decides whether the drawer's Test works while Settings is locked:
    /// it does when opening the drawer is allowed outright. Absent, the drawer's Test waits for the unlock.</summary>
    public Func<Permission, AccessDecision>? Check { get; init; }

    protected override void OnLockedChanged()
    {
        // Without a Check, or with any decision other than Allowed, the drawer's Test waits for
        // the unlock; the printers stay testable either way.
        CashDrawer.TestableWhileLocked = Check?.Invoke(Permission.DrawerTest).Kind == AccessKind.Allow;
        // The devices section never shows a lock itself, so its editors carry the lock state.
        foreach (var device in Devices) device.Locked = Locked;
    }

    /// <summary>Records a security event - what a drawer test reports.</summary>
    public Action<string>? RecordSecurity { get; init; }

    public override string Title => "Devices";

    /// <summary>The words this section is really called by, which its screen title does not say.</summary>
    public override string SearchTerms => "receipt printer report printer cash drawer card terminal check printer test";

    // One editor per device.
    public DeviceEditorViewModel ReceiptPrinter { get; }
    public DeviceEditorViewModel CashDrawer { get; }
    public DeviceEditorViewModel PaymentTerminal { get; }
    public DeviceEditorViewModel ReportPrinter { get; }
    public DeviceEditorViewModel CheckPrinter { get; }

    public IReadOnlyList<DeviceEditorViewModel> Devices => [ReceiptPrinter, CashDrawer, PaymentTerminal, ReportPrinter, CheckPrinter];

    /// <summary>
    /// Devices are validated in the order they are listed, and only the first problem is reported.
    /// </summary>
    public override string? Validate() => Devices.Select(d => d.Validate()).FirstOrDefault(p => p is not null);

    /// <summary>
    /// Each cast assumes the editor built the settings type for its own device; a mismatch throws
    /// InvalidCastException when the section is saved.
    /// </summary>
    public DeviceConfiguration Build() => new(
        (ReceiptPrinterSettings)ReceiptPrinter.Build(), (CashDrawerSettings)CashDrawer.Build(),
        (ReportPrinterSettings)ReportPrinter.Build(), (PaymentTerminalSettings)PaymentTerminal.Build(),
        (CheckPrinterSettings)CheckPrinter.Build());

    public override void Apply()
    {
        // Both the store and the hub are given this one built configuration, so what is saved and
        // what is connected are always the same.
        var configuration = Build();
        _store.Devices = configuration;     // remembered for next time...
        _hub.Apply(configuration);          // ...and connected right away
    }
}
