using JalmeTia.Core.Plugins;
using JalmeTia.Core.Receipts;
using JalmeTia.Devices.Drawers;
using JalmeTia.Devices.Settings;

namespace JalmeTia.Devices.Printing;

/// <summary>The shop's receipt printer.</summary>
/// <remarks><para>One printer, two roads, chosen per till from Settings:
/// <list type="number">
/// <item><b>Raw ESC/POS</b> - the receipt rendered into the printer's own bytes and sent through the driver untouched.</item>
/// <item><b>The driver's font</b> - the receipt printed through the driver.</item>
/// </list>
/// The drawer is kicked as the settings say, on the chosen pin with the chosen command, or with the printer's own bytes.</para>
/// <para>The printer's own drawer sensor can be read back (<see cref="ReadDrawerAsync"/>) when the settings ask for it.</para></remarks>
public sealed partial class WindowsReceiptPrinter : WindowsPrinterDevice, IReceiptPrinter, IPrinterDrawerKick
{
    /// <summary>
    /// The index into this list picks the pin, so the order must match the switch in the
    /// constructor: 0 is pin 2, 1 is pin 5, 2 is both.
    /// </summary>
    private static readonly string[] PinChoices = ["Pin 2", "Pin 5", "Both pins"];
    /// <summary>
    /// Only the second entry selects the real-time command; any other stored text falls back to ESC
    /// p.
    /// </summary>
    private static readonly string[] CommandChoices = ["ESC p", "DLE DC4 (real-time)"];

    /// <summary>The paper width - a plugin option with a choice list, so it renders as a combobox.</summary>
    public static readonly PluginOptionDescriptor PaperOption = new(
        "paper", "Paper width", PluginOptionType.Choice, ReceiptPaper.Mm80.Name,
        [.. ReceiptPaper.All.Select(p => p.Name)],
        "The width of the receipt roll. The receipt is laid out to fit it.");

    /// <summary>The drawer kick - a plugin option, so it shows on the settings screen.</summary>
    public static readonly PluginOptionDescriptor DrawerOption = new(
        "drawer-kick", "Drawer on this printer", PluginOptionType.Choice, "Send the kick command",
        ["Send the kick command", "Printer driver opens it", "No drawer on this printer"],
        "How a cash drawer plugged into this printer is opened. 'Printer driver opens it' is set in the printer's own Printing "
        + "Preferences, and opens it on every receipt.");

    /// <summary>The pin the drawer is wired to.</summary>
    public static readonly PluginOptionDescriptor KickPinOption = new(
        "drawer-pin", "Drawer kick pin", PluginOptionType.Choice, PinChoices[0], PinChoices,
        "Pin 2 for nearly every drawer; pin 5 for a second drawer on the same printer; both when nobody knows how it is wired.");

    /// <summary>The pulse command - ESC p by default, the real-time command when the cash box will not open.</summary>
    public static readonly PluginOptionDescriptor KickCommandOption = new(
        "kick-command", "Drawer kick command", PluginOptionType.Choice, CommandChoices[0], CommandChoices,
        "ESC p for most printers. DLE DC4 opens at once even while the printer is busy - for a printer that is slow to open it.");

    /// <summary>How long the solenoid is driven.</summary>
    public static readonly PluginOptionDescriptor KickOnOption = new(
        "kick-on-ms", "Open pulse (milliseconds)", PluginOptionType.Number, "50", null,
        "How long the drawer's solenoid is driven. 50 to 200 for most drawers; longer for a heavy or sticky drawer.");

    /// <summary>The pause after the pulse - ESC p only.</summary>
    public static readonly PluginOptionDescriptor KickOffOption = new(
        "kick-off-ms", "Pulse rest (milliseconds)", PluginOptionType.Number, "500", null,
        "The pause after the pulse (ESC p only), at least the pulse's own length.");

    /// <summary>A whole kick in hex - for a printer whose manual gives its own bytes.</summary>
    public static readonly PluginOptionDescriptor KickBytesOption = new(
        "kick-bytes", "Own kick command (hex, instead of the above)", PluginOptionType.Text, string.Empty, null,
        "Leave empty to send the command built from the pin and pulse above. Type bytes here only when the printer's manual gives its own.");

    /// <summary>The shop's logo at the top of the receipt.</summary>
    public static readonly PluginOptionDescriptor LogoOption = new(
        "print-logo", "Print the logo", PluginOptionType.Toggle, "false", null,
        "Prints the shop's logo (Settings > Store) at the top of each receipt as a raster image. Turn it on, then press Alt-T: if the test page shows the logo cleanly, keep it on. A printer that cannot print raster images prints rows of symbols instead - turn it off again.");

    /// <summary>Builds one from the till's receipt-printer settings.</summary>
    public WindowsReceiptPrinter(ReceiptPrinterSettings settings, ReceiptPrintPath path, IPrintSystem system, DeviceLog? log = null, TimeSpan? timeout = default)
        : base(DeviceKind.ReceiptPrinter, "Receipt printer", settings?.PrinterName, system, log, timeout)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _path = path;
        // The stored paper name decides the characters per line used by CharactersFor.
        Paper = ReceiptPaper.Named(settings.Options.Get(PaperOption));
        // Any value other than the two named texts, including an unknown or empty one, means the
        // kick command is sent.
        _drawer = settings.Options.Get(DrawerOption) switch
        {
            "Printer driver opens it" => PrinterDrawerKick.DriverOpensOnPrint,
            "No drawer on this printer" => PrinterDrawerKick.None,
            _ => PrinterDrawerKick.KickCommand,
        };
        var kickText = settings.Options.Get(KickBytesOption);
        // A stored value equal to this exact byte string counts as not set, so the pulse built
        // from the pin and timing options is sent instead.
        var defaultOld = DrawerKick.ParseHex(kickText); // an old stored default - dropped, so the built kick is sent
        // Any other text is kept as typed, even unparsable text; KickDrawerAsync reports that as a
        // failure when it is sent.
        _kickText = defaultOld is not null && DrawerKick.Hex(defaultOld) == "1B 70 00 19 FA" ? string.Empty : kickText;
        var options = settings.Options;
        var kickCommand = options.Get(KickCommandOption) == CommandChoices[1] ? KickCommand.DleDc4 : KickCommand.EscP;
        // An unknown choice gives index -1 and falls to pin 2.
        var pin = Array.IndexOf(PinChoices, options.Get(KickPinOption)) switch
        {
            1 => DrawerPin.Pin5,
            2 => DrawerPin.Both,
            _ => DrawerPin.Pin2,
        };
        // Both timings are clamped to 2..1000 ms before the bytes are built, so a value of 0 or
        // 5000 becomes 2 or 1000.
        _builtKick = DrawerKick.Bytes(kickCommand, pin,
            (int)Math.Clamp(options.GetNumber(KickOnOption), 2, 1_000), (int)Math.Clamp(options.GetNumber(KickOffOption), 2, 1_000));
        _sensor = EscPosDrawerStatus.CommandIn(options);
        _openWhenHigh = EscPosDrawerStatus.OpenWhenHighIn(options);
        // The logo setting only matters on the raw road; the driver's road always prints the logo.
        _printLogo = path != ReceiptPrintPath.RawEscPos || options.Get(LogoOption) == "true";
    }

    private readonly ReceiptPrintPath _path;
    private readonly bool _printLogo;
    private readonly PrinterDrawerKick _drawer;
    private readonly string _kickText;     // the printer's own kick bytes, as the setting has them
    private readonly byte[] _builtKick;    // the drawer pulse the dropdowns and the pulse boxes say
    private readonly DrawerStatusCommand _sensor; // the printer's own drawer-sensor request, off unless the setting asks
    private readonly bool _openWhenHigh;  // the sensor's "open" level, off unless the setting asks
    /// <summary>1 while a sensor query is out, so the next one does not queue behind a blocked one.</summary>
    private int _queryOut;

    /// <summary>The drawer options a shop owner edits from the settings screen (the Receipt printer screen's extra fields).</summary>
    public static IReadOnlyList<PluginOptionDescriptor> KickOptions =>
        [DrawerOption, KickPinOption, KickCommandOption, KickOnOption, KickOffOption, KickBytesOption,
         EscPosDrawerStatus.SensorOption, EscPosDrawerStatus.OpenWhenOption];

    /// <summary>The paper this printer carries.</summary>
    public ReceiptPaper Paper { get; }

    /// <summary>The road this printer's receipts travel - raw ESC/POS or the driver's font, from the till's settings.</summary>
    public ReceiptPrintPath Path => _path;

    /// <summary>How the printer opens this till's cash drawer.</summary>
    public PrinterDrawerKick Drawer => _drawer;

    /// <summary>The characters per line of this printer's paper.</summary>
    public int CharactersPerLine => Paper.Characters;

    /// <summary>The drawer pulse - the setting's own bytes, or the pulse the dropdowns build when that box is empty.</summary>
    public byte[]? KickBytes => _kickText.Trim().Length == 0 ? _builtKick : ParseHex(_kickText);

    /// <summary>Parses hex bytes, spaces allowed - <see cref="DrawerKick.ParseHex"/> does the parsing.</summary>
    public static byte[]? ParseHex(string text) => DrawerKick.ParseHex(text);

    /// <summary>Prints one receipt down this printer's chosen road - asking the printer first when one is named, so
    /// powered-off or out-of-paper fails at once with that printer's own problem, and the till says so.</summary>
    public Task<DeviceResult> PrintAsync(Receipt receipt, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        var isTest = receipt.IsTestPage;
        var what = isTest ? "the test page" : $"receipt {receipt.Name}";
        var jobName = isTest ? "Printer test page" : $"Receipt {receipt.Name}";
        // With no printer named there is nothing to ask, and the job goes to the spool as it is.
        if (PrinterName.Length > 0)
        {
            var status = Refresh();
            if (!status.IsReady)
            {
                // A printer that is not ready fails before any job is queued, unlike the report
                // printer, which queues anyway.
                return Task.FromResult(Failed(what, status.State, status.Message));
            }
        }

        return RunAsync(what, token => PrintWithLogoAsync(what, jobName, receipt, token), cancellationToken);
    }

    /// <summary>How many characters a line of the given type size holds on this printer's paper.</summary>
    public int CharactersFor(ReceiptTextSize size) => ReceiptFont.Characters(CharactersPerLine, size, _path != ReceiptPrintPath.RawEscPos);

    /// <summary>Prints the shop's logo at the top of each receipt - always on the driver's road, on the raw road only when
    /// the setting is on.</summary>
    public bool PrintsLogo => _printLogo;

    /// <summary>The same receipt without its logo and font family; a font of normal size is dropped altogether.</summary>
    public static Receipt Plain(Receipt receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        // A font is kept only for a non-normal size and then loses its family; a normal-size font
        // becomes null.
        return receipt with { Logo = null, Font = receipt.Font is { Size: not ReceiptTextSize.Normal } font ? font with { Family = null } : null };
    }

    /// <summary>Opens the cash drawer from this printer, by the route the till's setting chooses - the pulse sent through the
    /// printer, or a note that the driver, not this till, opens it.</summary>
    public Task<DeviceResult> KickDrawerAsync(CancellationToken cancellationToken = default)
    {
        switch (_drawer)
        {
            case PrinterDrawerKick.DriverOpensOnPrint:
                Log.Write(LogName, "drawer: left to the printer driver (it opens on each receipt)");
                return Task.FromResult(DeviceResult.Ok("The printer's driver opens the drawer when the receipt prints."));
            case PrinterDrawerKick.None:
                // With no drawer on this printer, the kick fails and points to a separate drawer
                // port rather than sending anything.
                return Task.FromResult(DeviceResult.Failed($"No drawer is set up on {DisplayName}. Set the drawer to its own port (Settings, F12)."));
            default:
                var bytes = KickBytes;
                return bytes is null
                    ? Task.FromResult(DeviceResult.Failed($"The drawer kick command for {DisplayName} is not hex bytes (Settings, F12)."))
                    : KickAsync(bytes, cancellationToken);
        }
    }

    /// <summary>A description of the drawer-sensor request this printer is asked - null when there is no drawer or the
    /// sensor is not set up to be read.</summary>
    public string? DrawerSensor =>
        _drawer != PrinterDrawerKick.None && _sensor != DrawerStatusCommand.None
            ? EscPosDrawerStatus.Describe(_sensor, _openWhenHigh, "the receipt printer's status")
            : null;

    /// <summary>How long the printer gets to answer a sensor query before the drawer is counted <see cref="DrawerState.Unknown"/>.</summary>
    public static readonly TimeSpan SensorTimeout = TimeSpan.FromSeconds(2);

    /// <summary>The printer's answer to the drawer-sensor query - one query at a time, and never waited on longer than
    /// <see cref="SensorTimeout"/>, so one blocked printer cannot hold the screen.</summary>
    public Task<DrawerReading> ReadDrawerAsync(CancellationToken cancellationToken = default)
    {
        // No drawer, or no sensor command set, means the sensor is never queried.
        if (DrawerSensor is null)
        {
            return Task.FromResult(DrawerReading.NotRead);
        }

        if (PrinterName.Length == 0)
        {
            return Task.FromResult(DrawerReading.Unknown("no receipt printer is chosen"));
        }

        // The flag goes from 0 to 1 atomically, so only one query is out at a time; a second
        // caller gets Unknown at once instead of waiting.
        if (Interlocked.CompareExchange(ref _queryOut, 1, 0) != 0) // still waiting on the last one - try again next poll
        {
            return Task.FromResult(DrawerReading.Unknown("the printer has not answered the last status query yet"));
        }

        return Read();

        async Task<DrawerReading> Read()
        {
            // Whoever holds the flag clears it: this method in finally, or the continuation once
            // the timeout has handed it over.
            var ours = true;
            try
            {
                var status = Refresh();
                // A printer already reporting a problem is not queried; its own message is shown
                // instead.
                if (status is not null && !status.IsReady)
                {
                    return DrawerReading.Unknown($"the printer {status.Message}");
                }

                var answer = PrintSystem.QueryRawAsync(Job("Drawer status"), EscPosDrawerStatus.Query(_sensor), 1, cancellationToken);
                // The delay uses the caller's token, so cancelling also ends the wait; the check
                // below then throws rather than returning Unknown.
                if (await Task.WhenAny(answer, Task.Delay(SensorTimeout, cancellationToken)).ConfigureAwait(false) != answer)
                {
                    ours = false; // the watchdog frees the gate when the blocked call returns
                    // The query may still finish later; this observes any fault so it goes
                    // unreported nowhere, and clears the flag only then, so no second query goes
                    // out behind the blocked one.
                    _ = answer.ContinueWith(t => { _ = t.Exception; Volatile.Write(ref _queryOut, 0); }, TaskScheduler.Default);
                    cancellationToken.ThrowIfCancellationRequested();
                    Log.Write(LogName, $"drawer status: no answer to {EscPosDrawerStatus.Name(_sensor)} within {SensorTimeout.TotalSeconds:0} seconds");
                    return DrawerReading.Unknown($"the printer did not answer within {SensorTimeout.TotalSeconds:0} seconds");
                }

                var request = _sensor;
                return EscPosDrawerStatus.Read(request, await answer.ConfigureAwait(false), _openWhenHigh);
            }
            catch (PrinterProblemException problem)
            {
                return DrawerReading.Unknown($"the printer {problem.Message}");
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
            {
                return DrawerReading.Unknown($"the printer's status could not be read: {ex.Message}");
            }
            finally
            {
                if (ours)
                {
                    Volatile.Write(ref _queryOut, 0);
                }
            }
        }
    }

    /// <summary>Sends the drawer pulse through this printer.</summary>
    private async Task<DeviceResult> KickAsync(byte[] bytes, CancellationToken cancellationToken)
    {
        var result = await RunAsync("the drawer kick",
            token => PrintSystem.SendRawAsync(Job("Open drawer"), bytes, token),
            cancellationToken).ConfigureAwait(false);
        // Only a success is rewritten; a failure keeps the message RunAsync produced.
        return result.Succeeded ? DeviceResult.Ok("Drawer opened.") : result;
    }

    /// <summary>Swallows a fired query's outcome (observed, so it goes unnoticed by nobody) and lets the next one go.</summary>
    private void Release(Task<byte[]> answer)
    {
        _ = answer.Exception;
        Volatile.Write(ref _queryOut, 0);
    }
}
