using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Checks;
using JalmeTia.Core.Plugins;
using JalmeTia.Core.Receipts;
using JalmeTia.Core.Security;
using JalmeTia.Devices;
using JalmeTia.Devices.Drawers;
using JalmeTia.Devices.Payments;
using JalmeTia.Devices.Printing;
using JalmeTia.Devices.Settings;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Settings;

/// <summary>
/// One device in Settings: the card below lets the operator pick which thing
/// drives it, fill in THAT thing's own fields, and run a real test. The fields
/// shown are whatever the chosen plugin declares - the form has no device list
/// of its own.
/// </summary>
public sealed partial class DeviceEditorViewModel : ObservableObject
{
    /// <summary>
    /// How long after pulsing the drawer its sensor is read: a switch that is
    /// still bouncing would name a drawer as closed when it is open.
    /// </summary>
    public static readonly TimeSpan SensorSettle = TimeSpan.FromMilliseconds(500);

    /// <summary>What every register does when no plugin is chosen for a device.</summary>
    public const string NotSetUpLabel = "Not set up";

    /// <summary>For a drawer whose device reports no sensor.</summary>
    public const string NoSensor = "Does not report whether it is open: no warning when it "
        + "is left open, and no sale waits for it. A drawer with an open switch can be "
        + "read: see its sensor setting (on the receipt printer, for a drawer plugged into it).";

    /// <summary>For the separate card machine, which the register never talks to.</summary>
    public const string SeparateCardMachineHint = "The register does not talk to the "
        + "card machine. At payment it shows the amount; the cashier types it into the "
        + "card machine and presses Enter when it approves (Esc if it is declined). "
        + "Nothing about the card is asked for or kept - the sale records only that "
        + "this much was paid by card, on the separate machine.";

    private readonly DeviceCatalog _catalog;
    private readonly DeviceSettings _original;

    /// <summary>For the heading and the messages that name this device.</summary>
    public string Title { get; }

    public DeviceKind Kind { get; }

    /// <summary>The normal way to leave a device unconfigured.</summary>
    public bool IsNotSetUp => SelectedPlugin is null || SelectedPlugin.Value == "";

    /// <summary>Nothing, then every plugin that configures this kind.</summary>
    public IReadOnlyList<Choice<string>> Plugins { get; }

    [ObservableProperty]
    public partial Choice<string>? SelectedPlugin { get; set; }

    /// <summary>What the chosen plugin's own settings form declares, as fields.</summary>
    public PluginOptionsEditor Options { get; }

    public IReadOnlyList<Choice<ReceiptPrintPath>> PrintPaths { get; } =
        [
            new(ReceiptPrintPath.WindowsDriver, "Rendered through the Windows driver (any printer)"),
            new(ReceiptPrintPath.RawEscPos, "Raw ESC/POS (printers that speak it)"),
        ];

    /// <summary>The same word <see cref="JalmeTia.Devices.Settings.CashDrawerSettings.OpenMethod"/> speaks.</summary>
    public IReadOnlyList<Choice<DrawerOpenMethod>> OpenMethods { get; } =
        [
            new(DrawerOpenMethod.ReceiptPrinterKick, "Kick through the receipt printer"),
            new(DrawerOpenMethod.DirectPort, "Its own port"),
            new(DrawerOpenMethod.None, "No drawer at this register"),
        ];

    public IReadOnlyList<string> Printers { get; }

    /// <summary>Whether the printer picker is shown at all.</summary>
    public bool ShowsPrinter => !IsNotSetUp && Kind is DeviceKind.ReceiptPrinter
        or DeviceKind.ReportPrinter or DeviceKind.CheckPrinter;

    [ObservableProperty]
    public partial string? PrinterName { get; set; }

    /// <summary>
    /// Called at test time, so the alignment page carries the store name current then.
    /// </summary>
    public Func<string> StoreName { get; init; } = () => string.Empty;

    public Func<ReceiptLogo?> Logo { get; init; } = () => null;

    /// <summary>
    /// Who the drawer test reports as having opened it, unless a locked register's
    /// authorization names someone else.
    /// </summary>
    public Func<string> By { get; set; } = () => "unknown";

    /// <summary>
    /// Whether the print path can be chosen: a plugin with a fixed path decides it itself.
    /// </summary>
    public bool ShowsPrintPath => Kind == DeviceKind.ReceiptPrinter
        && !IsNotSetUp && _catalog.Find(Kind, SelectedPlugin!.Value) is not IFixedReceiptPath;

    [ObservableProperty]
    public partial ReceiptPrintPath PrintPath { get; set; }

    /// <summary>The open method is not offered: the chosen drawer plugin decides it.</summary>
    public bool ShowsOpenMethod => false;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsPort))]
    public partial DrawerOpenMethod OpenMethod { get; set; }

    /// <summary>Whether the drawer's own port is asked for: only when its plugin uses one.</summary>
    public bool ShowsPort => Kind == DeviceKind.CashDrawer && !IsNotSetUp
        && _catalog.Find(Kind, SelectedPlugin!.Value) is IDrawerPlugin { UsesPort: true };

    [ObservableProperty]
    public partial string? Port { get; set; }

    /// <summary>The chosen payment terminal's or cash drawer's note, for its card.</summary>
    public string Hint => Kind switch
    {
        DeviceKind.PaymentTerminal when SelectedPlugin?.Value is "separate-card-machine"
            => SeparateCardMachineHint,
        DeviceKind.PaymentTerminal when SelectedPlugin is { } t
            && PaymentCapabilities.Of(_catalog.Find(Kind, t.Value)) is { } caps
            => caps.Describe() + ((_catalog.Find(Kind, t.Value) as IPaymentTerminalPlugin)?.SetupHint() is { } setup ? " " + setup : string.Empty),
        DeviceKind.CashDrawer when SelectedPlugin is { } d
            && _catalog.Find(Kind, d.Value) is IDrawerPlugin drawer => drawer.Hint(),
        _ => string.Empty,
    };

    /// <summary>
    /// What the chosen drawer reads of itself, from the device its plugin builds -
    /// so a plugin's sensor appears here without this editor changing. Empty when
    /// this is not a configured drawer; <see cref="NoSensor"/> when the device
    /// names no sensor or the current settings cannot build it.
    /// </summary>
    public string SensorText
    {
        get
        {
            if (Kind != DeviceKind.CashDrawer || IsNotSetUp
                || _catalog.Find(Kind, SelectedPlugin!.Value) is not { } plugin)
            {
                return string.Empty;
            }

            string? sensor;
            try
            {
                // Building from half-filled settings may throw. These three exception types are
                // shown as "no sensor" rather than failing the binding; any other exception leaves
                // the getter.
                sensor = plugin.Create(Build()) switch
                {
                    ICashDrawer d => d.Sensor,
                    _ => null,
                };
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or FormatException)
            {
                sensor = null;
            }

            return sensor is null
                ? NoSensor
                : $"Reports whether it is open: {sensor}. Settings' test (Alt-T) opens it "
                  + "and says what the sensor then reads.";
        }
    }

    /// <summary>
    /// Whether the card below offers its test button: a receipt printer, a drawer,
    /// a report or check printer, and a payment terminal whose plugin offers one
    /// (<see cref="IDevicePlugin.OffersTest"/>). Exactly what <see cref="TestAsync"/> can do.
    /// </summary>
    public bool ShowsTest => !IsNotSetUp && (Kind is DeviceKind.ReceiptPrinter or DeviceKind.CashDrawer
        or DeviceKind.ReportPrinter or DeviceKind.CheckPrinter
        || (Kind is DeviceKind.PaymentTerminal && _catalog.Find(Kind, SelectedPlugin!.Value)?.OffersTest == true));

    /// <summary>The test button's caption.</summary>
    public string TestLabel => Kind switch
    {
        DeviceKind.CashDrawer => "_Test: open the drawer (Alt-T)",
        DeviceKind.PaymentTerminal => "_Test: check the card terminal is online - nothing is charged (Alt-T)",
        DeviceKind.CheckPrinter => "_Test: print the alignment page on plain paper (Alt-T)",
        _ => "_Test: print a test page (Alt-T)",
    };

    /// <summary>The same caption, naming the device, for a button above the fields.</summary>
    public string TestLabelAtTop => Kind switch
    {
        DeviceKind.CashDrawer => "_Test the cash drawer: open it (Alt-T)",
        DeviceKind.PaymentTerminal => "_Test the card terminal: check it is online - nothing is charged (Alt-T)",
        DeviceKind.ReportPrinter => "_Test the report printer: print a test page (Alt-T)",
        DeviceKind.CheckPrinter => "_Test the check printer: print the alignment page on plain paper (Alt-T)",
        _ => "_Test the receipt printer: print a test page (Alt-T)",
    };

    /// <summary>
    /// Told what the drawer test did and by whom, after every drawer test.
    /// </summary>
    public Action<string>? DrawerTested { get; set; }

    /// <summary>
    /// Asked for when the drawer test runs against a locked register: opening a
    /// drawer is <see cref="Permission.DrawerTest"/>. Without it, a locked register's
    /// drawer is not opened.
    /// </summary>
    public Func<Permission, string, Task<AuthorizationResult>>? Authorize { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Editable))]
    [NotifyPropertyChangedFor(nameof(TestLocked))]
    public partial bool Locked { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TestLocked))]
    public partial bool TestableWhileLocked { get; set; }

    /// <summary>
    /// When true, the test is refused while the register is locked. TestableWhileLocked lifts the
    /// lock for the test only, not for editing.
    /// </summary>
    public bool TestLocked => Locked && !TestableWhileLocked;

    public bool Editable => !Locked;

    public IAsyncRelayCommand TestCommand { get; }

    [ObservableProperty]
    public partial string TestResult { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial bool TestFailed { get; private set; }

    public DeviceEditorViewModel(string title, DeviceCatalog catalog,
        DeviceSettings current, IReadOnlyList<string> printers,
        IFolderOpener? folders = null, Core.Security.ISecretProtector? secrets = null,
        bool developerOptions = false)
    {
        Options = new(folders, secrets, developerOptions);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(current);

        Title = title;
        Kind = current.Kind;
        _catalog = catalog;
        _original = current;
        Printers = printers;

        // Created before SelectedPlugin is assigned, because the plugin-change handler calls
        // NotifyCanExecuteChanged on it. Its condition is ShowsTest combined with the same rule as
        // TestLocked.
        TestCommand = new AsyncRelayCommand(TestAsync,
            () => ShowsTest && (!Locked || TestableWhileLocked));

        // The empty id comes first. OrderBy puts real plugins (IsSimulated false) before simulated
        // ones and keeps the catalog order within each group.
        var choices = new List<Choice<string>> { new("", NotSetUpLabel) };
        choices.AddRange(catalog.For(Kind)
            .OrderBy(p => p.IsSimulated)
            .Select(p => new Choice<string>(p.Id, p.DisplayName)));
        Plugins = [.. choices];

        switch (current)
        {
            case ReceiptPrinterSettings r: PrinterName = r.PrinterName; PrintPath = r.PrintPath; break;
            case ReportPrinterSettings r: PrinterName = r.PrinterName; break;
            case CheckPrinterSettings r: PrinterName = r.PrinterName; break;
            case CashDrawerSettings d: OpenMethod = d.OpenMethod; Port = d.Port; break;
        }

        // Falls back to the first entry, "Not set up", when the stored plugin id is not in the
        // catalog. The assignment runs OnSelectedPluginChanged, which reads _original, Options and
        // TestCommand, so it must stay after all three are set.
        SelectedPlugin = Plugins.FirstOrDefault(p => p.Value == current.PluginId) ?? Plugins.FirstOrDefault();
    }

    /// <summary>
    /// The first reason <see cref="Build"/>'s device cannot stand - naming this device before
    /// the problem's own words, so the operator reads which card to fix. It is what
    /// <see cref="TestAsync"/> checks first. <see langword="null"/> when the device can run
    /// as configured.
    /// </summary>
    public string? Validate()
    {
        // "Not set up" has the empty id, not null, so it passes here. ShowsPrinter and ShowsPort
        // are false for it, so an unconfigured device can validate to null.
        if (SelectedPlugin is null)
        {
            return Title + ": choose what drives it.";
        }

        if (ShowsPrinter && string.IsNullOrWhiteSpace(PrinterName))
        {
            return Title + ": choose a printer.";
        }

        if (ShowsPort && string.IsNullOrWhiteSpace(Port))
        {
            return Title + ": enter the drawer's port.";
        }

        if (Options.Problem is { } options)
        {
            return Title + ": " + options;
        }

        // Check printer options are checked a second time, against their own rules, after the
        // plugin's generic field problems.
        if (Kind == DeviceKind.CheckPrinter
            && CheckPrinterOptions.Problem(Options.ToOptions()) is { } checkSetting)
        {
            return Title + ": " + checkSetting;
        }

        // For a cash drawer, Build returns CashDrawerSettings, so the cast holds. A plugin that is
        // not an IDrawerPlugin, or that reports no problem, gives null.
        return Kind != DeviceKind.CashDrawer
            || _catalog.Find(Kind, SelectedPlugin.Value) is not IDrawerPlugin configurable
            || configurable.Problem((CashDrawerSettings)Build()) is not { } drawer
                ? null
                : $"{Title}: {drawer}.";
    }

    /// <summary>
    /// What the fields say, as the record the chosen plugin is built from. The options
    /// are carried only while their plugin is the one on screen: changing the plugin
    /// replaces the set ('a setting that does not apply to the chosen plugin is dropped
    /// on save'), so switching back cannot resurrect the other plugin's numbers.
    /// </summary>
    public DeviceSettings Build()
    {
        // No selection builds with the empty id, the same as "Not set up".
        var id = SelectedPlugin?.Value ?? string.Empty;
        var options = Options.ToOptions();
        return Kind switch
        {
            DeviceKind.ReceiptPrinter => new ReceiptPrinterSettings(id, options, PrinterName, PrintPath),
            DeviceKind.CashDrawer => new CashDrawerSettings(id, options,
                _catalog.Find(Kind, id) is { } d ? DrawerPlugins.MethodOf(d) : OpenMethod,
                ShowsPort ? Port?.Trim() : null),
            DeviceKind.ReportPrinter => new ReportPrinterSettings(id, options, PrinterName),
            DeviceKind.CheckPrinter => new CheckPrinterSettings(id, options, PrinterName),
            _ => new PaymentTerminalSettings(id, options),
        };
    }

    /// <summary>
    /// Builds the plugin's own device and asks it whether it stands. Nothing is
    /// saved, and a drawer test opens the drawer - which is its point, and is not
    /// a sale.
    /// </summary>
    private async Task TestAsync()
    {
        // Before anything is built: a setting that cannot stand is reported by the
        // device's name, so the operator reads which card to fix.
        if (Validate() is { } options)
        {
            TestResult = options;
            TestFailed = true;
            return;
        }

        // Configuring the drawer sends nothing to it; the test below pulses it, so a
        // locked register's operator is asked first.
        var who = By();
        // Only the drawer test asks for authorization. Printer and terminal tests run whenever
        // TestCommand can execute, which under a lock needs TestableWhileLocked.
        if (Kind == DeviceKind.CashDrawer && Locked)
        {
            if (Authorize is null)
            {
                TestResult = "Not opened: unlock Settings (Alt-U) to test the drawer.";
                TestFailed = true;
                return;
            }

            var ok = await Authorize(Permission.DrawerTest, "Opening the cash drawer to test it");
            if (!ok.Granted)
            {
                TestResult = "Not opened: " + ok.Refusal;
                TestFailed = true;
                return;
            }
            // The authorizing operator replaces By(), for example "<name>, admin PIN" when an
            // admin PIN was entered.
            who = ok.AdminPinEntered ? ok.Operator.Name + ", admin PIN" : ok.Operator.Name;
        }

        // An empty or unknown id gives a null plugin and a null device, which lands in the "no
        // test" arm below.
        var plugin = _catalog.Find(Kind, SelectedPlugin!.Value);
        TestResult = "Testing...";

        DeviceResult result;
        try
        {
            var now = DateTimeOffset.Now;
            var device = plugin?.Create(Build());
            result = device switch
            {
                IReceiptPrinter printer => await printer.PrintAsync(
                    TestPages.Receipt(PrinterName ?? printer.DisplayName,
                        ReceiptPaper.All.FirstOrDefault(p => p.Characters == printer.CharactersPerLine)
                            ?? ReceiptPaper.Mm80,
                        now, Logo()), CancellationToken.None),
                IReportPrinter report => await report.PrintAsync(
                    TestPages.Report(PrinterName ?? report.DisplayName, now), CancellationToken.None),
                ICheckPrinter checks => await checks.PrintAsync(
                    new CheckPages("Check alignment test",
                    [
                        CheckLayout.AlignmentPage(checks.Stock, StoreName(), BusinessDate.Of(now)),
                    ]),
                    CancellationToken.None),
                ICashDrawer drawer => await OpenAndReadAsync(drawer),
                IPaymentTerminalCheck terminal => await terminal.CheckAsync(CancellationToken.None),
                _ => DeviceResult.Failed("This device has no test."),
            };
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            result = DeviceResult.Failed(ex.Message);
        }

        TestResult = result.Message;
        TestFailed = !result.Succeeded;

        // Every drawer test is reported, opened or not, with who ran it.
        if (Kind == DeviceKind.CashDrawer)
        {
            // For example: "cash drawer test failed: <message> (by <who>)".
            DrawerTested?.Invoke((result.Succeeded ? "cash drawer opened by a device test"
                : "cash drawer test failed: " + result.Message) + " (by " + who + ")");
        }
    }

    /// <summary>
    /// Pulses the drawer, then - when the device has a sensor - reads what it says
    /// after <see cref="SensorSettle"/>, so a drawer still moving is not named closed.
    /// </summary>
    private static async Task<DeviceResult> OpenAndReadAsync(ICashDrawer drawer)
    {
        var opened = await drawer.OpenAsync(new DrawerRequest("test from Settings", null), CancellationToken.None);
        // When the pulse failed or the drawer has no sensor, the open result is returned as is and
        // no time is spent waiting.
        if (!opened.Succeeded || drawer.Sensor is null)
        {
            return opened;
        }

        // Waits 500 ms before reading, so a drawer still sliding open is not read as closed.
        await Task.Delay(SensorSettle);
        var reading = await drawer.ReadAsync(CancellationToken.None);
        var tail = reading.Position switch
        {
            DrawerPosition.Open =>
                $"Its sensor reads open ({reading.Detail}) - right.",
            DrawerPosition.Closed =>
                $"Its sensor reads closed ({reading.Detail}). If the drawer is open, "
                + $"change \"The drawer is open when\"; if it did not open, check the kick.",
            _ =>
                $"Its sensor could not be read: {reading.Detail}.",
        };
        // Success reflects the pulse only. A closed or unreadable sensor is added to the message
        // as advice and does not turn the test into a failure.
        return DeviceResult.Ok(opened.Message + " " + tail);
    }

    partial void OnSelectedPluginChanged(Choice<string>? value)
    {
        // Each plugin's own settings, read back for the one on screen - a plugin
        // with no settings of its own reads back as nothing. Its own defaults only
        // when this plugin is not the one the device stores:
        // 'a setting that does not apply to the chosen plugin is dropped on save'.
        var plugin = value is null ? null : _catalog.Find(Kind, value.Value);
        // The stored options are loaded only when the chosen plugin is the one the device stores.
        // Any other plugin starts from empty options, so its own defaults apply and switching back
        // and forth never carries numbers across.
        Options.Load(plugin?.Options ?? [],
            plugin?.Id == _original.PluginId ? _original.Options : PluginOptions.Empty);
        // Any option may change what the drawer's sensor reads.
        foreach (var option in Options.Items)
        {
            // These handlers are attached to the items of the load just made. Each option value
            // change raises SensorText, whose getter rebuilds the device from Build() and so picks
            // up the new setting.
            option.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(OptionEditorViewModel.Value))
                {
                    OnPropertyChanged(nameof(SensorText));
                }
            };
        }

        // A fixed-path plugin overwrites PrintPath, so Build records that plugin's path even
        // though ShowsPrintPath hides the picker.
        if (plugin is IFixedReceiptPath fixedPath)
        {
            PrintPath = fixedPath.Path; // a setting the chosen plugin draws its path from
        }

        // The Shows*, Hint and SensorText members are computed, not stored, so the view only hears
        // of a plugin change through these notifications. A new derived member that reads
        // SelectedPlugin needs adding here.
        foreach (var property in new[] { nameof(IsNotSetUp), nameof(ShowsPrinter),
            nameof(ShowsPrintPath), nameof(ShowsOpenMethod), nameof(ShowsPort), nameof(ShowsTest),
            nameof(Hint), nameof(SensorText) })
        {
            OnPropertyChanged(property);
        }

        TestCommand.NotifyCanExecuteChanged();
        // The previous result described the previous plugin's device.
        TestResult = string.Empty;
    }

    partial void OnLockedChanged(bool value) => TestCommand.NotifyCanExecuteChanged();

    partial void OnTestableWhileLockedChanged(bool value) => TestCommand.NotifyCanExecuteChanged();
}
